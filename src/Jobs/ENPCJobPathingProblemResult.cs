/*
 * A job's answer to a pathing failure: show the error or retry elsewhere.
 */
namespace Jobs
{
	public enum ENPCJobPathingProblemResult : byte
	{
		ShowPathError,
		QuickRetryNewLocation
	}
}
