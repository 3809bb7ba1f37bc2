/*
 * An integer 2D pair with value equality. Add returns a shifted copy and leaves the original
 * unchanged.
 */
using System;

namespace Welremex
{
	public struct Vector2Int : IEquatable<Vector2Int>
	{
		public int x;

		public int y;

		public Vector2Int(int x, int y)
		{
			this.x = x;
			this.y = y;
		}

		public Vector2Int Add(int dx, int dy)
		{
			return new Vector2Int(x + dx, y + dy);
		}

		public bool Equals(Vector2Int other)
		{
			return x == other.x && y == other.y;
		}

		public override bool Equals(object obj)
		{
			return obj is Vector2Int other && Equals(other);
		}

		public override int GetHashCode()
		{
			// Example: (1, 2) hashes to 1*31+2 = 33, and so does (0, 33); Equals tells such
			// colliding values apart.
			return x * 31 + y;
		}

		public override string ToString()
		{
			return $"({x}, {y})";
		}

		public static bool operator ==(Vector2Int a, Vector2Int b)
		{
			return a.x == b.x && a.y == b.y;
		}

		public static bool operator !=(Vector2Int a, Vector2Int b)
		{
			return a.x != b.x || a.y != b.y;
		}
	}
}
