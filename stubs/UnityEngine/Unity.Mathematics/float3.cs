// Stand-in for Unity's Unity.Mathematics.float3: the members this server calls.
using UnityEngine;

namespace Unity.Mathematics
{
	public struct float3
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

		public static float3 operator *(float3 lhs, float rhs)
		{
			return new float3(lhs.x * rhs, lhs.y * rhs, lhs.z * rhs);
		}

		public static bool3 operator >=(float3 lhs, float rhs)
		{
			return new bool3 { x = lhs.x >= rhs, y = lhs.y >= rhs, z = lhs.z >= rhs };
		}

		public static bool3 operator <=(float3 lhs, float rhs)
		{
			return new bool3 { x = lhs.x <= rhs, y = lhs.y <= rhs, z = lhs.z <= rhs };
		}

		public static implicit operator float3(Vector3 v)
		{
			return new float3(v.x, v.y, v.z);
		}

		public static implicit operator Vector3(float3 v)
		{
			return new Vector3(v.x, v.y, v.z);
		}
	}
}
