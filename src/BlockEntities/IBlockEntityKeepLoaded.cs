/*
 * Serializable block entity that reports whether its chunk stays loaded.
 */
using Welremex;

namespace BlockEntities
{
	public interface IBlockEntityKeepLoaded : IBlockEntitySerializable
	{
		EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition);
	}
}
