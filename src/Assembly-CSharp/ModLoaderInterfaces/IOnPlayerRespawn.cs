/*
 * Mod callback contract that receives the Player passed to OnPlayerRespawn.
 */
using static Players;
namespace ModLoaderInterfaces;

public interface IOnPlayerRespawn : IModCallbackConsumer
{
	void OnPlayerRespawn(Player player);
}
