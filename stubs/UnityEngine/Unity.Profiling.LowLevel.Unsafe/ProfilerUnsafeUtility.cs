// Stand-in for Unity's Unity.Profiling.LowLevel.Unsafe.ProfilerUnsafeUtility: the timestamp, in Stopwatch ticks.
using System.Diagnostics;

namespace Unity.Profiling.LowLevel.Unsafe
{
	public static class ProfilerUnsafeUtility
	{
		public struct TimestampConversionRatio
		{
			public long Numerator;
			public long Denominator;
		}

		public static long Timestamp
		{
			get
			{
				return Stopwatch.GetTimestamp();
			}
		}

		public static TimestampConversionRatio TimestampToNanosecondsConversionRatio
		{
			get
			{
				return new TimestampConversionRatio { Numerator = 1000000000L, Denominator = Stopwatch.Frequency };
			}
		}
	}
}
