// Stand-in for Unity's Unity.Mathematics.math: the functions this server calls.
using System;
using System.Numerics;

namespace Unity.Mathematics
{
	public static class math
	{
		public static float dot(float3 x, float3 y)
		{
			return x.x * y.x + x.y * y.y + x.z * y.z;
		}

		public static float3 select(float3 falseValue, float3 trueValue, bool3 test)
		{
			return new float3(test.x ? trueValue.x : falseValue.x, test.y ? trueValue.y : falseValue.y, test.z ? trueValue.z : falseValue.z);
		}

		public static float rcp(float x)
		{
			return 1.0f / x;
		}

		public static float length(float3 x)
		{
			return (float)Math.Sqrt(dot(x, x));
		}

		public static int tzcnt(uint x)
		{
			return x == 0 ? 32 : BitOperations.TrailingZeroCount(x);
		}
	}
}
