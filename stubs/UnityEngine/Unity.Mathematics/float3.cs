// Stand-in for Unity's Unity.Mathematics.float3: the members this server calls.
using UnityEngine;

namespace Unity.Mathematics
{
	public struct float3 : System.IEquatable<float3>
	{
		public float x;
		public float y;
		public float z;

		public float3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		/// <summary>
		/// Internal here, while Unity's float3(int3) constructor is public, so outside code
		/// converts through the implicit operator instead.
		/// </summary>
		internal float3(int3 v)
		{
			x = v.x;
			y = v.y;
			z = v.z;
		}

		public static implicit operator float3(int3 v)
		{
			return new float3(v);
		}

		public static implicit operator float3(Vector3 v)
		{
			return new float3(v.x, v.y, v.z);
		}

		public static implicit operator Vector3(float3 v)
		{
			return new Vector3(v.x, v.y, v.z);
		}

		public static float3 operator +(float3 lhs, float3 rhs)
		{
			return new float3(lhs.x + rhs.x, lhs.y + rhs.y, lhs.z + rhs.z);
		}

		public static float3 operator +(float3 lhs, float rhs)
		{
			return new float3(lhs.x + rhs, lhs.y + rhs, lhs.z + rhs);
		}

		public static float3 operator -(float3 lhs, float3 rhs)
		{
			return new float3(lhs.x - rhs.x, lhs.y - rhs.y, lhs.z - rhs.z);
		}

		public static float3 operator -(float3 lhs, float rhs)
		{
			return new float3(lhs.x - rhs, lhs.y - rhs, lhs.z - rhs);
		}

		public static float3 operator *(float3 lhs, float rhs)
		{
			return new float3(lhs.x * rhs, lhs.y * rhs, lhs.z * rhs);
		}

		public static float3 operator *(float lhs, float3 rhs)
		{
			return new float3(lhs * rhs.x, lhs * rhs.y, lhs * rhs.z);
		}

		public static float3 operator /(float3 lhs, float rhs)
		{
			return new float3(lhs.x / rhs, lhs.y / rhs, lhs.z / rhs);
		}

		public static bool3 operator <=(float3 lhs, float rhs)
		{
			return new bool3(lhs.x <= rhs, lhs.y <= rhs, lhs.z <= rhs);
		}

		public static bool3 operator >=(float3 lhs, float rhs)
		{
			return new bool3(lhs.x >= rhs, lhs.y >= rhs, lhs.z >= rhs);
		}

		public bool Equals(float3 rhs)
		{
			return x == rhs.x && y == rhs.y && z == rhs.z;
		}

		public override bool Equals(object o)
		{
			return o is float3 converted && Equals(converted);
		}

		public override int GetHashCode()
		{
			return (int)math.hash(this);
		}

		public override string ToString()
		{
			return string.Format("float3({0}f, {1}f, {2}f)", x, y, z);
		}
	}
}
