/*
 * Load callback with type and saved bytes; implementations here treat null reader as missing.
 */
using Welremex;

namespace BlockEntities
{
	public interface ILoadedWithDataByPositionType
	{
		void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader);
	}
}
