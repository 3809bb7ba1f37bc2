/*
 * Mod callback contract that receives the Player passed to OnPlayerDisconnected.
 */
using static Players;
namespace ModLoaderInterfaces;

public interface IOnPlayerDisconnected : IModCallbackConsumer
{
	void OnPlayerDisconnected(Player player);
}
