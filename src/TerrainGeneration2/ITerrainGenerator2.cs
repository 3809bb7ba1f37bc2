/*
 * Variant of the per-position query that also reports a tree height alongside terrain height,
 * temperature, moisture and tree block types.
 */
using Welremex;

namespace TerrainGeneration2
{
	public interface ITerrainGenerator2
	{
		void GetLocationData(Vector3Int position, out float basicTerrainHeight, out float temperature, out float moisture, out ushort leavesType, out ushort logType, out float treeHeight);
	}
}
