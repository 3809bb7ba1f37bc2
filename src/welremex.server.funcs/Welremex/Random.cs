/*
 * Spreads calls over 64 System.Random instances, picked round-robin by an atomically incremented
 * counter, so callers on different threads usually reach different instances. Every method picks
 * one instance per call and forwards to it.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace Welremex
{
	/// <summary>
	/// Provides a random number generator for general use.
	/// Something to use if you haven't got a strong reason to create your own.
	/// </summary>
	public static class Random
	{
		private const int Size = 64;
		private static System.Random[] randoms;
		private static int index;

		static Random()
		{
			randoms = new System.Random[Size];
			// Only slot 0 uses the default seed; every other slot is seeded from its Next(), so
			// the whole set's output follows from that one seed.
			randoms[0] = new System.Random();
			for (int i = 1; i < Size; i++)
			{
				randoms[i] = new System.Random(randoms[0].Next());
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int Next()
		{
			// The uint cast keeps the slot non-negative once the counter wraps: int.MinValue
			// becomes 2147483648, and 2147483648 % 64 = 0.
			return randoms[(uint)Interlocked.Increment(ref index) % Size].Next();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int Next(int max)
		{
			return randoms[(uint)Interlocked.Increment(ref index) % Size].Next(max);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int Next(int min, int max)
		{
			return randoms[(uint)Interlocked.Increment(ref index) % Size].Next(min, max);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static long NextLong()
		{
			System.Random r = randoms[(uint)Interlocked.Increment(ref index) % Size];
			// Both halves come from the same instance, and since Next() is non-negative, bit 63
			// stays clear and the result is never negative.
			return ((long)r.Next() << 32) | (long)r.Next();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool NextBool()
		{
			// True when the value exceeds int.MaxValue >> 1 = 1073741823, which is roughly the
			// upper half of Next()'s range.
			return randoms[(uint)Interlocked.Increment(ref index) % Size].Next() > (int.MaxValue >> 1);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static double NextDouble()
		{
			return randoms[(uint)Interlocked.Increment(ref index) % Size].NextDouble();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static double NextDouble(double min, double max)
		{
			// Scales the [0, 1) sample onto the range; for example, min 2, max 6 and a sample of
			// 0.5 give 0.5 * 4 + 2 = 4.
			return (randoms[(uint)Interlocked.Increment(ref index) % Size].NextDouble() * (max - min)) + min;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float NextFloat()
		{
			return (float)randoms[(uint)Interlocked.Increment(ref index) % Size].NextDouble();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float NextFloat(float min, float max)
		{
			// The result is computed in double through NextDouble(min, max) and then narrowed to
			// float.
			return (float)NextDouble(min, max);
		}
	}
}
