// Stand-in for Unity's Unity.Profiling.LowLevel.Unsafe.ProfilerUnsafeUtility: the timestamp, in Stopwatch ticks.
using System.Diagnostics;

namespace Unity.Profiling.LowLevel.Unsafe
{
	public static class ProfilerUnsafeUtility
	{
		public static long Timestamp
		{
			get
			{
				return Stopwatch.GetTimestamp();
			}
		}
	}
}
