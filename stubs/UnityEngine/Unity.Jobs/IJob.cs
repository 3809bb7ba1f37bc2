// Stand-in for Unity's Unity.Jobs.IJob: a job that runs once.
namespace Unity.Jobs
{
	public interface IJob
	{
		void Execute();
	}
}
