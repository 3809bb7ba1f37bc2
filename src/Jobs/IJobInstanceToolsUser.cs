/*
 * Returns a job's JobInstanceTools by reference, so callers change it in place.
 */
namespace Jobs
{
	public interface IJobInstanceToolsUser
	{
		ref JobInstanceTools GetJobInstanceTools();

		ToolSet GetClientShownToolSet();
	}
}
