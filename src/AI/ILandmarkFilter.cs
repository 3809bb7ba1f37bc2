/*
 * Contract for code that narrows a chunk's sorted list of plausible landmarks, given a caller
 * context.
 */
using Unity.Mathematics;
using Welremex.Collections.Native;

namespace AI
{
	public interface ILandmarkFilter
	{
		void CheckLandmarks(int3 chunkPos, object context, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks);
	}
}
