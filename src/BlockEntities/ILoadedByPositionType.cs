/*
 * Load callback that also receives the block's type index.
 */
using Welremex;

namespace BlockEntities
{
	public interface ILoadedByPositionType
	{
		void OnLoadedPositionType(Chunk chunk, Vector3Int blockPosition, ushort type);
	}
}
