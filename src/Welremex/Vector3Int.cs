using System;

namespace Welremex
{
	public struct Vector3Int : IEquatable<Vector3Int>
	{
		public int x;
		public int y;
		public int z;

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

		public static Vector3Int Min(Vector3Int a, Vector3Int b)
		{
			return new Vector3Int(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
		}

		public static Vector3Int Max(Vector3Int a, Vector3Int b)
		{
			return new Vector3Int(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
		}

		public static Vector3Int operator +(Vector3Int a, Vector3Int b)
		{
			return new Vector3Int(a.x + b.x, a.y + b.y, a.z + b.z);
		}

		public static Vector3Int operator -(Vector3Int a, Vector3Int b)
		{
			return new Vector3Int(a.x - b.x, a.y - b.y, a.z - b.z);
		}

		public static Vector3Int operator /(Vector3Int a, int b)
		{
			return new Vector3Int(a.x / b, a.y / b, a.z / b);
		}

		public static implicit operator Unity.Mathematics.int3(Vector3Int v)
		{
			return new Unity.Mathematics.int3(v.x, v.y, v.z);
		}

		public static implicit operator Vector3Int(Unity.Mathematics.int3 v)
		{
			return new Vector3Int(v.x, v.y, v.z);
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
			return (x * 73856093) ^ (y * 19349663) ^ (z * 83492791);
		}

		public override string ToString()
		{
			return $"({x}, {y}, {z})";
		}
	}
}
