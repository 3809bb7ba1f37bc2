/*
 * Callback run when a player's active colony switches between two colonies.
 */
using static Players;
namespace ModLoaderInterfaces;

public interface IOnActiveColonyChanges : IModCallbackConsumer
{
	void OnActiveColonyChanges(Player player, Colony oldColony, Colony newColony);
}
