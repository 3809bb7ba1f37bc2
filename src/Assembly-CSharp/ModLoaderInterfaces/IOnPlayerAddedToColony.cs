/*
 * Mod callback contract receiving a player and a ColonyGroup through OnPlayerAddedToColony.
 */
using static Players;
namespace ModLoaderInterfaces;

public interface IOnPlayerAddedToColony : IModCallbackConsumer
{
	void OnPlayerAddedToColony(Player player, ColonyGroup colony);
}
