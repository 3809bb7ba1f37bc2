/*
 * Holds one chunk's navigation mesh in native storage that must be disposed by hand. It keeps the
 * walkable node indices with their internal connection flags, the chunk-local connections, and a
 * cache of portals to neighbouring meshes. The constructor keeps only processed nodes and copies
 * the connection list. AddCachedNeighbour later groups the connections that cross into a
 * neighbour, stores one representative portal per group, and writes that portal's index back into
 * each connection of the group. RemoveCachedMeshConnection undoes that link, and the lookup
 * methods read the cache; NavMeshChunk owns an array of meshes and disposes each before the array.
 */
#region Using

using System;
using System.Runtime.CompilerServices;
using Welremex;
using Welremex.Collections.Native;
using Unity.Mathematics;

#endregion

namespace AI
{
    /// <summary>
    /// Neighbour portals refer to other meshes by address (NavMeshPointer), so a mesh must stay at
    /// a fixed location while other meshes have it cached.
    /// </summary>
    public struct NavMesh : IDisposable
    {
        /// <summary>
        /// Lower left chunk position.
        /// </summary>
        public int3 ChunkPosition;

        /// <summary>
        /// Keyed by the node's chunk-local packed index (Vector3Byte.Index cast to ushort) and
        /// ordered by ComparerUShort; each value is that node's internal connection flags.
        /// </summary>
        public UnsafeNativeSortedList<ushort, ENavMeshNodeConnection, ComparerUShort, UnsafePersistentAllocator> Nodes;

        /// <summary>
        /// Connections leaving the mesh; each carries CachedNeighbourIndex, an index into
        /// Neighbours, or -1 while it belongs to no portal.
        /// </summary>
        public UnsafeNativeArray<NavMeshConnectionLocal, UnsafePersistentAllocator> Connections;

        public UnsafeNativeList<LandmarkConnection, UnsafePersistentAllocator> Landmarks;

        /// <summary>
        /// Portals to neighbouring meshes. One neighbour mesh may own several entries, one per
        /// group of adjacent connections, all with the same Pointer.
        /// </summary>
        public UnsafeNativeList<NeighbourPortal, UnsafePersistentAllocator> Neighbours;

        public NavMesh(int3 chunkPosition, ref UnsafeNativeList<NativeContext.ListNode, UnsafePersistentAllocator> nodes, ref UnsafeNativeList<NavMeshConnectionLocal, UnsafePersistentAllocator> connections)
        {
            ChunkPosition = chunkPosition;
            Nodes = new UnsafeNativeSortedList<ushort, ENavMeshNodeConnection, ComparerUShort, UnsafePersistentAllocator>(nodes.Count);
            for (int i = 0; i < nodes.Count; i++)
            {
                ref NativeContext.ListNode node = ref nodes.GetRef(i);
                // Nodes in any other state are skipped, so Nodes can end up with fewer entries
                // than the capacity of nodes.Count.
                if (node.State == NativeContext.ListNode.EState.Processed)
                {
                    ushort value = (ushort)node.Position.Index;
                    Nodes.Add(ref value, ref node.InternalConnections);
                }
            }

            // With no connections the array is left at its default instead of being allocated.
            if (connections.Count > 0)
            {
                Connections = connections.ToArray();
            }
            else
            {
                Connections = default;
            }
            Neighbours = default;
            Landmarks = default;
        }

        public void Dispose()
        {
            Nodes.Dispose();
            Connections.Dispose();
            Neighbours.Dispose();
            Landmarks.Dispose();
        }

        /// <summary>
        /// The probe holds only the pointer; EqualsByPointer ignores its zeroed connection, so any
        /// portal cached for that mesh matches.
        /// </summary>
        public int GetNeighbourIdx(ref NavMeshPointer neighbour)
        {
            NeighbourPortal eq = new NeighbourPortal(neighbour, int3.zero, int3.zero);
            Neighbours.Contains<NeighbourPortal.EqualsByPointer>(ref eq, out int result);
            return result;
        }

        public bool TryGetNeighbourIdx(ref NavMeshPointer neighbour, out int idx)
        {
            NeighbourPortal eq = new NeighbourPortal(neighbour, int3.zero, int3.zero);
            return Neighbours.Contains<NeighbourPortal.EqualsByPointer>(ref eq, out idx);
        }

        /// <summary>
        /// Replaces the contents of results with one entry for each assigned connection that starts
        /// at localPos. Each entry is its portal with Connection overwritten by that connection in
        /// world space, so two such connections into one portal give two entries.
        /// </summary>
        public void AddUniqueNeighbourConnections(ref Vector3Byte localPos, ref UnsafeNativeList<NeighbourPortal, UnsafePersistentAllocator> results)
        {
            results.Clear();
            if (Neighbours.Count == 0)
            {
                return;
            }
            for (int i = 0; i < Connections.Length; i++)
            {
                ref NavMeshConnectionLocal connection = ref Connections.GetRef(i);
                if (connection.CachedNeighbourIndex >= 0 && connection.start == localPos)
                {
                    // Copied into a local, so overwriting Connection leaves the cached portal
                    // unchanged.
                    NeighbourPortal results2 = Neighbours.GetRef(connection.CachedNeighbourIndex);
                    results2.Connection = connection.ToWorld(ChunkPosition);
                    results.Add(ref results2);
                }
            }
        }

        /// <summary>
        /// Only valid if there is at least 1 node, which will always be the case, as you cannot create 0-node nav meshes.
        /// </summary>
        public void GetBounds(out Vector3Byte localMinInclusive, out Vector3Byte localMaxInclusive)
        {
            // The first key seeds both bounds, and each later key widens them componentwise.
            // Example: keys for (2,5,1) and (4,3,1) give min (2,3,1) and max (4,5,1). Keys are
            // sorted by packed index rather than by any one axis, so every key has to be checked.
            Vector3Byte boundPos = new Vector3Byte((int)Nodes.GetKeyAtIndex(0));
            localMinInclusive = boundPos;
            localMaxInclusive = boundPos;
            for (int i = 1; i < Nodes.Count; i++)
            {
                Vector3Byte pos = new Vector3Byte((int)Nodes.GetKeyAtIndex(i));
                localMinInclusive = Vector3Byte.Min(pos, localMinInclusive);
                localMaxInclusive = Vector3Byte.Max(pos, localMaxInclusive);
            }
        }

        /// <summary>
        /// One loop pass removes one portal for the given mesh, until none are left, because a
        /// neighbour can own several portals.
        /// </summary>
        public void RemoveCachedMeshConnection(ref NavMesh mesh)
        {
            NeighbourPortal eq = new NeighbourPortal(new NavMeshPointer(ref mesh), int3.zero, int3.zero);
            while (Neighbours.Contains<NeighbourPortal.EqualsByPointer>(ref eq, out int idx))
            {
                // RemoveSwapBackVoid moves the last portal into idx. Connections pointing at idx
                // are therefore cleared, and those pointing at the last index are renumbered to
                // idx. Example: with 4 portals and idx 1, index 1 becomes -1 and index 3 becomes
                // 1. When idx is itself the last, the first branch matches and those connections
                // are just cleared.
                int before = Neighbours.Count - 1;
                for (int i = 0; i < Connections.Length; i++)
                {
                    ref NavMeshConnectionLocal connection = ref Connections.GetRef(i);
                    if (connection.CachedNeighbourIndex == idx)
                    {
                        connection.CachedNeighbourIndex = -1;
                    }
                    else if (connection.CachedNeighbourIndex == before)
                    {
                        connection.CachedNeighbourIndex = (short)idx;
                    }
                }
                Neighbours.RemoveSwapBackVoid(idx);
            }
        }

        /// <summary>
        /// Builds the portals to one neighbour mesh only once: if any portal with its pointer
        /// already exists, nothing changes. Both context lists are cleared and reused here.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddCachedNeighbour(ref NavMesh neighbour, ref NavMeshNeighbourMatrixContext context)
        {
            if (!Neighbours.IsAllocated)
            {
                Neighbours = new UnsafeNativeList<NeighbourPortal, UnsafePersistentAllocator>(3);
            }
            NavMeshPointer neighbourPtr = new NavMeshPointer(ref neighbour);
            NeighbourPortal nextNeighbour = new NeighbourPortal(neighbourPtr, int3.zero, int3.zero);
            if (Neighbours.Contains<NeighbourPortal.EqualsByPointer>(ref nextNeighbour))
            {
                return;
            }
            context.ConnectionsCache.Clear();
            // Candidates are connections not yet assigned to a portal. The world end, taken
            // relative to the neighbour's chunk origin, must fall inside the chunk range and on a
            // node that the neighbour contains.
            for (int i = 0; i < Connections.Length; i++)
            {
                ref NavMeshConnectionLocal connection = ref Connections.GetRef(i);
                if (connection.CachedNeighbourIndex < 0)
                {
                    NavMeshConnectionWorld world = connection.ToWorld(ChunkPosition);
                    Vector3Byte point = new Vector3Byte(world.end - neighbour.ChunkPosition);
                    if (point.IsInBounds && neighbour.ContainsChunkLocal(point))
                    {
                        context.ConnectionsCache.Add(new NavMeshNeighbourMatrixContext.ConnectionContext(world, i));
                    }
                }
            }
            // Greedy grouping: the last candidate seeds a group, then one backward pass pulls in
            // each candidate adjacent to the group as it stands when reached. Swap-back removal
            // works going backwards because the entry moved into slot i has already been visited.
            // A candidate passed before its neighbour joined is left for a later group.
            while (context.ConnectionsCache.Count > 0)
            {
                context.ConnectionBuilder.Clear();
                context.ConnectionBuilder.Add(context.ConnectionsCache.RemoveLast());
                for (int i = context.ConnectionsCache.Count - 1; i >= 0; i--)
                {
                    ref NavMeshNeighbourMatrixContext.ConnectionContext connectionContext = ref context.ConnectionsCache.GetRef(i);
                    if (context.IsBuilderAdjacentToAny(ref connectionContext.Connection))
                    {
                        context.ConnectionBuilder.Add(connectionContext);
                        context.ConnectionsCache.RemoveSwapBackVoid(i);
                    }
                }
                // Groups of one or two use the seed. Larger groups are sorted in a fixed order and
                // the middle entry is taken, e.g. 5 entries give index 2.
                if (context.ConnectionBuilder.Count < 3)
                {
                    nextNeighbour.Connection = context.ConnectionBuilder.GetRef(0).Connection;
                }
                else
                {
                    context.ConnectionBuilder.SortUnstable<MedianConnectionSorter>(default(MedianConnectionSorter));
                    nextNeighbour.Connection = context.ConnectionBuilder.GetRef(context.ConnectionBuilder.Count / 2).Connection;
                }
                // The new portal's index is the current count. It is written into every grouped
                // connection before the portal is appended, so the two stay in step.
                int idx = Neighbours.Count;
                for (int i = 0; i < context.ConnectionBuilder.Count; i++)
                {
                    Connections.GetRef(context.ConnectionBuilder.GetRef(i).ConnectionIndex).CachedNeighbourIndex = (short)idx;
                }
                // nextNeighbour is reused for each group; only Connection changes, and Pointer
                // stays the neighbour's.
                Neighbours.Add(ref nextNeighbour);
            }
        }

        public bool ContainsChunkLocal(Vector3Byte localPosition)
        {
            return ContainsChunkLocal((ushort)localPosition.Index);
        }

        public bool ContainsChunkLocal(ushort localIndex)
        {
            return Nodes.Contains(ref localIndex);
        }

        public ENavMeshNodeConnection GetNodeConnections(Vector3Byte localPosition)
        {
            return GetNodeConnections((ushort)localPosition.Index);
        }

        public ENavMeshNodeConnection GetNodeConnections(ushort localIndex)
        {
            return Nodes.GetValue(ref localIndex);
        }

        /// <summary>
        /// Appends without clearing foundConnections: for each portal owned by neighbourPtr, it
        /// adds every connection assigned to that portal's index.
        /// </summary>
        public void GetNeighbourConnections(NavMeshPointer neighbourPtr, ref UnsafeNativeList<NavMeshConnectionLocal, UnsafePersistentAllocator> foundConnections)
        {
            for (int neighbourIndex = 0; neighbourIndex < Neighbours.Count; neighbourIndex++)
            {
                if (Neighbours.GetRef(neighbourIndex).Pointer != neighbourPtr)
                {
                    continue;
                }
                for (int portalIndex = 0; portalIndex < Connections.Length; portalIndex++)
                {
                    ref NavMeshConnectionLocal portal = ref Connections.GetRef(portalIndex);
                    if (portal.CachedNeighbourIndex == neighbourIndex)
                    {
                        // PrepareAdd returns a reference, and the connection is written through it
                        // in place.
                        foundConnections.PrepareAdd() = portal;
                    }
                }
            }
        }

        public struct NeighbourPortal : IUnsafeEquals<NeighbourPortal>
        {
            /// <summary>
            /// A ptr is a way to get the mesh, but doing so is an extra step. It works on monotonic caching.
            /// </summary>
            public NavMeshPointer Pointer;
            /// <summary>
            /// This is a copy of the actual portal we gave it. This is when searching for a path, and also for comparison stuffs.
            /// </summary>
            public NavMeshConnectionWorld Connection;

            public NeighbourPortal(NavMeshPointer pointer, int3 startPosition, int3 endPosition)
            {
                Pointer = pointer;
                Connection = new NavMeshConnectionWorld(startPosition, endPosition);
            }

            /// <summary>
            /// Full equality compares the pointer and both endpoints. EqualsByPointer below is the
            /// looser test used with zero-connection probes.
            /// </summary>
            public bool Equals(ref NeighbourPortal a, ref NeighbourPortal b)
            {
                return a.Pointer == b.Pointer && math.all(a.Connection.start == b.Connection.start) && math.all(a.Connection.end == b.Connection.end);
            }

            public struct EqualsByPointer : IUnsafeEquals<NeighbourPortal>
            {
                public bool Equals(ref NeighbourPortal a, ref NeighbourPortal b)
                {
                    return a.Pointer == b.Pointer;
                }
            }
        }

        /// <summary>
        /// This is NOT stable, so the middle guy is NOT always the same.
        /// For example, for two guys, the middle guy would be at index 2 / 2 = 1, which is the `end` entry
        /// which between chunks can be different!
        /// So we need something to always sort consistently if lengths are equal.
        /// </summary>
        private struct MedianConnectionSorter : IUnsafeComparer<NavMeshNeighbourMatrixContext.ConnectionContext>
        {
            /// <summary>
            /// Compares start.x, start.z, end.x and end.z in that order; y is ignored, so
            /// connections that differ only in height compare equal.
            /// </summary>
            public int Compare(ref NavMeshNeighbourMatrixContext.ConnectionContext a, ref NavMeshNeighbourMatrixContext.ConnectionContext b)
            {
                int cmp;
                cmp = a.Connection.start.x.CompareTo(b.Connection.start.x);
                if (cmp != 0)
                {
                    return cmp;
                }
                cmp = a.Connection.start.z.CompareTo(b.Connection.start.z);
                if (cmp != 0)
                {
                    return cmp;
                }
                cmp = a.Connection.end.x.CompareTo(b.Connection.end.x);
                if (cmp != 0)
                {
                    return cmp;
                }
                cmp = a.Connection.end.z.CompareTo(b.Connection.end.z);
                if (cmp != 0)
                {
                    return cmp;
                }
                return 0;
            }
        }

        /// <summary>
        /// Scratch space for AddCachedNeighbour. Both lists are cleared at the start of each use,
        /// so one context can serve many calls; create it with New and dispose it once.
        /// </summary>
        public struct NavMeshNeighbourMatrixContext : IDisposable
        {
            /// <summary>
            /// The group currently being built from adjacent candidates.
            /// </summary>
            public UnsafeNativeList<ConnectionContext, UnsafePersistentAllocator> ConnectionBuilder;

            /// <summary>
            /// Candidates not yet placed in any group.
            /// </summary>
            public UnsafeNativeList<ConnectionContext, UnsafePersistentAllocator> ConnectionsCache;

            public static NavMeshNeighbourMatrixContext New()
            {
                return new NavMeshNeighbourMatrixContext()
                {
                    ConnectionBuilder = new UnsafeNativeList<ConnectionContext, UnsafePersistentAllocator>(16),
                    ConnectionsCache = new UnsafeNativeList<ConnectionContext, UnsafePersistentAllocator>(16)
                };
            }

            public void Dispose()
            {
                ConnectionBuilder.Dispose();
                ConnectionsCache.Dispose();
            }

            /// <summary>
            /// This is some redundant stuff, but there are times when current connection to builder size is only 1 or 2.
            /// So we cannot calculate the centre of the connection. We want all these small guys to still merge though, so this handles that stuff.
            /// </summary>
            public bool IsBuilderAdjacentToAny(ref NavMeshConnectionWorld test)
            {
                // Returns true once some builder start is adjacent to test.start and some builder
                // end is adjacent to test.end. The two matches may come from different builder
                // entries.
                bool anyStart = false, anyEnd = false;
                for (int i = 0; i < ConnectionBuilder.Count; i++)
                {
                    ref NavMeshConnectionWorld check = ref ConnectionBuilder.GetRef(i).Connection;
                    anyStart |= IsAdjacentTo(ref test.start, ref check.start);
                    anyEnd |= IsAdjacentTo(ref test.end, ref check.end);
                    if (anyStart && anyEnd)
                    {
                        return true;
                    }
                }
                return false;
            }

            public static bool IsAdjacentTo(ref int3 a, ref int3 b)
            {
                // Chebyshev distance of exactly 1, so diagonal cells count and identical cells do
                // not. (0,0,0) and (1,1,0) give cmax(1,1,0) = 1, true; (0,0,0) and (2,0,0) give 2,
                // false.
                return math.cmax(math.abs(a - b)) == 1;
            }

            public struct ConnectionContext
            {
                public NavMeshConnectionWorld Connection;

                /// <summary>
                /// Index into the mesh's Connections, used to write the new portal index back.
                /// </summary>
                public int ConnectionIndex;

                public ConnectionContext(NavMeshConnectionWorld connection, int connectionIndex)
                {
                    Connection = connection;
                    ConnectionIndex = connectionIndex;
                }
            }
        }

        /// <summary>
        /// Orders Nodes keys numerically; Contains and GetValue on the sorted list search by this
        /// order.
        /// </summary>
        public struct ComparerUShort : IUnsafeComparer<ushort>
        {
            public int Compare(ref ushort a, ref ushort b)
            {
                return a.CompareTo(b);
            }
        }
    }

    public struct NavMeshChunk : IDisposable
    {
        public UnsafeNativeArray<NavMesh, UnsafePersistentAllocator> Data;

        /// <summary>
        /// Each mesh is disposed before the array that holds it, and unallocated Data is skipped.
        /// </summary>
        public void Dispose()
        {
            if (Data.IsAllocated)
            {
                for (int i = 0; i < Data.Length; i++)
                {
                    Data.GetRef(i).Dispose();
                }
                Data.Dispose();
            }
        }
    }
}
