/*
 * Kinds of pathing failure a job is asked to react to.
 */
namespace Jobs
{
	public enum ENPCJobPathingProblemDescription : byte
	{
		NoPathToJob,
		NoPathToStockpile,
		JobLocationOccupied
	}
}
