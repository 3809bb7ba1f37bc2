/*
 * Spawner contract with an Update tick and two queue operations, each keyed by a Banner.
 */
using static BlockEntities.Implementations.BannerTracker;
using NPC;
namespace Monsters;

public interface IMonsterSpawner
{
	void Update();

	void QueueSpawnZombie(Banner banner, NPCType typeToSpawn);

	void QueueCheckSiegeMode(Banner banner);
}
