/*
 * Adds the overlap kind an area is and the kinds it tolerates.
 */
using Shared;

namespace Jobs
{
	public interface IAreaJob2 : IAreaJob
	{
		EAreaOverlapType OverlapTypeSource { get; }

		EAreaOverlapType OverlapTypeAllowed { get; }
	}
}
