/*
 * Squared distance between two positions; offsets (3, 0, 4) give 25, and smaller means nearer.
 */
using Welremex;

public static class ChunkSendPriority
{
	public static float Get(Vector3Int position, Vector3Int playerPosition)
	{
		float dx = position.x - playerPosition.x;
		float dy = position.y - playerPosition.y;
		float dz = position.z - playerPosition.z;
		return dx * dx + dy * dy + dz * dz;
	}
}
