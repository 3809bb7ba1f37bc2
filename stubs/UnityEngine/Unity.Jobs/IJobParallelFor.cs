// Stand-in for Unity's Unity.Jobs.IJobParallelFor: a job that runs once for every index of a range.
namespace Unity.Jobs
{
	public interface IJobParallelFor
	{
		void Execute(int index);
	}
}
