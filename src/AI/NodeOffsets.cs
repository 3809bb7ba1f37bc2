/*
 * Stores Vector3Byte offsets as three consecutive signed bytes per index, so index 2 occupies
 * bytes 6, 7 and 8.
 */
using Welremex;

namespace AI
{
	public unsafe partial struct NodeOffsets
	{
		public void SetAt(int index, Vector3Byte offset)
		{
			array[index * 3] = (sbyte)offset.x;
			array[index * 3 + 1] = (sbyte)offset.y;
			array[index * 3 + 2] = (sbyte)offset.z;
		}

		public Vector3Byte GetAt(int index)
		{
			return new Vector3Byte(array[index * 3], array[index * 3 + 1], array[index * 3 + 2]);
		}
	}
}
