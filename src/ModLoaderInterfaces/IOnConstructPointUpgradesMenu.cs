/*
 * Callback for adding items to the point upgrades menu.
 */
using NetworkUI;
using static Players;
namespace ModLoaderInterfaces;

public interface IOnConstructPointUpgradesMenu : IModCallbackConsumer
{
	void OnConstructPointUpgradesMenu(Player player, NetworkMenu menu);
}
