/*
 * Block entity writing its state into a byte builder, returning flags.
 */
using Welremex;

namespace BlockEntities
{
	public interface IBlockEntitySerializable : IBlockEntity
	{
		ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder);
	}
}
