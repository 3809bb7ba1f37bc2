/*
 * Identifies a meta tile by a chunk's x and z masked with META_TILE_MASK_TO_META_POS, so all
 * chunks sharing those bits map to one value. Equality and hashing compare both components, which
 * makes the struct usable as a dictionary or set key.
 */
using System;
using Unity.Mathematics;

namespace TerrainGeneration2
{
	public struct MetaTileLocation : IEquatable<MetaTileLocation>
	{
		public int2 Value;

		public MetaTileLocation(int2 value)
		{
			Value = value;
		}

		public static MetaTileLocation FromChunk(int3 chunkPosition)
		{
			return new MetaTileLocation(chunkPosition.xz & TerrainGenerator2.META_TILE_MASK_TO_META_POS);
		}

		public bool Equals(MetaTileLocation other)
		{
			return Value.x == other.Value.x && Value.y == other.Value.y;
		}

		public override bool Equals(object obj)
		{
			return obj is MetaTileLocation other && Equals(other);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(Value.x, Value.y);
		}
	}
}
