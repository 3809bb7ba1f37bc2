/*
 * Identifies a tile by a chunk's x and z masked with TILE_MASK. ToMetaTileLocalPosition masks the
 * same value again with META_TILE_MASK_TO_LOCAL_POS. Equality and hashing use both components, so
 * the struct can key dictionaries and sets.
 */
using System;
using Unity.Mathematics;

namespace TerrainGeneration2
{
	public struct TileLocation : IEquatable<TileLocation>
	{
		public int2 Value;

		public TileLocation(int2 value)
		{
			Value = value;
		}

		public static TileLocation FromChunk(int3 chunkPosition)
		{
			return new TileLocation(chunkPosition.xz & TerrainGenerator2.TILE_MASK);
		}

		public MetaTileLocalPosition ToMetaTileLocalPosition()
		{
			return new MetaTileLocalPosition(Value & TerrainGenerator2.META_TILE_MASK_TO_LOCAL_POS);
		}

		public bool Equals(TileLocation other)
		{
			return Value.x == other.Value.x && Value.y == other.Value.y;
		}

		public override bool Equals(object obj)
		{
			return obj is TileLocation other && Equals(other);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(Value.x, Value.y);
		}
	}
}
