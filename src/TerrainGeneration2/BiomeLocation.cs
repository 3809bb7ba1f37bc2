/*
 * Plain data for a biome: a 2D box from Minimum to Maximum, a rough height and its type.
 */
using Unity.Mathematics;

namespace TerrainGeneration2
{
	public struct BiomeLocation
	{
		public float2 Minimum;

		public float2 Maximum;

		public float RoughHeight;

		public EBiomeType Type;
	}
}
