/*
 * Links a start position to a landmark's chunk-local location and type. When no explicit start is
 * given, the landmark's own location also serves as the start, so the connection begins and ends
 * on the landmark block.
 */
using Welremex;

namespace AI
{
	public struct LandmarkConnection
	{
		public Vector3Byte Start;

		public Vector3Byte Location;

		public LandmarkType Type;

		public LandmarkConnection(Vector3Byte start, Vector3Byte location, LandmarkType type)
		{
			Start = start;
			Location = location;
			Type = type;
		}

		public LandmarkConnection(LandmarkLocation landmark)
		{
			Location = new Vector3Byte(landmark.ChunkLocalIndex);
			Start = Location;
			Type = landmark.Type;
		}

		public LandmarkConnection(LandmarkLocation landmark, Vector3Byte start)
		{
			Start = start;
			Location = new Vector3Byte(landmark.ChunkLocalIndex);
			Type = landmark.Type;
		}
	}
}
