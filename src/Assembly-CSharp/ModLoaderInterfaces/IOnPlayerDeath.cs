/*
 * Mod callback contract that receives the Player passed to OnPlayerDeath.
 */
using static Players;
namespace ModLoaderInterfaces;

public interface IOnPlayerDeath : IModCallbackConsumer
{
	void OnPlayerDeath(Player player);
}
