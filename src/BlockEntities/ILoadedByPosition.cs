/*
 * Tracker callback given a chunk and block position on load.
 */
using Welremex;

namespace BlockEntities
{
	public interface ILoadedByPosition
	{
		void OnLoadedPosition(Chunk chunk, Vector3Int blockPosition);
	}
}
