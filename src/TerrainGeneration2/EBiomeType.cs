/*
 * Lists the biome kinds a BiomeLocation can carry.
 */
namespace TerrainGeneration2
{
	public enum EBiomeType
	{
		Marsh,
		Heath,
		Mountain,
		BigTree,
		River
	}
}
