/*
 * Mod callback contract receiving a player and the ModLoader.OnHitData for the hit.
 */
using static Players;
using static ModLoader;
namespace ModLoaderInterfaces;

public interface IOnPlayerHit : IModCallbackConsumer
{
	void OnPlayerHit(Player player, OnHitData hit);
}
