/*
 * Provides equality, a hash and an ordering for int3 keys. The hash XORs each component times its
 * own fixed multiplier. Compare orders by x, then y, then z, which is the ordering BinarySearch
 * and QuickSort rely on.
 */
using Unity.Mathematics;

namespace Welremex.Collections.Native
{
	public struct UnsafeInt3Hasher : IUnsafeHashing<int3>, IUnsafeComparer<int3>
	{
		public bool Equals(ref int3 a, ref int3 b)
		{
			return a.x == b.x && a.y == b.y && a.z == b.z;
		}

		public int GetHashCode(ref int3 key)
		{
			return (key.x * 73856093) ^ (key.y * 19349663) ^ (key.z * 83492791);
		}

		public int Compare(ref int3 a, ref int3 b)
		{
			if (a.x != b.x)
			{
				return a.x < b.x ? -1 : 1;
			}
			if (a.y != b.y)
			{
				return a.y < b.y ? -1 : 1;
			}
			if (a.z != b.z)
			{
				return a.z < b.z ? -1 : 1;
			}
			return 0;
		}
	}
}
