/*
 * Tracker callback given a chunk and block position on unload.
 */
using Welremex;

namespace BlockEntities
{
	public interface IUnloadedByPosition
	{
		void OnUnloadedPosition(Chunk chunk, Vector3Int blockPosition);
	}
}
