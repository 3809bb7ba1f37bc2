/*
 * Tracker callback given a block's old and new types plus change origin.
 */
using Welremex;

namespace BlockEntities
{
	public interface IChangedWithType
	{
		void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew);
	}
}
