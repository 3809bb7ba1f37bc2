// Stand-in for Unity's UnityEngine.Vector2: the members this server calls.
using System;

namespace UnityEngine
{
	public struct Vector2 : IEquatable<Vector2>
	{
		public float x;
		public float y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public static Vector2 zero
		{
			get
			{
				return new Vector2(0f, 0f);
			}
		}

		/// <summary>
		/// Internal here, unlike Unity, where one and Scale are public.
		/// </summary>
		internal static Vector2 one
		{
			get
			{
				return new Vector2(1f, 1f);
			}
		}

		internal static Vector2 Scale(Vector2 a, Vector2 b)
		{
			return new Vector2(a.x * b.x, a.y * b.y);
		}

		public static Vector2 operator +(Vector2 a, Vector2 b)
		{
			return new Vector2(a.x + b.x, a.y + b.y);
		}

		public static Vector2 operator -(Vector2 a, Vector2 b)
		{
			return new Vector2(a.x - b.x, a.y - b.y);
		}

		public bool Equals(Vector2 other)
		{
			return x == other.x && y == other.y;
		}

		public override bool Equals(object other)
		{
			return other is Vector2 vector && Equals(vector);
		}

		public override int GetHashCode()
		{
			return x.GetHashCode() ^ (y.GetHashCode() << 2);
		}

		public override string ToString()
		{
			return string.Format(System.Globalization.CultureInfo.InvariantCulture.NumberFormat, "({0:F2}, {1:F2})", x, y);
		}
	}
}
