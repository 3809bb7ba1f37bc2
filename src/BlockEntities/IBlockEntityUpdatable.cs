/*
 * Periodic block entity: gives its first update time, then each update returns next time.
 */
using Welremex;

namespace BlockEntities
{
	public interface IBlockEntityUpdatable : IBlockEntity
	{
		ServerTimeStamp GetFirstUpdate();

		EUpdatableBlockEntityResult OnEntityUpdate(Chunk chunk, Vector3Int blockPosition, ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate);
	}
}
