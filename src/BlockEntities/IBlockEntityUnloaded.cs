/*
 * Block entity hook receiving its block position when unloaded.
 */
using Welremex;

namespace BlockEntities
{
	public interface IBlockEntityUnloaded : IBlockEntity
	{
		void OnUnloaded(Vector3Int blockPosition);
	}
}
