/*
 * Contract for a terrain generator. It supplies a default spawn point, per-position height,
 * climate and tree block types, nearby biome areas collected into a caller-supplied list, and
 * chunk queuing.
 */
using System.Collections.Generic;
using Welremex;

namespace TerrainGeneration2
{
	public interface ITerrainGenerator
	{
		Vector3Int GetDefaultSpawnLocation();

		void GetLocationData(Vector3Int position, out float basicTerrainHeight, out float temperature, out float moisture, out ushort leavesType, out ushort logType);

		void GetMetaBiomeLocations(Vector3Int position, List<BiomeLocation> results);

		void QueueChunk(Chunk chunk);
	}
}
