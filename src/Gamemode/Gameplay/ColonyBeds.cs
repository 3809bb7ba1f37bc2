/*
 * Tracks a colony's beds, grouped into 64-block cubic regions, with a used flag for each bed. Each
 * position is split into a region corner (low six bits cleared) and a byte offset within that
 * region. BedChunks is a sorted map from corner to BedChunk, and each BedChunk holds a sorted map
 * from offset to used flag plus a count of used beds. Add and Remove keep the map and BedCount
 * current, and the use-state methods flip flags. FilterToUnused and TryClaimClosestUnused read the
 * map to pick free beds; the claim method also resolves Bed entities through World.
 */
using BlockEntities;
using static BlockEntities.Implementations.BedTracker;
using static ModLoader;
using Welremex;
using Welremex.Collections;
using Welremex.Threading;
using System.Collections.Generic;
using AI;
using Welremex.Collections.Native;

public class ColonyBeds
{
    public Colony Owner { get; }
    /// <summary>
    /// Counts distinct beds across all regions: Add raises it only for a new position, and Remove
    /// lowers it only when the position was found.
    /// </summary>
    public int BedCount {get; private set;}
    
    /// <summary>
    /// ANDing with -64 clears the low six bits, which rounds down to a multiple of 64 even for
    /// negatives: 130 becomes 128 and -1 becomes -64.
    /// </summary>
    private const int CORNER_MASK_LOCAL = -64;
    private const int CORNER_WIDTH = 64;

    /// <summary>
    /// BedChunk is a struct, so the methods below reach stored entries by ref (GetValueAtIndexRef,
    /// ValsRaw) so that UsedBeds and flag changes land in the map entry itself.
    /// </summary>
    public struct BedChunk
    {
        public readonly Welremex.Collections.SortedList<Vector3Byte, bool> Beds;
        /// <summary>
        /// Equals the number of true flags in Beds, kept in step by TrySetUseState, Remove and
        /// TryClaimClosestUnused.
        /// </summary>
        public int UsedBeds;
        public ReadWriteSpinLock Lock;

        /// <summary>
        /// An empty Beds also reads as all used, since 0 equals 0.
        /// </summary>
        public bool AllUsed => UsedBeds == Beds.Count;

        public BedChunk(int capacity)
        {
            UsedBeds = 0;
            Beds = new Welremex.Collections.SortedList<Vector3Byte, bool>(capacity);
            Lock = new ReadWriteSpinLock();
        }

        /// <param name="position">in chunk local</param>
        public bool TryGetState(Vector3Byte position, out bool state)
        {
            Lock.EnterReader();

            try
            {
                return Beds.TryGetValue(position, out state);
            }
            finally
            {
                Lock.ExitReader();
            }
        }

        /// <param name="position">in chunk local</param>
        /// <returns>true if the internal state was changed</returns>
        public bool TrySetUseState(Vector3Byte position, bool state)
        {
            Lock.EnterWriter();

            try
            {
                // An unknown position, or a flag that already holds the requested state, leaves
                // everything unchanged and returns false.
                if (Beds.Contains(position, out var index))
                {
                    var prev = Beds.GetValueAtIndex(index);
                    if (prev != state)
                    {
                        // Turning a flag from false to true adds one used bed, and turning it from
                        // true to false removes one.
                        var newUsed = UsedBeds + (prev ? -1 : 1);
                        UsedBeds = newUsed;
                        Beds.SetValueAtIndex(index, state);
                        return true;
                    }
                }

                return false;
            }
            finally
            {
                Lock.ExitWriter();
            }
        }

        /// <param name="position">in chunk local</param>
        /// <returns>true when this was the first unique</returns>
        public bool Add(Vector3Byte position)
        {
            // New beds start unused; a position already present keeps its flag.
            return Beds.AddIfUnique(position, false);
        }

        /// <param name="position">in chunk local</param>
        /// <returns>true when was found</returns>
        public bool Remove(Vector3Byte position)
        {
            if (Beds.Contains(position, out var index))
            {
                // Removing a bed that was in use also lowers UsedBeds, so AllUsed stays correct.
                if (Beds.GetValueAtIndex(index))
                    UsedBeds--;
                Beds.RemoveAt(index);
                return true;
            }

            return false;
        }
    }
    
    // one per 64^3 chunk.
    // if one is missing the bed doesn't exist... yet
    public Welremex.Collections.SortedList<Vector3Int, BedChunk> BedChunks = new(20);

    public ColonyBeds(Colony owner)
    {
        Owner = owner;
    }

    /// <summary>
    /// Narrows plausibleLandmarks in place to landmarks whose location is a registered, unused bed
    /// in the region containing chunk; every other entry is removed.
    /// </summary>
    public void FilterToUnused(Vector3Int chunk, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks)
    {
        var key = ToChunkCorner(chunk);

        // No region means no beds there, so no landmark can qualify.
        if (!BedChunks.Contains(key, out var index))
        {
            plausibleLandmarks.Clear();
            return;
        }
        
        ref var bedMap = ref BedChunks.GetValueAtIndexRef(index);

        if (bedMap.AllUsed)
        {
            plausibleLandmarks.Clear();
            return;
        }

        // Iterates backwards so that RemoveAt does not shift entries still to be visited.
        for (var i = plausibleLandmarks.Count - 1; i >= 0; i--)
        {
            ref var pos = ref plausibleLandmarks.GetValueAtIndex(ref i).Landmark.Location;
            if (!pos.IsInBounds)
            {
                Log.WriteWarning($"Expected bed to be inbounds; have we got a bed that is marked as solid, that landmarked in the neighbouring chunk? @ {pos}, stand @ {plausibleLandmarks.GetValueAtIndex(i).Landmark.Start} in chunk {chunk}");
                plausibleLandmarks.RemoveAt(i);
                continue;
            }

            // The landmark location is relative to chunk, so it is converted to world coordinates
            // and then to an offset within the region key.
            var posWorld = pos.ToWorld(chunk);
            var posLocal = posWorld.ToChunkLocal(key);
            
            // filter to unused

            if (bedMap.TryGetState(posLocal, out var localPosIsUsed))
            {
                if (localPosIsUsed) // remove
                {
                    plausibleLandmarks.RemoveAt(i);
                }
            }
            else{
                // Landmarks that are not registered beds are dropped as well.
                plausibleLandmarks.RemoveAt(i);
            }
        }
    }

    public bool TrySetUseState(Vector3Int blockPosition, bool state)
    {
        var key = ToChunkCorner(blockPosition);
        var localPosition = blockPosition.ToChunkLocal(key);

        // Returns false when the region is missing or when the flag already had that state.
        return BedChunks.Contains(key, out var index) && BedChunks.ValsRaw[index].TrySetUseState(localPosition, state);
    }
    
    /// <summary>
    /// Same lookup as TrySetUseState, with the result discarded.
    /// </summary>
    public void SetUseState(Vector3Int blockPosition, bool state)
    {
        var key = ToChunkCorner(blockPosition);
        var localPosition = blockPosition.ToChunkLocal(key);

        if (BedChunks.Contains(key, out var index)) 
            BedChunks.ValsRaw[index].TrySetUseState(localPosition, state);
    }

    public void Add(Vector3Int blockPosition)
    {
        var key = ToChunkCorner(blockPosition);
        var localPosition = blockPosition.ToChunkLocal(key);

        // When the region is missing, the index from the failed Contains is passed to
        // BedChunks.Add as the slot for the new region.
        if (BedChunks.Contains(key, out var index))
        {
            if (BedChunks.ValsRaw[index].Add(localPosition))
                BedCount += 1;
        }
        else
        {
            var value = new BedChunk(10);
            value.Add(localPosition);
            BedChunks.Add(key, value, index);
            
            BedCount += 1;
        }
    }

    public void Remove(Vector3Int blockPosition)
    {
        var key = ToChunkCorner(blockPosition);
        var localPosition = blockPosition.ToChunkLocal(key);

        if (BedChunks.Contains(key, out var index))
        {
            ref var beds = ref BedChunks.ValsRaw[index];
            if (beds.Remove(localPosition))
            {
                BedCount -= 1;
                // An emptied region is dropped, so lookups treat it as absent.
                if (beds.Beds.Count == 0)
                    BedChunks.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Reusable lists of (distance, region index) pairs; the resetter clears each list as it is
    /// returned.
    /// </summary>
    private static ThreadedObjectPool<List<(int distance, int index)>> ClosestChunksPool = new(constructor:null, maxCapacity:30, resetter: list => list.Clear());
    
    /// <summary>
    /// Finds the unused bed with the smallest Manhattan distance to position, marks it used and
    /// returns it with its world position. It returns false if no region is in range or no unused
    /// bed resolves to a Bed entity.
    /// </summary>
    public bool TryClaimClosestUnused(
        Vector3Int position, out Vector3Int bedPosition, out Bed bed,
        int boxradius = 200)
    {
        bedPosition = Vector3Int.zero;
        bed = null;
        
        if (BedChunks.Count == 0)
            return false;
        
        var closestChunksAndTheirDistance = ClosestChunksPool.Get();

        // With position (0,0,0) and the default radius of 200, the corners run from -256 to 192 on
        // each axis, giving 8 steps per axis.
        var lowerWorld = position - boxradius;
        var upperWorld = position + boxradius;

        var boxStart = ToChunkCorner(lowerWorld);
        var boxEnd = ToChunkCorner(upperWorld);

        for (var x = boxStart.x; x <= boxEnd.x; x += 64)
            for (var y = boxStart.y; y <= boxEnd.y; y += 64)
                for (var z = boxStart.z; z <= boxEnd.z; z += 64)
                {
                    var vector = new Vector3Int(x, y, z);
                    if (BedChunks.Contains(vector, out var index))
                    {
                        // The Manhattan distance to the nearest point of the region cube is a
                        // lower bound for every bed inside it.
                        var closestPosInBox = ClosestPositionInRegionBox(position, vector);
                        var distance = (closestPosInBox - position).SumAbs;
                        closestChunksAndTheirDistance.Add((distance, index));
                    }
                }

        // Regions are sorted ascending by that lower bound.
        closestChunksAndTheirDistance.Sort((pairA, pairB) => pairA.distance.CompareTo(pairB.distance));

        var best = int.MaxValue;
        foreach (var (distanceToChunk, chunkIndex) in closestChunksAndTheirDistance)
        {
            // No later region can hold a closer bed, so the best candidate found so far is claimed
            // through SetUseState.
            if (distanceToChunk >= best)
            {
                ClosestChunksPool.Return(closestChunksAndTheirDistance);
                SetUseState(bedPosition, true);
                return true;
            }
            
            ref var chunkBeds = ref BedChunks.GetValueAtIndexRef(chunkIndex);
            
            if (chunkBeds.AllUsed) continue;
            
            // Taken as writer because a flag may be set inside the loop.
            chunkBeds.Lock.EnterWriter();

            try
            {
                var chunkPosition = BedChunks.GetKeyAtIndex(chunkIndex);

                for (var i = chunkBeds.Beds.Count - 1; i >= 0; i--)
                {
                    if (chunkBeds.Beds.GetValueAtIndex(i)) // is used
                        continue;

                    var pos = chunkBeds.Beds.GetKeyAtIndex(i);
                    var bedWorldPosition = pos.ToWorld(chunkPosition);
                    // Beds whose offset has a MinPartAbs greater than boxradius are skipped.
                    if ((bedWorldPosition - position).MinPartAbs > boxradius)
                        continue;
                    var bedDistance = (bedWorldPosition - position).SumAbs;

                    if (bedDistance >= best) continue;
                    var chunk = World.GetChunk(bedWorldPosition.ToChunk())?.GetEntities();
                    // A bed without a resolvable Bed entity is skipped, and the current candidate
                    // is kept.
                    if (chunk == null || !chunk.TryGet(bedWorldPosition.ToChunkLocal(), out Bed foundBed))
                    {
                        Log.WriteWarning($"Failed to get bed entity");
                        continue;   // failed to find entity
                    }
                    bed = foundBed;
                    bedPosition = bedWorldPosition;

                    best = bedDistance;
                    // A distance of 0, or one equal to this region's lower bound, cannot be
                    // beaten. For position (10,0,0) and region x=64 the bound is 54, so a bed at
                    // (64,0,0) is claimed at once under the lock.
                    if (best != 0 && best != distanceToChunk)
                        continue;

                    chunkBeds.Beds.SetValueAtIndex(i, true);
                    chunkBeds.UsedBeds += 1;

                    ClosestChunksPool.Return(closestChunksAndTheirDistance);
                    return true;
                }
            }
            finally
            {
                chunkBeds.Lock.ExitWriter();
            }
        }

        // All regions were checked; if a candidate was found, it is claimed.
        ClosestChunksPool.Return(closestChunksAndTheirDistance);

        if (bed != null)
        {
            SetUseState(bedPosition, true);
            return true;
        }

        return false;
    }

    public delegate void ForeachBedPositionDelegate<TData>(Vector3Int position, bool bedIsUsed, ref TData data);

    /// <summary>
    /// Visits regions in sorted order and each region's beds in sorted order, passing world
    /// position and used flag; data is passed by ref so the callback can accumulate results.
    /// </summary>
    public void ForeachBedPosition<TData>(ForeachBedPositionDelegate<TData> foreachInstance, ref TData data)
    {
        for (var i = 0; i < BedChunks.Count; i++)
        {
            var chunkKey = BedChunks.GetKeyAtIndex(i);
            var chunk = BedChunks.GetValueAtIndex(i);
            var beds = chunk.Beds;

            for (var j = 0; j < beds.Count; j++)
            {
                var localPos = beds.GetKeyAtIndex(j);
                var worldPos = localPos.ToWorld(chunkKey);

                foreachInstance(worldPos, beds.GetValueAtIndex(j), ref data);
            }
        }
    }

    public delegate void ForeachBedInstanceDelegate<TData>(Vector3Int position, bool bedIsUsed, Bed typeInstance, ref TData data);

    /// <summary>
    /// Same traversal as ForeachBedPosition, but beds whose Bed entity cannot be found are skipped.
    /// </summary>
    public void ForeachBedInstance<TData>(ForeachBedInstanceDelegate<TData> foreachInstance, ref TData data)
    {
        for (var i = 0; i < BedChunks.Count; i++)
        {
            var chunkKey = BedChunks.GetKeyAtIndex(i);
            var chunk = BedChunks.GetValueAtIndex(i);
            var beds = chunk.Beds;

            for (var j = 0; j < beds.Count; j++)
            {
                var localPos = beds.GetKeyAtIndex(j);
                var worldPos = localPos.ToWorld(chunkKey);

                var entityChunk = World.GetChunk(worldPos.ToChunk())?.GetEntities();
                if (entityChunk == null || !entityChunk.TryGet(worldPos.ToChunkLocal(), out Bed bed))
                    continue;

                foreachInstance(worldPos, beds.GetValueAtIndex(j), bed, ref data);
            }
        }
    }

    public int GetBedCount()
    {
        return BedCount;
    }

    static Vector3Int ToChunkCorner(Vector3Int position)
    {
        return new Vector3Int
        {
            x = position.x & CORNER_MASK_LOCAL,
            y = position.y & CORNER_MASK_LOCAL,
            z = position.z & CORNER_MASK_LOCAL
        };
    }

    /// <summary>
    /// Clamps each axis into [region, region+63]: for x=200 and region x=128 the result is 191, and
    /// for x=10 and region x=64 it is 64.
    /// </summary>
    static Vector3Int ClosestPositionInRegionBox(Vector3Int position, Vector3Int region)
    {
        return new Vector3Int
        {
            x = position.x >= region.x ? Math.Min(position.x, region.x + CORNER_WIDTH - 1) : region.x,
            y = position.y >= region.y ? Math.Min(position.y, region.y + CORNER_WIDTH - 1) : region.y,
            z = position.z >= region.z ? Math.Min(position.z, region.z + CORNER_WIDTH - 1) : region.z
        };
    }
}
