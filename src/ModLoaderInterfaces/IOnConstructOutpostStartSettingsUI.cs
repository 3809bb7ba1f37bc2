/*
 * Callback for adding items to the outpost start settings menu.
 */
using NetworkUI;
using static Players;
namespace ModLoaderInterfaces;

public interface IOnConstructOutpostStartSettingsUI : IModCallbackConsumer
{
	void OnConstructOutpostStartSettingsUI(Player player, NetworkMenu menu);
}
