// Stand-in for Unity's UnityEngine.Profiling.Profiler: memory figures, taken from the .NET garbage collector and process.
using System;
using System.Diagnostics;

namespace UnityEngine.Profiling
{
	public static class Profiler
	{
		public static long GetMonoUsedSizeLong()
		{
			return GC.GetTotalMemory(false);
		}

		public static long GetMonoHeapSizeLong()
		{
			return GC.GetGCMemoryInfo().HeapSizeBytes;
		}

		public static long GetTotalAllocatedMemoryLong()
		{
			return GC.GetTotalMemory(false);
		}

		public static long GetTotalReservedMemoryLong()
		{
			using (Process process = Process.GetCurrentProcess())
			{
				return process.WorkingSet64;
			}
		}
	}
}
