/*
 * Orders ushort keys ascending for the plausible-landmark sorted lists.
 */
using Welremex.Collections.Native;

namespace AI
{
	public struct LandmarkSorter : IUnsafeComparer<ushort>
	{
		public int Compare(ref ushort a, ref ushort b)
		{
			return a.CompareTo(b);
		}
	}
}
