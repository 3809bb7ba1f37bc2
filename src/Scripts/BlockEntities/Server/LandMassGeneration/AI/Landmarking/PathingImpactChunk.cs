/*
 * Stores one chunk's pathing impact values as run-length encoded runs, plus a list of landmark
 * locations keyed by chunk-local index. A chunk that is entirely one impact needs no runs and
 * keeps that value in PathingImpactAllSame, which every reader checks first. Readers either look
 * up a single index by walking the runs or expand the runs into bit arrays for air and untouchable
 * solid. The native containers are persistent allocations released by Dispose.
 */
namespace AI
{
    using Welremex;
    using Welremex.Collections.Native;
    using System.Runtime.CompilerServices;
    using Math = Welremex.Math;

    public struct PathingImpactChunk
    {
        public UnsafeNativeArray<PathingImpactRLE, UnsafePersistentAllocator> RLEData;
        public UnsafeNativeList<LandmarkLocation, UnsafePersistentAllocator> Landmarks;
        public byte NeighbourCount;
        /// <summary>
        /// Zero means the chunk is mixed and RLEData holds the runs; any other value is the impact
        /// plus one, so a stored 1 means impact value 0 everywhere.
        /// </summary>
        public byte PathingImpactAllSame;
        public bool IsAllSameValue => PathingImpactAllSame > 0;
        public ItemTypes.EPathingImpact SameValue => (ItemTypes.EPathingImpact)(PathingImpactAllSame - 1);

        public bool TryGetLandmark(ushort localIndex, out LandmarkType type)
        {
            // Linear scan that returns the first landmark whose local index matches; with no
            // landmarks it returns false and the default type.
            for (int i = 0; i < Landmarks.Count; i++)
            {
                ref LandmarkLocation location = ref Landmarks.GetRef(i);
                if (location.ChunkLocalIndex == localIndex)
                {
                    type = location.Type;
                    return true;
                }
            }
            type = default(LandmarkType);
            return false;
        }

        public ItemTypes.EPathingImpact GetPathingImpactAt(int index)
        {
            if (IsAllSameValue) return SameValue;
            // Subtracts each run's length until the index goes negative. With runs (X,3),(Y,5),
            // index 4 becomes 1 and then -4, so Y is returned. Indices past the sum of all run
            // lengths fall through to AsAir.
            for (int i = 0; i < RLEData.Length; i++)
            {
                ref PathingImpactRLE rle = ref RLEData.GetRef(i);
                index -= rle.Length;
                if (index < 0)
                {
                    return rle.PathingImpact;
                }
            }
            return ItemTypes.EPathingImpact.AsAir;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Decompress(ref UnsafeNativeBitArray32<UnsafePersistentAllocator> airs)
        {
            if (IsAllSameValue)
            {
                airs.SetAll(SameValue == ItemTypes.EPathingImpact.AsAir);
                return;
            }

            // The bits are cleared first because only air runs are written. The index advances
            // over every run, air or not, so bit positions match the ones GetPathingImpactAt
            // resolves.
            airs.SetAll(false);
            uint index = 0;
            for (int i = 0; i < RLEData.Length; i++)
            {
                ref PathingImpactRLE rle = ref RLEData.GetRef(i);
                if (rle.PathingImpact == ItemTypes.EPathingImpact.AsAir)
                {
                    airs.SetBitsRow(index, true, rle.Length);
                }
                index += rle.Length;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Decompress(ref UnsafeNativeBitArray32<UnsafePersistentAllocator> airs, ref UnsafeNativeBitArray32<UnsafePersistentAllocator> untouchables)
        {
            if (IsAllSameValue)
            {
                airs.SetAll(SameValue == ItemTypes.EPathingImpact.AsAir);
                untouchables.SetAll(SameValue == ItemTypes.EPathingImpact.AsUntouchableSolid);
                return;
            }

            // This is the same walk as the single-array overload, with untouchable solid runs
            // written to the second array; runs of any other impact leave both arrays clear.
            airs.SetAll(false);
            untouchables.SetAll(false);
            uint index = 0;
            for (int i = 0; i < RLEData.Length; i++)
            {
                ref PathingImpactRLE rle = ref RLEData.GetRef(i);
                if (rle.PathingImpact == ItemTypes.EPathingImpact.AsAir)
                {
                    airs.SetBitsRow(index, true, rle.Length);
                }
                else if (rle.PathingImpact == ItemTypes.EPathingImpact.AsUntouchableSolid)
                {
                    untouchables.SetBitsRow(index, true, rle.Length);
                }
                index += rle.Length;
            }
        }

        public void Dispose()
        {
            RLEData.Dispose();
            Landmarks.Dispose();
        }

        public struct PathingImpactRLE
        {
            public PathingImpactRLE(ItemTypes.EPathingImpact pathingImpact, ushort length)
            {
                PathingImpact = pathingImpact;
                Length = length;
            }

            public ItemTypes.EPathingImpact PathingImpact;
            /// <summary>
            /// This is a ushort, so one run covers at most 65535 positions.
            /// </summary>
            public ushort Length;
        }
    }
}
