/*
 * A signed 16-bit 3D triple with value equality and lexicographic ordering by x, then y, then z.
 * Adding a Vector3Int yields a full Vector3Int.
 */
using System;

namespace Welremex
{
	public struct Vector3Short : IEquatable<Vector3Short>, IComparable<Vector3Short>
	{
		public short x;
		public short y;
		public short z;

		/// <summary>
		/// The casts truncate, so 40000 is stored as -25536.
		/// </summary>
		public Vector3Short(int x, int y, int z)
		{
			this.x = (short)x;
			this.y = (short)y;
			this.z = (short)z;
		}

		public int CompareTo(Vector3Short other)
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

		/// <summary>
		/// The sum is computed in int and returned as a Vector3Int, so it does not wrap at the
		/// short range.
		/// </summary>
		public static Vector3Int operator +(Vector3Short a, Vector3Int b)
		{
			return new Vector3Int(a.x + b.x, a.y + b.y, a.z + b.z);
		}

		public static bool operator ==(Vector3Short a, Vector3Short b)
		{
			return a.x == b.x && a.y == b.y && a.z == b.z;
		}

		public static bool operator !=(Vector3Short a, Vector3Short b)
		{
			return !(a == b);
		}

		public bool Equals(Vector3Short other)
		{
			return this == other;
		}

		public override bool Equals(object obj)
		{
			return obj is Vector3Short other && this == other;
		}

		public override int GetHashCode()
		{
			// The ushort casts prevent sign extension. The shifted fields overlap, so the XOR
			// mixes components and distinct values can share a hash.
			return ((ushort)x << 16) ^ ((ushort)y << 8) ^ (ushort)z;
		}
	}
}
