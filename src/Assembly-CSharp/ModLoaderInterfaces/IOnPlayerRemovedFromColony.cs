/*
 * Mod callback contract receiving a player and a ColonyGroup, the counterpart of
 * IOnPlayerAddedToColony.
 */
using static Players;
namespace ModLoaderInterfaces;

public interface IOnPlayerRemovedFromColony : IModCallbackConsumer
{
	void OnPlayerRemovedFromColony(Player player, ColonyGroup colony);
}
