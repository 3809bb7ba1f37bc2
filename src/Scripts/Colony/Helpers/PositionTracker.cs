/*
 * Records a set of integer world positions with no attached values, grouped into cubic
 * power-of-two regions keyed by their corner in the Regions dictionary. Each region keeps a sorted
 * set of byte-sized offsets, so every membership change masks a position to its region and to its
 * offset inside that region. TryGetClosestWhere collects the non-empty regions that overlap a box
 * around the source and sorts them by Manhattan distance. It then scans them nearest first and
 * stops once no closer match can remain. Empty regions are left in the dictionary and skipped by
 * their count.
 */
namespace BlockEntities.Helpers
{
    using System;
    using System.Collections.Generic;
    using Welremex;
    using Welremex.Collections;
    using Welremex.Threading;
    using NetworkUI;
    using Random = System.Random;
    using Math = Welremex.Math;

    public class PositionTracker
    {
        public Dictionary<Vector3Int, PositionRegion> Regions { get; private set; }
        public int RegionShift { get; private set; }
        public int RegionSize { get; private set; }
        public int RegionMask { get; private set; }
        public int RegionMaskNegated { get; private set; }

        /// <summary>
        /// A static pool of region lists shared by all trackers; the nearest search takes one and
        /// returns it before it returns.
        /// </summary>
        static ThreadedObjectPool<List<(int, PositionRegion)>> regionHeapPool = new ThreadedObjectPool<List<(int, PositionRegion)>>(
            static () => { return new List<(int, PositionRegion)>(20); },
            10,
            list => list.Clear());

        public PositionTracker(int regionSizePow = 7)
        {
            Regions = new Dictionary<Vector3Int, PositionRegion>(10);
            RegionShift = regionSizePow;
            // Subtraction binds tighter than the shift, so this is 1 << (regionSizePow - 1). The
            // default 7 gives RegionSize 64, RegionMask 63 and RegionMaskNegated ~63.
            RegionSize = 1 << regionSizePow - 1;
            RegionMask = RegionSize - 1;
            RegionMaskNegated = ~RegionMask;
        }

        public class PositionRegion
        {
            public Vector3Int RegionPosition { get; private set; }
            /// <summary>
            /// Offsets are stored as sbyte per axis, so they fit only while RegionMask is at most
            /// 127; with the default mask of 63 they range from 0 to 63.
            /// </summary>
            public Welremex.Collections.SortedSet<Vector3Byte> Positions { get; private set; }

            public int RegionMask { get; private set; }
            public int Count => Positions.Count;

            public PositionRegion(Vector3Int regionPosition, int RegionMask)
            {
                this.RegionMask = RegionMask;
                RegionPosition = regionPosition;
                Positions = new Welremex.Collections.SortedSet<Vector3Byte>(5);
            }

            public bool TryAdd(Vector3Int position)
            {
                Vector3Byte key;
                // Only the in-region offset is kept, so callers must reach this through the region
                // that contains position, as TryAdd does through GetRegion.
                key.x = (sbyte)(position.x & RegionMask);
                key.y = (sbyte)(position.y & RegionMask);
                key.z = (sbyte)(position.z & RegionMask);
                return Positions.AddIfUnique(key);
            }

            public bool Contains(Vector3Int position)
            {
                Vector3Byte key;
                key.x = (sbyte)(position.x & RegionMask);
                key.y = (sbyte)(position.y & RegionMask);
                key.z = (sbyte)(position.z & RegionMask);
                return Positions.Contains(key);
            }

            public bool TryRemove(Vector3Int position)
            {
                Vector3Byte key;
                key.x = (sbyte)(position.x & RegionMask);
                key.y = (sbyte)(position.y & RegionMask);
                key.z = (sbyte)(position.z & RegionMask);
                return Positions.Remove(key);
            }
        }

        public delegate bool WhereCondition(Vector3Int position);
        public delegate bool WhereConditionWithData<TData>(Vector3Int position, ref TData data);



        #region Adjusters

        public bool TryAdd(Vector3Int position)
        {
            // GetRegion creates the region when it is absent, so adding needs no prior lookup.
            return GetRegion(position).TryAdd(position);
        }

        public bool TryRemove(Vector3Int position)
        {
            // Removing the last offset leaves the region in Regions with Count 0.
            return TryGetRegion(position, out PositionRegion region) &&
                region.TryRemove(position);
        }
        #endregion Adjusters

        #region Queries
        public bool Contains(Vector3Int position)
        {
            return TryGetRegion(position, out PositionRegion region) &&
                region.Contains(position);
        }


        public bool TryGetClosest(Vector3Int source, out Vector3Int found, int checkBlocksInBoxRadius = 100)
        {
            int data = 0;
            // The cast selects the generic overload; with a null condition every position in the
            // box qualifies.
            return TryGetClosestWhere(source, (WhereConditionWithData<int>)null, ref data, out found, checkBlocksInBoxRadius);
        }

        public bool TryGetClosestWhere(Vector3Int source, WhereCondition condition, out Vector3Int found, int checkBlocksInBoxRadius = 100)
        {
            int data = 0;
            return TryGetClosestWhere<int>(source, (Vector3Int position, ref int data) => condition(position), ref data, out found, checkBlocksInBoxRadius);
        }

        public bool TryGetClosestWhere<TData>(Vector3Int source, WhereConditionWithData<TData> condition, ref TData data, out Vector3Int found, int checkBlocksInBoxRadius = 100)
        {
            Vector3Int minimum;
            // The box corners are rounded down to region corners, and y below 0 is clamped, so
            // lower regions are never visited. For example, with size 64, source (10,5,10) and
            // radius 100, the minimum is (-128,0,-128) and the maximum is (64,64,64).
            minimum.x = (source.x - checkBlocksInBoxRadius) & RegionMaskNegated;
            minimum.y = Math.Max(0, source.y - checkBlocksInBoxRadius) & RegionMaskNegated;
            minimum.z = (source.z - checkBlocksInBoxRadius) & RegionMaskNegated;
            Vector3Int maximum;
            maximum.x = (source.x + checkBlocksInBoxRadius) & RegionMaskNegated;
            maximum.y = (source.y + checkBlocksInBoxRadius) & RegionMaskNegated;
            maximum.z = (source.z + checkBlocksInBoxRadius) & RegionMaskNegated;

            List<(int, PositionRegion)> searchRegionsSortedByClosest = regionHeapPool.Get();
            for (int x = minimum.x; x <= maximum.x; x += RegionSize)
            {
                for (int y = minimum.y; y <= maximum.y; y += RegionSize)
                {
                    for (int z = minimum.z; z <= maximum.z; z += RegionSize)
                    {
                        Vector3Int key = new Vector3Int(x, y, z);
                        if (TryGetRegion(key, out PositionRegion region) && region.Count > 0)
                        {
                            // This is the distance from source to the nearest point of the region
                            // box, 0 when source lies inside it, and it is a lower bound for every
                            // position in the region.
                            Vector3Int regionClosest = ClosestPositionInRegionBox(source, key, RegionSize) - source;
                            searchRegionsSortedByClosest.Add((regionClosest.SumAbs, region));
                        }
                    }
                }
            }
            searchRegionsSortedByClosest.Sort((a, b) => a.Item1.CompareTo(b.Item1));

            int shortestPath = int.MaxValue;
            found = Vector3Int.invalidPos;
            for (int regionIndex = 0; regionIndex < searchRegionsSortedByClosest.Count; regionIndex++)
            {
                var (distance, region) = searchRegionsSortedByClosest[regionIndex];
                // Regions are in ascending order of that lower bound, so once it reaches the best
                // found, no later region can hold anything shorter.
                if (distance >= shortestPath)
                {
                    break;
                }

                Welremex.Collections.SortedSet<Vector3Byte> positions = region.Positions;
                for (int i = 0; i < positions.Count; i++)
                {
                    // Positions whose offset from source exceeds the radius on any axis are
                    // skipped, which keeps results inside the cube even in regions that cross its
                    // edge.
                    Vector3Int position = positions[i].ToWorld(region.RegionPosition);
                    Vector3Int testOffset = position - source;
                    if (testOffset.MaxPartAbs > checkBlocksInBoxRadius)
                    {
                        continue;
                    }

                    int pathLength = testOffset.SumAbs;
                    // condition runs only for positions that would improve the result, and the
                    // strict less-than keeps the first of several equal-length matches.
                    if (pathLength < shortestPath &&
                        (condition == null || condition(position, ref data)))
                    {
                        shortestPath = pathLength;
                        found = position;
                    }
                }
            }

            regionHeapPool.Return(searchRegionsSortedByClosest);
            // found stays invalidPos when nothing matched.
            return shortestPath != int.MaxValue;
        }
        #endregion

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

        public bool TryGetRegion(Vector3Int position, out PositionRegion region)
        {
            position.x &= RegionMaskNegated;
            position.y &= RegionMaskNegated;
            position.z &= RegionMaskNegated;
            return Regions.TryGetValue(position, out region);
        }

        public static Vector3Int ClosestPositionInRegionBox(Vector3Int position, Vector3Int region, int regionSize)
        {
            Vector3Int regionClosest;
            // Clamps the position into the span from region to region + regionSize - 1 on each
            // axis. With region.x 64 and size 64, x 10 gives 64 and x 200 gives 127.
            regionClosest.x = position.x >= region.x ? Math.Min(position.x, region.x + regionSize - 1) : region.x;
            regionClosest.y = position.y >= region.y ? Math.Min(position.y, region.y + regionSize - 1) : region.y;
            regionClosest.z = position.z >= region.z ? Math.Min(position.z, region.z + regionSize - 1) : region.z;
            return regionClosest;
        }
    }
}
