/*
 * Mod callback contract that receives one IMonster through OnMonsterSpawned.
 */
using Monsters;
namespace ModLoaderInterfaces;

public interface IOnMonsterSpawned : IModCallbackConsumer
{
	void OnMonsterSpawned(IMonster monster);
}
