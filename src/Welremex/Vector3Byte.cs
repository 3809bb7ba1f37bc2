/*
 * Stores a position inside a chunk as three signed bytes, with components meant to lie in 0..15.
 * It converts to and from a 12-bit chunk-local index, Unity vectors and int3. The index puts x in
 * bits 8–11, y in bits 4–7 and z in bits 0–3, the same layout Vector3Int.GetChunkLocalIndex
 * builds. All arithmetic goes through the int constructor, so results are truncated back to sbyte.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Welremex
{
	public struct Vector3Byte : IEquatable<Vector3Byte>, IComparable<Vector3Byte>
	{
		public sbyte x;
		public sbyte y;
		public sbyte z;

		public static readonly Vector3Byte zero = new Vector3Byte(0, 0, 0);

		public Vector3Byte(int x, int y, int z)
		{
			// The casts truncate, so out-of-range input wraps silently: 200 is stored as -56.
			this.x = (sbyte)x;
			this.y = (sbyte)y;
			this.z = (sbyte)z;
		}

		public Vector3Byte(int chunkLocalIndex)
		{
			// Unpacks the 12-bit layout four bits at a time, and any higher bits of the index are
			// ignored. Example: 0x123 (291) gives (1, 2, 3).
			x = (sbyte)((chunkLocalIndex >> 8) & 15);
			y = (sbyte)((chunkLocalIndex >> 4) & 15);
			z = (sbyte)(chunkLocalIndex & 15);
		}

		public Vector3Byte(Vector3Int position)
		{
			x = (sbyte)position.x;
			y = (sbyte)position.y;
			z = (sbyte)position.z;
		}

		public Vector3Byte(int3 position)
		{
			x = (sbyte)position.x;
			y = (sbyte)position.y;
			z = (sbyte)position.z;
		}

		/// <summary>
		/// Inverse of the index constructor, and only meaningful when every component is in 0..15.
		/// Otherwise the shifted fields overlap and a negative component sign-extends over the
		/// whole int.
		/// </summary>
		public int Index => (x << 8) | (y << 4) | z;

		/// <summary>
		/// Each sbyte is sign-extended to int before the OR, so a negative component sets high bits
		/// and fails the test, just as 16 or more does. Example: (3, -1, 0) is out of bounds.
		/// </summary>
		public bool IsInBounds => ((x | y | z) & ~15) == 0;

		public int SumAbs => Math.Abs(x) + Math.Abs(y) + Math.Abs(z);

		public bool IsEdge => x == 0 || x == 15 || y == 0 || y == 15 || z == 0 || z == 15;

		public Vector3 Vector => new Vector3(x, y, z);

		public Vector3Int Vector3Int => new Vector3Int(x, y, z);

		public int3 Int3 => new int3(x, y, z);

		public Vector3Byte Add(int dx, int dy, int dz)
		{
			return new Vector3Byte(x + dx, y + dy, z + dz);
		}

		/// <summary>
		/// Adds the local offset to a chunk origin, for example one produced by Vector3Int.ToChunk,
		/// to get back the world position.
		/// </summary>
		public Vector3Int ToWorld(Vector3Int chunk)
		{
			return new Vector3Int(chunk.x + x, chunk.y + y, chunk.z + z);
		}

		public int3 ToWorld(int3 chunk)
		{
			return new int3(chunk.x + x, chunk.y + y, chunk.z + z);
		}

		public static Vector3Byte Min(Vector3Byte a, Vector3Byte b)
		{
			return new Vector3Byte(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
		}

		public static Vector3Byte Max(Vector3Byte a, Vector3Byte b)
		{
			return new Vector3Byte(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
		}

		/// <summary>
		/// Orders lexicographically by x, then y, then z, so sorting groups entries by x first.
		/// </summary>
		public int CompareTo(Vector3Byte other)
		{
			if (x != other.x)
			{
				return x < other.x ? -1 : 1;
			}
			if (y != other.y)
			{
				return y < other.y ? -1 : 1;
			}
			if (z != other.z)
			{
				return z < other.z ? -1 : 1;
			}
			return 0;
		}

		public static Vector3Byte operator +(Vector3Byte a, Vector3Byte b)
		{
			return new Vector3Byte(a.x + b.x, a.y + b.y, a.z + b.z);
		}

		public static Vector3Byte operator -(Vector3Byte a, Vector3Byte b)
		{
			return new Vector3Byte(a.x - b.x, a.y - b.y, a.z - b.z);
		}

		public static bool operator ==(Vector3Byte a, Vector3Byte b)
		{
			return a.x == b.x && a.y == b.y && a.z == b.z;
		}

		public static bool operator !=(Vector3Byte a, Vector3Byte b)
		{
			return !(a == b);
		}

		public bool Equals(Vector3Byte other)
		{
			return this == other;
		}

		public override bool Equals(object obj)
		{
			return obj is Vector3Byte other && this == other;
		}

		public override int GetHashCode()
		{
			// The byte casts drop sign extension, so each component fills its own 8 bits. Distinct
			// values therefore never share a hash: (-1, 0, 0) gives 0xFF0000.
			return ((byte)x << 16) | ((byte)y << 8) | (byte)z;
		}

		public override string ToString()
		{
			return $"({x}, {y}, {z})";
		}
	}
}
