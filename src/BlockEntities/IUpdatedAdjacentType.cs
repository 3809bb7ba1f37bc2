/*
 * Tracker callback receiving the data of an adjacent block update.
 */
namespace BlockEntities
{
	public interface IUpdatedAdjacentType
	{
		void OnUpdateAdjacent(AdjacentUpdateData data);
	}
}
