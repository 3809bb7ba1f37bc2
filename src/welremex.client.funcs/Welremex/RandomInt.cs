using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Welremex
{
	/// <summary>
	/// The random number generator , generates a uint each time State is updated. 
	/// When used as is, it is fully deterministic.
	/// This struct is mutable, so a copy/new instance has to be created every time new randomness is needed in any case.
	/// </summary>
	/// <seealso href="https://www.jstatsoft.org/article/view/v008i14/0994">XorShift Paper</seealso>
	public struct RandomInt
	{
		public uint State;

		public RandomInt(uint state)
		{
			State = state;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public uint Next()
		{
			uint x = State;
			x ^= x << 13;
			x ^= x >> 17;
			x ^= x << 5;
			State = x;
			return x;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool NextBool()
		{
			return (Next() & 0x80000000) != 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public uint Range(uint exclusiveMax)
		{
			return Next() % exclusiveMax;
		}

		/// <summary>
		/// Creates a random float between 0.0 and 1.0.
		/// If you can, use this instead of <see cref="NextFloat()"/> for your convenience.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[SuppressMessage("ReSharper", "PossibleInvalidOperationException", Justification = "Unsafe code is fine")]
		public unsafe float NextFloatAbs()
		{
			float result = default;
			uint exponent = (Next() & 0xFFFFFE00u) >> 9 | 0x3F800000u;
			*(uint*)&result = exponent;
			return result - 1f;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float NextFloatAbs(float max)
		{
			return NextFloatAbs() * max;
		}

		/// <summary>
		/// Creates a random float between -1f and 1f.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[SuppressMessage("ReSharper", "PossibleInvalidOperationException", Justification = "Unsafe code is fine")]
		public unsafe float NextFloat()
		{
			float result = default;
			int* f = (int*)&result;
			*f = (int)((Next() & 0xFFFFFE00u) >> 9 | 0x40000000u);
			return result - 3f;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float NextFloat(float min, float max)
		{
			return min + ((max - min)*NextFloatAbs());
		}
	}
}
