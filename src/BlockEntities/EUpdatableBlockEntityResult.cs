/*
 * Outcomes an updatable block entity returns from each update.
 */
namespace BlockEntities
{
	public enum EUpdatableBlockEntityResult : byte
	{
		StopUpdating,
		KeepUpdating,
		StopTracking,
		RemoveBlock
	}
}
