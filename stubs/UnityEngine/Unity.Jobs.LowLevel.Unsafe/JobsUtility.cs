// Stand-in for Unity's Unity.Jobs.LowLevel.Unsafe.JobsUtility: the number of job worker threads, one fewer than the processors by default.
using System;

namespace Unity.Jobs.LowLevel.Unsafe
{
	public static class JobsUtility
	{
		private static int s_JobWorkerCount = JobWorkerMaximumCount;

		public static int JobWorkerMaximumCount
		{
			get
			{
				return Math.Max(1, Environment.ProcessorCount - 1);
			}
		}

		public static int JobWorkerCount
		{
			get
			{
				return s_JobWorkerCount;
			}
			set
			{
				s_JobWorkerCount = Math.Clamp(value, 0, JobWorkerMaximumCount);
			}
		}

		public static void ResetJobWorkerCount()
		{
			s_JobWorkerCount = JobWorkerMaximumCount;
		}
	}
}
