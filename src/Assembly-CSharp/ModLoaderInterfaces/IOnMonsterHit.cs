/*
 * Mod callback contract receiving a monster together with the ModLoader.OnHitData for the hit.
 */
using Monsters;
using static ModLoader;
namespace ModLoaderInterfaces;

public interface IOnMonsterHit : IModCallbackConsumer
{
	void OnMonsterHit(IMonster monster, OnHitData data);
}
