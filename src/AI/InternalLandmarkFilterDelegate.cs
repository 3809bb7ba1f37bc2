/*
 * Delegate form of a landmark filter that edits a chunk's plausible-landmark list in place.
 */
using Unity.Mathematics;
using Welremex.Collections.Native;

namespace AI
{
	public delegate void InternalLandmarkFilterDelegate(ref int3 chunk, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks);
}
