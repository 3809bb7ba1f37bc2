/*
 * Keeps the pathing data of loaded chunks up to date and runs queued pathfinding work on Unity job
 * worker threads. Main-thread calls to AddChunk, RemoveChunk, RegisterBlockEdit and
 * RegisterLandmarkChange only append AIPrecalculationJob records, and AddChunk first run-length
 * encodes the chunk's pathing impact so the worker never reads the Chunk itself. When the
 * read-only phase starts, ExecuteManager schedules a chain of jobs, each depending on the one
 * before: one job applies the queued records to the native pathing-impact world and rebuilds
 * navmeshes for chunks marked in jobDeduper, then flowfield bake jobs run, then flowfield action
 * jobs, then general pathing action jobs. Each worker uses the PathFinder at its own job index,
 * while DataManager, NavWorld and LandmarkManager are shared by all of them. EndReadOnlyPhase
 * waits for the whole chain before the action queues are cleared.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Native;
using Math = Welremex.Math;
using Welremex.Jobs;
using Welremex.Threading;
using Recipes;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace AI
{
    /// <summary>
    /// Owns every native buffer declared below, so Dispose must run once to free them; it stops the
    /// job chain first through ExecuteManager.
    /// </summary>
    public class PathingManager : IDisposable
    {
        public LandmarkManager LandmarkManager
        {
            get
            {
                return landmarkManager;
            }
        }

        /// <summary>
        /// Holds the NativeContext, the per-chunk pathing-impact world that queued records are
        /// applied to and that navmeshes are built from.
        /// </summary>
        private DataManager dataManager = new DataManager();

        private NavWorld navWorld = NavWorld.New();
        private LandmarkManager landmarkManager = new LandmarkManager();

        /// <summary>
        /// Chunk positions whose navmesh must be rebuilt. Because it is a set, a chunk touched by
        /// several records in one pass is rebuilt only once; it is cleared after each rebuild pass.
        /// </summary>
        private UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator> jobDeduper = new UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator>(100);

        /// <summary>
        /// Records produced on the main thread, then consumed and cleared by ProcessNavMeshChanges.
        /// An AddChunk record owns its PathingImpactChunk until that record is applied.
        /// </summary>
        private UnsafeNativeList<AIPrecalculationJob, UnsafePersistentAllocator> queuedPathPrecalculationJobs = new UnsafeNativeList<AIPrecalculationJob, UnsafePersistentAllocator>(128);

        /// <summary>
        /// One PathFinder per parallel job index. The job counts scheduled in OnStartReadOnly are
        /// clamped to this length, so every job index is a valid slot.
        /// </summary>
        private PathFinder[] CachedPathFinder;

        /// <summary>
        /// Flowfields keyed by goal position, so all actions heading to the same goal share one
        /// field.
        /// </summary>
        private Hashmap<Vector3Int, FlowfieldWrapper> flowfields = new Hashmap<Vector3Int, FlowfieldWrapper>(10);
        /// <summary>
        /// Actions with no flowfield goal. Worker jobs claim them in order through
        /// queuedActionIndex.
        /// </summary>
        private StructList<IPathingThreadAction> queuedActionInterfaces = new StructList<IPathingThreadAction>(100);

        /// <summary>
        /// Shared claim counter for ProcessPathingActions. It is set to -1 before scheduling, so
        /// the first Interlocked.Increment yields index 0.
        /// </summary>
        private int queuedActionIndex;

        private ExecuteManager executeManager;

        public PathingManager()
        {
            int threadCount = ServerManager.ServerSettings.PathfindingParallelJobs;
            // A setting of zero or below means one PathFinder per job worker, with at least one.
            // For example, a setting of 0 with 7 workers gives 7 PathFinders.
            if (threadCount <= 0) threadCount = Math.Max(1, Unity.Jobs.LowLevel.Unsafe.JobsUtility.JobWorkerMaximumCount);
            CachedPathFinder = new PathFinder[threadCount];

            for (int i = 0; i < threadCount; i++)
            {
                CachedPathFinder[i] = new PathFinder();
            }

            // Created last because its constructor binds delegates to this instance's methods.
            executeManager = new ExecuteManager(this);
        }

        public void Dispose()
        {
            // Runs first because it completes PathingHandle, so no worker job still reads the
            // structures disposed below.
            executeManager.Dispose();

            jobDeduper.Dispose();

            navWorld.Dispose();

            for (int i = 0; i < CachedPathFinder.Length; i++)
            {
                CachedPathFinder[i].Dispose();
            }

            dataManager.Dispose();

            // Records still queued were never applied, so the chunk data they own is freed here
            // rather than by the pathing-impact world.
            for (int i = 0; i < queuedPathPrecalculationJobs.Count; i++)
            {
                queuedPathPrecalculationJobs.GetRef(i).newChunk.Dispose();
            }
            queuedPathPrecalculationJobs.Clear();
            queuedPathPrecalculationJobs.Dispose();

            // Each flowfield wrapper owns native data and is disposed on its own.
            var flowfieldEnumerator = flowfields.GetValueEnumerator();
            while (flowfieldEnumerator.MoveNext())
            {
                flowfieldEnumerator.Current.Dispose();
            }
        }

        #region Queued actions

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void QueueAction(IPathingThreadAction action)
        {
            queuedActionInterfaces.Add(action);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void QueueAction(IPathingThreadActionFlowfield action)
        {
            // Actions with a goal are grouped per goal. The first one creates the wrapper through
            // its own FieldConstructor; later ones for the same goal reuse that wrapper and their
            // constructor is not called. Without a goal, the action is queued as a plain
            // IPathingThreadAction.
            System.Nullable<Vector3Int> FlowfieldNulable = action.FlowfieldGoal;
            if (FlowfieldNulable != null)
            {
                FlowfieldWrapper field;
                if (!flowfields.TryGetValue(FlowfieldNulable.Value, out field))
                {
                    field = action.FieldConstructor();
                    flowfields.Insert(FlowfieldNulable.Value, field);
                }
                field.QueueAction(action);
            }
            else
            {
                queuedActionInterfaces.Add(action);
            }
        }

        #endregion

        #region Queued Jobs

        /// <summary>
        /// Cached once, so every ForeachData call reuses the same delegate instead of converting
        /// the method group again.
        /// </summary>
        private static readonly Chunk.DataIterationDelegate<GatherPathingRLEStatisticsContext> GatherPathingRLEStatisticsDelegate = GatherPathingRLEStatistics;
        private static readonly Chunk.DataIterationDelegate<GatherPathingRLEContext> GetPathingRLEDelegate = GetPathingRLE;


        /// <summary>
        /// Only records the edit. The chunk's RLE data and navmeshes change when the next
        /// ProcessNavMeshChanges applies it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RegisterBlockEdit(Vector3Int position, ItemTypes.EPathingImpact oldValue, ItemTypes.EPathingImpact newValue)
        {
            queuedPathPrecalculationJobs.Add(AIPrecalculationJob.NewBlockEdit(position, oldValue, newValue));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RegisterLandmarkChange(Vector3Int position, LandmarkType oldValue, LandmarkType newValue)
        {
            queuedPathPrecalculationJobs.Add(AIPrecalculationJob.NewLandmarkChange(position, oldValue, newValue));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RemoveChunk(Vector3Int position)
        {
            // The removal happens on the next ProcessNavMeshChanges. Records are applied in queue
            // order, so a remove queued after an add for the same position sees the added chunk.
            queuedPathPrecalculationJobs.Add(AIPrecalculationJob.NewRemoveChunk(position));
        }

        /// <summary>
        /// Encodes the chunk in two passes over its data runs. The first pass counts pathing-impact
        /// runs and landmark blocks, so buffers can be allocated at the exact size; the second pass
        /// fills them. The result is queued, and the record owns it until it is applied.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddChunk(Vector3Int position, Chunk chunk)
        {
            PathingImpactChunk pathChunk = new PathingImpactChunk();

            GatherPathingRLEStatisticsContext statisticsContext = new GatherPathingRLEStatisticsContext(landmarkManager);
            chunk.ForeachData(GatherPathingRLEStatisticsDelegate, ref statisticsContext);

            // A chunk with one run stores only its value; the +1 keeps 0 free for the multi-run
            // case. For example, a chunk whose every block has impact value 0 stores 1 and gets no
            // RLE array.
            if (statisticsContext.RunsCount == 1)
            {
                pathChunk.PathingImpactAllSame = (byte)((byte)statisticsContext.LastRunValue + 1);

                if (statisticsContext.LandmarkCount > 0)
                {
                    // Runs stays default here. With a single run, GetPathingRLE never closes a
                    // run, so it only extends LastRun and never writes into the array.
                    var context = new GatherPathingRLEContext(landmarkManager, default(UnsafeNativeArray<PathingImpactChunk.PathingImpactRLE, UnsafePersistentAllocator>), new UnsafeNativeList<LandmarkLocation, UnsafePersistentAllocator>(statisticsContext.LandmarkCount));
                    chunk.ForeachData(GetPathingRLEDelegate, ref context);
                    pathChunk.Landmarks = context.Landmarks;
                }
            }
            else
            {
                // Uninitialised memory is fine because every slot gets written: RunsCount-1 slots
                // as runs close, and the last slot below.
                pathChunk.RLEData = new UnsafeNativeArray<PathingImpactChunk.PathingImpactRLE, UnsafePersistentAllocator>(statisticsContext.RunsCount, Unity.Collections.NativeArrayOptions.UninitializedMemory);
                var context = new GatherPathingRLEContext(landmarkManager, pathChunk.RLEData, default(UnsafeNativeList<LandmarkLocation, UnsafePersistentAllocator>));
                if (statisticsContext.LandmarkCount > 0)
                {
                    context.Landmarks = new UnsafeNativeList<LandmarkLocation, UnsafePersistentAllocator>(statisticsContext.LandmarkCount);
                }
                chunk.ForeachData(GetPathingRLEDelegate, ref context);
                // The final run is still in LastRun when iteration ends. For example, with data
                // runs A, A, B the first pass counts 2 runs. The second pass writes A, with both
                // lengths summed, to slot 0 when B starts, and this line writes B to slot 1.
                pathChunk.RLEData[context.RunsIndex] = context.LastRun;
                pathChunk.Landmarks = context.Landmarks;
            }

            queuedPathPrecalculationJobs.Add(AIPrecalculationJob.NewAddChunk(position, pathChunk));
        }

        /// <summary>
        /// Result of the counting pass: RunsCount pathing-impact runs, and LandmarkCount blocks
        /// whose type has a valid landmark.
        /// </summary>
        private struct GatherPathingRLEStatisticsContext
        {
            public LandmarkManager Manager;
            public int RunsCount;
            public int LandmarkCount;
            public ItemTypes.EPathingImpact LastRunValue;

            public GatherPathingRLEStatisticsContext(LandmarkManager manager)
            {
                // Zeroes all counters before storing the manager.
                this = new GatherPathingRLEStatisticsContext();
                this.Manager = manager;
            }
        }

        /// <summary>
        /// State of the fill pass. RunsIndex is the next free slot in Runs, and LastRun is the run
        /// still being extended.
        /// </summary>
        private struct GatherPathingRLEContext
        {
            public LandmarkManager Manager;
            public UnsafeNativeArray<PathingImpactChunk.PathingImpactRLE, UnsafePersistentAllocator> Runs;
            public PathingImpactChunk.PathingImpactRLE LastRun;
            public int RunsIndex;
            public UnsafeNativeList<LandmarkLocation, UnsafePersistentAllocator> Landmarks;

            public GatherPathingRLEContext(LandmarkManager manager, UnsafeNativeArray<PathingImpactChunk.PathingImpactRLE, UnsafePersistentAllocator> runs, UnsafeNativeList<LandmarkLocation, UnsafePersistentAllocator> landmarks)
            {
                this = new GatherPathingRLEContext();
                this.Manager = manager;
                this.Runs = runs;
                this.Landmarks = landmarks;
            }
        }

        /// <summary>
        /// Called once per data run of the chunk. DataOffset 0 marks the first run and resets the
        /// count. Adjacent runs of different block types but equal pathing impact merge into one
        /// run.
        /// </summary>
        private static void GatherPathingRLEStatistics(ref Chunk.DataIteration iteration, ref GatherPathingRLEStatisticsContext context)
        {
            AIItemTypeData typedate = context.Manager.GetItemTypedata(iteration.DataType);
            if (iteration.DataOffset == 0)
            {
                context.RunsCount = 1;
                context.LastRunValue = typedate.PathingImpact;
            }
            else if (context.LastRunValue != typedate.PathingImpact)
            {
                context.RunsCount++;
                context.LastRunValue = typedate.PathingImpact;
            }

            // Counts every block of a landmark type, matching the one LandmarkLocation per block
            // added in GetPathingRLE, so the list is presized exactly.
            if (typedate.LandmarkType.IsValid)
            {
                context.LandmarkCount += iteration.DataCount;
            }
        }

        /// <summary>
        /// Must see the same runs in the same order as GatherPathingRLEStatistics; otherwise the
        /// Runs array sized from that count would not match what is written here.
        /// </summary>
        private static void GetPathingRLE(ref Chunk.DataIteration iteration, ref GatherPathingRLEContext context)
        {
            AIItemTypeData typedate = context.Manager.GetItemTypedata(iteration.DataType);
            if (iteration.DataOffset == 0)
            {
                context.LastRun = new PathingImpactChunk.PathingImpactRLE(typedate.PathingImpact, iteration.DataCount);
            }
            else if (context.LastRun.PathingImpact != typedate.PathingImpact)
            {
                context.Runs[context.RunsIndex++] = context.LastRun;
                context.LastRun = new PathingImpactChunk.PathingImpactRLE(typedate.PathingImpact, iteration.DataCount);
            }
            else
            {
                context.LastRun.Length += iteration.DataCount;
            }

            if (typedate.LandmarkType.IsValid)
            {
                // Each block becomes its own entry, indexed by its offset within the chunk's data.
                for (ushort i = 0; i < iteration.DataCount; i++)
                {
                    context.Landmarks.Add(new LandmarkLocation(typedate.LandmarkType, (ushort)(iteration.DataOffset + i)));
                }
            }
        }

        /// <summary>
        /// Runs inside ProcessNavMeshChangesJob, ahead of every bake and action job, so those jobs
        /// see the updated navmeshes.
        /// </summary>
        public void ProcessNavMeshChanges()
        {
            BurstWrapper.ProcessNavMeshChanges(ref navWorld.GetGraph(), ref dataManager.nativeContext.GetRef(), ref jobDeduper, ref queuedPathPrecalculationJobs);
        }
        #endregion

        #region Jobs Main

        /// <summary>
        /// jobIndex selects the bake job's PathFinder slot. flowFieldIndex is an internal hashmap
        /// slot captured during enumeration in OnStartReadOnly, not a key.
        /// </summary>
        public void ProcessBakeFlowfield(int jobIndex, int flowFieldIndex)
        {
            PathingContext context;
            context.Data = dataManager;
            context.Pathing = CachedPathFinder[jobIndex];
            context.NavWorld = navWorld;
            context.Landmarks = landmarkManager;

            flowfields.UnsafeGetValue(flowFieldIndex).PathingThreadAction(context);
        }

        public void ProcessPathingActions(int jobIndex)
        {
            PathingContext context;
            context.Data = dataManager;
            context.Pathing = CachedPathFinder[jobIndex];
            context.NavWorld = navWorld;
            context.Landmarks = landmarkManager;

            // Workers keep pulling the next action index until they pass the end, so each action
            // runs once and faster workers take more actions. jobIndex only picks the PathFinder.
            int currentIndex = Interlocked.Increment(ref queuedActionIndex);
            while (true)
            {
                if (currentIndex >= queuedActionInterfaces.Count) break;
                queuedActionInterfaces[currentIndex].PathingThreadAction(context);
                currentIndex = Interlocked.Increment(ref queuedActionIndex);
            }
        }

        #endregion

        /// <summary>
        /// Static entry point that receives every structure by ref, so the navmesh update works
        /// only on what is passed in.
        /// </summary>
        [BurstCompile]
        private static class BurstWrapper
        {
            [BurstCompile(OptimizeFor = Unity.Burst.OptimizeFor.Performance)]
            public static void ProcessNavMeshChanges(ref NavWorld.NavGraph world, ref NativeContext context, ref UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator> jobDeduper, ref UnsafeNativeList<AIPrecalculationJob, UnsafePersistentAllocator> queuedPathPrecalculationJobsReading)
            {
                // Applies records in queue order. A block edit that follows an AddChunk for the
                // same position in one batch therefore edits the newly added data.
                for (int i = 0; i < queuedPathPrecalculationJobsReading.Count; i++)
                {
                    ref AIPrecalculationJob job = ref queuedPathPrecalculationJobsReading.GetRef(i);
                    switch (job.type)
                    {
                        case EAIPrecalculationJobType.AddChunk:
                            DataManager.PathingAddChunk(ref context, job.position, job.newChunk, ref jobDeduper);
                            break;
                        case EAIPrecalculationJobType.RemoveChunk:
                            DataManager.PathingRemoveChunk(ref context, job.position, ref jobDeduper);
                            break;
                        case EAIPrecalculationJobType.BlockEdit:
                            DataManager.PathingEditValue(ref context, job.position, job.OldPathing, job.NewPathing, ref jobDeduper);
                            break;
                        case EAIPrecalculationJobType.LandmarkChange:
                            DataManager.PathingEditLandmark(ref context, job.position, job.OldLandmark, job.NewLandmark, ref jobDeduper);
                            break;
                    }
                }
                // Cleared after the loop because the records are consumed; AddChunk data is now
                // owned by the pathing-impact world.
                queuedPathPrecalculationJobsReading.Clear();

                // Rebuilds run only after all records are applied, so each navmesh is built from
                // its chunk's final data and neighbour counts for this pass.
                if (jobDeduper.Count > 0)
                {
                    using (var enumerator = jobDeduper.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            int3 chunk = enumerator.Current;
                            // RecreateNavMeshes reads its target chunk from MainPosition rather
                            // than from a parameter.
                            context.MainPosition = chunk;
                            DataManager.RecreateNavMeshes(ref context, ref world);
                        }
                    }
                    jobDeduper.Clear();
                }
            }
        }

        /// <summary>
        /// Schedules the per-phase job chain for its PathingManager and waits for it to finish.
        /// </summary>
        public class ExecuteManager : IDisposable
        {
            /// <summary>
            /// Job structs hold only the PointerPip of these helpers; each job calls the delegate
            /// through it to reach the manager's methods.
            /// </summary>
            public FunctionPointerHelper<Action> ProcessNavMeshChanges;
            public FunctionPointerHelper<Action<int>> ProcessPathingActions;
            public FunctionPointerHelper<Action<int, int>> ProcessBakeFlowfield;
            public FunctionPointerHelper<Action<int>> ProcessFlowfieldActions;

            public JobHandle PathingHandle;

            /// <summary>
            /// Claim counter and total for ProcessFlowfieldActionsMethod, which flattens the action
            /// lists of all flowfields into one index range.
            /// </summary>
            private int FlowfieldJobIndex;
            private int FlowfieldJobCount;

            /// <summary>
            /// Last scheduled bake handle per PathFinder slot. It is created on first use with one
            /// entry per PathFinder.
            /// </summary>
            private NativeArray<JobHandle> handleCache;

            private readonly PathingManager manager;

            public ExecuteManager(PathingManager manager)
            {
                this.manager = manager;
                ProcessNavMeshChanges = new FunctionPointerHelper<Action>(manager.ProcessNavMeshChanges);
                ProcessPathingActions = new FunctionPointerHelper<Action<int>>(manager.ProcessPathingActions);
                ProcessFlowfieldActions = new FunctionPointerHelper<Action<int>>(ProcessFlowfieldActionsMethod);
                ProcessBakeFlowfield = new FunctionPointerHelper<Action<int, int>>(manager.ProcessBakeFlowfield);
            }

            public void EndReadOnlyPhase()
            {
                // PathingHandle is the tail of the whole chain, so completing it waits for every
                // job scheduled in OnStartReadOnly before the queues are cleared.
                PathingHandle.Complete();
                PathingHandle = new JobHandle();
                manager.queuedActionInterfaces.Clear();

                if (ServerTimeStamp.Now.Milliseconds > 0)
                {
                    var enumerator = manager.flowfields.GetValueEnumerator();
                    while (enumerator.MoveNext())
                    {
                        FlowfieldWrapper wrapper = enumerator.Current;
                        if (wrapper.HasActions)
                        {
                            wrapper.Actions.Clear();
                        }
                    }
                }
            }

            /// <summary>
            /// Builds the dependency chain (navmesh update, then bakes, then flowfield actions,
            /// then pathing actions) and flushes it to the workers.
            /// </summary>
            public void OnStartReadOnly()
            {
                JobHandle navmeshDependeny = new JobHandle();
                // With no queued records the navmesh job is skipped, and the default handle adds
                // no dependency.
                if (manager.queuedPathPrecalculationJobs.Count > 0)
                {
                    var job = new ProcessNavMeshChangesJob
                    {
                        Function = ProcessNavMeshChanges.PointerPip
                    };
                    navmeshDependeny = job.Schedule();
                }

                int bakeJobCount = 0;
                int actionJobCount = 0;
                if (!handleCache.IsCreated)
                {
                    handleCache = new NativeArray<JobHandle>(manager.CachedPathFinder.Length, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                }

                var enumerator = manager.flowfields.GetValueEnumerator();
                while (enumerator.MoveNext())
                {
                    FlowfieldWrapper wrapper = enumerator.Current;
                    wrapper.CheckState(out bool queueFlowfieldActions, out bool bakeFlowField, out bool shouldDispose);
                    // Wrappers that report shouldDispose are removed from the map during this
                    // enumeration and freed before any job is scheduled for them.
                    if (shouldDispose)
                    {
                        manager.flowfields.Remove((Vector3Int)wrapper.Flowfield.Center);
                        wrapper.Dispose();
                        continue;
                    }

                    if (!queueFlowfieldActions)
                        continue;

                    // Action counts are summed for every wrapper that queues actions, whether or
                    // not it also bakes.
                    actionJobCount += wrapper.ActionCount;

                    if (bakeFlowField)
                    {
                        wrapper.PrepareBake();

                        JobHandle dependency;
                        // Bakes are spread round-robin over PathFinder slots, and a bake reusing a
                        // slot waits on the previous bake in that slot, so one PathFinder never
                        // runs two bakes at once. For example, with 3 PathFinders and 5 bakes the
                        // slots are 0, 1, 2, 0, 1: bakes 3 and 4 wait on bakes 0 and 1, and the
                        // first three wait on the navmesh job.
                        int arrayIndex = bakeJobCount % manager.CachedPathFinder.Length;
                        if (bakeJobCount >= manager.CachedPathFinder.Length)
                            dependency = handleCache[arrayIndex];
                        else
                            dependency = navmeshDependeny;

                        var job = new FlowfieldBakeJob
                        {
                            Function = ProcessBakeFlowfield.PointerPip,
                            JobIndex = arrayIndex,
                            FlowfieldIndex = enumerator.CurrentInternalIndex
                        };
                        handleCache[arrayIndex] = job.Schedule(dependency);
                        bakeJobCount++;
                    }
                }

                JobHandle navmeshAndBakeDependency = navmeshDependeny;
                if (bakeJobCount > 0)
                {
                    // Each used slot holds the last bake of its own chain, so combining these
                    // min(bakeJobCount, slots) handles waits for every bake.
                    int effectiveJobCount = Welremex.Math.Min(bakeJobCount, handleCache.Length);
                    navmeshAndBakeDependency = JobHandle.CombineDependencies(new NativeSlice<JobHandle>(handleCache, 0, effectiveJobCount));
                }

                JobHandle actionDependency = navmeshAndBakeDependency;
                if (actionJobCount > 0)
                {
                    // Set to -1 so the first Interlocked.Increment in
                    // ProcessFlowfieldActionsMethod returns 0.
                    FlowfieldJobIndex = -1;
                    FlowfieldJobCount = actionJobCount;
                    var jobPointer = new FlowfieldActionsJob
                    {
                        Function = ProcessFlowfieldActions.PointerPip
                    };
                    // The parallel job count is at least 1 and at most the PathFinder count, so
                    // Execute's index is a valid PathFinder slot. Extra actions are pulled by the
                    // same workers through the counter.
                    int jobCount = Welremex.Math.Clamp(actionJobCount, 1, manager.CachedPathFinder.Length);
                    actionDependency = jobPointer.Schedule(jobCount, 1, navmeshAndBakeDependency);
                }

                // When no pathing actions are queued, the chain ends at the flowfield action job.
                PathingHandle = actionDependency;
                if (manager.queuedActionInterfaces.Count > 0)
                {
                    manager.queuedActionIndex = -1;
                    var jobPointer = new ProcessPathingActionsJob
                    {
                        Function = ProcessPathingActions.PointerPip
                    };
                    int jobCount = manager.queuedActionInterfaces.Count;
                    jobCount = Welremex.Math.Clamp(jobCount, 1, manager.CachedPathFinder.Length);
                    PathingHandle = jobPointer.Schedule(jobCount, 1, actionDependency);
                }

                // Starts the batched jobs now instead of leaving them for a later flush.
                JobHandle.ScheduleBatchedJobs();
            }

            public void Dispose()
            {
                // Waits for running jobs before releasing the function pointers they call through.
                PathingHandle.Complete();
                ProcessNavMeshChanges.Dispose();
                ProcessPathingActions.Dispose();
                ProcessBakeFlowfield.Dispose();
                ProcessFlowfieldActions.Dispose();

                if (handleCache.IsCreated) handleCache.Dispose();
            }

            /// <summary>
            /// Claims global action indices and maps each one onto a flowfield by walking the
            /// hashmap's entry slots in order, with needed as the number of actions in earlier
            /// fields. For example, fields with 3 and 2 actions give 5 indices. Index 4 skips the
            /// first field, setting needed to 3, and runs action 4-3=1 of the second.
            /// </summary>
            public void ProcessFlowfieldActionsMethod(int jobIndex)
            {
                int localIndex = Interlocked.Increment(ref FlowfieldJobIndex);
                // A worker that starts after all indices are claimed returns without work.
                if (localIndex >= FlowfieldJobCount)
                    return;

                PathingContext context;
                context.Data = manager.dataManager;
                context.Pathing = manager.CachedPathFinder[jobIndex];
                context.NavWorld = manager.navWorld;
                context.Landmarks = manager.landmarkManager;

                int internalHashmapIndex = 0;
                int needed = 0;
                while (true)
                {
                    if (internalHashmapIndex >= manager.flowfields.EntriesCapacity)
                        return;

                    ref Hashmap<Vector3Int, FlowfieldWrapper>.Entry entry = ref manager.flowfields.UnsafeGet(internalHashmapIndex++);
                    // A negative Hash marks a slot with no entry, which adds no actions.
                    if (entry.Hash >= 0)
                    {
                        int count = needed + entry.Value.ActionCount;
                        // Keeps claiming while the claimed index lies in this field; an index
                        // beyond it carries on to later slots.
                        while (localIndex < count)
                        {
                            entry.Value.Actions.GetAt(localIndex - needed).OnFlowfieldPathing(ref context, ref entry.Value.Flowfield);
                            localIndex = Interlocked.Increment(ref FlowfieldJobIndex);
                        }

                        if (localIndex >= FlowfieldJobCount)
                            return;

                        needed = count;
                    }
                }
            }

            /// <summary>
            /// Single job that runs the navmesh update, first in the chain.
            /// </summary>
            public struct ProcessNavMeshChangesJob : Unity.Jobs.IJob
            {
                public FunctionPointerPip<Action> Function;

                public void Execute()
                {
                    Function.GetDelegate()();
                }
            }

            /// <summary>
            /// Carries the PathFinder slot and the flowfield slot chosen in OnStartReadOnly into
            /// ProcessBakeFlowfield.
            /// </summary>
            public struct FlowfieldBakeJob : Unity.Jobs.IJob
            {
                public FunctionPointerPip<Action<int, int>> Function;
                public int JobIndex;
                public int FlowfieldIndex;

                public void Execute()
                {
                    Function.GetDelegate()(JobIndex, FlowfieldIndex);
                }
            }

            /// <summary>
            /// Execute's index is used as the PathFinder slot, not as the action index.
            /// </summary>
            public struct FlowfieldActionsJob : Unity.Jobs.IJobParallelFor
            {
                public FunctionPointerPip<Action<int>> Function;

                public void Execute(int index)
                {
                    Function.GetDelegate()(index);
                }
            }

            public struct ProcessPathingActionsJob : Unity.Jobs.IJobParallelFor
            {
                public FunctionPointerPip<Action<int>> Function;

                public void Execute(int index)
                {
                    Function.GetDelegate()(index);
                }
            }

            #region Callbacks

            /// <summary>
            /// Hooks the start and end of the read-only phase to the current PathingManager; when
            /// there is none, both callbacks do nothing.
            /// </summary>
            private class Callbacks1 : ModLoaderInterfaces.IOnEndReadOnly, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnStartReadOnly
            {
                public void OnStartReadOnly()
                {
                    ServerManager.PathingManager?.executeManager.OnStartReadOnly();
                }

                public void OnEndReadOnly()
                {
                    ServerManager.PathingManager?.executeManager.EndReadOnlyPhase();
                }
            }
            #endregion
        }

        /// <summary>
        /// Tagged record where type selects which fields matter. position is used by every type,
        /// newChunk by AddChunk, OldPathing and NewPathing by BlockEdit, and OldLandmark and
        /// NewLandmark by LandmarkChange; the others stay default.
        /// </summary>
        private struct AIPrecalculationJob
        {
            public Vector3Int position;
            public EAIPrecalculationJobType type;
            public PathingImpactChunk newChunk;
            public ItemTypes.EPathingImpact OldPathing;
            public ItemTypes.EPathingImpact NewPathing;
            public LandmarkType OldLandmark;
            public LandmarkType NewLandmark;

            public static AIPrecalculationJob NewAddChunk(Vector3Int position, PathingImpactChunk chunk)
            {
                return new AIPrecalculationJob
                {
                    position = position,
                    type = EAIPrecalculationJobType.AddChunk,
                    newChunk = chunk,
                };
            }

            public static AIPrecalculationJob NewRemoveChunk(Vector3Int position)
            {
                return new AIPrecalculationJob
                {
                    position = position,
                    type = EAIPrecalculationJobType.RemoveChunk,
                };
            }

            public static AIPrecalculationJob NewBlockEdit(Vector3Int position, ItemTypes.EPathingImpact oldValue, ItemTypes.EPathingImpact newValue)
            {
                return new AIPrecalculationJob
                {
                    position = position,
                    OldPathing = oldValue,
                    NewPathing = newValue,
                    type = EAIPrecalculationJobType.BlockEdit,
                };
            }

            public static AIPrecalculationJob NewLandmarkChange(Vector3Int position, LandmarkType oldValue, LandmarkType newValue)
            {
                return new AIPrecalculationJob
                {
                    position = position,
                    OldLandmark = oldValue,
                    NewLandmark = newValue,
                    type = EAIPrecalculationJobType.LandmarkChange,
                };
            }
        }

        private enum EAIPrecalculationJobType : byte
        {
            BlockEdit,
            AddChunk,
            RemoveChunk,
            LandmarkChange,
        }

        /// <summary>
        /// Work run on a pathing worker with that worker's PathingContext.
        /// </summary>
        public interface IPathingThreadAction
        {
            void PathingThreadAction(PathingContext context);
        }

        /// <summary>
        /// Action that may target a flowfield. A non-null FlowfieldGoal routes it into the wrapper
        /// for that goal, whose queued actions receive OnFlowfieldPathing with the shared flowfield
        /// by ref.
        /// </summary>
        public interface IPathingThreadActionFlowfield : IPathingThreadAction
        {
            System.Nullable<Vector3Int> FlowfieldGoal { get; }

            FlowfieldWrapper FieldConstructor();

            void OnFlowfieldPathing(ref PathingContext context, ref PathFinder.Flowfield flowField);
        }

        /// <summary>
        /// Built fresh in each job. Pathing is the job's own PathFinder; the other members are
        /// shared by all jobs.
        /// </summary>
        public struct PathingContext
        {
            public DataManager Data;
            public PathFinder Pathing;
            public NavWorld NavWorld;
            public LandmarkManager Landmarks;
        }

        /// <summary>
        /// Owns the NativeContext and holds the static routines that the navmesh job applies to it.
        /// </summary>
        public class DataManager : IDisposable
        {
            public UnsafeReference<NativeContext, UnsafePersistentAllocator> nativeContext;

            public DataManager()
            {
                nativeContext = new UnsafeReference<NativeContext, UnsafePersistentAllocator>(NativeContext.Allocate());
            }

            public void Dispose()
            {
                // The context's contents are freed before the reference that holds them.
                nativeContext.GetRef().Dispose();
                nativeContext.Dispose();
            }


            /// <summary>
            /// Counts how many of the 14 neighbour chunks are present and updates each present
            /// neighbour's count as well. A chunk that reaches 14 has all its neighbours and is
            /// marked for a navmesh rebuild. Positions below y 0 count as present, so bottom-layer
            /// chunks can reach 14.
            /// </summary>
            public static void PathingAddChunk(ref NativeContext context, Vector3Int position, PathingImpactChunk pathChunk, ref UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator> deduper)
            {
                // Reset because the count is recomputed from what is present when the record is
                // applied.
                pathChunk.NeighbourCount = 0;

                for (int i = 0; i < DirectNeighbourOffsets.Length; i++)
                {
                    Vector3Int offset = DirectNeighbourOffsets[i];
                    Vector3Int currentNeighbour = position + offset;
                    if (context.PathingImpactWorld.TryFindInternalEntryIndex((int3)currentNeighbour, out int internalIndex))
                    {
                        ref PathingImpactChunk neighbourChunk = ref context.PathingImpactWorld.GetInternalValueRef(internalIndex);
                        neighbourChunk.NeighbourCount++;
                        pathChunk.NeighbourCount++;
                        // Only the step up to 14 marks the neighbour, so a neighbour is marked at
                        // most once per add.
                        if (neighbourChunk.NeighbourCount == 14)
                        {
                            deduper.TryInsert((int3)currentNeighbour);
                        }
                    }
                    else if (currentNeighbour.y < 0)
                    {
                        pathChunk.NeighbourCount++;
                    }
                }

                if (pathChunk.NeighbourCount == 14)
                {
                    deduper.TryInsert((int3)position);
                }

                // When Insert reports success, the returned previous chunk's native data is
                // disposed.
                var (success, previousChunk) = context.PathingImpactWorld.Insert((int3)position, pathChunk);
                if (success)
                {
                    previousChunk.Dispose();
                }
            }

            /// <summary>
            /// Reverses PathingAddChunk. The removed chunk, and any neighbour that had all 14
            /// neighbours, leave the rebuild set because they no longer qualify, and each present
            /// neighbour's count drops by one.
            /// </summary>
            public static void PathingRemoveChunk(ref NativeContext context, Vector3Int position, ref UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator> deduper)
            {
                var (success, oldChunk) = context.PathingImpactWorld.Remove((int3)position);

                if(oldChunk.NeighbourCount == 14)
                {
                    deduper.Remove((int3)position);
                }

                oldChunk.Dispose();

                for (int i = 0; i < DirectNeighbourOffsets.Length; i++)
                {
                    Vector3Int currentNeighbour = position + DirectNeighbourOffsets[i];
                    if (context.PathingImpactWorld.TryFindInternalEntryIndex((int3)currentNeighbour, out int internalIndex))
                    {
                        ref PathingImpactChunk chunk = ref context.PathingImpactWorld.GetInternalValueRef(internalIndex);

                        // Checked before the decrement, since only a neighbour at 14 could be in
                        // the set.
                        if (chunk.NeighbourCount == 14)
                        {
                            deduper.Remove((int3)currentNeighbour);
                        }
                        chunk.NeighbourCount--;
                    }
                }
            }

            /// <summary>
            /// Rewrites one block's impact. It expands the chunk into the shared 4096-entry cache
            /// (16×16×16 blocks), sets the value, re-encodes, and then marks nearby chunks that
            /// have all neighbours for a rebuild.
            /// </summary>
            public static void PathingEditValue(ref NativeContext context, Vector3Int position, ItemTypes.EPathingImpact oldValue, ItemTypes.EPathingImpact newValue, ref UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator> deduper)
            {
                Vector3Int chunkPosition = position.ToChunk();

                if (!context.PathingImpactWorld.TryFindInternalEntryIndex((int3)chunkPosition, out int internalIndex))
                    return;

                ref PathingImpactChunk chunk = ref context.PathingImpactWorld.GetInternalValueRef(internalIndex);

                UnsafeNativeArray<ItemTypes.EPathingImpact, UnsafePersistentAllocator> decompressArray = context.DecompressCache;

                // A single-value chunk has no runs, so the cache is filled with its one value.
                if (chunk.IsAllSameValue)
                {
                    ItemTypes.EPathingImpact sameValue = chunk.SameValue;
                    for (int i = 0; i < 4096; i++)
                    {
                        decompressArray[i] = sameValue;
                    }
                }
                else
                {
                    ref UnsafeNativeArray<PathingImpactChunk.PathingImpactRLE, UnsafePersistentAllocator> runs = ref chunk.RLEData;
                    int index = 0;
                    for (int i = 0; i < runs.Length; i++)
                    {
                        ref PathingImpactChunk.PathingImpactRLE rle = ref runs.GetRef(i);
                        for (int k = 0; k < rle.Length; k++)
                        {
                            decompressArray[index++] = rle.PathingImpact;
                        }
                    }
                }

                Vector3Byte localHive = position.ToChunkLocal();
                int selectionIndex = localHive.Index;

                decompressArray[selectionIndex] = newValue;

                ref UnsafeNativeList<PathingImpactChunk.PathingImpactRLE, UnsafePersistentAllocator> compressedData = ref context.CompressCache;
                compressedData.Clear();

                // Re-encoding starts with the first block as a run of length 1, then extends or
                // closes runs as the value changes; the last open run is added after the loop. For
                // example, values A, A followed by 4094 Bs yield (A, 2) and (B, 4094).
                PathingImpactChunk.PathingImpactRLE currentRunPointer = new PathingImpactChunk.PathingImpactRLE(decompressArray[0], 1);

                int decompressCount = 4096;
                for (int i = 1; i < decompressCount; i++)
                {
                    ItemTypes.EPathingImpact value = decompressArray[i];
                    if (currentRunPointer.PathingImpact == value)
                    {
                        currentRunPointer.Length++;
                    }
                    else
                    {
                        compressedData.Add(currentRunPointer);
                        currentRunPointer = new PathingImpactChunk.PathingImpactRLE(value, 1);
                    }
                }
                compressedData.Add(currentRunPointer);

                // The old runs are released before RLEData is replaced.
                chunk.RLEData.Dispose();


                // One run returns the chunk to the single-value form with an empty array.
                // Otherwise the runs are copied out of the shared cache into a new array of exact
                // size.
                if (compressedData.Count == 1)
                {
                    chunk.PathingImpactAllSame = (byte)((byte)compressedData[0].PathingImpact + 1);
                    chunk.RLEData = new UnsafeNativeArray<PathingImpactChunk.PathingImpactRLE, UnsafePersistentAllocator>();
                }
                else
                {
                    chunk.PathingImpactAllSame = 0;
                    chunk.RLEData = new UnsafeNativeArray<PathingImpactChunk.PathingImpactRLE, UnsafePersistentAllocator>(compressedData.Count, NativeArrayOptions.UninitializedMemory);
                    for (int i = 0; i < compressedData.Count; i++)
                    {
                        chunk.RLEData[i] = compressedData[i];
                    }
                }

                // deal with the precalculation job, hopefully we only need to recalculate the chunks near that position
                Vector3Int chunkstart = (position.Add(-1, -2, -1)).ToChunk();
                Vector3Int chunkend = (position.Add(1, 2, 1)).ToChunk();

                chunkstart.y = Welremex.Math.Max(0, chunkstart.y); //slice on min height

                // The box reaches ±1 block in x and z and ±2 in y around the edit. When its
                // corners fall in different chunks, every chunk between them is visited in steps
                // of 16. For example, an edit on a chunk's bottom layer reaches 2 blocks into the
                // chunk below, so that chunk is checked too.
                if (chunkstart != chunkend)
                {
                    for (int i = chunkstart.x; i <= chunkend.x; i += 16)
                    {
                        for (int j = chunkstart.y; j <= chunkend.y; j += 16)
                        {
                            for (int k = chunkstart.z; k <= chunkend.z; k += 16)
                            {
                                Vector3Int nearbyChunk = new Vector3Int(i, j, k);
                                if (context.PathingImpactWorld.TryFindInternalEntryIndex((int3)nearbyChunk, out int otherInternalIndex))
                                {
                                    ref PathingImpactChunk valueRef = ref context.PathingImpactWorld.GetInternalValueRef(otherInternalIndex);
                                    // Only chunks with all 14 neighbours are marked; the rest are
                                    // marked by PathingAddChunk when their count reaches 14.
                                    if (valueRef.NeighbourCount == 14)
                                    {
                                        deduper.TryInsert((int3)nearbyChunk);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (chunk.NeighbourCount == 14)//easy exit, modify the current one
                {
                    deduper.TryInsert((int3)position.ToChunk());
                }
            }

            /// <summary>
            /// Replaces the landmark at one block. It removes the first entry with that chunk-local
            /// index, adds the new type if it is valid, and then marks nearby chunks for rebuild in
            /// the same way as PathingEditValue.
            /// </summary>
            public static void PathingEditLandmark(ref NativeContext context, Vector3Int position, LandmarkType oldValue, LandmarkType newValue, ref UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator> deduper)
            {
                Vector3Int chunkPosition = position.ToChunk();

                if (!context.PathingImpactWorld.TryFindInternalEntryIndex((int3)chunkPosition, out int internalIndex))
                    return;

                ref PathingImpactChunk chunk = ref context.PathingImpactWorld.GetInternalValueRef(internalIndex);

                ushort localIndex = (ushort)position.ToChunkLocal().Index;

                // delete first
                for (int i = 0; i < chunk.Landmarks.Count; i++)
                {
                    if (chunk.Landmarks.GetRef(i).ChunkLocalIndex == localIndex)
                    {
                        // Swap-back removal does not keep list order, and only the first matching
                        // entry is removed.
                        chunk.Landmarks.RemoveSwapBackVoid(i);
                        break;
                    }
                }

                // now add if necessary
                if (newValue.IsValid)
                {
                    // A chunk added with no landmarks has no list, so one is created for its first
                    // landmark.
                    if (!chunk.Landmarks.IsAllocated)
                    {
                        chunk.Landmarks = new UnsafeNativeList<LandmarkLocation, UnsafePersistentAllocator>(4);
                    }
                    chunk.Landmarks.Add(new LandmarkLocation(newValue, localIndex));
                }

                // deal with the precalculation job, hopefully we only need to recalculate the chunks near that position
                Vector3Int chunkstart = (position.Add(-1, -2, -1)).ToChunk();
                Vector3Int chunkend = (position.Add(1, 2, 1)).ToChunk();

                chunkstart.y = Welremex.Math.Max(0, chunkstart.y); //slice on min height

                if (chunkstart != chunkend)
                {
                    for (int i = chunkstart.x; i <= chunkend.x; i += 16)
                    {
                        for (int j = chunkstart.y; j <= chunkend.y; j += 16)
                        {
                            for (int k = chunkstart.z; k <= chunkend.z; k += 16)
                            {
                                Vector3Int nearbyChunk = new Vector3Int(i, j, k);
                                if (context.PathingImpactWorld.TryFindInternalEntryIndex((int3)nearbyChunk, out int otherInternalIndex))
                                {
                                    ref PathingImpactChunk valueRef = ref context.PathingImpactWorld.GetInternalValueRef(otherInternalIndex);
                                    if (valueRef.NeighbourCount == 14)
                                    {
                                        deduper.TryInsert((int3)nearbyChunk);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (chunk.NeighbourCount == 14)//easy exit, modify the current one
                {
                    deduper.TryInsert((int3)position.ToChunk());
                }
            }

            /// <summary>
            /// The 14 offsets counted as neighbours: five in the layer below (straight down and
            /// shifted ±x or ±z), the four side chunks on the same level, and five in the layer
            /// above. Diagonals within one layer are not included, and NeighbourCount == 14 means
            /// all of them are present.
            /// </summary>
            private static readonly Vector3Int[] DirectNeighbourOffsets = new Vector3Int[]{
                new Vector3Int(-16, -16, 0),
                new Vector3Int(16, -16, 0),
                new Vector3Int(0, -16, 0),
                new Vector3Int(0, -16, -16),
                new Vector3Int(0, -16, 16),

                new Vector3Int(-16, 0, 0),
                new Vector3Int(16, 0, 0),

                new Vector3Int(0, 0, -16),
                new Vector3Int(0, 0, 16),

                new Vector3Int(-16, 16, 0),
                new Vector3Int(16, 16, 0),
                new Vector3Int(0, 16, 0),
                new Vector3Int(0, 16, -16),
                new Vector3Int(0, 16, 16),
            };

            /// <summary>
            /// Drops the chunk's old navmesh entry, removing cached connections to its meshes from
            /// the neighbouring chunks, then builds a new one from the pathing-impact data. A chunk
            /// missing from that world is skipped.
            /// </summary>
            public static void RecreateNavMeshes(ref NativeContext context, ref NavWorld.NavGraph navGraph)
            {
                if (!context.PathingImpactWorld.TryGetValue(context.MainPosition, out PathingImpactChunk pathingChunk))
                {
                    return;
                }

                var (removed, oldVal) = navGraph.navGraph.Remove(context.MainPosition);
                if (removed)
                {
                    if (oldVal.Data.IsAllocated)
                    {
                        ClearNeighbours(ref navGraph, (Vector3Int)context.MainPosition, ref oldVal.Data);
                    }
                    oldVal.Dispose();
                }

                context.Result = NavMeshBaker.ENavMeshBakeResult.Success; //set to 'success' default value
                NavMeshBaker.BurstFunctions.SetupNavMesh(ref context, ref pathingChunk, ref navGraph);
            }


            /// <summary>
            /// In each of the 14 neighbour nav chunks, every mesh drops its cached connection to
            /// every mesh of the removed chunk. Meshes with no neighbours are skipped.
            /// </summary>
            private static void ClearNeighbours(ref NavWorld.NavGraph navGraph, Vector3Int chunk, ref UnsafeNativeArray<NavMesh, UnsafePersistentAllocator> meshes)
            {
                for (int i = 0; i < DirectNeighbourOffsets.Length; i++)
                {
                    Vector3Int offset = DirectNeighbourOffsets[i];

                    if (navGraph.navGraph.TryGetValue((int3)(chunk + offset), out var navChunk))
                    {
                        UnsafeNativeArray<NavMesh, UnsafePersistentAllocator> meshesToCheck = navChunk.Data;
                        if (meshesToCheck.IsAllocated)
                        {
                            for (int z = 0; z < meshesToCheck.Length; z++)
                            {
                                ref NavMesh otherMesh = ref meshesToCheck.GetRef(z);
                                if (otherMesh.Neighbours.Count == 0)
                                    continue;

                                for (int j = 0; j < meshes.Length; j++)
                                {
                                    otherMesh.RemoveCachedMeshConnection(ref meshes.GetRef(j));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Samples the block, the one above and the one below in one batch, reusing cache between
        /// calls. Returns false when any of the three types could not be read. Otherwise it returns
        /// true with result set: result is true only if the block below can be stood on and both
        /// the block and the one above count as air.
        /// </summary>
        public static bool TryCanStandAt(ref Welremex.Collections.StructList<World.WorldMultiSampleData> cache, Vector3Int pos, out bool result)
        {
            if (cache.IsAllocated)
            {
                cache.ClearBlittables();
            }
            else
            {
                cache = new Welremex.Collections.StructList<World.WorldMultiSampleData>(3);
            }
            result = false;

            cache.Add(new World.WorldMultiSampleData(pos));
            cache.Add(new World.WorldMultiSampleData(pos.Add(0, 1, 0)));
            cache.Add(new World.WorldMultiSampleData(pos.Add(0, -1, 0))); //below character

            // Fewer than 3 found means the answer is unknown, not that standing is impossible.
            if (World.TryBatchGetTypes(cache) != 3)
            {
                return false;
            }

            for (int i = 0; i < cache.Count; i++)
            {
                ref World.WorldMultiSampleData sample = ref cache.GetAt(i);
                ItemTypes.ItemType type = ItemTypes.GetType(sample.TypeFound);
                // Samples are matched by their y offset rather than by list position.
                int yOffset = (sample.Position.y - pos.y);
                if (yOffset == -1)
                {
                    if (!type.PathingImpactCanStandOn)
                    {
                        return true;
                    }
                }
                else if (yOffset >= 0 && yOffset <= 1)
                {
                    if (!type.PathingImpactAsAir)
                    {
                        return true;
                    }
                }
            }
            result = true;
            return true;
        }

        /// <summary>
        /// Same test using a single chunk lookup. It checks below, at and above, in that order, and
        /// stops at the first blocking type. Returns false when the chunk is not loaded or a type
        /// cannot be read.
        /// </summary>
        public static bool TryCanStandAt(Vector3Int pos, out bool result)
        {
            result = false;

            Chunk chunk = World.GetChunk(pos.ToChunk());
            if (chunk == null)
            {
                return false;
            }

            Vector3Byte local = pos.ToChunkLocal();

            ItemTypes.ItemType type;
            if (!chunk.TryGetTypeAt(local.Add(0, -1, 0), out type))
            {
                return false;
            }
            if (!type.PathingImpactCanStandOn)
            {
                return true;
            }

            if (!chunk.TryGetTypeAt(local, out type))
            {
                return false;
            }
            if (!type.PathingImpactAsAir)
            {
                return true;
            }

            if (!chunk.TryGetTypeAt(local.Add(0, 1, 0), out type))
            {
                return false;
            }

            // Reaching here means the block below can be stood on and the block itself is air, so
            // the block above decides the result.
            result = type.PathingImpactAsAir;
            return true;
        }
        
        public static bool TryCanStandNear(Vector3Int pos, out bool result)
        {
            return TryCanStandNear(pos, out result, out _);
        }

        /// <summary>
        /// Tries pos itself, then its four side neighbours through TryCanStandNearNotAt.
        /// standablePosition has meaning only when result is true.
        /// </summary>
        public static bool TryCanStandNear(Vector3Int pos, out bool result, out Vector3Int standablePosition)
        {
            standablePosition = default(Vector3Int);
            if (!TryCanStandAt(pos, out result))
                return false;

            if (result)
            {
                standablePosition = pos;
                return true;
            }

            return TryCanStandNearNotAt(pos, out result, out standablePosition);
        }

        /// <summary>
        /// Checks +x, -x, -z and +z in that order and returns the first standable position. Returns
        /// false both when a lookup fails and when none of the four is standable; result is false
        /// in both cases.
        /// </summary>
        public static bool TryCanStandNearNotAt(Vector3Int pos, out bool result, out Vector3Int standablePosition)
        {
            standablePosition = default(Vector3Int);
            if (!TryCanStandAt(pos.Add(1, 0, 0), out result))
                return false;

            if (result)
            {
                standablePosition = pos.Add(1, 0, 0);
                return true;
            }

            if (!TryCanStandAt(pos.Add(-1, 0, 0), out result))
                return false;

            if (result)
            {
                standablePosition = pos.Add(-1, 0, 0);
                return true;
            }

            if (!TryCanStandAt(pos.Add(0, 0, -1), out result))
                return false;

            if (result)
            {
                standablePosition = pos.Add(0, 0, -1);
                return true;
            }

            if (!TryCanStandAt(pos.Add(0, 0, 1), out result))
                return false;

            if (result)
            {
                standablePosition = pos.Add(0, 0, 1);
                return true;
            }

            return false;
        }

        public static bool TryGetClosestPositionWorld(Vector3Int goalPos, Vector3Int currentPos, out bool result, out Vector3Int standablePosition)
        {
            // standablePosition starts at goalPos, so a standable goal is returned unchanged.
            standablePosition = goalPos;
            if (!TryCanStandAt(goalPos, out result))
                return false;

            if (result)
            {
                return true;
            }

            return TryGetClosestPositionWorldNotAt(goalPos, currentPos, out result, out standablePosition);
        }

        /// <summary>
        /// Tries the four side neighbours of goalPos, ordered toward currentPos: the axis with the
        /// larger horizontal distance comes first, the toward side before the away side, and the
        /// other axis reversed at the end. For example, with goal (0,0,0) and current (5,0,-2),
        /// |dx|=5 is greater than |dz|=2, so the order is (1,0,0), (0,0,-1), (0,0,1), (-1,0,0).
        /// </summary>
        public static bool TryGetClosestPositionWorldNotAt(Vector3Int goalPos, Vector3Int currentPos, out bool result, out Vector3Int standablePosition)
        {
            Vector2Int diff = new Vector2Int(currentPos.x - goalPos.x, currentPos.z - goalPos.z);
            int sgnX = (diff.x >= 0) ? 1 : -1;
            // diff.y holds the z difference, and a zero difference counts as positive.
            int sgnZ = (diff.y >= 0) ? 1 : -1;

            Vector3Int x1 = goalPos.Add(sgnX, 0, 0);
            Vector3Int x2 = goalPos.Add(0, 0, sgnZ);
            Vector3Int z1 = goalPos.Add(0, 0, -sgnZ);
            Vector3Int z2 = goalPos.Add(-sgnX, 0, 0);

            // A sign times its difference gives the absolute distance on each axis. After the
            // swap, the order is z toward, x toward, x away, z away.
            if (sgnX * diff.x <= sgnZ * diff.y) //equal conditions should prefer z over x, so (x >= z) is false
            {
                Welremex.Helpers.Helper.Swap(ref x1, ref x2);
                Welremex.Helpers.Helper.Swap(ref z1, ref z2);
            }


            standablePosition = goalPos;
            if (!TryCanStandAt(x1, out result))
                return false;

            if (result)
            {
                standablePosition = x1;
                return true;
            }

            if (!TryCanStandAt(x2, out result))
                return false;

            if (result)
            {
                standablePosition = x2;
                return true;
            }

            if (!TryCanStandAt(z1, out result))
                return false;

            if (result)
            {
                standablePosition = z1;
                return true;
            }

            if (!TryCanStandAt(z2, out result))
                return false;

            if (result)
            {
                standablePosition = z2;
                return true;
            }

            // None of the four was standable, so this returns true with result false and
            // standablePosition still equal to goalPos.
            return true;
        }
    }
}
