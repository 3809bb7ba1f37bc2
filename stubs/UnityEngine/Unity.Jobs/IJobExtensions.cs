// Stand-in for Unity's Unity.Jobs.IJobExtensions: scheduling and running an IJob; the job is a copy taken when it is scheduled.
namespace Unity.Jobs
{
	public static class IJobExtensions
	{
		public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default(JobHandle)) where T : struct, IJob
		{
			return JobHandle.Schedule(() => jobData.Execute(), dependsOn);
		}
	}
}
