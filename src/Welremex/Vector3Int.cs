/*
 * An integer 3D position with conversions to Unity's Vector3, to int3 and to the chunk-local
 * Vector3Byte. Chunk math relies on 16-unit cells split by bit masks: ToChunk keeps the high bits
 * and ToChunkLocal the low four. Regions use an arithmetic shift by 6. Ordering comes in two
 * forms: CompareTo sorts lexicographically, while <, <=, > and >= test all three components at
 * once.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Welremex
{
	public struct Vector3Int : IEquatable<Vector3Int>, IComparable<Vector3Int>
	{
		public int x;
		public int y;
		public int z;

		/// <summary>
		/// Sentinel with every component at int.MinValue, far outside any realistic coordinate, for
		/// marking "no position".
		/// </summary>
		public static readonly Vector3Int invalidPos = new Vector3Int(int.MinValue, int.MinValue, int.MinValue);
		public static readonly Vector3Int zero = new Vector3Int(0, 0, 0);
		public static readonly Vector3Int one = new Vector3Int(1, 1, 1);
		public static readonly Vector3Int up = new Vector3Int(0, 1, 0);
		public static readonly Vector3Int down = new Vector3Int(0, -1, 0);
		public static readonly Vector3Int left = new Vector3Int(-1, 0, 0);
		public static readonly Vector3Int right = new Vector3Int(1, 0, 0);
		public static readonly Vector3Int forward = new Vector3Int(0, 0, 1);
		public static readonly Vector3Int back = new Vector3Int(0, 0, -1);

		public Vector3Int(int x, int y, int z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		/// <summary>
		/// Each component is shifted by 0.5 before FloorToInt, so with flooring 2.5 becomes 3, -2.5
		/// becomes -2 and -2.6 becomes -3.
		/// </summary>
		public Vector3Int(Vector3 position)
		{
			x = Math.FloorToInt(position.x + 0.5f);
			y = Math.FloorToInt(position.y + 0.5f);
			z = Math.FloorToInt(position.z + 0.5f);
		}

		public Vector3Int(float x, float y, float z)
		{
			this.x = Math.FloorToInt(x + 0.5f);
			this.y = Math.FloorToInt(y + 0.5f);
			this.z = Math.FloorToInt(z + 0.5f);
		}

		public Vector3Int(int3 position)
		{
			x = position.x;
			y = position.y;
			z = position.z;
		}

		public Vector3 Vector => new Vector3(x, y, z);

		/// <summary>
		/// True only when all three components are multiples of 16, negatives included. Example:
		/// (-16, 32, 0) is a chunk origin, (-16, 33, 0) is not.
		/// </summary>
		public bool IsChunk => ((x | y | z) & 15) == 0;

		public int MaxPartAbs => Math.Max(Math.Abs(x), Math.Max(Math.Abs(y), Math.Abs(z)));

		public int MinPartAbs => Math.Min(Math.Abs(x), Math.Min(Math.Abs(y), Math.Abs(z)));

		public int SumAbs => Math.Abs(x) + Math.Abs(y) + Math.Abs(z);

		/// <summary>
		/// Each factor is converted to float before multiplying, so a component of 50000 does not
		/// overflow int when squared, at some loss of precision.
		/// </summary>
		public float SqrMagnitudeFloat => (float)x * x + (float)y * y + (float)z * z;

		public Vector3Int Add(int dx, int dy, int dz)
		{
			return new Vector3Int(x + dx, y + dy, z + dz);
		}

		/// <summary>
		/// Masking with -16 clears the low four bits, which rounds toward negative infinity.
		/// Example: 17 gives 16 and -1 gives -16, so negative positions land in the chunk below
		/// zero, not in chunk 0.
		/// </summary>
		public Vector3Int ToChunk()
		{
			return new Vector3Int(x & -16, y & -16, z & -16);
		}

		public static int3 ToChunk(int3 position)
		{
			return new int3(position.x & -16, position.y & -16, position.z & -16);
		}

		/// <summary>
		/// Masking with 15 always yields 0..15, even for negatives: -1 gives 15. ToChunk() plus
		/// this offset rebuilds the original position.
		/// </summary>
		public Vector3Byte ToChunkLocal()
		{
			return new Vector3Byte(x & 15, y & 15, z & 15);
		}

		/// <summary>
		/// A plain subtraction with no masking. If the position is not inside the given chunk, the
		/// result falls outside 0..15 and may wrap in the sbyte cast.
		/// </summary>
		public Vector3Byte ToChunkLocal(Vector3Int chunk)
		{
			return new Vector3Byte(x - chunk.x, y - chunk.y, z - chunk.z);
		}

		/// <summary>
		/// Same packing as Vector3Byte.Index, with masking first. Example: (17, 2, -1) has local
		/// (1, 2, 15), giving 256 + 32 + 15 = 303.
		/// </summary>
		public static int GetChunkLocalIndex(int3 position)
		{
			return ((position.x & 15) << 8) | ((position.y & 15) << 4) | (position.z & 15);
		}

		/// <summary>
		/// An arithmetic shift by 6 is floor division by 64: 63 gives 0, 64 gives 1 and -1 gives
		/// -1.
		/// </summary>
		public Vector3Int ToRegion()
		{
			return new Vector3Int(x >> 6, y >> 6, z >> 6);
		}

		public int3 ToInt3()
		{
			return new int3(x, y, z);
		}

		public int CompareTo(Vector3Int other)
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

		public static Vector3Int Min(Vector3Int a, Vector3Int b)
		{
			return new Vector3Int(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
		}

		public static Vector3Int Max(Vector3Int a, Vector3Int b)
		{
			return new Vector3Int(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
		}

		public static implicit operator int3(Vector3Int v)
		{
			return new int3(v.x, v.y, v.z);
		}

		public static implicit operator Vector3Int(int3 v)
		{
			return new Vector3Int(v.x, v.y, v.z);
		}

		public static Vector3Int operator +(Vector3Int a, Vector3Int b)
		{
			return new Vector3Int(a.x + b.x, a.y + b.y, a.z + b.z);
		}

		public static Vector3Int operator +(Vector3Int a, int b)
		{
			return new Vector3Int(a.x + b, a.y + b, a.z + b);
		}

		public static Vector3Int operator -(Vector3Int a, Vector3Int b)
		{
			return new Vector3Int(a.x - b.x, a.y - b.y, a.z - b.z);
		}

		public static Vector3Int operator -(Vector3Int a, int b)
		{
			return new Vector3Int(a.x - b, a.y - b, a.z - b);
		}

		public static Vector3Int operator *(Vector3Int a, int b)
		{
			return new Vector3Int(a.x * b, a.y * b, a.z * b);
		}

		/// <summary>
		/// Integer division truncates toward zero, unlike &gt;&gt;: -1 / 16 is 0 but -1 &gt;&gt; 4
		/// is -1, so the two cannot be swapped for chunk math on negative coordinates.
		/// </summary>
		public static Vector3Int operator /(Vector3Int a, int b)
		{
			return new Vector3Int(a.x / b, a.y / b, a.z / b);
		}

		public static Vector3Int operator &(Vector3Int a, int b)
		{
			return new Vector3Int(a.x & b, a.y & b, a.z & b);
		}

		public static Vector3Int operator >>(Vector3Int a, int b)
		{
			return new Vector3Int(a.x >> b, a.y >> b, a.z >> b);
		}

		/// <summary>
		/// These component-wise tests are not a total order. For (1, 0, 0) and (0, 1, 0), neither a
		/// &gt;= b nor a &lt;= b holds, and a &lt; b is not the same as !(a &gt;= b). Use CompareTo
		/// for sorting.
		/// </summary>
		public static bool operator >=(Vector3Int a, Vector3Int b)
		{
			return a.x >= b.x && a.y >= b.y && a.z >= b.z;
		}

		public static bool operator <=(Vector3Int a, Vector3Int b)
		{
			return a.x <= b.x && a.y <= b.y && a.z <= b.z;
		}

		public static bool operator >(Vector3Int a, Vector3Int b)
		{
			return a.x > b.x && a.y > b.y && a.z > b.z;
		}

		public static bool operator <(Vector3Int a, Vector3Int b)
		{
			return a.x < b.x && a.y < b.y && a.z < b.z;
		}

		public static bool operator ==(Vector3Int a, Vector3Int b)
		{
			return a.x == b.x && a.y == b.y && a.z == b.z;
		}

		public static bool operator !=(Vector3Int a, Vector3Int b)
		{
			return !(a == b);
		}

		public bool Equals(Vector3Int other)
		{
			return this == other;
		}

		public override bool Equals(object obj)
		{
			return obj is Vector3Int other && this == other;
		}

		public override int GetHashCode()
		{
			// Multiplies each component by a large constant and XORs the results. The products
			// wrap silently in the default unchecked context.
			return (x * 73856093) ^ (y * 19349663) ^ (z * 83492791);
		}

		public override string ToString()
		{
			return $"({x}, {y}, {z})";
		}
	}
}
