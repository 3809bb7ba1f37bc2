// Stand-in for Unity's Unity.Mathematics.Random: a xorshift32 pseudo-random generator held in a struct.
using System;

namespace Unity.Mathematics
{
	public struct Random
	{
		public uint state;

		public Random(uint seed)
		{
			state = 0;
			InitState(seed);
		}

		private void InitState(uint seed)
		{
			// A zero seed is swapped for a fixed nonzero one here, while Unity rejects a zero seed
			// when its checks are on.
			state = seed == 0 ? 0x6E624EB7u : seed;
			NextState();
		}

		public bool NextBool()
		{
			return (NextState() & 1) == 1;
		}

		public int NextInt(int min, int max)
		{
			uint range = (uint)(max - min);
			return (int)(((ulong)NextState() * range) >> 32) + min;
		}

		public uint NextUInt()
		{
			return NextState() - 1u;
		}

		public float NextFloat()
		{
			return math.asfloat(0x3F800000u | (NextState() >> 9)) - 1f;
		}

		public float NextFloat(float max)
		{
			return NextFloat() * max;
		}

		public float NextFloat(float min, float max)
		{
			return NextFloat() * (max - min) + min;
		}

		public float2 NextFloat2()
		{
			return new float2(NextFloat(), NextFloat());
		}

		public float2 NextFloat2(float2 min, float2 max)
		{
			return NextFloat2() * (max - min) + min;
		}

		private float4 NextFloat4()
		{
			return new float4(NextFloat(), NextFloat(), NextFloat(), NextFloat());
		}

		public float4 NextFloat4(float4 max)
		{
			return NextFloat4() * max;
		}

		private uint NextState()
		{
			uint previous = state;
			state ^= state << 13;
			state ^= state >> 17;
			state ^= state << 5;
			return previous;
		}
	}
}
