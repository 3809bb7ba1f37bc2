/*
 * Wraps a 2D position. FromChunk keeps only those bits of a chunk's x and z that
 * META_TILE_MASK_TO_LOCAL_POS selects.
 */
using Unity.Mathematics;

namespace TerrainGeneration2
{
	public struct MetaTileLocalPosition
	{
		public int2 Value;

		public MetaTileLocalPosition(int2 value)
		{
			Value = value;
		}

		public static MetaTileLocalPosition FromChunk(int3 chunkPosition)
		{
			return new MetaTileLocalPosition(chunkPosition.xz & TerrainGenerator2.META_TILE_MASK_TO_LOCAL_POS);
		}
	}
}
