// Stand-in for Unity's Unity.Mathematics.float2: the members this server calls.
using UnityEngine;

namespace Unity.Mathematics
{
	public struct float2 : System.IEquatable<float2>
	{
		public float x;
		public float y;

		/// <summary>
		/// Internal here, while Unity's constructors are public; code outside builds values through
		/// math.float2 or the implicit conversions.
		/// </summary>
		internal float2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		internal float2(float v)
		{
			x = v;
			y = v;
		}

		internal float2(int2 v)
		{
			x = v.x;
			y = v.y;
		}

		public static implicit operator float2(float v)
		{
			return new float2(v);
		}

		public static implicit operator float2(int2 v)
		{
			return new float2(v);
		}

		public static float2 operator +(float2 lhs, float2 rhs)
		{
			return new float2(lhs.x + rhs.x, lhs.y + rhs.y);
		}

		public static float2 operator +(float2 lhs, float rhs)
		{
			return new float2(lhs.x + rhs, lhs.y + rhs);
		}

		public static float2 operator -(float2 lhs, float2 rhs)
		{
			return new float2(lhs.x - rhs.x, lhs.y - rhs.y);
		}

		public static float2 operator -(float2 lhs, float rhs)
		{
			return new float2(lhs.x - rhs, lhs.y - rhs);
		}

		public static float2 operator -(float lhs, float2 rhs)
		{
			return new float2(lhs - rhs.x, lhs - rhs.y);
		}

		public static float2 operator *(float2 lhs, float2 rhs)
		{
			return new float2(lhs.x * rhs.x, lhs.y * rhs.y);
		}

		public static float2 operator *(float2 lhs, float rhs)
		{
			return new float2(lhs.x * rhs, lhs.y * rhs);
		}

		public static float2 operator *(float lhs, float2 rhs)
		{
			return new float2(lhs * rhs.x, lhs * rhs.y);
		}

		public static float2 operator /(float2 lhs, float rhs)
		{
			return new float2(lhs.x / rhs, lhs.y / rhs);
		}

		public static bool2 operator <(float2 lhs, float2 rhs)
		{
			return new bool2(lhs.x < rhs.x, lhs.y < rhs.y);
		}

		public static bool2 operator <=(float2 lhs, float2 rhs)
		{
			return new bool2(lhs.x <= rhs.x, lhs.y <= rhs.y);
		}

		public static bool2 operator >(float2 lhs, float2 rhs)
		{
			return new bool2(lhs.x > rhs.x, lhs.y > rhs.y);
		}

		public static bool2 operator >=(float2 lhs, float2 rhs)
		{
			return new bool2(lhs.x >= rhs.x, lhs.y >= rhs.y);
		}

		public static bool2 operator ==(float2 lhs, float2 rhs)
		{
			return new bool2(lhs.x == rhs.x, lhs.y == rhs.y);
		}

		public static bool2 operator !=(float2 lhs, float2 rhs)
		{
			return new bool2(lhs.x != rhs.x, lhs.y != rhs.y);
		}

		public float4 xyxy
		{
			get
			{
				return new float4(x, y, x, y);
			}
		}

		public bool Equals(float2 rhs)
		{
			return x == rhs.x && y == rhs.y;
		}

		public override bool Equals(object o)
		{
			return o is float2 converted && Equals(converted);
		}

		public override int GetHashCode()
		{
			return (int)math.hash(this);
		}

		public override string ToString()
		{
			return string.Format("float2({0}f, {1}f)", x, y);
		}
	}
}
