/*
 * Turns each colony's monster spawn schedule into spawned monsters, grouped into one SpawnJob per
 * banner position. Update first lets every job act on results from the pathing thread: it spawns
 * monsters along found paths, requeues failed types, applies siege-mode verdicts and drops jobs
 * idle too long. It then walks the colonies and queues spawn requests on random banners, at the
 * rate each spawn entry's time window calls for. A job puts itself on the pathing manager once per
 * batch. There OnFlowfieldPathing samples random navmesh nodes reachable in the banner's
 * flowfield, outside every banner's safe box, and paths from them to the banner. Dispose must run
 * to free the jobs' native lists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AI;
using static AI.PathFinder;
using BlockEntities.Helpers;
using BlockEntities.Implementations;
using static BlockEntities.Implementations.BannerTracker;
using static ModLoader;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Native;
using static Saving.WorldDB;
using Unity.Burst;
using Unity.Mathematics;
using Random = Welremex.Random;
using Math = Welremex.Math;

namespace Monsters
{
    /// <summary>
    ///		Handles spawning monsters, distributing them over each colony's banners.
    /// </summary>
    [ModManager]
    public class MonsterSpawner : IMonsterSpawner
    {
        /// <summary>
        /// Mod hooks: after world load a fresh spawner is installed, the monster parsers are
        /// gathered and the six monster types are resolved, and on quit the installed spawner
        /// releases its jobs.
        /// </summary>
        public class Callbacks : ModLoaderInterfaces.IOnGatherMonsterParsers, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IAfterWorldLoad, ModLoaderInterfaces.IOnQuit
        {
            #region Callbacks

            [ModCallback("welremex.server.monsterspawner.register")]
            [ModDocumentation("Registers the default monsterspawner to MonsterTracker.MonsterSpawner")]
            public void AfterWorldLoad()
            {
                MonsterTracker.MonsterSpawner = new MonsterSpawner();
            }

            public void OnGatherMonsterParsers(Dictionary<NPC.NPCType, Func<MonsterData, IMonster>> parsers)
            {
                // One delegate is shared by all six types; it rebuilds a Zombie from saved
                // MonsterData.
                Func<MonsterData, IMonster> func = delegate(MonsterData data) { return new Zombie(data); };
                // The static type fields hold their default until this callback runs, so spawning
                // code reading them earlier sees no type.
                MonsterSpawner.Monster25 = NPC.NPCType.GetByKeyNameOrDefault("welremex.monster25");
                MonsterSpawner.Monster100 = NPC.NPCType.GetByKeyNameOrDefault("welremex.monster100");
                MonsterSpawner.Monster250 = NPC.NPCType.GetByKeyNameOrDefault("welremex.monster250");
                MonsterSpawner.Monster1500 = NPC.NPCType.GetByKeyNameOrDefault("welremex.monster1500");
                MonsterSpawner.Monster5000 = NPC.NPCType.GetByKeyNameOrDefault("welremex.monster5000");
                MonsterSpawner.Monster25000 = NPC.NPCType.GetByKeyNameOrDefault("welremex.monster25000");
                // The indexer overwrites any parser already registered for the same type.
                parsers[MonsterSpawner.Monster25] = func;
                parsers[MonsterSpawner.Monster100] = func;
                parsers[MonsterSpawner.Monster250] = func;
                parsers[MonsterSpawner.Monster1500] = func;
                parsers[MonsterSpawner.Monster5000] = func;
                parsers[MonsterSpawner.Monster25000] = func;
            }

            public void OnQuit()
            {
                // Only this concrete spawner is disposed; any other IMonsterSpawner installed in
                // MonsterTracker is left untouched.
                if (MonsterTracker.MonsterSpawner is MonsterSpawner spawner)
                    spawner.Dispose();
            }
            #endregion
        }
        /// <summary>
        /// Lookup of jobs by banner position. It holds the same SpawnJob objects as ActiveJobs, and
        /// both are always added to and removed from together.
        /// </summary>
        public Hashmap<Vector3Int, SpawnJob> Flowfields = new (10);
        /// <summary>
        /// Iteration list for Update. Removal uses swap-back, so the order of jobs is not stable.
        /// </summary>
        public StructList<SpawnJob> ActiveJobs = new (10);

        /// <summary>
        /// Resolved from the "welremex.monsterN" key names in OnGatherMonsterParsers.
        /// </summary>
        public static NPC.NPCType Monster25;
        public static NPC.NPCType Monster100;
        public static NPC.NPCType Monster250;
        public static NPC.NPCType Monster1500;
        public static NPC.NPCType Monster5000;
        public static NPC.NPCType Monster25000;
        /// <summary>
        /// Frees each job's native lists, then empties both collections so no disposed job can be
        /// reached again.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < ActiveJobs.Count; i++)
            {
                ref SpawnJob job = ref ActiveJobs.GetAt(i);
                job.Dispose();
            }
            ActiveJobs.Clear();
            Flowfields.Clear();
        }

        /// <summary>
        ///		Progress the spawning manager; processes finished spawn jobs and queues spawns for each colony.
        /// </summary>
        public virtual void Update()
        {
            // Nothing drains or queues until the world has run two frames, the chunk queue exists
            // and has finished its initial load, and server time is not paused.
            if (World.FramesSinceInitialization < 2 || ServerManager.ChunkQueue == null || !ServerManager.ChunkQueue.CompletedInitialLoad || ServerTime.IsPaused)
                return;
            // initial position update, handling jobs that have queued spawns
            for (int i = 0; i < ActiveJobs.Count; i++)
            {
                ref SpawnJob job = ref ActiveJobs.GetAt(i);
                // UpdateEarly returns false once the job has gone unused for JOB_TIMEOUT_MS; the
                // job is then unmapped and its native memory freed.
                if (!job.UpdateEarly())
                {
                    Flowfields.Remove(job.UsedBanner.Position);
                    job.Dispose();
                    // RemoveSwapback moves the last job into slot i, so i-- makes the loop check
                    // that moved job next.
                    ActiveJobs.RemoveSwapback(i);
                    i--;
                }
            }
            // One total-time snapshot serves every colony and spawn entry this frame.
            TimeCycle.GameTimeSpan totalTime = TimeCycle.TotalTime;
            // main and banner -based spawning logic
            foreach (Colony colony in ServerManager.ColonyTracker.ColoniesByID.GetValueEnumerator())
            {
                ref ColonyMonsterData data = ref colony.MonsterSpawnData;
                if (colony.FollowerCount == 0)
                {
                    // Empty colonies don't spawn monsters whatsoever. Charity cases.
                    data.NextHPReduction = 0f;
                    colony.ClearSiegeIfNeeded();
                    continue;
                }
                if (colony.Banners.Count == 0)
                {
                    Log.WriteWarning($"Colony with 0 banners: {colony.Name} / {colony.ColonyID.Value} / {colony.FollowerCount}");
                    data = default(ColonyMonsterData); // resetting; shouldn't ever get here
                    continue;
                }
                // Siege checks are rate-limited by the colony's own timer. Zero threat or zero
                // monster scaling switches siege off at once; otherwise a random banner's job
                // tests whether its flowfield can still be reached.
                if (colony.NextSiegeModeCheck.IsPassed)
                {
                    if (colony.ColonyThreat.GetThreatLevel(colony.ColonyGroup) <= 0f || colony.ColonyGroup.DifficultySetting.GetSetting().MonsterScaling <= 0f)
                        colony.SetSiegeMode(false);
                    else
                        MonsterTracker.MonsterSpawner.QueueCheckSiegeMode(colony.GetRandomBanner());
                }
                if (data.CheckIsExpired(totalTime))
                {
                    // if the colony updated monster spawn data has been awhile
                    data.Refresh(colony, totalTime);
                }
                if (data.Spawns.Count == 0)
                    continue;
                // queue spawns if behind/done waiting for each monster spawning desire
                for (int i = data.Spawns.Count - 1; i >= 0; i--)
                {
                    ref ColonyMonsterData.SpawnEntry spawnToCheck = ref data.Spawns.GetAt(i);
                    // Entries whose window has not opened yet stay untouched for a later frame.
                    if (totalTime < spawnToCheck.StartTime)
                        continue;
                    if (totalTime >= spawnToCheck.EndTime)
                    {
                        // remove finished elements
                        data.Spawns.RemoveAt(i);
                        continue;
                    }

                    // these attempt to distribute at a constant rate
                    int numAttempts = Math.CeilToInt((float)TimeCycle.GameTimeSpan.InverseLerpClamped(spawnToCheck.StartTime, spawnToCheck.EndTime, totalTime) * spawnToCheck.Spawns) - spawnToCheck.Spawned - spawnToCheck.SpawnsInFlight;
                    while (numAttempts-- > 0)
                    {
                        // Each attempt picks its own random banner, spreading one entry's monsters
                        // over the colony's banners.
                        QueueSpawnZombie(colony.GetRandomBanner(), spawnToCheck.MonsterType);
                        // Counting the request as in flight stops the next frame's formula from
                        // queuing it again before its path result comes back.
                        spawnToCheck.SpawnsInFlight++;
                    }
                }
            }
        }

        /// <summary>
        /// Mod callbacks are told about the monster before it is added to MonsterTracker.
        /// SpawnZombie also ends here.
        /// </summary>
        public void RegisterMonsterSpawnedElsewhere(IMonster monster)
        {
            ModLoader.Callbacks.OnMonsterSpawned.Invoke(monster);
            MonsterTracker.Add(monster);
        }

        /// <summary>
        /// Runs for each banner found in a region and adds a box excluder built from that banner's
        /// position and SafeRadius. GetPositions later rejects any spawn point inside such a box.
        /// </summary>
        private static readonly InstanceTracker<Banner>.ForeachInstance<UnsafeNativeList<Flowfield.Excluder, UnsafePersistentAllocator>> BannerGatherer =
            (Vector3Int position, Banner banner, ref UnsafeNativeList<Flowfield.Excluder, UnsafePersistentAllocator> excluders) =>
        {
            excluders.Add(Flowfield.Excluder.FromPositionRadius(position, banner.SafeRadius));
        };

        /// <summary>
        /// Gets the banner's job, or creates it and adds it to both collections, then flags a siege
        /// check; the job queues itself on the pathing thread if it is not already queued.
        /// </summary>
        public void QueueCheckSiegeMode(Banner banner)
        {
            if (!Flowfields.TryGetValue(banner.Position, out SpawnJob job))
            {
                job = new SpawnJob(this, banner);
                ActiveJobs.Add(job);
                Flowfields.Insert(banner.Position, job);
            }
            job.QueueSiegeModeCheck();
        }

        /// <summary>
        /// The request starts with result None and no path; OnFlowfieldPathing fills both in.
        /// </summary>
        public void QueueSpawnZombie(Banner banner, NPC.NPCType typeToSpawn)
        {
            QueuedSpawn spawn = new QueuedSpawn { TypeToSpawn = typeToSpawn, path = null, result = QueuedSpawn.EResult.None };
            if (!Flowfields.TryGetValue(banner.Position, out SpawnJob job))
            {
                job = new SpawnJob(this, banner);
                ActiveJobs.Add(job);
                Flowfields.Insert(banner.Position, job);
            }
            job.QueueSpawn(spawn);
        }

        /// <summary>
        /// Creates the Zombie on the found path and records the spawn in the colony's spawn data
        /// before registering the monster.
        /// </summary>
        public void SpawnZombie(NPC.NPCType typeToSpawn, Path path, Colony colony)
        {
            IMonster monster = new Zombie(typeToSpawn, path, colony);
            colony.MonsterSpawnData.SpawnedMonster(typeToSpawn);
            RegisterMonsterSpawnedElsewhere(monster);
        }

        /// <summary>
        /// Per-banner unit of work. Spawn requests and siege checks are batched here, resolved in
        /// one flowfield pass on the pathing thread, and read back on the main thread by
        /// UpdateEarly.
        /// </summary>
        public class SpawnJob : PathingManager.IPathingThreadActionFlowfield, IDisposable
        {
            /// <summary>
            /// Idle limit compared against LastUse.TimeSinceThis in UpdateEarly.
            /// </summary>
            public const long JOB_TIMEOUT_MS = 60000;
            public ServerTimeStamp LastUse;
            public Banner UsedBanner;
            public Colony UsedColony;
            public MonsterSpawner ParentSpawner;
            public ServerTimeStamp ExtraSpawnsTimeout;
            /// <summary>
            /// Null means no verdict is waiting. OnFlowfieldPathing sets it, and UpdateEarly
            /// applies it to the colony once and resets it.
            /// </summary>
            public bool? SiegeModeResult;
            /// <summary>
            /// Always has a value, so the pathing manager calls OnFlowfieldPathing rather than
            /// PathingThreadAction.
            /// </summary>
            public Vector3Int? FlowfieldGoal => UsedBanner.Position;

            public bool CheckSiegeMode;
            /// <summary>
            /// Keeps the job on the pathing queue at most once. It is cleared at the start of
            /// OnFlowfieldPathing so later requests queue the job again.
            /// </summary>
            public bool IsFlowfieldQueued;


            /// <summary>
            /// Valid positions left over from an earlier pass, reused while ExtraSpawnsTimeout has
            /// not passed so sampling can be skipped.
            /// </summary>
            public StructList<Vector3Int> ExtraSpawnsCache = new (MIN_SPAWNS);
            public StructList<QueuedSpawn> QueuedSpawns = new(10);
            /// <summary>
            /// These native lists live for the whole job and are freed only in Dispose; the pathing
            /// pass clears and reuses them.
            /// </summary>
            public UnsafeNativeList<Flowfield.Excluder, UnsafePersistentAllocator> Excluders = new(10);
            public UnsafeNativeList<int3, UnsafePersistentAllocator> ResultPositions = new UnsafeNativeList<int3, UnsafePersistentAllocator>(10);
            public UnsafeNativeList<NavMeshPointer, UnsafePersistentAllocator> MeshCache = new(100);
            public UnsafeNativeList<int, UnsafePersistentAllocator> RandCache = new(100);

            /// <summary>
            /// Minimum number of samples requested from GetPositions in any sampling pass.
            /// </summary>
            private const int MIN_SPAWNS = 256;
            /// <summary>
            /// Positions needed are max(queued + 50, queued × 2): 10 queued needs max(60, 20) = 60,
            /// and 100 queued needs max(150, 200) = 200.
            /// </summary>
            private const int MIN_SPARE_SPAWNS = 50;
            private const int MIN_MUL_SPAWNS = 2;

            /// <summary>
            /// Sampled points whose PathFinder.EstimatedWalkDistance to the flowfield center
            /// exceeds this are discarded.
            /// </summary>
            private const int MAX_NAIVE_WALK_DISTANCE_ESTIMATE = 450;

            public SpawnJob(MonsterSpawner parentSpawner, Banner banner)
            {
                ParentSpawner = parentSpawner;
                UsedBanner = banner;
                // The colony is captured once at construction and used for every later requeue,
                // spawn and siege verdict of this job.
                UsedColony = UsedBanner.Colony;
            }

            public void Dispose()
            {
                Excluders.Dispose();
                ResultPositions.Dispose();
                MeshCache.Dispose();
                RandCache.Dispose();
            }

            public FlowfieldWrapper FieldConstructor()
            {
                // if the banner was removed or moved, defaults will handle it... will no longer be an end point
                return FlowfieldWrapper.NewBannerField(UsedBanner.Position);
            }

            [BurstCompile(OptimizeFor = OptimizeFor.Performance)]
            public static class Bursted
            {
                /// <summary>
                /// First pass: collect every navmesh in the flowfield's chunks that overlaps a
                /// flowfield entry, skipping chunks fully inside an excluder, and sum their node
                /// counts. Second pass: draw random node indices, sort them and map them to
                /// positions, keeping those near enough and not excluded. Rounds repeat with the
                /// request reduced by the successes, and sampling ends once a round adds no
                /// position. Returns how many positions this call appended.
                /// </summary>
                [BurstCompile]
                public static int GetPositions(ref Flowfield field, ref NavWorld world, ref UnsafeNativeList<Flowfield.Excluder, UnsafePersistentAllocator> excluders, ref UnsafeNativeList<int3, UnsafePersistentAllocator> resultPositions, ref UnsafeNativeList<NavMeshPointer, UnsafePersistentAllocator> meshCache, ref UnsafeNativeList<int, UnsafePersistentAllocator> randCache, int makeAtLeast, int maxNaiveWalkDistance, Unity.Mathematics.Random rand)
                {
                    ref UnsafeNativeLinearHashmap<int3, Flowfield.EntryRange, UnsafeInt3Hasher, UnsafePersistentAllocator> chunkHeuristics = ref field.ChunkHeuristics;
                    ref UnsafeNativeArray<Flowfield.Entry, UnsafePersistentAllocator> entries = ref field.Entries;
                    ref UnsafeNativeDictionary<int3, NavMeshChunk, UnsafeInt3Hasher, UnsafePersistentAllocator> noMeshesToCheck = ref world.GetGraph().navGraph;
                    // resultPositions may already hold cached positions, so the return value is
                    // measured from this count.
                    int initialCount = resultPositions.Count;
                    resultPositions.EnsureSpareCapacity(makeAtLeast + 16);
                    // make pointers to the meshes list
                    // doing this first is a bit silly, but this allows O(1) random access after at the cost of making the list... sometimes akin to a bit of waste, but its not that bad
                    meshCache.Clear();
                    int totalNumNodes = 0;
                    // Walks the hashmap's raw slots; a zero in _IsSet marks an empty slot.
                    for (int i = 0; i < chunkHeuristics._IsSet.Length; i++)
                    {
                        if (chunkHeuristics._IsSet.GetRef(i) == 0)
                            continue;
                        ref var entry = ref chunkHeuristics._Entries.GetRef(i);
                        // Chunks with no navmesh in the nav graph or wholly inside one excluder
                        // contribute no nodes.
                        if (IsFullyBlocked(ref entry.Key, ref excluders) || !noMeshesToCheck.TryGetValue(entry.Key, out NavMeshChunk chunk))
                            continue;
                        for (int j = 0; j < chunk.Data.Length; j++)
                        {
                            ref NavMesh mesh = ref chunk.Data.GetRef(j);
                            mesh.GetBounds(out Vector3Byte min, out Vector3Byte max);
                            bool found = false;
                            // A mesh is kept only if its byte bounds overlap the box of at least
                            // one flowfield entry in this chunk's range. Both bounds are treated
                            // as inclusive.
                            for (int k = entry.Value.IndexStart; k < entry.Value.IndexMaxExclusive; k++)
                            {
                                ref Flowfield.Entry entry2 = ref entries.GetRef(k);
                                if (math.all(min.Int3 <= entry2.MaxInclusive.Int3 & max.Int3 >= entry2.Min.Int3))
                                {
                                    found = true;
                                    break;
                                }
                            }

                            if (!found) continue;
                            totalNumNodes += mesh.Nodes.Count;
                            // Stored pointers let the second pass step through meshes by index
                            // without walking the hashmap again.
                            meshCache.Add(new NavMeshPointer(ref mesh));
                        }
                    }

                    // With no nodes the meshCache may be empty, and the second pass would read
                    // element 0 of it.
                    if (totalNumNodes == 0)
                        return 0; // skip allocs
                    // make random locations in mesh data
                    randCache.Clear();
                    randCache.EnsureSpareCapacity(makeAtLeast + 16);
                    while(true)
                    {
                        randCache.Clear();
                        for (int j = 0; j < makeAtLeast + 16; j++)
                            randCache.PrepareAddNoResize() = rand.NextInt(0, totalNumNodes);
                        // Sorted indices let one forward walk over the running node totals map
                        // every index to its mesh.
                        randCache.SortUnstable(default(IntSorter));

                        // from the random indexes in the list... set to result positions
                        int meshCacheIndex = 0;
                        ref NavMesh mesh = ref meshCache.GetRef(meshCacheIndex).GetRef();
                        int prevSum = 0;
                        int curSum = mesh.Nodes.Count;
                        int successes = 0;
                        for (int enumIndex = 0; enumIndex < randCache.Count; enumIndex++)
                        {
                            int indexToGet = randCache.GetRef(enumIndex);
                            // A loop rather than an if, because an index can pass several meshes,
                            // including meshes with no nodes.
                            while (indexToGet >= curSum) // this is a 'next' check
                            {
                                if (++meshCacheIndex >= meshCache.Count)
                                    goto COMPLETE;
                                mesh = ref meshCache.GetRef(meshCacheIndex).GetRef();
                                prevSum = curSum;
                                curSum += mesh.Nodes.Count;
                            }

                            // Example: meshes with 5, 3 and 7 nodes give running totals 5, 8 and
                            // 15. Index 6 stops at the second mesh (prevSum 5, curSum 8) and maps
                            // to its local entry 1.
                            int meshRelativeIndex = indexToGet - prevSum;
                            // nodeKey is a LOCAL POSITION not actually an index

                            int3 position = new Vector3Byte((int)mesh.Nodes.GetKeyAtIndex(meshRelativeIndex)).ToWorld(mesh.ChunkPosition);
                            if (PathFinder.EstimatedWalkDistance(position, field.Center) > maxNaiveWalkDistance || IsBlocked(ref position, ref excluders))
                            {
                                // we'll just cut it off if the zombies have to traverse more than x blocks to get there from current banner positions (includes crossing y, chunk boundries not biased)
                                continue;
                            }
                            
                            resultPositions.PrepareAddNoResize() = position;
                            successes++;
                        }

                        // A round that adds nothing ends sampling, so sampling stops even when few
                        // points qualify.
                        if (successes <= 0)
                            goto COMPLETE;
                        // The next round draws makeAtLeast + 16 indices with the reduced value.
                        makeAtLeast -= successes;
                    }
                    COMPLETE:
                    return resultPositions.Count - initialCount;
                }

                /// <summary>
                /// Returns true if blockPosition lies inside of any excluders.
                /// </summary>
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private static bool IsBlocked(ref int3 blockPosition, ref UnsafeNativeList<Flowfield.Excluder, UnsafePersistentAllocator> excluders)
                {
                    for (int i = 0; i < excluders.Count; i++)
                    {
                        ref Flowfield.Excluder excluder = ref excluders.GetRef(i);
                        // A point outside on any axis, below Minimum or at/above MaximumExclusive,
                        // is not in this excluder.
                        if (math.any(blockPosition < excluder.Minimum | blockPosition >= excluder.MaximumExclusive))
                            continue;
                        return true;
                    }
                    return false;
                }

                /// <summary>
                /// Ignore the y axis, check if this chunk is covered fully by excluders.
                /// </summary>
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private static bool IsFullyBlocked(ref int3 chunkPosition, ref UnsafeNativeList<Flowfield.Excluder, UnsafePersistentAllocator> excluders)
                {
                    // The chunk is taken as the cube from chunkPosition to chunkPosition + 16 on
                    // each axis. It counts as blocked only when a single excluder box contains
                    // that whole cube.
                    int3 min = chunkPosition;
                    int3 maxExc = chunkPosition + 16;
                    for (int i = 0; i < excluders.Count; i++)
                    {
                        ref Flowfield.Excluder excluder = ref excluders.GetRef(i);
                        if (math.any(maxExc > excluder.MaximumExclusive | min < excluder.Minimum))
                            continue;
                        return true;
                    }
                    return false;
                }
            }

            /// <summary>
            /// LastUse is refreshed only when the job is put on the pathing queue, not for each
            /// extra request batched into the same pass.
            /// </summary>
            public void QueueSpawn(QueuedSpawn spawn)
            {
                QueuedSpawns.Add(spawn);
                if (!IsFlowfieldQueued)
                {
                    LastUse = ServerTimeStamp.Now;
                    IsFlowfieldQueued = true;
                    ServerManager.PathingManager.QueueAction((PathingManager.IPathingThreadActionFlowfield)this);
                }
            }

            /// <summary>
            /// Shares the queuing rule of QueueSpawn, so a siege check and pending spawns are
            /// answered by the same flowfield pass.
            /// </summary>
            public void QueueSiegeModeCheck()
            {
                CheckSiegeMode = true;
                if (!IsFlowfieldQueued)
                {
                    LastUse = ServerTimeStamp.Now;
                    IsFlowfieldQueued = true;
                    ServerManager.PathingManager.QueueAction((PathingManager.IPathingThreadActionFlowfield)this);
                }
            }

            /// <summary>
            /// Ascending order, which the node-mapping walk in GetPositions depends on.
            /// </summary>
            private readonly struct IntSorter : IUnsafeComparer<int>
            {
                public int Compare(ref int a, ref int b)
                {
                    return a.CompareTo(b);
                }
            }

            /// <summary>
            /// Runs on the pathing thread with the flowfield toward the banner. It gathers
            /// candidate positions, assigns paths to queued spawns in order, derives a siege
            /// verdict and caches the unused positions.
            /// </summary>
            public void OnFlowfieldPathing(ref PathingManager.PathingContext context, ref Flowfield flowField)
            {
                // Flags are read and reset before any work, so requests made after this point
                // queue a new pass.
                bool checkSiegeMode = CheckSiegeMode;
                CheckSiegeMode = false;
                IsFlowfieldQueued = false;
                ResultPositions.Clear();

                int reqValidPositionsMinMul = Math.Max(QueuedSpawns.Count + MIN_SPARE_SPAWNS, QueuedSpawns.Count * MIN_MUL_SPAWNS);
                if (checkSiegeMode)
                {
                    // A siege check throws away cached positions and their timeout, so the verdict
                    // rests on freshly sampled points.
                    ExtraSpawnsTimeout = default;
                    ExtraSpawnsCache.ClearBlittables();
                }
                else if (!ExtraSpawnsTimeout.IsPassed)
                {
                    // While the cache window is open, positions are taken from the cache's end
                    // until the required count is reached.
                    while (ExtraSpawnsCache.Count > 0 && ResultPositions.Count < reqValidPositionsMinMul)
                        ResultPositions.Add(ExtraSpawnsCache.RemoveLast().ToInt3());
                }

                // Sampling runs when the cache could not supply enough positions, and always for a
                // siege check.
                if (ResultPositions.Count < reqValidPositionsMinMul || checkSiegeMode) // ... need more
                {
                    ServerManager.ServerSettingsData.BannerSettings bannerSettings = ServerManager.ServerSettings.Banner;
                    int sampleAmount = Math.Max(MIN_SPAWNS, reqValidPositionsMinMul - ResultPositions.Count);
                    Excluders.Clear();
                    int safeRadius = bannerSettings.SafeRadiusMaximum;
                    // The search box is the flowfield bounds widened by the largest safe radius,
                    // so banners just outside still exclude the part of their box that reaches
                    // inside.
                    ServerManager.BlockEntityTracker.BannerTracker.Positions.Foreach(flowField.MinimumInclusiveWorldCorner - safeRadius, flowField.MaximumExclusiveWorldCorner + safeRadius, BannerGatherer, ref Excluders);
                    // Random.Next(1, int.MaxValue) never returns zero, which
                    // Unity.Mathematics.Random does not accept as a seed.
                    Bursted.GetPositions(ref flowField, ref context.NavWorld, ref Excluders, ref ResultPositions, ref MeshCache, ref RandCache, sampleAmount, MAX_NAIVE_WALK_DISTANCE_ESTIMATE, new Unity.Mathematics.Random((uint) Random.Next(1, int.MaxValue)));
                }

                int iterCur = 0;
                int i = 0;
                // Positions are tried in order, and each successful path goes to the next queued
                // spawn. Failed positions are skipped, and i ends just past the last position
                // tried.
                for (; i < ResultPositions.Count;)
                {
                    if (iterCur >= QueuedSpawns.Count)
                        break;
                    if (context.Pathing.TryFindFlowfieldPath(ref context, ref flowField, ResultPositions.GetRef(i++), out Path path, 1.5f, 6000, -1f, false) == PathFinder.EFlowFieldPathResult.Success)
                    {
                        ref QueuedSpawn spawn = ref QueuedSpawns.GetAt(iterCur++);
                        spawn.path = path;
                        spawn.result = QueuedSpawn.EResult.SuccessPath;
                    }
                }

                // Reaching here means every position was tried. Spawns left without a path become
                // BadFailSpawn, so UpdateEarly requeues their types, and the banner is judged
                // unreachable, which turns on siege mode.
                if (iterCur < QueuedSpawns.Count)
                {
                    for (int j = iterCur; j < QueuedSpawns.Count; j++)
                        QueuedSpawns.GetAt(j).result = QueuedSpawn.EResult.BadFailSpawn;
                    SiegeModeResult = true;
                    return;
                }
                else if (iterCur > 0)
                {
                    SiegeModeResult = false;
                }
                else
                {
                    // try to create a few more paths
                    int maxPathTries = 10;
                    while (i < ResultPositions.Count && maxPathTries-- > 0)
                    {
                        if (context.Pathing.TryFindFlowfieldPath(ref context, ref flowField, ResultPositions.GetRef(i++), out Path path, 1.5f, 12000, -1f, false) == PathFinder.EFlowFieldPathResult.Success)
                        {
                            // The path is only a reachability probe, so it goes straight back to
                            // the pool.
                            Path.Return(path);
                            SiegeModeResult = false;
                            break;
                        }
                    }

                    // A verdict is set to true only when none is already waiting from an earlier
                    // pass.
                    if (SiegeModeResult == null)
                    {
                        SiegeModeResult = true;
                    }
                }

                // Positions past i were never tried and go into the cache. A new window of random
                // length between 2500 and 3500 is opened, and the old cache cleared, only when the
                // previous window has passed.
                if (i < ResultPositions.Count)
                {
                    if (ExtraSpawnsTimeout.IsPassed)
                    {
                        // guarantee stuff doesn't end up clogging up; but lets not have a ton just leftover all the time given the area scans and all
                        ExtraSpawnsTimeout = ServerTimeStamp.Now.Add(ServerTimeSpan.FromRandom(2500, 3500));
                        ExtraSpawnsCache.Clear();
                    }
                    for (; i < ResultPositions.Count; i++)
                        ExtraSpawnsCache.Add(ResultPositions.GetRef(i));
                }
            }

            /// <summary>
            /// Main-thread half of the job. It spawns or requeues each queued request by its
            /// result, applies a waiting siege verdict and reports whether the job is still in use.
            /// </summary>
            public bool UpdateEarly()
            {
                if (QueuedSpawns.Count > 0)
                {
                    LastUse = ServerTimeStamp.Now;
                    for (int i = 0; i < QueuedSpawns.Count; i++)
                    {
                        ref QueuedSpawn spawn = ref QueuedSpawns.GetAt(i);
                        // A spawn still at None falls through the switch and is cleared along with
                        // the rest.
                        switch (spawn.result)
                        {
                            case QueuedSpawn.EResult.FailPath:
                            case QueuedSpawn.EResult.BadFailSpawn:
                                // The monster type goes back into the colony's spawn data to be
                                // requested again.
                                UsedColony.MonsterSpawnData.RequeueMonster(spawn.TypeToSpawn);
                                break;
                            case QueuedSpawn.EResult.GoodFailSpawn:
                                // put it back in the same spawn entry spawn count... unoptimal but this is a last resort
                                UsedColony.MonsterSpawnData.RequeueMonster(spawn.TypeToSpawn);
                                break;
                            case QueuedSpawn.EResult.SuccessPath:
                                // The Zombie takes ownership of the found path.
                                ParentSpawner.SpawnZombie(spawn.TypeToSpawn, spawn.path, UsedColony);
                                break;
                        }
                        spawn.path = null; // dont accidentally leave it dangling and never returned, holds ALOT of memory and keeps the allocation flagged as in-use
                    }
                    // Every request is discarded once handled, so the next pass starts with an
                    // empty batch.
                    QueuedSpawns.ClearBlittables();
                }
                
                // Applying the verdict counts as use and keeps the job alive.
                if (SiegeModeResult != null)
                {
                    LastUse = ServerTimeStamp.Now;
                    bool siegeMode = SiegeModeResult.Value;
                    SiegeModeResult = null;
                    UsedColony.SetSiegeMode(siegeMode);
                }
                // False once LastUse is older than JOB_TIMEOUT_MS, which makes Update dispose of
                // the job.
                return LastUse.TimeSinceThis < JOB_TIMEOUT_MS;
            }

            /// <summary>
            /// FlowfieldGoal always has a value, so the pathing manager uses OnFlowfieldPathing
            /// instead of this.
            /// </summary>
            public void PathingThreadAction(PathingManager.PathingContext context)
            {
                throw new NotSupportedException("Should always have a flowfield goal; so never calls this");
            }
        }

        public enum ESpawnResult
        {
            Success, // something spawned
            NotLoaded, // chunk did not load
            Fail, // chunk passed, didn't make a mesh
            Impossible, // chunk is all stone
        }

        /// <summary>
        /// A request passed from the main thread to the pathing pass and back. path is set only
        /// together with SuccessPath.
        /// </summary>
        public struct QueuedSpawn
        {
            /// <summary>
            /// UpdateEarly spawns on SuccessPath, requeues the type on any fail value and does
            /// nothing for None.
            /// </summary>
            public enum EResult : byte
            {
                None,
                SuccessPath,
                FailPath,
                GoodFailSpawn,
                BadFailSpawn,
            }
            public Path path;
            public NPC.NPCType TypeToSpawn;
            public EResult result;
        }
    }
}
