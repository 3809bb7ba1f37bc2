/*
 * Overlap is allowed only when every flag of source is also set in allowed.
 */
using Shared;

namespace Jobs
{
	public static class AreaOverlap
	{
		public static bool IsAllowed(EAreaOverlapType allowed, EAreaOverlapType source)
		{
			return (allowed & source) == source;
		}
	}
}
