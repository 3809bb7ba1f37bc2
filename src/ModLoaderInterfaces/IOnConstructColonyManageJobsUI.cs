/*
 * Callback for adding items to a colony's job management menu.
 */
using NetworkUI;
using static Players;
namespace ModLoaderInterfaces;

public interface IOnConstructColonyManageJobsUI : IModCallbackConsumer
{
	void OnConstructColonyManageJobsUI(Player player, NetworkMenu menu, Colony colony);
}
