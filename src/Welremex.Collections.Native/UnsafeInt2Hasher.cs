/*
 * Hashes int2 keys by XOR-ing each component times its own fixed multiplier; equality compares
 * both components.
 */
using Unity.Mathematics;

namespace Welremex.Collections.Native
{
	public struct UnsafeInt2Hasher : IUnsafeHashing<int2>
	{
		public bool Equals(ref int2 a, ref int2 b)
		{
			return a.x == b.x && a.y == b.y;
		}

		public int GetHashCode(ref int2 key)
		{
			return (key.x * 73856093) ^ (key.y * 19349663);
		}
	}
}
