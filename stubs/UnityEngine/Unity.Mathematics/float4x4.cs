// Stand-in for Unity's Unity.Mathematics.float4x4: the members this server calls.
using UnityEngine;

namespace Unity.Mathematics
{
	public struct float4x4
	{
		public float4 c0;
		public float4 c1;
		public float4 c2;
		public float4 c3;

		public static implicit operator float4x4(Matrix4x4 m)
		{
			return new float4x4
			{
				c0 = new float4 { x = m.m00, y = m.m10, z = m.m20, w = m.m30 },
				c1 = new float4 { x = m.m01, y = m.m11, z = m.m21, w = m.m31 },
				c2 = new float4 { x = m.m02, y = m.m12, z = m.m22, w = m.m32 },
				c3 = new float4 { x = m.m03, y = m.m13, z = m.m23, w = m.m33 }
			};
		}
	}
}
