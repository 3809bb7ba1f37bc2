// Stand-in for Unity's UnityEngine.Vector4: the members this server calls.
using System;

namespace UnityEngine
{
	public struct Vector4 : IEquatable<Vector4>
	{
		public float x;
		public float y;
		public float z;
		public float w;

		/// <summary>
		/// Internal here, unlike Unity, where this four-float constructor is public.
		/// </summary>
		internal Vector4(float x, float y, float z, float w)
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		public bool Equals(Vector4 other)
		{
			return x == other.x && y == other.y && z == other.z && w == other.w;
		}

		public override bool Equals(object other)
		{
			return other is Vector4 vector && Equals(vector);
		}

		public override int GetHashCode()
		{
			return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
		}

		public override string ToString()
		{
			return string.Format(System.Globalization.CultureInfo.InvariantCulture.NumberFormat, "({0:F2}, {1:F2}, {2:F2}, {3:F2})", x, y, z, w);
		}
	}
}
