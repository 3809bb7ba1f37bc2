/*
 * Load callback receiving saved entity bytes for a block position.
 */
using Welremex;

namespace BlockEntities
{
	public interface ILoadedWithDataByPosition
	{
		void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ByteReader reader);
	}
}
