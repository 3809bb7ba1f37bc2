// Stand-in for Unity's Unity.Jobs.IJobParallelForExtensions: scheduling an IJobParallelFor in batches over at most JobsUtility.JobWorkerCount + 1 threads, each batch on its own copy of the job.
using System;
using System.Threading.Tasks;
using Unity.Jobs.LowLevel.Unsafe;

namespace Unity.Jobs
{
	public static class IJobParallelForExtensions
	{
		public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default(JobHandle)) where T : struct, IJobParallelFor
		{
			int batchSize = Math.Max(1, innerloopBatchCount);
			int batchCount = (arrayLength + batchSize - 1) / batchSize;
			return JobHandle.Schedule(() =>
			{
				ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = JobsUtility.JobWorkerCount + 1 };
				Parallel.For(0, batchCount, options, batch =>
				{
					T copy = jobData;
					int end = Math.Min(arrayLength, (batch + 1) * batchSize);
					for (int index = batch * batchSize; index < end; index++)
					{
						copy.Execute(index);
					}
				});
			}, dependsOn);
		}
	}
}
