/*
 * Indexes values of type T by integer world position, grouping positions into cubic regions whose
 * edge is a power of two. Each entry is stored under its offset inside its region. Adds, removes
 * and lookups mask the position to find the region in Regions, then use the low bits as the key in
 * that region's sorted list. Box queries and nearest searches call GetCheckRegions to collect the
 * non-empty regions that overlap a box, sorted by Manhattan distance from a center, and hand the
 * pooled list back when they finish. Regions stay in the dictionary after their last entry is
 * removed, and queries skip them by count.
 */
namespace BlockEntities.Helpers
{
    using System;
    using System.Collections.Generic;
    using AI;
    using Welremex;
    using Welremex.Collections;
    using Welremex.Collections.Native;
    using Welremex.Threading;
    using NetworkUI;
    using Random = System.Random;
    using Math = Welremex.Math;
    using System.Runtime.CompilerServices;


    public class InstanceTracker<T>
    {
        public int RegionShift { get; private set; }
        public int RegionSize { get; private set; }
        public int RegionMask { get; private set; }
        public int RegionMaskNegated { get; private set; }
        public Dictionary<Vector3Int, PositionRegion> Regions { get; private set; }
        /// <summary>
        /// The pool is static, so one pool is shared by every tracker with the same T. Lists start
        /// with capacity 20 and the pool is given a callback that clears a list. Every
        /// GetCheckRegions result comes from this pool, and each caller returns it before leaving.
        /// </summary>
        static ThreadedObjectPool<List<(int, PositionRegion)>> regionHeapPool = new ThreadedObjectPool<List<(int, PositionRegion)>>(
            static () => { return new List<(int, PositionRegion)>(20); },
            10,
            list => list.Clear());

        public InstanceTracker(int regionSizePow = 7)
        {
            Regions = new Dictionary<Vector3Int, PositionRegion>(10);
            RegionShift = regionSizePow;
            // The default power 7 gives RegionSize 128, RegionMask 127 and RegionMaskNegated ~127.
            // Masking with RegionMaskNegated rounds a coordinate down to its region corner even
            // when the coordinate is negative: -1 maps to region -128 with local offset 127.
            RegionSize = 1 << regionSizePow;
            RegionMask = RegionSize - 1;
            RegionMaskNegated = ~RegionMask;
        }

        public class PositionRegion
        {
            public Vector3Int RegionPosition { get; private set; }
            /// <summary>
            /// Keys are the position's low bits on each axis, cast to short, so two positions in
            /// the same region share a key only at the same offset.
            /// </summary>
            public Welremex.Collections.SortedList<Vector3Short, T> Positions { get; private set; }
            public int RegionMask { get; private set; }
            public int Count => Positions.Count;

            public PositionRegion(Vector3Int regionPosition, int RegionMask)
            {
                this.RegionMask = RegionMask;
                RegionPosition = regionPosition;
                Positions = new Welremex.Collections.SortedList<Vector3Short, T>(5);
            }

            public bool TryAdd(Vector3Int position, T instance)
            {
                Vector3Short key;
                // The masks keep only the in-region offset, so callers must reach this through the
                // region that contains position; the mask alone cannot tell regions apart.
                key.x = (short)(position.x & RegionMask);
                key.y = (short)(position.y & RegionMask);
                key.z = (short)(position.z & RegionMask);
                return Positions.AddIfUnique(key, instance);
            }

            public bool TryGetValue(Vector3Int position, out T instance)
            {
                Vector3Short key;
                key.x = (short)(position.x & RegionMask);
                key.y = (short)(position.y & RegionMask);
                key.z = (short)(position.z & RegionMask);
                return Positions.TryGetValue(key, out instance);
            }

            public bool TryRemove(Vector3Int position, out T instance)
            {
                Vector3Short key;
                key.x = (short)(position.x & RegionMask);
                key.y = (short)(position.y & RegionMask);
                key.z = (short)(position.z & RegionMask);
                // Contains yields the index so the value can be read before RemoveAt shifts later
                // entries.
                if (Positions.Contains(key, out int index))
                {
                    instance = Positions.GetValueAtIndex(index);
                    Positions.RemoveAt(index);
                    return true;
                }
                instance = default(T);
                return false;
            }

            public bool TryRemove(Vector3Int position)
            {
                Vector3Short key;
                key.x = (short)(position.x & RegionMask);
                key.y = (short)(position.y & RegionMask);
                key.z = (short)(position.z & RegionMask);
                if (Positions.Contains(key, out int index))
                {
                    Positions.RemoveAt(index);
                    return true;
                }
                return false;
            }
        }

        public delegate void ForeachInstance<TData>(Vector3Int position, T typeInstance, ref TData data);
        public delegate bool WhereCondition(Vector3Int position, T typeInstance);
        public delegate bool WhereConditionWithData<TData>(Vector3Int position, T typeInstance, ref TData data);



        #region Adjusters

        public bool TryAdd(Vector3Int position, T instance)
        {
            // GetRegion creates the region on first use, so an add never lacks a region.
            return GetRegion(position).TryAdd(position, instance);
        }

        public bool TryRemove(Vector3Int position, out T instance)
        {
            // instance is set to default up front because the short-circuit skips region.TryRemove
            // when no region exists, and an out parameter must be assigned on every path.
            instance = default(T);
            return TryGetRegion(position, out PositionRegion region) &&
                region.TryRemove(position, out instance);
        }

        public bool TryRemove(Vector3Int position)
        {
            return TryGetRegion(position, out PositionRegion region) &&
                region.TryRemove(position);
        }
        #endregion Adjusters

        #region Queries

        public bool TryGetValue(Vector3Int position, out T instance)
        {
            instance = default(T);
            return TryGetRegion(position, out PositionRegion region) && 
                region.TryGetValue(position, out instance);
        }


        /// <summary>
        /// Removes from plausibleLandmarks every entry that has no tracked instance at its world
        /// location, or whose instance fails filter; the rest are kept. Landmark locations are
        /// relative to chunk. In-bounds ones use the chunk's region, which is looked up at most
        /// once and only when first needed. Out-of-bounds ones look up their own region each time.
        /// </summary>
        public void FilterLandmarks<TContext>(Vector3Int chunk, TContext context, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks, Func<TContext, T, bool> filter)
        {
            PositionRegion chunkRegion = null;
            bool searchedForLocalRegion = false;

            // Walks from the end so that RemoveAt only shifts entries already visited.
            for (int i = plausibleLandmarks.Count - 1; i >= 0; i--)
            {
                ref Vector3Byte localLocation = ref plausibleLandmarks.GetValueAtIndex(i).Landmark.Location;

                Vector3Int worldLocation = localLocation.ToWorld(chunk);
                if (localLocation.IsInBounds)
                {
                    if (!searchedForLocalRegion)
                    {
                        searchedForLocalRegion = true;
                        TryGetRegion(chunk, out chunkRegion);
                    }
                    if (chunkRegion != null &&
                        chunkRegion.TryGetValue(worldLocation, out T instance) &&
                        filter(context, instance))
                    {
                        // A tracked instance that passes the filter keeps the landmark; every
                        // other case falls through to the removal below.
                        continue;
                    }
                }
                else if (TryGetRegion(worldLocation, out PositionRegion targetRegion) &&
                         targetRegion.TryGetValue(worldLocation, out T instance) &&
                         filter(context, instance))
                {
                    continue;
                }
                plausibleLandmarks.RemoveAt(i);
            }
        }

        public int CountInRegion(Vector3Int minimum, Vector3Int maximum)
        {
            // The center is the box midpoint. Every returned region is visited, so the distance
            // order does not affect the count. The comparison below treats minimum as inclusive
            // and maximum as exclusive, and it drops entries of edge regions that lie outside the
            // box.
            List<(int, PositionRegion)> checkRegionsSorted = GetCheckRegions((maximum - minimum) / 2 + minimum, minimum, maximum);
            int count = 0;

            for (int regionIndex = 0; regionIndex < checkRegionsSorted.Count; regionIndex++)
            {
                PositionRegion region = checkRegionsSorted[regionIndex].Item2;
                Vector3Int offset = region.RegionPosition;

                Welremex.Collections.SortedList<Vector3Short, T> instances = region.Positions;
                for (int i = 0; i < instances.Count; i++)
                {
                    // Keys are offsets inside the region, so adding RegionPosition restores the
                    // world position.
                    Vector3Int position = instances.GetKeyAtIndex(i) + offset;
                    if (position >= minimum && position < maximum)
                    {
                        count++;
                    }
                }
            }

            regionHeapPool.Return(checkRegionsSorted);
            return count;
        }
        public int CountInRegionWhere<TData>(Vector3Int minimum, Vector3Int maximum, WhereConditionWithData<TData> condition, ref TData data)
        {
            List<(int, PositionRegion)> checkRegionsSorted = GetCheckRegions((maximum - minimum) / 2 + minimum, minimum, maximum);
            int count = 0;

            for (int regionIndex = 0; regionIndex < checkRegionsSorted.Count; regionIndex++)
            {
                PositionRegion region = checkRegionsSorted[regionIndex].Item2;
                Vector3Int offset = region.RegionPosition;

                Welremex.Collections.SortedList<Vector3Short, T> instances = region.Positions;
                for (int i = 0; i < instances.Count; i++)
                {
                    Vector3Int position = instances.GetKeyAtIndex(i) + offset;
                    if (position >= minimum && position < maximum)
                    {
                        var instance = instances.GetValueAtIndex(i);
                        // condition sees only entries inside the box. data is passed by reference,
                        // so it can accumulate across calls.
                        if (condition(position, instance, ref data))
                        {
                            count++;
                        }
                    }
                }
            }

            regionHeapPool.Return(checkRegionsSorted);
            return count;
        }

        public void Foreach<TData>(ForeachInstance<TData> foreachInstance, ref TData data)
        {
            // Regions are visited in dictionary order, so instances are not ordered by position or
            // distance across regions.
            foreach (var kvp in Regions)
            {
                PositionRegion region = kvp.Value;
                if (region.Count > 0)
                {
                    var instances = region.Positions;
                    Vector3Int offset = region.RegionPosition;
                    for (int i = 0; i < instances.Count; i++)
                    {
                        Vector3Int position = instances.GetKeyAtIndex(i) + offset;
                        foreachInstance(position, instances.GetValueAtIndex(i), ref data);
                    }
                }
            }
        }

        public void Foreach<TData>(Vector3Int minimum, Vector3Int maximumExclusive, ForeachInstance<TData> foreachInstance, ref TData data)
        {
            List<(int, PositionRegion)> checkRegionsSorted = GetCheckRegions((maximumExclusive - minimum) / 2 + minimum, minimum, maximumExclusive);

            for (int regionIndex = 0; regionIndex < checkRegionsSorted.Count; regionIndex++)
            {
                PositionRegion region = checkRegionsSorted[regionIndex].Item2;
                Vector3Int offset = region.RegionPosition;

                Welremex.Collections.SortedList<Vector3Short, T> instances = region.Positions;
                for (int i = 0; i < instances.Count; i++)
                {
                    Vector3Int position = instances.GetKeyAtIndex(i) + offset;
                    if (position >= minimum && position < maximumExclusive)
                    {
                        foreachInstance(position, instances.GetValueAtIndex(i), ref data);
                    }
                }
            }

            regionHeapPool.Return(checkRegionsSorted);
        }

        public bool TryGetClosest(Vector3Int source, out Vector3Int found, out T instance, int checkBlocksInBoxRadius = 100)
        {
            int data = 0;
            // The cast selects the generic overload; a null condition accepts every instance.
            return TryGetClosestWhere(source, (WhereConditionWithData<int>)null, ref data, out found, out instance, checkBlocksInBoxRadius);
        }

        public bool TryGetClosestWhere(Vector3Int source, WhereCondition condition, out Vector3Int found, out T instance, int checkBlocksInBoxRadius = 100)
        {
            int data = 0;
            return TryGetClosestWhere<int>(source, (Vector3Int position, T test, ref int data) => condition(position, test), ref data, out found, out instance, checkBlocksInBoxRadius);
        }

        public bool TryGetClosestWhere<TData>(Vector3Int source, WhereConditionWithData<TData> condition, ref TData data, out Vector3Int found, out T foundInstance, int checkBlocksInBoxRadius = 100)
        {
            // The box extends checkBlocksInBoxRadius on each side of source on every axis. Regions
            // come back nearest first, measured from source to each region's closest point.
            List<(int, PositionRegion)> checkRegionsSorted = GetCheckRegions(source, source - checkBlocksInBoxRadius, source + checkBlocksInBoxRadius);

            int shortestPath = int.MaxValue;
            found = Vector3Int.invalidPos;
            foundInstance = default(T);

            for (int regionIndex = 0; regionIndex < checkRegionsSorted.Count; regionIndex++)
            {
                var (distance, region) = checkRegionsSorted[regionIndex];
                // A region's distance is a lower bound for every entry in it, and later regions
                // have no smaller bound, so once that bound reaches the best found, nothing left
                // can be shorter. The method returns true here because a match has been recorded
                // by then for any distance below int.MaxValue.
                if (distance >= shortestPath)
                {
                    regionHeapPool.Return(checkRegionsSorted);
                    return true;
                }

                Welremex.Collections.SortedList<Vector3Short, T> instances = region.Positions;
                Vector3Int regionOffset = region.RegionPosition;
                Vector3Int offset = regionOffset - source;
                for (int i = 0; i < instances.Count; i++)
                {
                    Vector3Short key = instances.GetKeyAtIndex(i);
                    Vector3Int testPosition = key + offset;
                    // testPosition is the entry's offset from source. Its Manhattan length decides
                    // closeness, while MaxPartAbs enforces the cubic radius. For example, source
                    // (0,0,0) and an entry at (3,-4,10) give length 17, which is kept under the
                    // default radius of 100.
                    int pathLength = testPosition.SumAbs;
                    if (pathLength >= shortestPath || testPosition.MaxPartAbs > checkBlocksInBoxRadius)
                    {
                        continue;
                    }

                    T instance = instances.GetValueAtIndex(i);
                    Vector3Int position = key + regionOffset;
                    // The cheap distance test runs before the value is fetched and condition is
                    // called. The strict comparison above means a tie keeps the entry found first.
                    if (condition == null ||
                        condition(position, instance, ref data))
                    {
                        shortestPath = pathLength;
                        found = position;
                        foundInstance = instance;
                    }
                }
            }

            regionHeapPool.Return(checkRegionsSorted);
            return shortestPath != int.MaxValue;
        }
        #endregion

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3Int ClosestPositionInRegionBox(Vector3Int position, Vector3Int region, int regionSize)
        {
            // Clamps each axis into the span from region to region + regionSize - 1. With region.x
            // 128 and size 128, x 5 gives 128, x 300 gives 255, and x 200 stays 200.
            Vector3Int regionClosest;
            regionClosest.x = position.x >= region.x ? Math.Min(position.x, region.x + regionSize - 1) : region.x;
            regionClosest.y = position.y >= region.y ? Math.Min(position.y, region.y + regionSize - 1) : region.y;
            regionClosest.z = position.z >= region.z ? Math.Min(position.z, region.z + regionSize - 1) : region.z;
            return regionClosest;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PositionRegion GetRegion(Vector3Int position)
        {
            position.x &= RegionMaskNegated;
            position.y &= RegionMaskNegated;
            position.z &= RegionMaskNegated;
            if (!Regions.TryGetValue(position, out PositionRegion region))
            {
                region = new PositionRegion(position, RegionMask);
                Regions.Add(position, region);
            }
            return region;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetRegion(Vector3Int position, out PositionRegion region)
        {
            position.x &= RegionMaskNegated;
            position.y &= RegionMaskNegated;
            position.z &= RegionMaskNegated;
            return Regions.TryGetValue(position, out region);
        }

        List<(int, PositionRegion)> GetCheckRegions(Vector3Int center, Vector3Int minimum, Vector3Int maximum)
        {
            Vector3Int regionMinimum;
            regionMinimum.x = minimum.x & RegionMaskNegated;
            // Only the lower y bound is clamped to 0, so regions below y 0 are never visited; the
            // upper bounds stay as given.
            regionMinimum.y = Math.Max(0, minimum.y) & RegionMaskNegated;
            regionMinimum.z = minimum.z & RegionMaskNegated;

            Vector3Int regionMaximum;
            regionMaximum.x = maximum.x & RegionMaskNegated;
            regionMaximum.y = maximum.y & RegionMaskNegated;
            regionMaximum.z = maximum.z & RegionMaskNegated;

            List<(int, PositionRegion)> searchRegionsSortedByClosest = regionHeapPool.Get();
            // When the whole box lies in one region, that region is returned alone with distance 0
            // and no distance is computed.
            if (regionMinimum == regionMaximum)
            {
                if (Regions.TryGetValue(regionMinimum, out PositionRegion region) && region.Count > 0)
                {
                    searchRegionsSortedByClosest.Add((0, region));
                }
                return searchRegionsSortedByClosest;
            }

            // The loops step by RegionSize across region corners, up to and including the region
            // that holds maximum, and probe the dictionary at each corner; absent or empty regions
            // are skipped.
            for (int x = regionMinimum.x; x <= regionMaximum.x; x += RegionSize)
            {
                for (int y = regionMinimum.y; y <= regionMaximum.y; y += RegionSize)
                {
                    for (int z = regionMinimum.z; z <= regionMaximum.z; z += RegionSize)
                    {
                        Vector3Int key = new Vector3Int(x, y, z);
                        if (Regions.TryGetValue(key, out PositionRegion region) && region.Count > 0)
                        {
                            Vector3Int regionClosest = ClosestPositionInRegionBox(center, key, RegionSize);

                            int distance = 0;
                            // This is the Manhattan distance from center to the region's closest
                            // point, so it is 0 when center lies inside the region.
                            distance += regionClosest.x >= center.x ? regionClosest.x - center.x : center.x - regionClosest.x;
                            distance += regionClosest.y >= center.y ? regionClosest.y - center.y : center.y - regionClosest.y;
                            distance += regionClosest.z >= center.z ? regionClosest.z - center.z : center.z - regionClosest.z;
                            searchRegionsSortedByClosest.Add((distance, region));
                        }
                    }
                }
            }

            // Ascending by distance, so nearest searches can stop early.
            searchRegionsSortedByClosest.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            return searchRegionsSortedByClosest;
        }
    }
}
