/*
 * A landmark type placed at one chunk-local block index.
 */
namespace AI
{
	public struct LandmarkLocation
	{
		public LandmarkType Type;

		public ushort ChunkLocalIndex;

		public LandmarkLocation(LandmarkType type, ushort chunkLocalIndex)
		{
			Type = type;
			ChunkLocalIndex = chunkLocalIndex;
		}
	}
}
