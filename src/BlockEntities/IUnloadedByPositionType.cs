/*
 * Unload callback that also receives the block's type index.
 */
using Welremex;

namespace BlockEntities
{
	public interface IUnloadedByPositionType
	{
		void OnUnloadedPositionType(Chunk chunk, Vector3Int blockPosition, ushort type);
	}
}
