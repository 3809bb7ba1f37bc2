/*
 * Finds walking paths over a voxel navigation world split into per-chunk NavMesh pieces, in three
 * ways: point-to-point A*, nearest-landmark Dijkstra, and A* guided by a baked flow field of
 * distances to a center. Each search runs in two passes. A rough pass over meshes linked by
 * portals records, for each entry position it reaches, the node it came from in
 * navMeshBackPointers. A backward walk along those pointers then picks the cheapest portal per
 * mesh and appends exact in-mesh segments from FindPathInNavMesh to Path. All scratch containers
 * live in one PathFinderNativeContext owned by the instance, so each search overwrites the
 * previous one's Path, and the public wrappers copy it out before returning.
 */
using System;
using System.Runtime.InteropServices;
using Welremex;
using Welremex.Collections.Native;
using Unity.Burst;
using Unity.Burst.CompilerServices;
using Unity.Collections;
using Unity.Mathematics;

namespace AI
{
    /// <summary>
    /// Owns the native scratch context and the landmark filter bridge, and releases both in
    /// Dispose. The static Internal methods take every buffer by ref, and the virtual wrappers pass
    /// in this instance's context.
    /// </summary>
    [BurstCompile]
    public class PathFinder : IDisposable
    {
        /// <summary>
        /// Default expansion cap for landmark searches; the landmark overloads pass the same 3500
        /// as a literal.
        /// </summary>
        public const int DEFAULT_NODE_ITERATION_LIMIT = 3500;
        /// <summary>
        /// Default weight on the A* distance estimate. TryFindPathInternal also multiplies the
        /// range cap by this constant, on top of the caller's own weight.
        /// </summary>
        public const float DEFAULT_HEURISTIC_AGRESSION = 1.1f;
        /// <summary>
        /// Default expansion cap for flow-field paths, equal to the 6000 default of
        /// TryFindFlowfieldPath.
        /// </summary>
        public const int DEFAULT_NODE_ITERATION_LIMIT_FLOW_FIELD = 6000;
        /// <summary>
        /// Default heuristic weight for flow-field paths, equal to the 1.2 default of
        /// TryFindFlowfieldPath.
        /// </summary>
        public const float DEFALT_HEURISTIC_AGRESSION_FLOW_FIELD = 1.2f;
        /// <summary>
        /// Single filter bridge reused by every managed-filter landmark search on this instance;
        /// its Filter and Context are set only for the duration of one call.
        /// </summary>
        readonly PathFinder.LandmarkFilter FilterInstance = new LandmarkFilter();
        /// <summary>
        /// Natively allocated holder for the shared scratch context, so the static searches can
        /// take the context by ref.
        /// </summary>
        UnsafeReference<PathFinderNativeContext, UnsafePersistentAllocator> pathingContextArray;
        
        public PathFinder()
        {
            // Allocates every scratch container once; searches clear and refill them rather than
            // allocating.
            this.pathingContextArray = new UnsafeReference<PathFinderNativeContext, UnsafePersistentAllocator>(PathFinderNativeContext.New());
        }
        
        public virtual void Dispose()
        {
            // The containers inside the context are released through GetRef before the reference
            // that holds the context is disposed.
            this.pathingContextArray.GetRef().Dispose();
            this.pathingContextArray.Dispose();
            // Frees the GC handle that keeps the filter bridge alive.
            this.FilterInstance.Dispose();
        }
        
        /// <summary>
        /// All scratch buffers of one PathFinder. Each search clears the parts it uses. Several
        /// parts carry data between steps: the rough pass fills navMeshBackPointers and roughNodes,
        /// and the backward walk then reads them, so nothing may clear them in between.
        /// </summary>
        public struct PathFinderNativeContext : IDisposable
        {
            public static PathFinder.PathFinderNativeContext New()
            {
                PathFinder.PathFinderNativeContext result;
                // The numeric arguments give each container its initial size.
                result.Path = new PathNative(1000);
                result.PreciseData = PathFinder.PrecisePathingData.New();
                result.navMeshBackPointers = new UnsafeNativeLinearHashmap<int3, PathFinder.BackPointer, UnsafeInt3Hasher, UnsafePersistentAllocator>(1000);
                result.navMeshNodeHeap = new UnsafeNativeMaxHeap<float, int, PathFinder.MinHeuristicHeapComparer, UnsafePersistentAllocator>(1000);
                result.roughNodes = new UnsafeNativeList<PathFinder.PathFinderNode, UnsafePersistentAllocator>(1000);
                result.meshConnectionsCache = new UnsafeNativeList<NavMeshConnectionLocal, UnsafePersistentAllocator>(100);
                result.randomWalkCache = new UnsafeNativeList<Vector3Byte, UnsafePersistentAllocator>(100);
                result.neighbourPortalsCache = new UnsafeNativeList<NavMesh.NeighbourPortal, UnsafePersistentAllocator>(16);
                result.roughDataPortals = new UnsafeNativeList<PathFinder.RoughDataPortal, UnsafePersistentAllocator>(20);
                result.landmarkNodes = new UnsafeNativeList<PathFinder.LandmarkNavMeshNode, UnsafePersistentAllocator>(1000);
                result.landmarksPlausible = new UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator>(40);
                result.flowfieldNodes = new UnsafeNativeList<PathFinder.FlowfieldNode, UnsafePersistentAllocator>(1000);
                result.flowfieldSeen = new UnsafeNativeLinearHashmap<NavMeshPointer, float, NavMeshPointer.NavMeshPointerHasher, UnsafePersistentAllocator>(1000);
                result.EntryCounts = new UnsafeNativeLinearHashmap<int3, short, UnsafeInt3Hasher, UnsafePersistentAllocator>(1000);
                return result;
            }
            
            /// <summary>
            /// Disposes each container created in New; a container added to this struct needs a
            /// line here as well.
            /// </summary>
            public void Dispose()
            {
                this.Path.Dispose();
                this.landmarksPlausible.Dispose();
                this.landmarkNodes.Dispose();
                this.PreciseData.Dispose();
                this.navMeshBackPointers.Dispose();
                this.navMeshNodeHeap.Dispose();
                this.roughNodes.Dispose();
                this.meshConnectionsCache.Dispose();
                this.randomWalkCache.Dispose();
                this.neighbourPortalsCache.Dispose();
                this.roughDataPortals.Dispose();
                this.flowfieldNodes.Dispose();
                this.flowfieldSeen.Dispose();
                this.EntryCounts.Dispose();
            }
            
            /// <summary>
            /// Result of the last successful search; the next search overwrites it.
            /// </summary>
            public PathNative Path;
            /// <summary>
            /// Buffers for the voxel-level search inside a single mesh.
            /// </summary>
            public PathFinder.PrecisePathingData PreciseData;
            /// <summary>
            /// Maps each entry position reached by a rough pass to the mesh and entry it was
            /// reached from. A start position maps to an empty pointer, and its invalid Mesh is
            /// what ends the backward walk.
            /// </summary>
            public UnsafeNativeLinearHashmap<int3, PathFinder.BackPointer, UnsafeInt3Hasher, UnsafePersistentAllocator> navMeshBackPointers;
            /// <summary>
            /// Open set shared by all rough passes and by flow-field baking. Its values are indices
            /// into roughNodes, landmarkNodes or flowfieldNodes, depending on the search.
            /// </summary>
            public UnsafeNativeMaxHeap<float, int, PathFinder.MinHeuristicHeapComparer, UnsafePersistentAllocator> navMeshNodeHeap;
            /// <summary>
            /// Node store for the point-to-point and flow-field rough passes. Heap values index
            /// into it, so nodes are only appended during a search.
            /// </summary>
            public UnsafeNativeList<PathFinder.PathFinderNode, UnsafePersistentAllocator> roughNodes;
            /// <summary>
            /// Candidate portals built layer by layer by the backward walk, each holding the index
            /// of its chosen successor.
            /// </summary>
            public UnsafeNativeList<PathFinder.RoughDataPortal, UnsafePersistentAllocator> roughDataPortals;
            /// <summary>
            /// Reused output list for GetNeighbourConnections during the backward walk.
            /// </summary>
            public UnsafeNativeList<NavMeshConnectionLocal, UnsafePersistentAllocator> meshConnectionsCache;
            /// <summary>
            /// Portal candidates collected for one random-walk step.
            /// </summary>
            public UnsafeNativeList<NavMesh.NeighbourPortal, UnsafePersistentAllocator> neighbourPortalsCache;
            /// <summary>
            /// Chunk-local positions a random-walk step may move to.
            /// </summary>
            public UnsafeNativeList<Vector3Byte, UnsafePersistentAllocator> randomWalkCache;
            /// <summary>
            /// Landmarks of one mesh that could beat the current best, keyed by their start index;
            /// rebuilt for every mesh that ProcessLandmarks visits.
            /// </summary>
            public UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> landmarksPlausible;
            /// <summary>
            /// Node store for landmark searches, indexed by heap values in the same way as
            /// roughNodes.
            /// </summary>
            public UnsafeNativeList<PathFinder.LandmarkNavMeshNode, UnsafePersistentAllocator> landmarkNodes;
            /// <summary>
            /// Node store for flow-field baking.
            /// </summary>
            public UnsafeNativeList<PathFinder.FlowfieldNode, UnsafePersistentAllocator> flowfieldNodes;
            /// <summary>
            /// For each mesh, the distance from the flow-field center recorded when that mesh is
            /// first extracted from the heap.
            /// </summary>
            public UnsafeNativeLinearHashmap<NavMeshPointer, float, NavMeshPointer.NavMeshPointerHasher, UnsafePersistentAllocator> flowfieldSeen;
            /// <summary>
            /// Number of distinct meshes per chunk found by a bake; Flowfield.Insert uses it to
            /// reserve contiguous entry slots.
            /// </summary>
            public UnsafeNativeLinearHashmap<int3, short, UnsafeInt3Hasher, UnsafePersistentAllocator> EntryCounts;
        }
        
        /// <summary>
        /// Buffers for FindPathInNavMesh: a predecessor map keyed by local voxel index, and an open
        /// set of voxels.
        /// </summary>
        public struct PrecisePathingData : IDisposable
        {
            public static PathFinder.PrecisePathingData New()
            {
                PathFinder.PrecisePathingData result;
                result.visitedNodes = new UnsafeNativeLinearHashmap<ushort, Vector3Byte, PathFinder.UShortHasher, UnsafePersistentAllocator>(100);
                result.nodes = new UnsafeNativeMaxHeap<float, PathFinder.PrecisePathingNode, PathFinder.MinHeuristicHeapComparer, UnsafePersistentAllocator>(128);
                return result;
            }
            
            public void Dispose()
            {
                this.visitedNodes.Dispose();
                this.nodes.Dispose();
            }
            
            /// <summary>
            /// Maps a local voxel index to the voxel it was reached from. The start maps to
            /// (-128,-128,-128), which stops the backtrack.
            /// </summary>
            public UnsafeNativeLinearHashmap<ushort, Vector3Byte, PathFinder.UShortHasher, UnsafePersistentAllocator> visitedNodes;
            /// <summary>
            /// Open voxels ordered by steps plus the estimated distance to the exit.
            /// </summary>
            public UnsafeNativeMaxHeap<float, PathFinder.PrecisePathingNode, PathFinder.MinHeuristicHeapComparer, UnsafePersistentAllocator> nodes;
        }
        
        /// <summary>
        /// Open-set entry for the in-mesh search: Steps is the cost so far and Current is the local
        /// voxel.
        /// </summary>
        public struct PrecisePathingNode
        {
            public PrecisePathingNode(float steps, Vector3Byte current)
            {
                this.Steps = steps;
                this.Current = current;
            }
            
            public float Steps;
            public Vector3Byte Current;
        }
        
        /// <summary>
        /// Identifies a rough-search position: the mesh, and the world position where the path
        /// entered it.
        /// </summary>
        public struct BackPointer
        {
            public BackPointer(NavMeshPointer mesh, int3 meshEntry)
            {
                this.Mesh = mesh;
                this.MeshEntry = meshEntry;
            }
            
            public NavMeshPointer Mesh;
            public int3 MeshEntry;
        }
        
        /// <summary>
        /// Reverses the float order so that the heap's maximum is the smallest key. Every
        /// TryExtractMax on these heaps therefore yields the cheapest open node first.
        /// </summary>
        public struct MinHeuristicHeapComparer : IUnsafeComparer<float>
        {
            public int Compare(ref float a, ref float b)
            {
                // Example: Compare(2, 5) returns 1, so 2 ranks above 5.
                if (a < b)
                {
                    return 1;
                }
                if (a > b)
                {
                    return -1;
                }
                return 0;
            }
        }
        
        /// <summary>
        /// Equality and hashing for the ushort voxel indices used by visitedNodes.
        /// </summary>
        public struct UShortHasher : IUnsafeHashing<ushort>, IUnsafeEquals<ushort>
        {
            public bool Equals(ref ushort a, ref ushort b)
            {
                return a == b;
            }
            
            public int GetHashCode(ref ushort key)
            {
                return key.GetHashCode();
            }
        }
        
        /// <summary>
        /// Rough-pass node. steps is the estimated walking cost from the start to
        /// current.MeshEntry. previous is the node it was expanded from, and it is stored in
        /// navMeshBackPointers when this node is first extracted.
        /// </summary>
        public struct PathFinderNode
        {
            public PathFinderNode(float steps, PathFinder.BackPointer previous, PathFinder.BackPointer current)
            {
                this.current = current;
                this.steps = steps;
                this.previous = previous;
            }
            
            public PathFinder.BackPointer previous;
            public PathFinder.BackPointer current;
            public float steps;
        }
        
        /// <summary>
        /// Bake node; its distance travels as the heap key rather than being stored here.
        /// </summary>
        public struct FlowfieldNode
        {
            public PathFinder.BackPointer current;
        }
        
        /// <summary>
        /// Baked table of walking distances to Center, bucketed by 16-cube chunk. ChunkHeuristics
        /// maps a chunk origin to a contiguous range of Entries, and each Entry is one mesh's local
        /// bounding box with that mesh's distance. Meshes in one chunk can overlap, so one position
        /// may match several entries.
        /// </summary>
        public struct Flowfield
        {
            /// <summary>
            /// Creates an empty field with no Entries array; Center and the box stay zero until
            /// Setup runs.
            /// </summary>
            public static PathFinder.Flowfield New()
            {
                return new PathFinder.Flowfield
                {
                    ChunkHeuristics = new UnsafeNativeLinearHashmap<int3, PathFinder.Flowfield.EntryRange, UnsafeInt3Hasher, UnsafePersistentAllocator>(1000),
                    Entries = default(UnsafeNativeArray<PathFinder.Flowfield.Entry, UnsafePersistentAllocator>)
                };
            }
            
            /// <summary>
            /// True when position lies in the half-open box [MinimumInclusiveWorldCorner,
            /// MaximumExclusiveWorldCorner) on every axis.
            /// </summary>
            public bool IsInRadius(int3 position)
            {
                return math.all(position >= this.MinimumInclusiveWorldCorner & position < this.MaximumExclusiveWorldCorner);
            }
            
            /// <summary>
            /// Resets the chunk table and the slot cursor that Insert advances; Entries keeps its
            /// allocation for reuse.
            /// </summary>
            public void PrepareBake()
            {
                this.ChunkHeuristics.Clear();
                this._EntriesClaimed = 0;
            }
            
            public int Radius
            {
                get
                {
                    // Recovers the radius given to Setup: the box is 2r+1 wide, and integer
                    // division by 2 gives r. Example: radius 10 gives corners c-10 and c+11, a
                    // width of 21, and 21 / 2 = 10.
                    return (this.MaximumExclusiveWorldCorner.x - this.MinimumInclusiveWorldCorner.x) / 2;
                }
            }
            
            /// <summary>
            /// Creates a field and runs Setup, so the center and box are set before any bake.
            /// </summary>
            public static PathFinder.Flowfield New(int3 center, int radius)
            {
                PathFinder.Flowfield result = new PathFinder.Flowfield
                {
                    ChunkHeuristics = new UnsafeNativeLinearHashmap<int3, PathFinder.Flowfield.EntryRange, UnsafeInt3Hasher, UnsafePersistentAllocator>(1000),
                    Entries = default(UnsafeNativeArray<PathFinder.Flowfield.Entry, UnsafePersistentAllocator>)
                };
                result.Setup(center, radius);
                return result;
            }
            
            public void Dispose()
            {
                this.ChunkHeuristics.Dispose();
                // Entries is allocated only by a bake, so a field that was never baked has nothing
                // to free there.
                if (this.Entries.IsAllocated)
                {
                    this.Entries.Dispose();
                }
            }
            
            /// <summary>
            /// Centers the field on center with an inclusive box of center ± maxRadius. The maximum
            /// corner is stored exclusive, hence the + 1.
            /// </summary>
            public void Setup(int3 center, int maxRadius)
            {
                this.PrepareBake();
                this.Center = center;
                this.MinimumInclusiveWorldCorner = center - maxRadius;
                this.MaximumExclusiveWorldCorner = center + maxRadius + 1;
            }
            
            /// <summary>
            /// Reports whether position falls in no entry, in exactly one, or in several entries of
            /// its chunk. For Single, fieldHeuristic is that entry's distance. For Multiple, it
            /// still holds the first match's distance, because the second match ends the scan.
            /// </summary>
            public PathFinder.Flowfield.ESingleHeuristicResult TryGetSingleHeuristic(int3 position, out float fieldHeuristic)
            {
                fieldHeuristic = 0f;
                // position & -16 clears the low four bits of each axis, which rounds down to the
                // chunk origin even for negative values. The later & 15 keeps the offset within
                // the chunk. Example: (37, 5, -3) gives chunk (32, 0, -16) and local (5, 5, 13).
                int3 chunkPosition = position & -16;
                PathFinder.Flowfield.EntryRange entryRange;
                if (!this.ChunkHeuristics.TryGetValue(chunkPosition, out entryRange))
                {
                    fieldHeuristic = 0f;
                    return PathFinder.Flowfield.ESingleHeuristicResult.NotFound;
                }
                bool found = false;
                int3 localPosition = position & 15;
                for (int i = entryRange.IndexStart; i < entryRange.IndexMaxExclusive; i++)
                {
                    ref PathFinder.Flowfield.Entry entry = ref this.Entries.GetRef(i);
                    // Both bounds of an entry are inclusive.
                    if (math.all(localPosition >= entry.Min.Int3 & localPosition <= entry.MaxInclusive.Int3))
                    {
                        if (found)
                        {
                            return PathFinder.Flowfield.ESingleHeuristicResult.Multiple;
                        }
                        found = true;
                        fieldHeuristic = entry.Distance;
                    }
                }
                if (!found)
                {
                    return PathFinder.Flowfield.ESingleHeuristicResult.NotFound;
                }
                return PathFinder.Flowfield.ESingleHeuristicResult.Single;
            }
            
            /// <summary>
            /// Among the entries that contain position, returns the distance closest to
            /// referenceHeuristic. Example: matches at 12 and 30 with a reference of 27 return 30.
            /// On a tie the earlier entry wins, because the comparison is strict.
            /// </summary>
            public bool TryGetHeuristic(int3 position, float referenceHeuristic, out float fieldHeuristic)
            {
                int3 chunkPosition = position & -16;
                PathFinder.Flowfield.EntryRange entryRange;
                if (this.ChunkHeuristics.TryGetValue(chunkPosition, out entryRange))
                {
                    float closestDistance = 0f;
                    float smallestDifference = float.MaxValue;
                    int3 localPosition = position & 15;
                    for (int i = entryRange.IndexStart; i < entryRange.IndexMaxExclusive; i++)
                    {
                        ref PathFinder.Flowfield.Entry entry = ref this.Entries.GetRef(i);
                        if (math.all(localPosition >= entry.Min.Int3 & localPosition <= entry.MaxInclusive.Int3))
                        {
                            float difference = math.abs(entry.Distance - referenceHeuristic);
                            if (difference < smallestDifference)
                            {
                                smallestDifference = difference;
                                closestDistance = entry.Distance;
                            }
                        }
                    }
                    // smallestDifference stays at float.MaxValue only when nothing matched.
                    if (smallestDifference != float.MaxValue)
                    {
                        fieldHeuristic = closestDistance;
                        return true;
                    }
                    fieldHeuristic = 0f;
                    return false;
                }
                else
                {
                    fieldHeuristic = 0f;
                    return false;
                }
            }
            
            /// <summary>
            /// Returns the distance of the entry whose bounds equal localMin and localMax exactly.
            /// This separates overlapping meshes when the caller knows which mesh it is in.
            /// </summary>
            public bool TryGetHeuristic(int3 position, Vector3Byte localMin, Vector3Byte localMax, out float fieldHeuristic)
            {
                int3 chunkPosition = position & -16;
                PathFinder.Flowfield.EntryRange entryRange;
                if (!this.ChunkHeuristics.TryGetValue(chunkPosition, out entryRange))
                {
                    fieldHeuristic = 0f;
                    return false;
                }
                for (int i = entryRange.IndexStart; i < entryRange.IndexMaxExclusive; i++)
                {
                    ref PathFinder.Flowfield.Entry entry = ref this.Entries.GetRef(i);
                    if (localMin == entry.Min && localMax == entry.MaxInclusive)
                    {
                        fieldHeuristic = entry.Distance;
                        return true;
                    }
                }
                fieldHeuristic = 0f;
                return false;
            }
            
            /// <summary>
            /// Averages the distances of all entries that contain position. Example: matches of 10
            /// and 14 give 12. A single match is returned unchanged, and no match fails.
            /// </summary>
            public bool TryGetAverageHeuristic(int3 position, out float fieldHeuristic)
            {
                int3 chunkPosition = position & -16;
                PathFinder.Flowfield.EntryRange entryRange;
                if (this.ChunkHeuristics.TryGetValue(chunkPosition, out entryRange))
                {
                    float distanceSum = 0f;
                    int matchCount = 0;
                    int3 localPosition = position & 15;
                    for (int i = entryRange.IndexStart; i < entryRange.IndexMaxExclusive; i++)
                    {
                        ref PathFinder.Flowfield.Entry entry = ref this.Entries.GetRef(i);
                        if (math.all(localPosition >= entry.Min.Int3 & localPosition <= entry.MaxInclusive.Int3))
                        {
                            distanceSum += entry.Distance;
                            matchCount++;
                        }
                    }
                    int matches = matchCount;
                    if (matches == 1)
                    {
                        fieldHeuristic = distanceSum;
                        return true;
                    }
                    if (matches == 0)
                    {
                        fieldHeuristic = 0f;
                        return false;
                    }
                    fieldHeuristic = distanceSum / (float)matchCount;
                    return true;
                }
                else
                {
                    fieldHeuristic = 0f;
                    return false;
                }
            }
            
            /// <summary>
            /// Adds one entry to its chunk's range. The first entry of a chunk claims as many
            /// consecutive slots as chunkSizes records for that chunk, and later entries fill those
            /// slots through IndexMaxExclusive, so a chunk's entries stay contiguous. This depends
            /// on chunkSizes holding each chunk's final count in advance and on Entries being large
            /// enough for all of them.
            /// </summary>
            public void Insert(int3 chunkPosition, PathFinder.Flowfield.Entry entry, ref UnsafeNativeLinearHashmap<int3, short, UnsafeInt3Hasher, UnsafePersistentAllocator> chunkSizes)
            {
                int entryIndex;
                // The chunk already has a range: write at its end and extend the range by one.
                if (this.ChunkHeuristics.TryFindInternalEntryIndex(chunkPosition, out entryIndex))
                {
                    ref PathFinder.Flowfield.EntryRange range = ref this.ChunkHeuristics._Entries.GetRef(entryIndex).Value;
                    this.Entries.GetRef(range.IndexMaxExclusive++) = entry;
                    return;
                }
                short chunkEntryCount;
                chunkSizes.TryGetValue(chunkPosition, out chunkEntryCount);
                this.ChunkHeuristics.TryInsertNew(chunkPosition, new PathFinder.Flowfield.EntryRange
                {
                    IndexStart = this._EntriesClaimed,
                    IndexMaxExclusive = this._EntriesClaimed + 1
                });
                this.Entries.GetRef(this._EntriesClaimed) = entry;
                // Moves the cursor past the whole reservation, not just the slot written. Example:
                // with 3 meshes counted in the chunk and the cursor at 5, the range starts as [5,
                // 6) and the cursor moves to 8.
                this._EntriesClaimed += chunkEntryCount;
            }
            
            /// <summary>
            /// Maps a chunk origin to the range of Entries that holds the chunk's meshes.
            /// </summary>
            public Welremex.Collections.Native.UnsafeNativeLinearHashmap<int3, PathFinder.Flowfield.EntryRange, UnsafeInt3Hasher, UnsafePersistentAllocator> ChunkHeuristics;
            /// <summary>
            /// Entry storage. It can be larger than needed, because a bake reallocates it only to
            /// grow it.
            /// </summary>
            public Welremex.Collections.Native.UnsafeNativeArray<PathFinder.Flowfield.Entry, UnsafePersistentAllocator> Entries;
            /// <summary>
            /// Next free slot in Entries; PrepareBake resets it.
            /// </summary>
            public int _EntriesClaimed;
            /// <summary>
            /// Source of the bake and goal of every flow-field path.
            /// </summary>
            public int3 Center;
            public int3 MinimumInclusiveWorldCorner;
            public int3 MaximumExclusiveWorldCorner;
            
            /// <summary>
            /// Box of the given radius around position, in the same half-open convention that Setup
            /// uses.
            /// </summary>
            public struct Excluder
            {
                public static PathFinder.Flowfield.Excluder FromPositionRadius(int3 position, int radius)
                {
                    return new PathFinder.Flowfield.Excluder
                    {
                        Minimum = position - radius,
                        MaximumExclusive = position + radius + 1
                    };
                }
                
                public int3 Minimum;
                public int3 MaximumExclusive;
            }
            
            public enum ESingleHeuristicResult
            {
                NotFound,
                Single,
                Multiple
            }
            
            /// <summary>
            /// Distance is the mesh's baked walking distance; Min and MaxInclusive are the mesh's
            /// bounds within its chunk.
            /// </summary>
            public struct Entry
            {
                public float Distance;
                public Vector3Byte Min;
                public Vector3Byte MaxInclusive;
            }
            
            /// <summary>
            /// Half-open index range [IndexStart, IndexMaxExclusive) into Entries.
            /// </summary>
            public struct EntryRange
            {
                public int IndexStart;
                public int IndexMaxExclusive;
            }
        }
        
        public enum EFlowFieldBakeResult
        {
            Default,
            StartNotFound,
            Success
        }
        
        /// <summary>
        /// StartNotFoundFlowField means the start lies in a mesh that no baked entry covers.
        /// SuccessPartial means the path ends at the lowest-key node the rough pass extracted, not
        /// at the goal.
        /// </summary>
        public enum EFlowFieldPathResult
        {
            Default,
            Fail,
            StartNotFound,
            StartNotFoundFlowField,
            GoalNotFound,
            IterationLimit,
            SuccessPartial,
            Success,
            OutOfRange
        }
        
        /// <summary>
        /// Arguments and result slot for a flow-field path search. OneOverHeuristicAgression is the
        /// reciprocal of HeuristicAgression and is used to turn sort keys back into distances. A
        /// MaxDistance at or below zero disables the range check.
        /// </summary>
        public struct InternalPathFlowfieldContext
        {
            public PathFinder.EFlowFieldPathResult Result;
            public int3 Start;
            public float HeuristicAgression;
            public float OneOverHeuristicAgression;
            public int NodeIterationLimit;
            public float MaxDistance;
            /// <summary>
            /// Marshals the bool as a single byte, so the struct has a fixed one-byte field there.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool AllowPartial;
        }
        
        public struct InternalBakeFlowfieldContext
        {
            public PathFinder.EFlowFieldBakeResult Result;
        }
        
        public enum ELandmarkPathFindingResult : byte
        {
            None,
            Success,
            StartNotFound,
            Fail,
            OutOfRange,
            IterationLimit
        }
        
        public enum EPathFindingResult : byte
        {
            None,
            Success,
            NotFoundStart,
            Fail,
            OutOfRange,
            NotFoundGoal,
            IterationLimit,
            SuccessPartial
        }
        
        /// <summary>
        /// Best landmark so far. Distance is its walking estimate plus the filter's
        /// HeuristicOffset, and it is the bound every later candidate must beat.
        /// </summary>
        protected struct FilteredLandmark
        {
            public float Distance;
            public int3 LandmarkLocation;
            public int3 StandLocation;
        }
        
        /// <summary>
        /// Candidate crossing used by the backward walk. Its segment runs inside NavMesh from
        /// PortalOut.start to Entry. AccumulatedPathDistance estimates the cost from
        /// PortalOut.start to the path end. BackNodeIdx is the index of the next portal toward the
        /// end, or -1 for an end portal, whose NavMesh is invalid.
        /// </summary>
        public struct RoughDataPortal
        {
            public RoughDataPortal(NavMeshPointer mesh, int3 entry, NavMeshConnectionWorld portalOut, float accumulatedDistance, int backNodeIdx)
            {
                this.NavMesh = mesh;
                this.PortalOut = portalOut;
                this.Entry = entry;
                this.AccumulatedPathDistance = accumulatedDistance;
                this.BackNodeIdx = backNodeIdx;
            }
            
            public NavMeshPointer NavMesh;
            public int3 Entry;
            public NavMeshConnectionWorld PortalOut;
            public float AccumulatedPathDistance;
            public int BackNodeIdx;
        }
        
        /// <summary>
        /// Landmark search node; the heap key carries its distance.
        /// </summary>
        public struct LandmarkNavMeshNode
        {
            public LandmarkNavMeshNode(PathFinder.BackPointer previous, PathFinder.BackPointer current)
            {
                this.previous = previous;
                this.current = current;
            }
            
            public PathFinder.BackPointer previous;
            public PathFinder.BackPointer current;
        }
        
        /// <summary>
        /// A maxRange at or above 1000000000 disables the range checks.
        /// </summary>
        public struct TryFindPathContext
        {
            public int3 start;
            public int3 goal;
            public int maxRange;
        }
        
        /// <summary>
        /// filter can be left uncreated to skip filtering. findPath is 0 to stop once the landmark
        /// is found, and any other value also builds the path. foundLandmark and foundStandPosition
        /// are outputs.
        /// </summary>
        public struct TryFindPathContextLandmark
        {
            public int3 start;
            public LandmarkType landmarkType;
            public FunctionPointer<InternalLandmarkFilterDelegate> filter;
            public int3 foundLandmark;
            public int3 foundStandPosition;
            public int roughMaxRange;
            public byte findPath;
        }
        
        /// <summary>
        /// Flow-field path from methodContext.Start to the field's Center. It runs BFind to seed
        /// the open set, BRoughPath for the mesh-level search and BPath for the exact path. A
        /// failure result from any stage is returned unchanged.
        /// </summary>
        [BurstCompile(OptimizeFor = OptimizeFor.Performance)]
        public static void TryPathFlowfieldInternal(ref PathFinder.InternalPathFlowfieldContext methodContext, ref PathFinder.PathFinderNativeContext nativeContext, ref PathFinder.Flowfield flowField, ref NavWorld navWorld)
        {
            PathFinder.FlowfieldPathState state = default(PathFinder.FlowfieldPathState);
            state.closestNode = default(PathFinder.PathFinderNode);
            state.start = methodContext.Start;
            state.goal = flowField.Center;
            // Start equals goal: the path is a single position and no mesh lookup happens.
            if (math.all(state.start == state.goal))
            {
                nativeContext.Path.Reset(state.start, state.goal);
                nativeContext.Path.positions.PrepareAddNoResize() = state.start;
                methodContext.Result = PathFinder.EFlowFieldPathResult.Success;
                return;
            }
            PathFinder.EFlowFieldPathResult findResult = PathFinder.BFind(ref methodContext, ref navWorld, ref nativeContext, ref flowField, out state.goalListPointer, ref state);
            if (findResult != PathFinder.EFlowFieldPathResult.Success)
            {
                methodContext.Result = findResult;
                return;
            }
            state.roughResult = PathFinder.BRoughPath(ref methodContext, ref nativeContext, ref flowField, ref state);
            // A partial rough result still builds a path, to the best node reached, and is
            // reported as SuccessPartial if BPath succeeds.
            bool isPartial = state.roughResult == PathFinder.EFlowFieldPathResult.SuccessPartial;
            if (state.roughResult != PathFinder.EFlowFieldPathResult.Success && !isPartial)
            {
                methodContext.Result = state.roughResult;
                return;
            }
            PathFinder.EFlowFieldPathResult pathResult = PathFinder.BPath(ref methodContext, ref nativeContext, ref state);
            if (pathResult == PathFinder.EFlowFieldPathResult.Success && isPartial)
            {
                methodContext.Result = PathFinder.EFlowFieldPathResult.SuccessPartial;
                return;
            }
            methodContext.Result = pathResult;
        }
        
        /// <summary>
        /// Bakes walking distances from the mesh containing Center to every mesh reachable through
        /// portals whose end lies inside the field's box. The first half is Dijkstra over meshes.
        /// The second half counts meshes per chunk, sizes Entries, and inserts one entry per mesh
        /// under its chunk.
        /// </summary>
        [BurstCompile(OptimizeFor = OptimizeFor.Performance)]
        public static void TryBakeFlowfieldInternal(ref PathFinder.InternalBakeFlowfieldContext methodContext, ref PathFinder.PathFinderNativeContext nativeContext, ref PathFinder.Flowfield flowField, ref NavWorld navWorld)
        {
            NavMeshPointer centerPointer;
            if (!navWorld.TryGetAssociatedList(flowField.Center, out centerPointer))
            {
                methodContext.Result = PathFinder.EFlowFieldBakeResult.StartNotFound;
                return;
            }
            ref UnsafeNativeMaxHeap<float, int, PathFinder.MinHeuristicHeapComparer, UnsafePersistentAllocator> openNodes = ref nativeContext.navMeshNodeHeap;
            openNodes.Clear();
            // Heap value 0 refers to the center node added to nodes just below, at distance 0.
            openNodes.Add(0f, 0);
            ref UnsafeNativeList<PathFinder.FlowfieldNode, UnsafePersistentAllocator> nodes = ref nativeContext.flowfieldNodes;
            nodes.Clear();
            nodes.Add(new PathFinder.FlowfieldNode
            {
                current = new PathFinder.BackPointer(centerPointer, flowField.Center)
            });
            ref UnsafeNativeLinearHashmap<NavMeshPointer, float, NavMeshPointer.NavMeshPointerHasher, UnsafePersistentAllocator> seen = ref nativeContext.flowfieldSeen;
            seen.Clear();
            UnsafeNativeMaxHeap<float, int, PathFinder.MinHeuristicHeapComparer, UnsafePersistentAllocator>.Pair pair;
            // A mesh can be pushed many times. Its first extraction records its distance in seen,
            // and later copies are skipped.
            while (Hint.Likely(openNodes.TryExtractMax(out pair)))
            {
                // Copied rather than referenced: the loop appends to nodes, and the copy is
                // unaffected by whatever that does to the list's storage.
                PathFinder.FlowfieldNode node = nodes.GetRef(pair.value);
                if (!seen.TryInsertNew(node.current.Mesh, pair.key))
                {
                    continue;
                }
                ref UnsafeNativeList<NavMesh.NeighbourPortal, UnsafePersistentAllocator> neighbours = ref node.current.Mesh.GetRef().Neighbours;
                for (int i = 0; i < neighbours.Count; i++)
                {
                    ref NavMesh.NeighbourPortal portal = ref neighbours.GetRef(i);
                    // Skips portals that lead back into the same mesh.
                    if (portal.Pointer == node.current.Mesh)
                    {
                        continue;
                    }
                    // Portals ending outside the box are not followed, which limits the bake to
                    // the field's radius.
                    if (math.any(portal.Connection.end < flowField.MinimumInclusiveWorldCorner) | math.any(portal.Connection.end >= flowField.MaximumExclusiveWorldCorner))
                    {
                        continue;
                    }
                    // Cost of the neighbour: the key so far, plus the walk from this mesh's entry
                    // to the portal start, plus the portal's own distance. Example: key 10, entry
                    // (0,0,0), portal start (3,1,4) and internal distance 1 give 10 + 7.42 + 1 =
                    // 18.42.
                    float distance = pair.key + (PathFinder.EstimatedWalkDistance(node.current.MeshEntry, portal.Connection.start) + portal.Connection.InternalDistance);
                    int index = nodes.Count;
                    nodes.PrepareAdd() = new PathFinder.FlowfieldNode
                    {
                        current = new PathFinder.BackPointer(portal.Pointer, portal.Connection.end)
                    };
                    openNodes.Add(ref distance, ref index);
                }
            }
            // Second phase: count the distinct meshes in each chunk, so that Insert can reserve a
            // contiguous slot range per chunk.
            flowField.ChunkHeuristics.Clear();
            ref UnsafeNativeLinearHashmap<int3, short, UnsafeInt3Hasher, UnsafePersistentAllocator> entryCounts = ref nativeContext.EntryCounts;
            entryCounts.Clear();
            // Walks the hashmap's raw slots; _IsSet marks the occupied ones.
            for (int i = 0; i < seen._IsSet.Length; i++)
            {
                if (seen._IsSet[i] != 0)
                {
                    ref int3 chunkPosition = ref seen._Entries.GetRef(i).Key.GetRef().ChunkPosition;
                    int entryIndex;
                    if (entryCounts.TryFindInternalEntryIndex(chunkPosition, out entryIndex))
                    {
                        entryCounts._Entries.GetRef(entryIndex).Value++;
                    }
                    else
                    {
                        entryCounts.Insert(chunkPosition, 1);
                    }
                }
            }
            // Entries only grows. A smaller result reuses the old array, and the per-chunk counts
            // add up to seen.Count, so they fit.
            if (flowField.Entries.IsAllocated)
            {
                if (flowField.Entries.Length < seen.Count)
                {
                    flowField.Entries.Dispose();
                    flowField.Entries = new UnsafeNativeArray<PathFinder.Flowfield.Entry, UnsafePersistentAllocator>(seen.Count, NativeArrayOptions.UninitializedMemory);
                }
            }
            else
            {
                flowField.Entries = new UnsafeNativeArray<PathFinder.Flowfield.Entry, UnsafePersistentAllocator>(seen.Count, NativeArrayOptions.UninitializedMemory);
            }
            for (int i = 0; i < seen._IsSet.Length; i++)
            {
                if (seen._IsSet[i] != 0)
                {
                    ref UnsafeNativeLinearHashmap<NavMeshPointer, float, NavMeshPointer.NavMeshPointerHasher, UnsafePersistentAllocator>.Entry seenEntry = ref seen._Entries.GetRef(i);
                    ref NavMesh mesh = ref seenEntry.Key.GetRef();
                    Vector3Byte min;
                    Vector3Byte maxInclusive;
                    // Each mesh's local bounds become its entry's box, paired with the mesh's
                    // distance from the Dijkstra pass.
                    mesh.GetBounds(out min, out maxInclusive);
                    flowField.Insert(mesh.ChunkPosition, new PathFinder.Flowfield.Entry
                    {
                        Distance = seenEntry.Value,
                        Min = min,
                        MaxInclusive = maxInclusive
                    }, ref entryCounts);
                }
            }
            methodContext.Result = PathFinder.EFlowFieldBakeResult.Success;
        }
        
        /// <summary>
        /// Point-to-point search from methodContext.start to methodContext.goal. It applies the
        /// range checks, handles start equal to goal, then runs BFind, BRoughFind and BPath in
        /// order, all sharing PathState.
        /// </summary>
        [BurstCompile(OptimizeFor = OptimizeFor.Performance)]
        protected static PathFinder.EPathFindingResult TryFindPathInternal(ref PathFinder.TryFindPathContext methodContext, ref NavWorld pathWorldContext, ref PathFinder.PathFinderNativeContext pathFinderContext, float heuristicAgression, int nodeIterationLimit, bool allowPartial)
        {
            PathFinder.PathState state = default(PathFinder.PathState);
            state.nodeIterationLimit = nodeIterationLimit;
            state.heuristicAgression = heuristicAgression;
            state.allowPartial = allowPartial;
            state.closestNode = default(PathFinder.PathFinderNode);
            state.start = methodContext.start;
            state.goal = methodContext.goal;
            int maxRange = methodContext.maxRange;
            float maxHeuristic = (float)maxRange;
            // Range checks are skipped for a maxRange at or above 1000000000, as with the
            // 2000000000 default; maxHeuristic then stays at maxRange.
            if (maxRange < 1000000000)
            {
                // Rejects goals whose direct estimate already exceeds maxRange, before any mesh
                // lookup.
                if (PathFinder.EstimatedWalkDistance(state.start, state.goal) > maxRange)
                {
                    return PathFinder.EPathFindingResult.OutOfRange;
                }
                // Cap on rough-pass sort keys, truncated to an integer. Example: maxRange 100 with
                // aggression 1.1 gives 100 × 1.1 × 1.1 = 121.
                maxHeuristic = (float)((int)(maxRange * state.heuristicAgression * PathFinder.DEFAULT_HEURISTIC_AGRESSION));
            }
            if (math.all(state.start == state.goal))
            {
                pathFinderContext.Path.Reset(state.start, state.goal);
                pathFinderContext.Path.positions.PrepareAddNoResize() = state.start;
                return PathFinder.EPathFindingResult.Success;
            }
            PathFinder.EPathFindingResult findResult = PathFinder.BFind(ref methodContext, ref pathWorldContext, ref pathFinderContext, out state.goalListPointer, ref state);
            if (findResult != PathFinder.EPathFindingResult.Success)
            {
                return findResult;
            }
            // BRoughFind ends with OutOfRange, or with a partial result, once a sort key passes
            // maxHeuristic.
            state.roughResult = PathFinder.BRoughFind(ref methodContext, ref pathFinderContext, maxHeuristic, ref state);
            bool isPartial = state.roughResult == PathFinder.EPathFindingResult.SuccessPartial;
            if (state.roughResult != PathFinder.EPathFindingResult.Success && !isPartial)
            {
                return state.roughResult;
            }
            PathFinder.EPathFindingResult pathResult = PathFinder.BPath(ref methodContext, ref pathFinderContext, ref state);
            if (pathResult == PathFinder.EPathFindingResult.Success && isPartial)
            {
                return PathFinder.EPathFindingResult.SuccessPartial;
            }
            return pathResult;
        }
        
        /// <summary>
        /// Nearest-landmark search. Dijkstra runs over meshes from start and tests each extracted
        /// mesh's landmarks of landmarkType, until no open node can beat the best landmark. The
        /// landmark and its stand position are written into methodContext, and a path to the stand
        /// position is built if requested.
        /// </summary>
        [BurstCompile(OptimizeFor = OptimizeFor.Performance)]
        protected static PathFinder.ELandmarkPathFindingResult TryFindLandmarkInternal(ref PathFinder.TryFindPathContextLandmark methodContext, ref NavWorld pathWorldContext, ref PathFinder.PathFinderNativeContext pathFinderContext, int nodeIterationLimit)
        {
            PathFinder.LandmarkState state = default(PathFinder.LandmarkState);
            state.nodeIterationLimit = nodeIterationLimit;
            state.start = methodContext.start;
            if (!methodContext.landmarkType.IsValid)
            {
                return PathFinder.ELandmarkPathFindingResult.Fail;
            }
            NavMeshPointer navMeshPointer;
            if (!pathWorldContext.TryGetAssociatedList(state.start, out navMeshPointer))
            {
                return PathFinder.ELandmarkPathFindingResult.StartNotFound;
            }
            pathFinderContext.landmarkNodes.Clear();
            pathFinderContext.navMeshNodeHeap.Clear();
            // The starting bound is roughMaxRange + 2, so only landmarks estimated below it are
            // accepted. Example: roughMaxRange 40 rejects any candidate at 42 or more.
            PathFinder.FilteredLandmark filteredLandmark = new PathFinder.FilteredLandmark
            {
                Distance = methodContext.roughMaxRange + 2f
            };
            state.bestNode = default(PathFinder.LandmarkNavMeshNode);
            ref NavMesh startMesh = ref navMeshPointer.GetRef();
            // The start mesh is tested at distance 0 before the search. A hit there makes the
            // start node the best node, with no previous mesh.
            if (PathFinder.ProcessLandmarks(ref startMesh, methodContext.landmarkType, ref pathFinderContext.landmarksPlausible, methodContext.filter, ref filteredLandmark, (Vector3Int)state.start, 0f))
            {
                state.bestNode = new PathFinder.LandmarkNavMeshNode(default(PathFinder.BackPointer), new PathFinder.BackPointer(navMeshPointer, state.start));
            }
            // Cleared here because BLandmarkRoughFindInit records the start's entry in these back
            // pointers.
            pathFinderContext.navMeshBackPointers.Clear();
            PathFinder.BLandmarkRoughFindInit(ref startMesh, ref pathFinderContext.navMeshNodeHeap, ref pathFinderContext.landmarkNodes, ref pathFinderContext.navMeshBackPointers, ref state);
            state.roughResult = PathFinder.BLandmarkRoughFind(ref methodContext, ref pathFinderContext.navMeshNodeHeap, ref pathFinderContext.landmarkNodes, ref pathFinderContext.navMeshBackPointers, ref filteredLandmark, ref state.bestNode, ref pathFinderContext.landmarksPlausible, ref state);
            if (state.roughResult != PathFinder.ELandmarkPathFindingResult.Success)
            {
                return state.roughResult;
            }
            methodContext.foundStandPosition = filteredLandmark.StandLocation;
            methodContext.foundLandmark = filteredLandmark.LandmarkLocation;
            if (methodContext.findPath == 0)
            {
                return PathFinder.ELandmarkPathFindingResult.Success;
            }
            // The path's goal is the stand position, not the landmark location.
            return PathFinder.BLandmarkPath(ref methodContext, ref pathFinderContext.roughDataPortals, ref pathFinderContext.navMeshBackPointers, ref pathFinderContext.meshConnectionsCache, ref pathFinderContext.PreciseData, ref pathFinderContext.Path, filteredLandmark.StandLocation, ref state);
        }
        
        /// <summary>
        /// Bakes flowfieldResult around its Center using this instance's scratch buffers. The
        /// result is held entirely in the field.
        /// </summary>
        public virtual PathFinder.EFlowFieldBakeResult TryBakeFlowfield(ref PathingManager.PathingContext context, ref PathFinder.Flowfield flowfieldResult)
        {
            PathFinder.InternalBakeFlowfieldContext methodContext = new PathFinder.InternalBakeFlowfieldContext
            {
                Result = PathFinder.EFlowFieldBakeResult.Default
            };
            PathFinder.TryBakeFlowfieldInternal(ref methodContext, ref this.pathingContextArray.GetRef(), ref flowfieldResult, ref context.NavWorld);
            return methodContext.Result;
        }
        
        /// <summary>
        /// Builds the exact flow-field path from the rough result. Walking back pointers from
        /// closestNode toward the start, it adds one layer of portals per mesh. Each connection
        /// between the mesh and its predecessor becomes a portal, linked to whichever portal of the
        /// layer before gives the smallest accumulated estimate. At the start mesh a start portal
        /// is linked the same way, and the chain from it is followed toward the end, with each
        /// portal adding an exact segment through FindPathInNavMesh.
        /// </summary>
        static PathFinder.EFlowFieldPathResult BPath(ref PathFinder.InternalPathFlowfieldContext methodContext, ref PathFinder.PathFinderNativeContext pathFinderContext, ref PathFinder.FlowfieldPathState state)
        {
            ref UnsafeNativeList<PathFinder.RoughDataPortal, UnsafePersistentAllocator> portals = ref pathFinderContext.roughDataPortals;
            ref UnsafeNativeLinearHashmap<int3, PathFinder.BackPointer, UnsafeInt3Hasher, UnsafePersistentAllocator> backPointers = ref pathFinderContext.navMeshBackPointers;
            portals.Clear();
            int3 pathEnd;
            // A partial path ends where the closest node entered its mesh, not at the goal.
            if (state.roughResult == PathFinder.EFlowFieldPathResult.SuccessPartial)
            {
                pathEnd = state.closestNode.current.MeshEntry;
            }
            else
            {
                pathEnd = state.goal;
            }
            // Layer 0 is a single end portal: invalid mesh, zero distance and BackNodeIdx -1.
            PathFinder.RoughDataPortal endPortal = new PathFinder.RoughDataPortal(default(NavMeshPointer), pathEnd, new NavMeshConnectionWorld(pathEnd, pathEnd), 0f, -1);
            portals.Add(endPortal);
            int layerStart = 0;
            int count = portals.Count;
            PathFinder.BackPointer current = state.closestNode.current;
            PathFinder.BackPointer previous = state.closestNode.previous;
            int iterations = 0;
            // Each pass handles one mesh. The start has to be reached in fewer than
            // NodeIterationLimit passes, because a break on the last allowed pass also leaves
            // iterations equal to the limit.
            while (iterations++ < methodContext.NodeIterationLimit)
            {
                // A valid previous mesh means current is not yet the start mesh.
                if (previous.Mesh.IsValid)
                {
                    ref NavMesh mesh = ref current.Mesh.GetRef();
                    pathFinderContext.meshConnectionsCache.Clear();
                    // Connections between current and the mesh it was entered from; they are
                    // converted to world positions below.
                    mesh.GetNeighbourConnections(previous.Mesh, ref pathFinderContext.meshConnectionsCache);
                    for (int i = 0; i < pathFinderContext.meshConnectionsCache.Count; i++)
                    {
                        NavMeshConnectionWorld navMeshConnectionWorld = pathFinderContext.meshConnectionsCache[i].ToWorld(mesh.ChunkPosition);
                        float internalDistance = navMeshConnectionWorld.InternalDistance;
                        ref PathFinder.RoughDataPortal firstPortal = ref portals.GetRef(layerStart);
                        int bestIndex = layerStart;
                        // Cost through a successor portal: its accumulated cost, plus this
                        // connection's internal distance, plus the estimated walk from the
                        // connection start to that portal's PortalOut.end. The inner loop keeps
                        // the cheapest portal of the previous layer, and the first one on ties.
                        float bestDistance = firstPortal.AccumulatedPathDistance + internalDistance + PathFinder.EstimatedWalkDistance(navMeshConnectionWorld.start, firstPortal.PortalOut.end);
                        for (int j = layerStart + 1; j < count; j++)
                        {
                            ref PathFinder.RoughDataPortal candidate = ref portals.GetRef(j);
                            float distance = candidate.AccumulatedPathDistance + internalDistance + PathFinder.EstimatedWalkDistance(navMeshConnectionWorld.start, candidate.PortalOut.end);
                            if (distance < bestDistance)
                            {
                                bestIndex = j;
                                bestDistance = distance;
                            }
                        }
                        ref PathFinder.RoughDataPortal bestPortal = ref portals.GetRef(bestIndex);
                        // Entry is the successor's PortalOut.end, so this mesh's segment runs from
                        // the connection start to that point.
                        PathFinder.RoughDataPortal portal = new PathFinder.RoughDataPortal(current.Mesh, bestPortal.PortalOut.end, navMeshConnectionWorld, bestDistance, bestIndex);
                        portals.Add(portal);
                    }
                    // The portals just added become the layer that the next mesh links to.
                    layerStart = count;
                    count = portals.Count;
                    PathFinder.BackPointer backPointer;
                    // previous.MeshEntry must have been recorded by the rough pass; a missing
                    // pointer fails the path.
                    if (!backPointers.TryGetValue(previous.MeshEntry, out backPointer))
                    {
                        return PathFinder.EFlowFieldPathResult.Fail;
                    }
                    current = previous;
                    previous = backPointer;
                }
                else
                {
                    // Start mesh reached: a zero-length start portal at state.start is linked to
                    // the best portal of the last layer, and the walk stops.
                    current.Mesh.GetRef();
                    NavMeshConnectionWorld startConnection = new NavMeshConnectionWorld(state.start, state.start);
                    ref PathFinder.RoughDataPortal firstPortal = ref portals.GetRef(layerStart);
                    int bestIndex = layerStart;
                    float bestDistance = firstPortal.AccumulatedPathDistance + PathFinder.EstimatedWalkDistance(state.start, firstPortal.PortalOut.end);
                    for (int k = layerStart + 1; k < count; k++)
                    {
                        ref PathFinder.RoughDataPortal candidate = ref portals.GetRef(k);
                        float distance = candidate.AccumulatedPathDistance + PathFinder.EstimatedWalkDistance(state.start, candidate.PortalOut.end);
                        if (distance < bestDistance)
                        {
                            bestIndex = k;
                            bestDistance = distance;
                        }
                    }
                    ref PathFinder.RoughDataPortal bestPortal = ref portals.GetRef(bestIndex);
                    // layerStart now indexes the start portal, where the rebuild below begins.
                    layerStart = portals.Count;
                    PathFinder.RoughDataPortal startPortal = new PathFinder.RoughDataPortal(current.Mesh, bestPortal.PortalOut.end, startConnection, bestDistance, bestIndex);
                    portals.Add(startPortal);
                    break;
                }
            }
            if (iterations >= methodContext.NodeIterationLimit)
            {
                return PathFinder.EFlowFieldPathResult.IterationLimit;
            }
            // Rebuilds toward the end. Each portal appends the segment from PortalOut.start to
            // Entry inside its mesh, then moves on to BackNodeIdx, until the end portal's invalid
            // mesh stops the loop.
            pathFinderContext.Path.Reset(state.start, state.goal);
            PathFinder.RoughDataPortal roughDataPortal = portals[layerStart];
            while (roughDataPortal.NavMesh.IsValid)
            {
                ref NavMesh mesh = ref roughDataPortal.NavMesh.GetRef();
                int3 start = roughDataPortal.PortalOut.start;
                int3 entry = roughDataPortal.Entry;
                PathFinder.EFlowFieldPathResult result;
                // A mesh with no internal route between its two points fails the whole path and
                // leaves Path partly filled.
                if (!PathFinder.FindPathInNavMesh(ref pathFinderContext.PreciseData, start, entry, ref mesh, ref pathFinderContext.Path))
                {
                    result = PathFinder.EFlowFieldPathResult.Fail;
                    return result;
                }
                roughDataPortal = portals[roughDataPortal.BackNodeIdx];
            }
            return PathFinder.EFlowFieldPathResult.Success;
        }
        
        /// <summary>
        /// Resolves the start and goal meshes, reads the start's flow-field distance, applies
        /// MaxDistance and seeds the open set. When start and goal share a mesh, the start is the
        /// only open node. Otherwise its neighbours are, and the start's own back pointer is
        /// recorded as an empty pointer that later ends the backward walk.
        /// </summary>
        static PathFinder.EFlowFieldPathResult BFind(ref PathFinder.InternalPathFlowfieldContext methodContext, ref NavWorld pathWorldContext, ref PathFinder.PathFinderNativeContext native, ref PathFinder.Flowfield flowField, out NavMeshPointer goalListPointer, ref PathFinder.FlowfieldPathState state)
        {
            goalListPointer = default(NavMeshPointer);
            // Positions at or below y = 0 are rejected outright.
            if (state.start.y <= 0 || state.goal.y <= 0)
            {
                return PathFinder.EFlowFieldPathResult.Fail;
            }
            if (!pathWorldContext.TryGetAssociatedList(state.goal, out goalListPointer))
            {
                return PathFinder.EFlowFieldPathResult.GoalNotFound;
            }
            PathFinder.FlowfieldStartState startState = default(PathFinder.FlowfieldStartState);
            if (!pathWorldContext.TryGetAssociatedList(state.start, out startState.startListPointer))
            {
                return PathFinder.EFlowFieldPathResult.StartNotFound;
            }
            float startHeuristic;
            if (!PathFinder.BPathFlowfieldHeuristic(ref flowField, out startHeuristic, ref state, ref startState))
            {
                return PathFinder.EFlowFieldPathResult.StartNotFoundFlowField;
            }
            // Range check with a margin of 10. Example: MaxDistance 50 and a start distance of 45
            // give 55 > 50, so the result is OutOfRange.
            if (methodContext.MaxDistance > 0f && startHeuristic + 10f > methodContext.MaxDistance)
            {
                return PathFinder.EFlowFieldPathResult.OutOfRange;
            }
            goalListPointer.GetRef();
            ref NavMesh startMesh = ref startState.startListPointer.GetRef();
            ref UnsafeNativeMaxHeap<float, int, PathFinder.MinHeuristicHeapComparer, UnsafePersistentAllocator> openNodes = ref native.navMeshNodeHeap;
            ref UnsafeNativeList<PathFinder.PathFinderNode, UnsafePersistentAllocator> nodes = ref native.roughNodes;
            ref UnsafeNativeLinearHashmap<int3, PathFinder.BackPointer, UnsafeInt3Hasher, UnsafePersistentAllocator> backPointers = ref native.navMeshBackPointers;
            openNodes.Clear();
            nodes.Clear();
            backPointers.Clear();
            // Same mesh: the start is nodes[0], with steps 0 and a key equal to its weighted
            // flow-field distance.
            if (startState.startListPointer == goalListPointer)
            {
                ref PathFinder.PathFinderNode startNode = ref nodes.PrepareAdd();
                startNode = new PathFinder.PathFinderNode(0f, default(PathFinder.BackPointer), new PathFinder.BackPointer(startState.startListPointer, state.start));
                openNodes.Add(startHeuristic * methodContext.HeuristicAgression, 0);
            }
            else
            {
                PathFinder.PathFinderNode pathFinderNode = new PathFinder.PathFinderNode(0f, default(PathFinder.BackPointer), new PathFinder.BackPointer(new NavMeshPointer(ref startMesh), state.start));
                backPointers.TryInsertNew(state.start, new PathFinder.BackPointer(default(NavMeshPointer), default(int3)));
                for (int i = 0; i < startMesh.Neighbours.Count; i++)
                {
                    ref NavMesh.NeighbourPortal portal = ref startMesh.Neighbours.GetRef(i);
                    float neighbourHeuristic;
                    // Neighbours whose portal end lies in no baked entry are not seeded. Among
                    // overlapping entries, the one nearest the start's own distance is used.
                    if (flowField.TryGetHeuristic(portal.Connection.end, startHeuristic, out neighbourHeuristic))
                    {
                        float steps = PathFinder.EstimatedWalkDistance(state.start, portal.Connection.start) + portal.Connection.InternalDistance;
                        // Sort key: the steps so far plus the weighted remaining distance taken
                        // from the field.
                        float pNewSortKey = steps + neighbourHeuristic * methodContext.HeuristicAgression;
                        int count = nodes.Count;
                        ref PathFinder.PathFinderNode node = ref nodes.PrepareAdd();
                        node = new PathFinder.PathFinderNode(steps, pathFinderNode.current, new PathFinder.BackPointer(portal.Pointer, portal.Connection.end));
                        openNodes.Add(pNewSortKey, count);
                    }
                }
                // No neighbour was seeded, so the goal cannot be reached through the field.
                if (openNodes.Count == 0)
                {
                    return PathFinder.EFlowFieldPathResult.GoalNotFound;
                }
            }
            return PathFinder.EFlowFieldPathResult.Success;
        }
        
        /// <summary>
        /// Chooses the start's flow-field distance. It takes the only matching entry if there is
        /// one. If several overlap, it takes the entry whose bounds match the start mesh exactly,
        /// and otherwise their average. Multiple means at least two entries matched, so the average
        /// lookup cannot fail, which Hint.Assume passes on to the compiler.
        /// </summary>
        static bool BPathFlowfieldHeuristic(ref PathFinder.Flowfield flowField, out float startHeuristic, ref PathFinder.FlowfieldPathState state, ref PathFinder.FlowfieldStartState startState)
        {
            PathFinder.Flowfield.ESingleHeuristicResult singleHeuristicResult = flowField.TryGetSingleHeuristic(state.start, out startHeuristic);
            if (singleHeuristicResult == PathFinder.Flowfield.ESingleHeuristicResult.NotFound)
            {
                return false;
            }
            if (singleHeuristicResult == PathFinder.Flowfield.ESingleHeuristicResult.Single)
            {
                return true;
            }
            Vector3Byte localMin;
            Vector3Byte localMax;
            startState.startListPointer.GetRef().GetBounds(out localMin, out localMax);
            if (flowField.TryGetHeuristic(state.start, localMin, localMax, out startHeuristic))
            {
                return true;
            }
            Hint.Assume(flowField.TryGetAverageHeuristic(state.start, out startHeuristic));
            return true;
        }
        
        /// <summary>
        /// A* over meshes guided by the flow field. Each extracted node whose entry position is new
        /// records its back pointer and becomes closestNode, and reaching the goal mesh succeeds.
        /// It also tracks the lowest extracted key. That node becomes the partial result when the
        /// heap empties or the cap is hit, if partial results are allowed and its key beat the
        /// starting key.
        /// </summary>
        static PathFinder.EFlowFieldPathResult BRoughPath(ref PathFinder.InternalPathFlowfieldContext methodContext, ref PathFinder.PathFinderNativeContext native, ref PathFinder.Flowfield flowField, ref PathFinder.FlowfieldPathState state)
        {
            ref UnsafeNativeMaxHeap<float, int, PathFinder.MinHeuristicHeapComparer, UnsafePersistentAllocator> openNodes = ref native.navMeshNodeHeap;
            ref UnsafeNativeList<PathFinder.PathFinderNode, UnsafePersistentAllocator> nodes = ref native.roughNodes;
            ref UnsafeNativeLinearHashmap<int3, PathFinder.BackPointer, UnsafeInt3Hasher, UnsafePersistentAllocator> backPointers = ref native.navMeshBackPointers;
            // BFind left at least one open node, so these peeks have something to read. The first
            // node's key is the baseline that a partial result must improve on.
            float startKey = openNodes.PeekMaxKeyRef();
            float bestKey = startKey;
            int bestNodeIndex = openNodes.PeekMax().value;
            int iterations = 0;
            UnsafeNativeMaxHeap<float, int, PathFinder.MinHeuristicHeapComparer, UnsafePersistentAllocator>.Pair pair;
            for (;;)
            {
                float key;
                int nodeIndex;
                if (Hint.Likely(openNodes.TryExtractMax(out pair)))
                {
                    ref PathFinder.PathFinderNode node = ref nodes.GetRef(pair.value);
                    // Back pointers double as the closed set, keyed by entry position, so a later
                    // and costlier arrival at the same position is dropped.
                    if (!backPointers.TryInsertNew(ref node.current.MeshEntry, ref node.previous))
                    {
                        continue;
                    }
                    key = pair.key;
                    nodeIndex = pair.value;
                    // Copied out before new nodes are appended; the loop below reads only
                    // state.closestNode.
                    state.closestNode = node;
                }
                else
                {
                    // Heap exhausted: the result is partial if allowed and some key beat the
                    // start, otherwise Fail.
                    if (methodContext.AllowPartial && bestKey < startKey)
                    {
                        state.closestNode = nodes.GetRef(bestNodeIndex);
                        return PathFinder.EFlowFieldPathResult.SuccessPartial;
                    }
                    return PathFinder.EFlowFieldPathResult.Fail;
                }
                // The goal test is by mesh. Any entry into the goal mesh ends the rough pass, and
                // BPath adds the segment inside that mesh.
                if (Hint.Unlikely(state.closestNode.current.Mesh == state.goalListPointer))
                {
                    return PathFinder.EFlowFieldPathResult.Success;
                }
                if (key < bestKey)
                {
                    bestKey = key;
                    bestNodeIndex = nodeIndex;
                }
                // Recovers this node's field distance from its key. Example: key 33, steps 11 and
                // aggression 1.2 give (33 - 11) / 1.2 ≈ 18.33.
                float currentHeuristic = (key - state.closestNode.steps) * methodContext.OneOverHeuristicAgression;
                ref UnsafeNativeList<NavMesh.NeighbourPortal, UnsafePersistentAllocator> neighbours = ref state.closestNode.current.Mesh.GetRef().Neighbours;
                for (int i = 0; i < neighbours.Count; i++)
                {
                    ref NavMesh.NeighbourPortal portal = ref neighbours.GetRef(i);
                    // Skips portals back into the mesh this node came from.
                    if (!(portal.Pointer == state.closestNode.previous.Mesh))
                    {
                        float neighbourHeuristic;
                        // If no entry matches, a portal end inside the box inherits the current
                        // distance, and one outside the box is dropped.
                        if (!flowField.TryGetHeuristic(portal.Connection.end, currentHeuristic, out neighbourHeuristic))
                        {
                            if (!flowField.IsInRadius(portal.Connection.end))
                            {
                                continue;
                            }
                            neighbourHeuristic = currentHeuristic;
                        }
                        float internalDistance = portal.Connection.InternalDistance;
                        float stepDistance = PathFinder.EstimatedWalkDistance(state.closestNode.current.MeshEntry, portal.Connection.start) + internalDistance;
                        float steps = state.closestNode.steps + stepDistance;
                        float pNewSortKey = steps + neighbourHeuristic * methodContext.HeuristicAgression;
                        int count = nodes.Count;
                        ref PathFinder.PathFinderNode newNode = ref nodes.PrepareAdd();
                        newNode = new PathFinder.PathFinderNode(steps, state.closestNode.current, new PathFinder.BackPointer(portal.Pointer, portal.Connection.end));
                        openNodes.Add(ref pNewSortKey, ref count);
                    }
                }
                // The cap counts expanded nodes and is checked after each expansion.
                if (Hint.Unlikely(iterations++ >= methodContext.NodeIterationLimit))
                {
                    break;
                }
            }
            // Cap reached: the same partial rule applies as for an empty heap.
            if (methodContext.AllowPartial && bestKey < startKey)
            {
                state.closestNode = nodes.GetRef(bestNodeIndex);
                return PathFinder.EFlowFieldPathResult.SuccessPartial;
            }
            return PathFinder.EFlowFieldPathResult.IterationLimit;
        }
        
        /// <summary>
        /// The same layered backward walk as the flow-field BPath, except for layer 0. A full path
        /// has one end portal at the goal. A partial path has one end portal per connection between
        /// the closest node's mesh and its predecessor, placed at each connection's start point, so
        /// the walk picks the cheapest of them.
        /// </summary>
        static PathFinder.EPathFindingResult BPath(ref PathFinder.TryFindPathContext methodContext, ref PathFinder.PathFinderNativeContext native, ref PathFinder.PathState state)
        {
            ref UnsafeNativeList<PathFinder.RoughDataPortal, UnsafePersistentAllocator> portals = ref native.roughDataPortals;
            ref UnsafeNativeLinearHashmap<int3, PathFinder.BackPointer, UnsafeInt3Hasher, UnsafePersistentAllocator> backPointers = ref native.navMeshBackPointers;
            portals.Clear();
            if (state.roughResult == PathFinder.EPathFindingResult.Success)
            {
                PathFinder.RoughDataPortal endPortal = new PathFinder.RoughDataPortal(default(NavMeshPointer), state.goal, new NavMeshConnectionWorld(state.goal, state.goal), 0f, -1);
                portals.Add(endPortal);
            }
            else
            {
                ref NavMesh closestMesh = ref state.closestNode.current.Mesh.GetRef();
                native.meshConnectionsCache.Clear();
                closestMesh.GetNeighbourConnections(state.closestNode.previous.Mesh, ref native.meshConnectionsCache);
                for (int i = 0; i < native.meshConnectionsCache.Count; i++)
                {
                    NavMeshConnectionWorld navMeshConnectionWorld = native.meshConnectionsCache[i].ToWorld(closestMesh.ChunkPosition);
                    PathFinder.RoughDataPortal endPortal = new PathFinder.RoughDataPortal(default(NavMeshPointer), navMeshConnectionWorld.start, new NavMeshConnectionWorld(navMeshConnectionWorld.start, navMeshConnectionWorld.start), 0f, -1);
                    portals.Add(endPortal);
                }
            }
            int layerStart = 0;
            int count = portals.Count;
            PathFinder.BackPointer current = state.closestNode.current;
            PathFinder.BackPointer previous = state.closestNode.previous;
            int iterations = 0;
            // Passes are capped by nodeIterationLimit in the same way as in the flow-field
            // version.
            while (iterations++ < state.nodeIterationLimit)
            {
                if (previous.Mesh.IsValid)
                {
                    ref NavMesh mesh = ref current.Mesh.GetRef();
                    native.meshConnectionsCache.Clear();
                    mesh.GetNeighbourConnections(previous.Mesh, ref native.meshConnectionsCache);
                    for (int j = 0; j < native.meshConnectionsCache.Count; j++)
                    {
                        NavMeshConnectionWorld navMeshConnectionWorld = native.meshConnectionsCache[j].ToWorld(mesh.ChunkPosition);
                        float internalDistance = navMeshConnectionWorld.InternalDistance;
                        ref PathFinder.RoughDataPortal firstPortal = ref portals.GetRef(layerStart);
                        int bestIndex = layerStart;
                        float bestDistance = firstPortal.AccumulatedPathDistance + internalDistance + PathFinder.EstimatedWalkDistance(navMeshConnectionWorld.start, firstPortal.PortalOut.end);
                        for (int k = layerStart + 1; k < count; k++)
                        {
                            ref PathFinder.RoughDataPortal candidate = ref portals.GetRef(k);
                            float distance = candidate.AccumulatedPathDistance + internalDistance + PathFinder.EstimatedWalkDistance(navMeshConnectionWorld.start, candidate.PortalOut.end);
                            if (distance < bestDistance)
                            {
                                bestIndex = k;
                                bestDistance = distance;
                            }
                        }
                        ref PathFinder.RoughDataPortal bestPortal = ref portals.GetRef(bestIndex);
                        PathFinder.RoughDataPortal portal = new PathFinder.RoughDataPortal(current.Mesh, bestPortal.PortalOut.end, navMeshConnectionWorld, bestDistance, bestIndex);
                        portals.Add(portal);
                    }
                    layerStart = count;
                    count = portals.Count;
                    PathFinder.BackPointer backPointer;
                    if (!backPointers.TryGetValue(previous.MeshEntry, out backPointer))
                    {
                        return PathFinder.EPathFindingResult.Fail;
                    }
                    current = previous;
                    previous = backPointer;
                }
                else
                {
                    current.Mesh.GetRef();
                    NavMeshConnectionWorld startConnection = new NavMeshConnectionWorld(state.start, state.start);
                    ref PathFinder.RoughDataPortal firstPortal = ref portals.GetRef(layerStart);
                    int bestIndex = layerStart;
                    float bestDistance = firstPortal.AccumulatedPathDistance + PathFinder.EstimatedWalkDistance(state.start, firstPortal.PortalOut.end);
                    for (int l = layerStart + 1; l < count; l++)
                    {
                        ref PathFinder.RoughDataPortal candidate = ref portals.GetRef(l);
                        float distance = candidate.AccumulatedPathDistance + PathFinder.EstimatedWalkDistance(state.start, candidate.PortalOut.end);
                        if (distance < bestDistance)
                        {
                            bestIndex = l;
                            bestDistance = distance;
                        }
                    }
                    ref PathFinder.RoughDataPortal bestPortal = ref portals.GetRef(bestIndex);
                    layerStart = portals.Count;
                    PathFinder.RoughDataPortal startPortal = new PathFinder.RoughDataPortal(current.Mesh, bestPortal.PortalOut.end, startConnection, bestDistance, bestIndex);
                    portals.Add(startPortal);
                    break;
                }
            }
            if (iterations >= state.nodeIterationLimit)
            {
                return PathFinder.EPathFindingResult.IterationLimit;
            }
            // Rebuilds the segments from the start portal toward the end, as in the flow-field
            // version.
            native.Path.Reset(state.start, state.goal);
            PathFinder.RoughDataPortal roughDataPortal = portals[layerStart];
            while (roughDataPortal.NavMesh.IsValid)
            {
                ref NavMesh mesh = ref roughDataPortal.NavMesh.GetRef();
                int3 start = roughDataPortal.PortalOut.start;
                int3 entry = roughDataPortal.Entry;
                PathFinder.EPathFindingResult result;
                if (!PathFinder.FindPathInNavMesh(ref native.PreciseData, start, entry, ref mesh, ref native.Path))
                {
                    result = PathFinder.EPathFindingResult.Fail;
                    return result;
                }
                roughDataPortal = portals[roughDataPortal.BackNodeIdx];
            }
            return PathFinder.EPathFindingResult.Success;
        }
        
        /// <summary>
        /// Seeds a point-to-point rough pass like the flow-field BFind, but uses the direct walking
        /// estimate to the goal as the heuristic and does no neighbour filtering.
        /// </summary>
        static PathFinder.EPathFindingResult BFind(ref PathFinder.TryFindPathContext methodContext, ref NavWorld pathWorldContext, ref PathFinder.PathFinderNativeContext native, out NavMeshPointer goalListPointer, ref PathFinder.PathState state)
        {
            goalListPointer = default(NavMeshPointer);
            if (state.start.y <= 0 || state.goal.y <= 0)
            {
                return PathFinder.EPathFindingResult.Fail;
            }
            if (!pathWorldContext.TryGetAssociatedList(state.goal, out goalListPointer))
            {
                return PathFinder.EPathFindingResult.NotFoundGoal;
            }
            NavMeshPointer startListPointer;
            if (!pathWorldContext.TryGetAssociatedList(state.start, out startListPointer))
            {
                return PathFinder.EPathFindingResult.NotFoundStart;
            }
            goalListPointer.GetRef();
            ref NavMesh startMesh = ref startListPointer.GetRef();
            ref UnsafeNativeMaxHeap<float, int, PathFinder.MinHeuristicHeapComparer, UnsafePersistentAllocator> openNodes = ref native.navMeshNodeHeap;
            ref UnsafeNativeList<PathFinder.PathFinderNode, UnsafePersistentAllocator> nodes = ref native.roughNodes;
            ref UnsafeNativeLinearHashmap<int3, PathFinder.BackPointer, UnsafeInt3Hasher, UnsafePersistentAllocator> backPointers = ref native.navMeshBackPointers;
            openNodes.Clear();
            nodes.Clear();
            backPointers.Clear();
            if (startListPointer == goalListPointer)
            {
                // Example: start (0,0,0), goal (3,1,4) and aggression 1.1 give 7.42 × 1.1 ≈ 8.16.
                float startSortKey = PathFinder.EstimatedWalkDistance(state.start, state.goal) * state.heuristicAgression;
                ref PathFinder.PathFinderNode startNode = ref nodes.PrepareAdd();
                startNode = new PathFinder.PathFinderNode(0f, default(PathFinder.BackPointer), new PathFinder.BackPointer(startListPointer, state.start));
                openNodes.Add(startSortKey, 0);
            }
            else
            {
                PathFinder.PathFinderNode pathFinderNode = new PathFinder.PathFinderNode(0f, default(PathFinder.BackPointer), new PathFinder.BackPointer(new NavMeshPointer(ref startMesh), state.start));
                backPointers.TryInsertNew(state.start, new PathFinder.BackPointer(default(NavMeshPointer), default(int3)));
                for (int i = 0; i < startMesh.Neighbours.Count; i++)
                {
                    ref NavMesh.NeighbourPortal portal = ref startMesh.Neighbours.GetRef(i);
                    float steps = PathFinder.EstimatedWalkDistance(state.start, portal.Connection.start) + portal.Connection.InternalDistance;
                    // Key: the steps so far plus the weighted estimate from the portal end to the
                    // goal.
                    float pNewSortKey = steps + PathFinder.EstimatedWalkDistance(portal.Connection.end, state.goal) * state.heuristicAgression;
                    int count = nodes.Count;
                    ref PathFinder.PathFinderNode node = ref nodes.PrepareAdd();
                    node = new PathFinder.PathFinderNode(steps, pathFinderNode.current, new PathFinder.BackPointer(portal.Pointer, portal.Connection.end));
                    openNodes.Add(pNewSortKey, count);
                }
                // A start mesh with no neighbours cannot lead to another mesh.
                if (openNodes.Count == 0)
                {
                    return PathFinder.EPathFindingResult.NotFoundGoal;
                }
            }
            return PathFinder.EPathFindingResult.Success;
        }
        
        /// <summary>
        /// A* over meshes toward the goal, using the walking estimate as the heuristic. It gives up
        /// with OutOfRange when the heap empties or any new sort key exceeds maxHeuristic, unless a
        /// partial result is allowed and available. bestNodeIndex tracks the pushed node whose
        /// portal end is nearest the goal by raw estimate, and that node may not have been
        /// extracted yet.
        /// </summary>
        static PathFinder.EPathFindingResult BRoughFind(ref PathFinder.TryFindPathContext methodContext, ref PathFinder.PathFinderNativeContext native, float maxHeuristic, ref PathFinder.PathState state)
        {
            ref UnsafeNativeMaxHeap<float, int, PathFinder.MinHeuristicHeapComparer, UnsafePersistentAllocator> openNodes = ref native.navMeshNodeHeap;
            ref UnsafeNativeList<PathFinder.PathFinderNode, UnsafePersistentAllocator> nodes = ref native.roughNodes;
            ref UnsafeNativeLinearHashmap<int3, PathFinder.BackPointer, UnsafeInt3Hasher, UnsafePersistentAllocator> backPointers = ref native.navMeshBackPointers;
            float startKey = openNodes.PeekMaxKeyRef();
            // bestHeuristic starts at the start's sort key, so a partial result needs some pushed
            // node whose raw goal estimate is below that key.
            float bestHeuristic = startKey;
            int bestNodeIndex = openNodes.PeekMax().value;
            int iterations = 0;
            UnsafeNativeMaxHeap<float, int, PathFinder.MinHeuristicHeapComparer, UnsafePersistentAllocator>.Pair pair;
            for (;;)
            {
                if (Hint.Likely(openNodes.TryExtractMax(out pair)))
                {
                    ref PathFinder.PathFinderNode node = ref nodes.GetRef(pair.value);
                    if (!backPointers.TryInsertNew(ref node.current.MeshEntry, ref node.previous))
                    {
                        continue;
                    }
                    state.closestNode = node;
                }
                else
                {
                    // Heap exhausted: unlike the flow-field pass, this reports OutOfRange rather
                    // than Fail.
                    if (state.allowPartial && bestHeuristic < startKey)
                    {
                        state.closestNode = nodes.GetRef(bestNodeIndex);
                        return PathFinder.EPathFindingResult.SuccessPartial;
                    }
                    return PathFinder.EPathFindingResult.OutOfRange;
                }
                // The goal test is by mesh, as in BRoughPath.
                if (Hint.Unlikely(state.closestNode.current.Mesh == state.goalListPointer))
                {
                    return PathFinder.EPathFindingResult.Success;
                }
                ref UnsafeNativeList<NavMesh.NeighbourPortal, UnsafePersistentAllocator> neighbours = ref state.closestNode.current.Mesh.GetRef().Neighbours;
                for (int i = 0; i < neighbours.Count; i++)
                {
                    ref NavMesh.NeighbourPortal portal = ref neighbours.GetRef(i);
                    if (!(portal.Pointer == state.closestNode.previous.Mesh))
                    {
                        // Example: steps 4, an entry-to-portal walk of 2, internal distance 1, a
                        // goal estimate of 10 and aggression 1.1 give steps 7 and a key of 7 + 11
                        // = 18.
                        float stepDistance = PathFinder.EstimatedWalkDistance(state.closestNode.current.MeshEntry, portal.Connection.start) + portal.Connection.InternalDistance;
                        float steps = state.closestNode.steps + stepDistance;
                        float goalHeuristic = PathFinder.EstimatedWalkDistance(portal.Connection.end, state.goal);
                        float sortKey = steps + goalHeuristic * state.heuristicAgression;
                        // A single key past the cap ends the whole search, not just this branch.
                        if (Hint.Unlikely(sortKey > maxHeuristic))
                        {
                            if (state.allowPartial && bestHeuristic < startKey)
                            {
                                state.closestNode = nodes.GetRef(bestNodeIndex);
                                return PathFinder.EPathFindingResult.SuccessPartial;
                            }
                            return PathFinder.EPathFindingResult.OutOfRange;
                        }
                        int count = nodes.Count;
                        // count is the index of the node about to be added, so it is what
                        // bestNodeIndex records.
                        if (goalHeuristic < bestHeuristic)
                        {
                            bestHeuristic = goalHeuristic;
                            bestNodeIndex = count;
                        }
                        ref PathFinder.PathFinderNode newNode = ref nodes.PrepareAdd();
                        newNode = new PathFinder.PathFinderNode(steps, state.closestNode.current, new PathFinder.BackPointer(portal.Pointer, portal.Connection.end));
                        openNodes.Add(ref sortKey, ref count);
                    }
                }
                if (Hint.Unlikely(iterations++ >= state.nodeIterationLimit))
                {
                    break;
                }
            }
            if (state.allowPartial && bestHeuristic < startKey)
            {
                state.closestNode = nodes.GetRef(bestNodeIndex);
                return PathFinder.EPathFindingResult.SuccessPartial;
            }
            return PathFinder.EPathFindingResult.IterationLimit;
        }
        
        /// <summary>
        /// Builds the path from state.start to goal, the landmark's stand position. It uses the
        /// same layered backward walk over meshBackPointers, starting from state.bestNode. If the
        /// landmark lies in the start mesh, bestNode has no previous mesh and the walk links the
        /// start straight to the end portal.
        /// </summary>
        static PathFinder.ELandmarkPathFindingResult BLandmarkPath(ref PathFinder.TryFindPathContextLandmark methodContext, ref UnsafeNativeList<PathFinder.RoughDataPortal, UnsafePersistentAllocator> roughDataPortals, ref UnsafeNativeLinearHashmap<int3, PathFinder.BackPointer, UnsafeInt3Hasher, UnsafePersistentAllocator> meshBackPointers, ref UnsafeNativeList<NavMeshConnectionLocal, UnsafePersistentAllocator> exitConnectionsCache, ref PathFinder.PrecisePathingData preciseContext, ref PathNative path, int3 goal, ref PathFinder.LandmarkState state)
        {
            roughDataPortals.Clear();
            int layerStart;
            int count;
            PathFinder.BackPointer current;
            PathFinder.BackPointer previous;
            // A Success rough result ends at goal, the stand position.
            if (state.roughResult == PathFinder.ELandmarkPathFindingResult.Success)
            {
                PathFinder.RoughDataPortal endPortal = new PathFinder.RoughDataPortal(default(NavMeshPointer), goal, new NavMeshConnectionWorld(goal, goal), 0f, -1);
                roughDataPortals.Add(endPortal);
            }
            else
            {
                ref NavMesh bestMesh = ref state.bestNode.current.Mesh.GetRef();
                exitConnectionsCache.Clear();
                bestMesh.GetNeighbourConnections(state.bestNode.previous.Mesh, ref exitConnectionsCache);
                for (int i = 0; i < exitConnectionsCache.Count; i++)
                {
                    NavMeshConnectionWorld navMeshConnectionWorld = exitConnectionsCache[i].ToWorld(bestMesh.ChunkPosition);
                    PathFinder.RoughDataPortal endPortal = new PathFinder.RoughDataPortal(default(NavMeshPointer), navMeshConnectionWorld.start, new NavMeshConnectionWorld(navMeshConnectionWorld.start, navMeshConnectionWorld.start), 0f, -1);
                    roughDataPortals.Add(endPortal);
                }
            }
            layerStart = 0;
            count = roughDataPortals.Count;
            current = state.bestNode.current;
            previous = state.bestNode.previous;
            int iterations = 0;
            // Passes are capped by nodeIterationLimit under the same rule as the other backward
            // walks.
            while (iterations++ < state.nodeIterationLimit)
            {
                if (previous.Mesh.IsValid)
                {
                    ref NavMesh mesh = ref current.Mesh.GetRef();
                    exitConnectionsCache.Clear();
                    mesh.GetNeighbourConnections(previous.Mesh, ref exitConnectionsCache);
                    for (int j = 0; j < exitConnectionsCache.Count; j++)
                    {
                        NavMeshConnectionWorld navMeshConnectionWorld = exitConnectionsCache[j].ToWorld(mesh.ChunkPosition);
                        float internalDistance = navMeshConnectionWorld.InternalDistance;
                        ref PathFinder.RoughDataPortal firstPortal = ref roughDataPortals.GetRef(layerStart);
                        int bestIndex = layerStart;
                        float bestDistance = firstPortal.AccumulatedPathDistance + internalDistance + PathFinder.EstimatedWalkDistance(navMeshConnectionWorld.start, firstPortal.PortalOut.end);
                        for (int k = layerStart + 1; k < count; k++)
                        {
                            ref PathFinder.RoughDataPortal candidate = ref roughDataPortals.GetRef(k);
                            float distance = candidate.AccumulatedPathDistance + internalDistance + PathFinder.EstimatedWalkDistance(navMeshConnectionWorld.start, candidate.PortalOut.end);
                            if (distance < bestDistance)
                            {
                                bestIndex = k;
                                bestDistance = distance;
                            }
                        }
                        ref PathFinder.RoughDataPortal bestPortal = ref roughDataPortals.GetRef(bestIndex);
                        PathFinder.RoughDataPortal portal = new PathFinder.RoughDataPortal(current.Mesh, bestPortal.PortalOut.end, navMeshConnectionWorld, bestDistance, bestIndex);
                        roughDataPortals.Add(portal);
                    }
                    layerStart = count;
                    count = roughDataPortals.Count;
                    PathFinder.BackPointer backPointer;
                    if (!meshBackPointers.TryGetValue(previous.MeshEntry, out backPointer))
                    {
                        return PathFinder.ELandmarkPathFindingResult.Fail;
                    }
                    current = previous;
                    previous = backPointer;
                }
                else
                {
                    current.Mesh.GetRef();
                    NavMeshConnectionWorld startConnection = new NavMeshConnectionWorld(state.start, state.start);
                    ref PathFinder.RoughDataPortal firstPortal = ref roughDataPortals.GetRef(layerStart);
                    int bestIndex = layerStart;
                    float bestDistance = firstPortal.AccumulatedPathDistance + PathFinder.EstimatedWalkDistance(state.start, firstPortal.PortalOut.end);
                    for (int l = layerStart + 1; l < count; l++)
                    {
                        ref PathFinder.RoughDataPortal candidate = ref roughDataPortals.GetRef(l);
                        float distance = candidate.AccumulatedPathDistance + PathFinder.EstimatedWalkDistance(state.start, candidate.PortalOut.end);
                        if (distance < bestDistance)
                        {
                            bestIndex = l;
                            bestDistance = distance;
                        }
                    }
                    ref PathFinder.RoughDataPortal bestPortal = ref roughDataPortals.GetRef(bestIndex);
                    layerStart = roughDataPortals.Count;
                    PathFinder.RoughDataPortal startPortal = new PathFinder.RoughDataPortal(current.Mesh, bestPortal.PortalOut.end, startConnection, bestDistance, bestIndex);
                    roughDataPortals.Add(startPortal);
                    break;
                }
            }
            if (iterations >= state.nodeIterationLimit)
            {
                return PathFinder.ELandmarkPathFindingResult.IterationLimit;
            }
            // Rebuilds the segments from the start portal toward the stand position.
            path.Reset(state.start, goal);
            PathFinder.RoughDataPortal roughDataPortal = roughDataPortals[layerStart];
            while (roughDataPortal.NavMesh.IsValid)
            {
                ref NavMesh mesh = ref roughDataPortal.NavMesh.GetRef();
                int3 start = roughDataPortal.PortalOut.start;
                int3 entry = roughDataPortal.Entry;
                PathFinder.ELandmarkPathFindingResult result;
                if (!PathFinder.FindPathInNavMesh(ref preciseContext, start, entry, ref mesh, ref path))
                {
                    result = PathFinder.ELandmarkPathFindingResult.Fail;
                    return result;
                }
                roughDataPortal = roughDataPortals[roughDataPortal.BackNodeIdx];
            }
            return PathFinder.ELandmarkPathFindingResult.Success;
        }
        
        /// <summary>
        /// Dijkstra over meshes, ordered by walking distance from the start with no heuristic. Each
        /// newly reached entry is tested with ProcessLandmarks, which lowers bestLandmark.Distance
        /// whenever it finds a better landmark. Once the smallest open distance reaches that bound,
        /// bestNode is final and the search succeeds. It ends with OutOfRange when nothing
        /// qualifies.
        /// </summary>
        static PathFinder.ELandmarkPathFindingResult BLandmarkRoughFind(ref PathFinder.TryFindPathContextLandmark methodContext, ref UnsafeNativeMaxHeap<float, int, PathFinder.MinHeuristicHeapComparer, UnsafePersistentAllocator> openNodes, ref UnsafeNativeList<PathFinder.LandmarkNavMeshNode, UnsafePersistentAllocator> nodes, ref UnsafeNativeLinearHashmap<int3, PathFinder.BackPointer, UnsafeInt3Hasher, UnsafePersistentAllocator> meshBackPointers, ref PathFinder.FilteredLandmark bestLandmark, ref PathFinder.LandmarkNavMeshNode bestNode, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks, ref PathFinder.LandmarkState state)
        {
            int iterations = 0;
            for (;;)
            {
                float nodeDistance;
                PathFinder.LandmarkNavMeshNode navNode;
                UnsafeNativeMaxHeap<float, int, PathFinder.MinHeuristicHeapComparer, UnsafePersistentAllocator>.Pair pair;
                if (Hint.Likely(openNodes.TryExtractMax(out pair)))
                {
                    ref PathFinder.LandmarkNavMeshNode node = ref nodes.GetRef(pair.value);
                    if (!meshBackPointers.TryInsertNew(ref node.current.MeshEntry, ref node.previous))
                    {
                        continue;
                    }
                    nodeDistance = pair.key;
                    navNode = node;
                }
                else
                {
                    // Heap exhausted: the search succeeds if any landmark was found.
                    if (bestNode.current.Mesh.IsValid)
                    {
                        return PathFinder.ELandmarkPathFindingResult.Success;
                    }
                    return PathFinder.ELandmarkPathFindingResult.OutOfRange;
                }
                // No open node is closer than the best landmark, so the search stops.
                if (bestLandmark.Distance <= nodeDistance)
                {
                    if (bestNode.current.Mesh.IsValid)
                    {
                        return PathFinder.ELandmarkPathFindingResult.Success;
                    }
                    return PathFinder.ELandmarkPathFindingResult.OutOfRange;
                }
                // The entry position and its distance are the starting point for ProcessLandmarks'
                // estimates in this mesh.
                if (PathFinder.ProcessLandmarks(ref navNode.current.Mesh.GetRef(), methodContext.landmarkType, ref plausibleLandmarks, methodContext.filter, ref bestLandmark, (Vector3Int)navNode.current.MeshEntry, nodeDistance))
                {
                    bestNode = navNode;
                }
                ref UnsafeNativeList<NavMesh.NeighbourPortal, UnsafePersistentAllocator> neighbours = ref navNode.current.Mesh.GetRef().Neighbours;
                for (int i = 0; i < neighbours.Count; i++)
                {
                    ref NavMesh.NeighbourPortal portal = ref neighbours.GetRef(i);
                    if (!(portal.Pointer == navNode.previous.Mesh))
                    {
                        float stepDistance = PathFinder.EstimatedWalkDistance(navNode.current.MeshEntry, portal.Connection.start) + portal.Connection.InternalDistance;
                        float pNewSortKey = nodeDistance + stepDistance;
                        // Neighbours that already cost more than the best landmark are never
                        // pushed.
                        if (!(pNewSortKey > bestLandmark.Distance))
                        {
                            int count = nodes.Count;
                            ref PathFinder.LandmarkNavMeshNode newNode = ref nodes.PrepareAdd();
                            newNode = new PathFinder.LandmarkNavMeshNode(navNode.current, new PathFinder.BackPointer(portal.Pointer, portal.Connection.end));
                            openNodes.Add(ref pNewSortKey, ref count);
                        }
                    }
                }
                // Stops once the counter, checked after each expansion, exceeds
                // nodeIterationLimit. Any landmark found so far is then not reported, since the
                // result is IterationLimit.
                if (iterations++ > state.nodeIterationLimit)
                {
                    break;
                }
            }
            return PathFinder.ELandmarkPathFindingResult.IterationLimit;
        }
        
        /// <summary>
        /// Seeds the landmark search with the start mesh's neighbours at their walking cost, and
        /// maps the start position to an empty back pointer that ends the backward walk.
        /// </summary>
        static void BLandmarkRoughFindInit(ref NavMesh startList, ref UnsafeNativeMaxHeap<float, int, PathFinder.MinHeuristicHeapComparer, UnsafePersistentAllocator> openNodes, ref UnsafeNativeList<PathFinder.LandmarkNavMeshNode, UnsafePersistentAllocator> nodes, ref UnsafeNativeLinearHashmap<int3, PathFinder.BackPointer, UnsafeInt3Hasher, UnsafePersistentAllocator> meshBackPointers, ref PathFinder.LandmarkState state)
        {
            PathFinder.LandmarkNavMeshNode pLandmarkNavMeshNode = new PathFinder.LandmarkNavMeshNode(default(PathFinder.BackPointer), new PathFinder.BackPointer(new NavMeshPointer(ref startList), state.start));
            meshBackPointers.TryInsertNew(state.start, new PathFinder.BackPointer(default(NavMeshPointer), default(int3)));
            for (int i = 0; i < startList.Neighbours.Count; i++)
            {
                ref NavMesh.NeighbourPortal portal = ref startList.Neighbours.GetRef(i);
                float pNewSortKey = PathFinder.EstimatedWalkDistance(state.start, portal.Connection.start) + portal.Connection.InternalDistance;
                int count = nodes.Count;
                ref PathFinder.LandmarkNavMeshNode node = ref nodes.PrepareAdd();
                node = new PathFinder.LandmarkNavMeshNode(pLandmarkNavMeshNode.current, new PathFinder.BackPointer(portal.Pointer, portal.Connection.end));
                openNodes.Add(ref pNewSortKey, ref count);
            }
        }
        
        /// <summary>
        /// Uses the default aggression, a cap of 7500 nodes and no partial results.
        /// </summary>
        public virtual PathFinder.EPathFindingResult TryFindPath(ref PathingManager.PathingContext context, Vector3Int start, Vector3Int goal, out Path path, int maxRange)
        {
            return this.TryFindPath(ref context, start, goal, out path, maxRange, PathFinder.DEFAULT_HEURISTIC_AGRESSION, 7500, false);
        }
        
        /// <summary>
        /// Runs the search on this instance's buffers. On Success or SuccessPartial the native path
        /// is copied to a managed Path; on any other result path is null.
        /// </summary>
        public virtual PathFinder.EPathFindingResult TryFindPath(ref PathingManager.PathingContext context, Vector3Int start, Vector3Int goal, out Path path, int maxRange = 2000000000, float heuristicAgression = 1.1f, int iterationLimit = 7500, bool allowPartial = false)
        {
            ref PathFinder.PathFinderNativeContext nativeContext = ref this.pathingContextArray.GetRef();
            PathFinder.TryFindPathContext methodContext = new PathFinder.TryFindPathContext
            {
                goal = (int3)goal,
                maxRange = maxRange,
                start = (int3)start
            };
            PathFinder.EPathFindingResult result = PathFinder.TryFindPathInternal(ref methodContext, ref context.NavWorld, ref nativeContext, heuristicAgression, iterationLimit, allowPartial);
            if (result == PathFinder.EPathFindingResult.Success || result == PathFinder.EPathFindingResult.SuccessPartial)
            {
                path = nativeContext.Path.CopyToManagedPath();
            }
            else
            {
                path = null;
            }
            return result;
        }
        
        /// <summary>
        /// Walking estimate between two cells. When height dominates (dy &gt; dx + dz), each unit
        /// of height costs 1.42. Otherwise each horizontal step costs 1 and height adds 0.42 per
        /// unit. Both forms give 1.42·dy at dy = dx + dz, so the estimate is continuous. Example:
        /// (0,0,0) to (3,1,4) gives 3 + 0.42 + 4 = 7.42, and (0,0,0) to (1,5,1) gives 5 × 1.42 =
        /// 7.1.
        /// </summary>
        public static float EstimatedWalkDistance(Vector3Int a, Vector3Int b)
        {
            float dx = (float)((a.x >= b.x) ? (a.x - b.x) : (b.x - a.x));
            float dy = (float)((a.y >= b.y) ? (a.y - b.y) : (b.y - a.y));
            float dz = (float)((a.z >= b.z) ? (a.z - b.z) : (b.z - a.z));
            if (dy > dx + dz)
            {
                return dy * 1.42f;
            }
            return dx + 0.42f * dy + dz;
        }
        
        /// <summary>
        /// The same estimate for chunk-local byte positions, widened to int3.
        /// </summary>
        public static float EstimatedWalkDistance(Vector3Byte a, Vector3Byte b)
        {
            return PathFinder.EstimatedWalkDistance(math.int3(a.x, a.y, a.z), math.int3(b.x, b.y, b.z));
        }
        
        /// <summary>
        /// The same estimate for int3 positions.
        /// </summary>
        public static float EstimatedWalkDistance(int3 a, int3 b)
        {
            int3 delta = math.abs(a - b);
            if (delta.y > delta.x + delta.z)
            {
                return (float)delta.y * 1.42f;
            }
            return (float)delta.x + 0.42f * (float)delta.y + (float)delta.z;
        }
        
        /// <summary>
        /// A* over voxels inside one mesh from entry to exit, both given in world space. The search
        /// works in chunk-local coordinates and stores each voxel's predecessor in visitedNodes.
        /// When exit is generated as a neighbour, it walks the predecessors back and inserts the
        /// positions at the end of path in start-to-exit order. Returns false when the open set
        /// empties without reaching exit.
        /// </summary>
        public static bool FindPathInNavMesh(ref PathFinder.PrecisePathingData precisePathingData, int3 entry, int3 exit, ref NavMesh dataList, ref PathNative path)
        {
            // Equal points add a single position.
            if (math.all(entry == exit))
            {
                path.positions.Add(entry);
                return true;
            }
            Vector3Byte startLocal = new Vector3Byte(entry - dataList.ChunkPosition);
            Vector3Byte goalLocal = new Vector3Byte(exit - dataList.ChunkPosition);
            ushort startIndex = (ushort)startLocal.Index;
            precisePathingData.visitedNodes.Clear();
            precisePathingData.nodes.Clear();
            // The start's predecessor is the sentinel (-128,-128,-128). The backtrack stops after
            // inserting the voxel whose predecessor has x = -128.
            if (precisePathingData.visitedNodes.TryInsertNew(startIndex, new Vector3Byte(-128, -128, -128)))
            {
                precisePathingData.nodes.Add(PathFinder.EstimatedWalkDistance(startLocal, goalLocal), new PathFinder.PrecisePathingNode(0f, startLocal));
            }
            UnsafeNativeMaxHeap<float, PathFinder.PrecisePathingNode, PathFinder.MinHeuristicHeapComparer, UnsafePersistentAllocator>.Pair pair;
            while (precisePathingData.nodes.TryExtractMax(out pair))
            {
                Vector3Byte current = pair.value.Current;
                NodeOffsets offsets = default(NodeOffsets);
                offsets.AddOffsets(dataList.GetNodeConnections(current));
                for (int i = 0; i < offsets.nodeCount; i++)
                {
                    Vector3Byte offset = offsets.GetAt(i);
                    Vector3Byte next = current + offset;
                    // The goal test happens when a neighbour is generated, not when it is
                    // extracted. The first route found to exit is therefore used, even if a
                    // cheaper one is still open.
                    if (next == goalLocal)
                    {
                        Vector3Byte previous = current;
                        Vector3Byte position = next;
                        // Inserting every position at the same index reverses the backward walk.
                        // Example: for start a, then b, then exit g, the walk inserts g, b and a
                        // at one index, which leaves a, b, g.
                        int insertIndex = path.positions.Count;
                        while (true)
                        {
                            int3 worldPosition = position.ToWorld(dataList.ChunkPosition);
                            path.positions.Insert(insertIndex, ref worldPosition);
                            if (previous.x == -128)
                            {
                                break;
                            }
                            position = previous;
                            precisePathingData.visitedNodes.TryGetValue((ushort)previous.Index, out previous);
                        }
                        return true;
                    }
                    ushort nextIndex = (ushort)next.Index;
                    // Each voxel is queued at most once, and its first predecessor wins.
                    if (precisePathingData.visitedNodes.TryInsertNew(nextIndex, current))
                    {
                        // A move costs 1 plus 0.42 per unit of height change, so a step that rises
                        // or falls one voxel costs 1.42.
                        float steps = pair.value.Steps + 1f + math.abs(offset.y) * 0.42f;
                        float sortKey = steps + PathFinder.EstimatedWalkDistance(next, goalLocal);
                        precisePathingData.nodes.Add(sortKey, new PathFinder.PrecisePathingNode(steps, next));
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// Runs a flow-field path from start to the field's Center. A maxDistance at or below zero
        /// disables the range check. heuristicAgression must be nonzero, because its reciprocal is
        /// stored. The native path is copied out on Success or SuccessPartial.
        /// </summary>
        public virtual PathFinder.EFlowFieldPathResult TryFindFlowfieldPath(ref PathingManager.PathingContext context, ref PathFinder.Flowfield flowfieldResult, int3 start, out Path path, float heuristicAgression = 1.2f, int nodeIterationLimit = 6000, float maxDistance = -1f, bool allowPartial = false)
        {
            PathFinder.InternalPathFlowfieldContext methodContext = new PathFinder.InternalPathFlowfieldContext
            {
                Result = PathFinder.EFlowFieldPathResult.Default,
                Start = start,
                HeuristicAgression = heuristicAgression,
                OneOverHeuristicAgression = 1f / heuristicAgression,
                AllowPartial = allowPartial,
                NodeIterationLimit = nodeIterationLimit,
                MaxDistance = maxDistance
            };
            PathFinder.TryPathFlowfieldInternal(ref methodContext, ref this.pathingContextArray.GetRef(), ref flowfieldResult, ref context.NavWorld);
            if (methodContext.Result == PathFinder.EFlowFieldPathResult.Success || methodContext.Result == PathFinder.EFlowFieldPathResult.SuccessPartial)
            {
                path = this.pathingContextArray.GetRef().Path.CopyToManagedPath();
            }
            else
            {
                path = null;
            }
            return methodContext.Result;
        }
        
        /// <summary>
        /// Managed-filter overload that only finds the landmark, with the default cap of 3500
        /// nodes.
        /// </summary>
        public virtual PathFinder.ELandmarkPathFindingResult TryFindClosestLandmark(ref PathingManager.PathingContext context, Vector3Int start, LandmarkType landmarkType, ILandmarkFilter filterInterface, object filterContext, int maxRange, out Vector3Int foundLandmark, out Vector3Int foundStandPosition)
        {
            Path path;
            return this.TryFindClosestLandmark(ref context, start, landmarkType, filterInterface, filterContext, maxRange, out foundLandmark, out foundStandPosition, out path, false, 3500);
        }
        
        /// <summary>
        /// Function-pointer overload that only finds the landmark, with the default cap of 3500
        /// nodes.
        /// </summary>
        public virtual PathFinder.ELandmarkPathFindingResult TryFindClosestLandmark(ref PathingManager.PathingContext context, Vector3Int start, LandmarkType landmarkType, FunctionPointer<InternalLandmarkFilterDelegate> filter, int maxRange, out Vector3Int foundLandmark, out Vector3Int foundStandPosition)
        {
            Path path;
            return this.TryFindClosestLandmark(ref context, start, landmarkType, filter, maxRange, out foundLandmark, out foundStandPosition, out path, false, 3500);
        }
        
        /// <summary>
        /// Routes the managed filter through the shared FilterInstance. Filter and Context are set
        /// for this call and cleared in finally, even if the search throws. A null filterInterface
        /// or filterContext makes the bridge leave the candidates unfiltered.
        /// </summary>
        public virtual PathFinder.ELandmarkPathFindingResult TryFindClosestLandmark(ref PathingManager.PathingContext context, Vector3Int start, LandmarkType landmarkType, ILandmarkFilter filterInterface, object filterContext, int maxRange, out Vector3Int foundLandmark, out Vector3Int foundStandPosition, out Path foundPath, bool findPath = true, int nodeIterationLimit = 3500)
        {
            this.FilterInstance.Context = filterContext;
            this.FilterInstance.Filter = filterInterface;
            PathFinder.ELandmarkPathFindingResult result;
            try
            {
                result = this.TryFindClosestLandmark(ref context, start, landmarkType, this.FilterInstance.Delegate, maxRange, out foundLandmark, out foundStandPosition, out foundPath, findPath, nodeIterationLimit);
            }
            finally
            {
                this.FilterInstance.Context = null;
                this.FilterInstance.Filter = null;
            }
            return result;
        }
        
        /// <summary>
        /// Runs the landmark search and converts its outputs. On any result other than Success, the
        /// positions are zero and foundPath is null.
        /// </summary>
        public virtual PathFinder.ELandmarkPathFindingResult TryFindClosestLandmark(ref PathingManager.PathingContext context, Vector3Int start, LandmarkType landmarkType, FunctionPointer<InternalLandmarkFilterDelegate> filter, int maxRange, out Vector3Int foundLandmark, out Vector3Int foundStandPosition, out Path foundPath, bool findPath = true, int nodeIterationLimit = 3500)
        {
            PathFinder.TryFindPathContextLandmark methodContext = new PathFinder.TryFindPathContextLandmark
            {
                start = (int3)start,
                filter = filter,
                foundLandmark = default(int3),
                foundStandPosition = default(int3),
                landmarkType = landmarkType,
                roughMaxRange = maxRange,
                findPath = (findPath ? (byte)255 : (byte)0)
            };
            PathFinder.ELandmarkPathFindingResult result = PathFinder.TryFindLandmarkInternal(ref methodContext, ref context.NavWorld, ref this.pathingContextArray.GetRef(), nodeIterationLimit);
            if (result == PathFinder.ELandmarkPathFindingResult.Success)
            {
                foundLandmark = (Vector3Int)methodContext.foundLandmark;
                foundStandPosition = (Vector3Int)methodContext.foundStandPosition;
                if (findPath)
                {
                    foundPath = this.pathingContextArray.GetRef().Path.CopyToManagedPath();
                }
                else
                {
                    foundPath = null;
                }
            }
            else
            {
                foundLandmark = default(Vector3Int);
                foundStandPosition = default(Vector3Int);
                foundPath = null;
            }
            return result;
        }
        
        /// <summary>
        /// Landmark search without a filter. The default FunctionPointer is not created, so
        /// ProcessLandmarks skips filtering.
        /// </summary>
        public virtual PathFinder.ELandmarkPathFindingResult TryFindClosestLandmark(ref PathingManager.PathingContext context, Vector3Int start, LandmarkType landmarkType, int roughMaxRange, out Vector3Int foundLandmark, out Vector3Int foundStandPosition, out Path foundPath, bool findPath = true, int nodeIterationLimit = 3500)
        {
            PathFinder.TryFindPathContextLandmark methodContext = new PathFinder.TryFindPathContextLandmark
            {
                start = (int3)start,
                filter = default(FunctionPointer<InternalLandmarkFilterDelegate>),
                foundLandmark = default(int3),
                foundStandPosition = default(int3),
                landmarkType = landmarkType,
                roughMaxRange = roughMaxRange,
                findPath = (findPath ? (byte)255 : (byte)0)
            };
            PathFinder.ELandmarkPathFindingResult result = PathFinder.TryFindLandmarkInternal(ref methodContext, ref context.NavWorld, ref this.pathingContextArray.GetRef(), nodeIterationLimit);
            if (result == PathFinder.ELandmarkPathFindingResult.Success)
            {
                foundLandmark = (Vector3Int)methodContext.foundLandmark;
                foundStandPosition = (Vector3Int)methodContext.foundStandPosition;
                if (findPath)
                {
                    foundPath = this.pathingContextArray.GetRef().Path.CopyToManagedPath();
                }
                else
                {
                    foundPath = null;
                }
            }
            else
            {
                foundLandmark = default(Vector3Int);
                foundStandPosition = default(Vector3Int);
                foundPath = null;
            }
            return result;
        }
        
        /// <summary>
        /// Find-only overload without a filter. findPath stays 0, so no path is built.
        /// </summary>
        public virtual PathFinder.ELandmarkPathFindingResult TryFindClosestLandmark(ref PathingManager.PathingContext context, Vector3Int start, LandmarkType landmarkType, int roughMaxRange, out Vector3Int foundLandmark, out Vector3Int foundStandPosition)
        {
            PathFinder.TryFindPathContextLandmark methodContext = new PathFinder.TryFindPathContextLandmark
            {
                start = (int3)start,
                filter = default(FunctionPointer<InternalLandmarkFilterDelegate>),
                foundLandmark = default(int3),
                foundStandPosition = default(int3),
                landmarkType = landmarkType,
                roughMaxRange = roughMaxRange
            };
            PathFinder.ELandmarkPathFindingResult result = PathFinder.TryFindLandmarkInternal(ref methodContext, ref context.NavWorld, ref this.pathingContextArray.GetRef(), 3500);
            if (result == PathFinder.ELandmarkPathFindingResult.Success)
            {
                foundLandmark = (Vector3Int)methodContext.foundLandmark;
                foundStandPosition = (Vector3Int)methodContext.foundStandPosition;
                return result;
            }
            foundLandmark = default(Vector3Int);
            foundStandPosition = default(Vector3Int);
            return result;
        }
        
        /// <summary>
        /// Tests one mesh's landmarks against the current best. A landmark of the requested type
        /// goes into plausibleLandmarks if its estimate, startDistance plus the walk from the mesh
        /// entry to the landmark's start, is below the best distance. The filter may then edit or
        /// remove entries. Among the rest with a non-negative Distance, the smallest Distance +
        /// HeuristicOffset that beats the best replaces bestLandmark. Returns true only when
        /// bestLandmark changed.
        /// </summary>
        static bool ProcessLandmarks(ref NavMesh mesh, LandmarkType landmarkType, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks, FunctionPointer<InternalLandmarkFilterDelegate> filter, ref PathFinder.FilteredLandmark bestLandmark, Vector3Int worldPosChunkEnter, float startDistance)
        {
            float bestDistance = bestLandmark.Distance;
            plausibleLandmarks.Clear();
            // Estimates are computed in chunk-local coordinates, relative to the mesh's chunk.
            Vector3Byte localEnter = worldPosChunkEnter.ToChunkLocal();
            for (int i = 0; i < mesh.Landmarks.Count; i++)
            {
                ref LandmarkConnection landmark = ref mesh.Landmarks.GetRef(i);
                if (landmark.Type == landmarkType)
                {
                    // Example: a mesh entered at distance 20 with the landmark's start 5 cells
                    // away horizontally gives 25.
                    float distance = startDistance + PathFinder.EstimatedWalkDistance(landmark.Start, localEnter);
                    if (!(distance >= bestDistance))
                    {
                        plausibleLandmarks.Add((ushort)landmark.Start.Index, new PlausibleLandmark
                        {
                            Distance = distance,
                            Landmark = landmark
                        });
                    }
                }
            }
            if (plausibleLandmarks.Count <= 0)
            {
                return false;
            }
            // The filter receives the chunk origin and can change the list in place.
            if (filter.IsCreated)
            {
                filter.Invoke(ref mesh.ChunkPosition, ref plausibleLandmarks);
                if (plausibleLandmarks.Count <= 0)
                {
                    return false;
                }
            }
            bool found = false;
            for (int i = 0; i < plausibleLandmarks.Count; i++)
            {
                ref PlausibleLandmark plausible = ref plausibleLandmarks.GetValueAtIndex(ref i);
                float distance = plausible.Distance + plausible.HeuristicOffset;
                // Entries with a negative Distance are skipped, even when their total would be
                // lower.
                if (plausible.Distance >= 0f && distance < bestDistance)
                {
                    bestDistance = distance;
                    // Landmark and stand positions are converted to world space using the mesh's
                    // chunk.
                    bestLandmark = new PathFinder.FilteredLandmark
                    {
                        Distance = distance,
                        LandmarkLocation = plausible.Landmark.Location.ToWorld(mesh.ChunkPosition),
                        StandLocation = plausible.Landmark.Start.ToWorld(mesh.ChunkPosition)
                    };
                    found = true;
                }
            }
            return found;
        }
        
        /// <summary>
        /// Random walk from start using this instance's caches; result is the final world position.
        /// </summary>
        public virtual bool TryRandomWalk(ref PathingManager.PathingContext context, Vector3Int start, int steps, out Vector3Int result)
        {
            return PathFinder.TryRandomWalkInternal(start, steps, ref context, ref this.pathingContextArray.GetRef().randomWalkCache, ref this.pathingContextArray.GetRef().neighbourPortalsCache, out result);
        }
        
        /// <summary>
        /// Moves up to steps times from start. Each step picks one candidate by an index from
        /// Welremex.Random.Next(0, Count), among the neighbour portal ends leaving the current mesh
        /// and the voxel connections inside it. Choosing a portal end also moves the walk into that
        /// portal's mesh. It stops early when a position offers no moves, and returns false only
        /// when start has no mesh.
        /// </summary>
        protected static bool TryRandomWalkInternal(Vector3Int start, int steps, ref PathingManager.PathingContext context, ref UnsafeNativeList<Vector3Byte, UnsafePersistentAllocator> randomWalkCache, ref UnsafeNativeList<NavMesh.NeighbourPortal, UnsafePersistentAllocator> navPointerCache, out Vector3Int result)
        {
            result = default(Vector3Int);
            NavMeshPointer startPointer;
            if (!context.NavWorld.TryGetAssociatedList((int3)start, out startPointer))
            {
                return false;
            }
            ref NavMesh mesh = ref startPointer.GetRef();
            Vector3Byte position = start.ToChunkLocal();
            NodeOffsets offsets = default(NodeOffsets);
            while (steps-- > 0)
            {
                randomWalkCache.Clear();
                // Portal ends are added first and in the same order, so a choice index below
                // navPointerCache.Count is a portal, and the same index finds its mesh.
                mesh.AddUniqueNeighbourConnections(ref position, ref navPointerCache);
                for (int i = 0; i < navPointerCache.Count; i++)
                {
                    Vector3Int end = (Vector3Int)navPointerCache.GetRef(i).Connection.end;
                    randomWalkCache.Add(end.ToChunkLocal());
                }
                offsets.AddOffsets(mesh.GetNodeConnections(position));
                for (int i = 0; i < offsets.nodeCount; i++)
                {
                    randomWalkCache.Add(position + offsets.GetAt(i));
                }
                if (randomWalkCache.Count == 0)
                {
                    break;
                }
                int choice = Welremex.Random.Next(0, randomWalkCache.Count);
                position = randomWalkCache[choice];
                if (choice < navPointerCache.Count)
                {
                    mesh = ref navPointerCache.GetRef(choice).Pointer.GetRef();
                }
            }
            // The last local position is converted using the chunk of the mesh the walk ended in.
            result = (Vector3Int)position.ToWorld(mesh.ChunkPosition);
            return true;
        }
        
        /// <summary>
        /// Per-call state of a flow-field path search, passed by ref between BFind, BRoughPath and
        /// BPath.
        /// </summary>
        struct FlowfieldPathState
        {
            public PathFinder.EFlowFieldPathResult roughResult;
            /// <summary>
            /// Last extracted node of the rough pass, or the best node for a partial result; BPath
            /// walks back from it.
            /// </summary>
            public PathFinder.PathFinderNode closestNode;
            public int3 goal;
            public int3 start;
            public NavMeshPointer goalListPointer;
        }
        
        struct FlowfieldStartState
        {
            public NavMeshPointer startListPointer;
        }
        
        /// <summary>
        /// Per-call state of a point-to-point search, shared by BFind, BRoughFind and BPath.
        /// </summary>
        struct PathState
        {
            public PathFinder.EPathFindingResult roughResult;
            public int3 goal;
            public PathFinder.PathFinderNode closestNode;
            public int3 start;
            public int nodeIterationLimit;
            public float heuristicAgression;
            public bool allowPartial;
            public NavMeshPointer goalListPointer;
        }
        
        /// <summary>
        /// Per-call state of a landmark search. bestNode is the node whose mesh holds the best
        /// landmark, and its Mesh stays default until one is found.
        /// </summary>
        struct LandmarkState
        {
            public PathFinder.ELandmarkPathFindingResult roughResult;
            public PathFinder.LandmarkNavMeshNode bestNode;
            public int3 start;
            public int nodeIterationLimit;
        }
        
        /// <summary>
        /// Bridges a managed ILandmarkFilter to the FunctionPointer that the native search invokes.
        /// Delegate points at InternalCallFilter through a marshalled delegate, which forwards to
        /// Filter along with Context.
        /// </summary>
        public class LandmarkFilter : IDisposable
        {
            public ILandmarkFilter Filter { get; set; }
            public object Context { get; set; }
            
            public LandmarkFilter()
            {
                // A normal GC handle keeps this object reachable until Dispose frees it, so the
                // finalizer cannot run before then.
                this.thisPin = GCHandle.Alloc(this, GCHandleType.Normal);
                // The delegate is kept in a field because a pointer from
                // Marshal.GetFunctionPointerForDelegate stays valid only while its delegate is
                // alive.
                this.dlg = new InternalLandmarkFilterDelegate(this.InternalCallFilter);
                this.Delegate = new FunctionPointer<InternalLandmarkFilterDelegate>(Marshal.GetFunctionPointerForDelegate<InternalLandmarkFilterDelegate>(this.dlg));
            }
            
            void InternalCallFilter(ref int3 chunk, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks)
            {
                // Without both a filter and a context, the candidates are left unchanged.
                if (this.Filter == null || this.Context == null)
                {
                    return;
                }
                this.Filter.CheckLandmarks(chunk, this.Context, ref plausibleLandmarks);
            }
            
            protected virtual void Dispose(bool disposing)
            {
                // disposedValue and the IsAllocated check keep the handle from being freed twice.
                if (!this.disposedValue)
                {
                    if (this.thisPin.IsAllocated)
                    {
                        this.thisPin.Free();
                    }
                    this.disposedValue = true;
                }
            }
            
            ~LandmarkFilter()
            {
                this.Dispose(false);
            }
            
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
            
            public readonly FunctionPointer<InternalLandmarkFilterDelegate> Delegate;
            readonly InternalLandmarkFilterDelegate dlg;
            GCHandle thisPin;
            bool disposedValue;
        }
    }
}
