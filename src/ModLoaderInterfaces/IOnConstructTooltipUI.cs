/*
 * Callback for adding content to a player's tooltip UI.
 */
using NetworkUI;
using static Players;
namespace ModLoaderInterfaces;

public interface IOnConstructTooltipUI : IModCallbackConsumer
{
	void OnConstructTooltipUI(Player player, ConstructTooltipUIData data);
}
