/*
 * Pairs a job position with whether the NPC may stand offset from it.
 */
using Welremex;

namespace Jobs
{
	public struct JobLocation
	{
		public Vector3Int Location;
		public bool AllowStandingAtOffset;

		public JobLocation(Vector3Int location, bool allowStandingAtOffset)
		{
			Location = location;
			AllowStandingAtOffset = allowStandingAtOffset;
		}
	}
}
