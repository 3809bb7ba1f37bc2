/*
 * Runs chunk saving and loading against the SQLite chunk store on worker jobs. Edited chunks are
 * stored with the time they first became dirty. Periodically, OnStartReadOnly picks the chunks
 * that have been dirty long enough and serializes them in a parallel job into a result array. It
 * then schedules one dependent job that writes those results and drains the queue of save, load
 * and action jobs inside a single transaction. OnEndReadOnly completes both jobs, and nested
 * callback classes bracket world autosaves in a transaction and shut the manager down on quit.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Welremex.Jobs;
using System.Diagnostics;
using BlockEntities;
using Unity.Jobs;
using Unity.Profiling;
using Math = System.Math;

namespace Saving
{
    public class SaveManager : IDisposable
    {
        public WorldDB WorldDataBase;
        private ChunksDB ChunksDataBase;

        long nextChunkDirtySave = 0;
        /// <summary>
        /// Each dirty chunk is mapped to the frame time, in milliseconds, when it was first marked.
        /// </summary>
        Dictionary<Chunk, long> dirtyChunks = new Dictionary<Chunk, long>(500);

        ProfilerMarker MarkerProfileJob = new ProfilerMarker("ProcessJob");
        ProfilerMarker MarkerSQLiteSelect = new ProfilerMarker("SQliteSelect");

        public double NextAutoSaveTime { get; set; } = -1;
        Queue<SaveJob> jobsQueue;

        /// <summary>
        /// storage holds a byte array for SaveChunk, the target Chunk for LoadChunk and an
        /// Action&lt;ChunksDB&gt; for Action. ProcessJobsAction casts it according to jobType.
        /// </summary>
        public struct SaveJob
        {
            public Vector3Int position;
            public object storage;
            public BlockEntities.ESerializeEntityResult entityWriteType;

            public enum EJobType : byte
            {
                SaveChunk,
                LoadChunk,
                Action,
            }

            public EJobType jobType;

            public static SaveJob NewSave(Vector3Int position, byte[] bytes, ESerializeEntityResult entityType)
            {
                return new SaveJob()
                {
                    position = position, storage = bytes, entityWriteType = entityType, jobType = EJobType.SaveChunk
                };
            }

            public static SaveJob NewLoad(Chunk chunk)
            {
                return new SaveJob()
                {
                    storage = chunk, jobType = EJobType.LoadChunk
                };
            }

            public static SaveJob NewAction(Action<ChunksDB> action)
            {
                return new SaveJob()
                {
                    jobType = EJobType.Action, storage = action
                };
            }
        }

        public SaveManager()
        {
            jobsQueue = new Queue<SaveJob>(2000);
            NextAutoSaveTime = ServerManager.ServerSettings.Saving.SecondsBetweenMiscAutoSaving + Time.SecondsSinceStartDouble;
            // Both delegates are wrapped once here and reused by every job scheduled later.
            writeDirtyChunksPtr = new FunctionPointerHelper<ActionInt>(JobbedQueueChunkSaveIfDirtyByIndex);
            updateDelegate = new FunctionPointerHelper<Action>(ProcessJobsAction);
        }

        /// <summary>
        /// Serialized dirty chunks are written first and queued jobs after them, all in one
        /// chunk-store transaction. When there is no work, no transaction is opened.
        /// </summary>
        private void ProcessJobsAction()
        {
            if (jobsQueue.Count == 0 && dirtyChunksToWrite.Count == 0) {
                return;
            }

            ChunksDataBase.BeginTransaction();
            try {

                if (dirtyChunksToWrite.Count > 0) {
                    for (var index = 0; index < dirtyChunksToWrite.Count; index++) {
                        // Slots line up with dirtyChunksToWrite by index, and a slot is filled
                        // only if its chunk was still dirty. Nulling it after the save stops a
                        // later round that leaves this slot untouched from writing the old bytes
                        // again.
                        ref var data = ref dirtyChunksToWriteResult[index];
                        if (data.data != null) {
                            ChunksDataBase.Save(data);
                            data.data = null;
                        }
                    }
                    dirtyChunksToWrite.Clear();
                }

                while (jobsQueue.TryDequeue(out SaveJob job)) {
                    switch (job.jobType) {
                        case SaveJob.EJobType.LoadChunk: {
                            LoadChunkJob(job);
                            break;
                        }
                        case SaveJob.EJobType.SaveChunk: {
                            ChunksDataBase.Save(job);
                            break;
                        }
                        case SaveJob.EJobType.Action: {
                            ((Action<ChunksDB>)job.storage)(ChunksDataBase);
                            break;
                        }
                    }
                }
            }
            finally {
                // The commit sits in finally so the transaction ends even when a save or an action
                // throws. Otherwise the next BEGIN would hit a transaction that is still open.
                ChunksDataBase.CommitTransaction();
            }
        }

        /// <summary>
        /// Must run before the index loading or any job processing, since all of them use
        /// ChunksDataBase.
        /// </summary>
        public void LoadChunksDatabase()
        {
            var savegamedir = "gamedata/savegames/" + ServerManager.WorldName;
            ChunksDataBase = new ChunksDB(savegamedir + "/chunks.sqlite3");
        }

        public void LoadWorldDatabase()
        {
            var savegamedir = "gamedata/savegames/" + ServerManager.WorldName;
            WorldDataBase = new WorldDB(savegamedir + "/world.sqlite3");
        }

        List<Vector3Int> initialChunks;
        FunctionPointerHelper<Action> loadIndexDelegate;
        JobHandle initializeHandle;

        public void StartLoadingIndex()
        {
            loadIndexDelegate = new FunctionPointerHelper<Action>(LoadingIndex);
            initializeHandle = new ProcessJobs(loadIndexDelegate).Schedule();
            JobHandle.ScheduleBatchedJobs();
        }

        private void LoadingIndex()
        {
            initialChunks = new List<Vector3Int>();
            ChunksDataBase.ForeachLoadOnStartChunkPosition(pos => initialChunks.Add(pos));
        }

        /// <summary>
        /// Waits for the index job, then registers and queues a load for each startup position. The
        /// loads are processed on the calling thread, so startup chunks are read before this method
        /// returns.
        /// </summary>
        public void FinishLoadingIndex()
        {
            initializeHandle.Complete();
            loadIndexDelegate.Dispose();
            for (int i = 0; i < initialChunks.Count; i++) {
                var chunk = new Chunk(initialChunks[i]);
                World.RegisterChunk(chunk);
                jobsQueue.Enqueue(SaveJob.NewLoad(chunk));
            }
            initialChunks = null;
            ProcessJobsAction();
        }

        /// <summary>
        /// The next autosave time is counted from the current frame, not from the previous due
        /// time.
        /// </summary>
        public void Update()
        {
            if (Time.SecondsSinceStartDoubleThisFrame > NextAutoSaveTime) {
                Application.WaitForQuits();

                var sw = Stopwatch.StartNew();
                ModLoader.Callbacks.OnAutoSaveWorld.Invoke();
                sw.Stop();

                NextAutoSaveTime = Time.SecondsSinceStartDoubleThisFrame + ServerManager.ServerSettings.Saving.SecondsBetweenMiscAutoSaving;
                if (ServerManager.ServerSettings.Saving.LogAutosaves) {
                    Log.Write("Autosaved world in {0} ms", sw.Elapsed.TotalMilliseconds);
                }
            }
        }

        /// <summary>
        /// The list and the result array are shared with the parallel job, and each index is read
        /// and written only by its own Execute call.
        /// </summary>
        List<Chunk> dirtyChunksToWrite = new List<Chunk>(500);
        /// <summary>
        /// Grows to fit each round and never shrinks.
        /// </summary>
        ChunksDB.ChunkData[] dirtyChunksToWriteResult = new ChunksDB.ChunkData[500];

        /// <summary>
        /// Serialization is completed before the processing job that depends on it, and both
        /// handles are cleared so the next round starts fresh.
        /// </summary>
        public void OnEndReadOnly()
        {
            if (writeDirtyChunksHandle.HasValue) {
                writeDirtyChunksHandle.Value.Complete();
                writeDirtyChunksHandle = null;
            }

            jobProcessingHandle.Complete();
            jobProcessingHandle = default;
        }

        FunctionPointerHelper<Action> updateDelegate;
        JobHandle? writeDirtyChunksHandle;
        JobHandle jobProcessingHandle;
        private int LastFrameActionCount;

        private struct QueueChunkSavesGatherBytes : IJobParallelFor
        {
            readonly FunctionPointerPip<ActionInt> Pointer;

            public QueueChunkSavesGatherBytes(FunctionPointerPip<ActionInt> pointer)
            {
                Pointer = pointer;
            }

            public void Execute(int index)
            {
                Pointer.GetDelegate()(index);
            }
        }

        private struct ProcessJobs : IJob
        {
            FunctionPointerPip<Action> ProcessJobsPointer;

            public ProcessJobs(FunctionPointerHelper<Action> processJobsPointer)
            {
                ProcessJobsPointer = processJobsPointer.PointerPip;
            }

            public void Execute()
            {
                ProcessJobsPointer.GetDelegate()();
            }
        }

        /// <summary>
        /// Once every MillisecondsBetweenDirtyChunkChecks, selects chunks that have been dirty for
        /// at least requiredTime and schedules their serialization. Processing is then scheduled
        /// whenever there is queued or gathered work.
        /// </summary>
        public void OnStartReadOnly()
        {
            if (Time.MillisecondsSinceStartThisFrame > nextChunkDirtySave) {
                nextChunkDirtySave = Time.MillisecondsSinceStartThisFrame + ServerManager.ServerSettings.Saving.MillisecondsBetweenDirtyChunkChecks;

                if (dirtyChunks.Count > 0) {
                    var requiredTime = ServerManager.ServerSettings.Saving.MillisecondsBeforeAutosaveChunk;
                    var chunkCount = ChunkUpdating.ChunkCount;
                    // The wait scales with the chunk count above 100,000. With 250,000 chunks the
                    // factor is 2.5, so a 1000 ms base becomes 2500 ms, capped by
                    // MillisecondsBeforeAutosaveChunkMax. Below 100,000 the factor stays at 1.
                    var addedTime = Math.Max(1.0, chunkCount / 100_000.0);
                    requiredTime = Math.Min((long)(requiredTime * addedTime), ServerManager.ServerSettings.Saving.MillisecondsBeforeAutosaveChunkMax);

                    foreach (var item in dirtyChunks) {
                        if (Time.MillisecondsSinceStartThisFrame - item.Value >= requiredTime) {
                            dirtyChunksToWrite.Add(item.Key);
                        }
                    }

                    // The array is resized before scheduling so that every index the job writes
                    // exists.
                    if (dirtyChunksToWriteResult.Length < dirtyChunksToWrite.Count) {
                        Array.Resize(ref dirtyChunksToWriteResult, dirtyChunksToWrite.Count);
                    }
                    // Removing the chunks now means a later EnqueueDirtyChunk for the same chunk
                    // records a fresh time.
                    for (var index = 0; index < dirtyChunksToWrite.Count; index++) {
                        dirtyChunks.Remove(dirtyChunksToWrite[index]);
                    }

                    // A batch size of 1 lets each chunk go to a separate worker. The job is
                    // scheduled whenever the map was non-empty, with zero items if no chunk
                    // qualified.
                    writeDirtyChunksHandle =
                        new QueueChunkSavesGatherBytes(writeDirtyChunksPtr.PointerPip).Schedule(dirtyChunksToWrite
                            .Count, 1);
                }
            }

            if (jobsQueue.Count > 0 || writeDirtyChunksHandle.HasValue) {
                // The job depends on the serialization handle, or on a default handle when there
                // is none, so writing starts only after every slot is filled.
                jobProcessingHandle =
                    new ProcessJobs(updateDelegate).Schedule(writeDirtyChunksHandle.GetValueOrDefault());
            }
        }

        private delegate void ActionInt(int index);

        FunctionPointerHelper<ActionInt> writeDirtyChunksPtr;

        /// <summary>
        /// For one index, writes the chunk's disk data and then its entity save into one builder,
        /// compresses that into the result slot and clears the dirty flag. A chunk that is no
        /// longer dirty leaves its slot null.
        /// </summary>
        void JobbedQueueChunkSaveIfDirtyByIndex(int index)
        {
            var chunk = dirtyChunksToWrite[index];
            if (chunk != null && chunk.IsDirty) {
                using (var bytes = ByteBuilder.Get())
                using (var entityData = ByteBuilder.Get()) {
                    chunk.GetCompressedDisk(entityData);
                    ESerializeEntityResult entityType;
                    if (chunk.TryGetEntities(out var entityChunk)) {
                        entityType = entityChunk.SaveEntities(entityData);
                    } else {
                        entityType = ESerializeEntityResult.None;
                    }
                    bytes.WriteCompressed(entityData);
                    var arr = bytes.ToArray();
                    dirtyChunksToWriteResult[index] = new ChunksDB.ChunkData(chunk.Position, arr, entityType);
                }
                chunk.ClearDirty();
            }
        }

        /// <summary>
        /// Does the same serialization on the calling thread and queues a SaveChunk job instead of
        /// filling a slot.
        /// </summary>
        void QueueChunkSaveIfDirty(Chunk chunk)
        {
            if (chunk != null && chunk.IsDirty) {
                SaveJob job;

                using (var bytes = ByteBuilder.Get())
                using (var entityData = ByteBuilder.Get()) {
                    chunk.GetCompressedDisk(entityData);
                    ESerializeEntityResult entityType;
                    if (chunk.TryGetEntities(out var entityChunk)) {
                        entityType = entityChunk.SaveEntities(entityData);
                    }
                    else {
                        entityType = ESerializeEntityResult.None;
                    }
                    bytes.WriteCompressed(entityData);
                    var arr = bytes.ToArray();
                    job = SaveJob.NewSave(chunk.Position, arr, entityType);
                }

                chunk.ClearDirty();
                EnqueueJob(job);
            }
        }

        /// <summary>
        /// The map entries stay, but their dirty flags are cleared, so later scans skip them unless
        /// they are marked again. The next scan is pushed one interval forward.
        /// </summary>
        public void FlushAllDirtyChunks()
        {
            foreach (var item in dirtyChunks) {
                QueueChunkSaveIfDirty(item.Key);
            }

            nextChunkDirtySave = Time.MillisecondsSinceStartThisFrame + ServerManager.ServerSettings.Saving.MillisecondsBetweenDirtyChunkChecks;
        }

        /// <summary>
        /// Only the first mark sets the time, so a chunk that is edited every frame is still saved
        /// once requiredTime has passed since that first mark.
        /// </summary>
        public void EnqueueDirtyChunk(Chunk chunk)
        {
            if (!dirtyChunks.ContainsKey(chunk)) {
                dirtyChunks[chunk] = Time.MillisecondsSinceStartThisFrame;
            }
        }

        public void EnqueueReadChunk(Chunk chunk)
        {
            EnqueueJob(SaveJob.NewLoad(chunk));
        }

        public void EnqueueJob(SaveJob chunk)
        {
            jobsQueue.Enqueue(chunk);
        }

        /// <summary>
        /// Waits for the index job, then drains all queued work on the calling thread.
        /// </summary>
        public void WaitTillDone()
        {
            initializeHandle.Complete();
            ProcessJobsAction();
        }

        private void LoadChunkJob(SaveJob job)
        {
            var chunk = job.storage as Chunk;

            if (chunk == null) {
                Log.WriteWarning("null chunk queued in savemanager");
                return;
            }
            // Only chunks in the QueuedSaveManager state are loaded; any other state is logged and
            // skipped.
            if (chunk.DataState != Chunk.ChunkDataState.QueuedSaveManager) {
                Log.WriteWarning($"unexpected chunk state in savemanager: {chunk.DataState}");
                return;
            }

            if (ChunksDataBase.TryLoad(chunk.Position, out var builder, out bool isLoadOnStart)) {
                using (builder) {
                    using (var buffer = ByteReader.Get(builder.Array, 0, builder.Length))
                    using (var compressed = buffer.ReadCompressed()) {
                        var failed = false;
                        try {
                            // SetData reads from the decompressed stream. Any bytes it leaves
                            // unread are passed on to the complete-load step below.
                            chunk.SetData(compressed);
                        }
                        catch (Exception e) {
                            Log.WriteException($"Exception reading data for chunk {chunk.Position}. Chunk will be changed to air (!!!)", e);
                            // On failure the chunk gets the default deduplicated data, and the
                            // failed flag makes the leftover bytes be ignored.
                            chunk.Data = Chunk.ChunkDataDeduplicator.Get(default);
                            failed = true;
                        }

                        int keepLoadedReason = 0;
                        bool keepLoaded;
                        // Startup chunks are always kept loaded. Any other chunk asks
                        // ChunkUpdating, which also supplies the reason passed to
                        // ChunkUpdating.Add.
                        if (isLoadOnStart) {
                            keepLoaded = true;
                        } else {
                            keepLoaded = ChunkUpdating.ShouldKeepChunkLoaded(chunk, ChunkUpdating.KeepChunkLoadedData.EChunkLoadedSource.LoadedStorage, out keepLoadedReason);
                        }
                        
                        if (keepLoaded) {
                            chunk.DataState = Chunk.ChunkDataState.ReadDataReadyFinalizeQueued;
                            if (!failed && !compressed.AtEnd) {
                                ServerManager.ChunkQueue.EnqueueChunkCompleteLoad(chunk, compressed);
                            } else {
                                ServerManager.ChunkQueue.EnqueueChunkCompleteLoad(chunk);
                            }
                        } else {
                            // The state records whether unread bytes remain to be handled later.
                            if (!failed && !compressed.AtEnd) {
                                chunk.DataState = Chunk.ChunkDataState.ReadDataReadyNeedsBytes;
                            } else {
                                chunk.DataState = Chunk.ChunkDataState.ReadDataReadyCanFinalize;
                            }
                            ChunkUpdating.Add(chunk.Position, keepLoadedReason);
                        }
                    }
                }
                return;
            }
            
            // No stored row exists, so the chunk goes to terrain generation.
            chunk.DataState = Chunk.ChunkDataState.QueuedTerrainManager;
            ServerManager.TerrainGenerator.QueueChunk(chunk);
        }

        class Callbacks : ModLoaderInterfaces.IOnEndReadOnly, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnStartReadOnly, ModLoaderInterfaces.IOnUpdate, ModLoaderInterfaces.IOnQuit, ModLoaderInterfaces.IOnAutoSaveWorld
        {
            /// <summary>
            /// Commits the world transaction that Callbacks2 opens on the same autosave event; the
            /// two handlers have order values 100 and -100.
            /// </summary>
            [ModLoader.ModCallbackAttribute("end_world_transaction", 100)]
            public void OnAutoSaveWorld()
            {
                if (ServerManager.SaveManager == null) {
                    return;
                }

                ServerManager.SaveManager.WorldDataBase.CommitTransaction();
            }

            public void OnEndReadOnly()
            {
                ServerManager.SaveManager?.OnEndReadOnly();
            }

            /// <summary>
            /// Flushes dirty chunks and drains the queue, then disposes the manager and clears the
            /// global reference so the other callbacks see null.
            /// </summary>
            [ModLoader.ModCallbackAttribute("close_savemanager", 750)]
            public void OnQuit()
            {
                if (ServerManager.SaveManager == null) {
                    return;
                }

                ServerManager.SaveManager.FlushAllDirtyChunks();
                ServerManager.SaveManager.WaitTillDone();
                ServerManager.SaveManager?.Dispose();
                ServerManager.SaveManager = null;
            }

            public void OnStartReadOnly()
            {
                ServerManager.SaveManager?.OnStartReadOnly();
            }

            [ModLoader.ModCallbackAttribute("savemanager.onupdate")]
            public void OnUpdate()
            {
                ServerManager.SaveManager?.Update();
            }
        }

        class Callbacks2 : ModLoaderInterfaces.IOnQuit, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnAutoSaveWorld
        {
            [ModLoader.ModCallbackAttribute("start_world_transaction", -100)]
            public void OnAutoSaveWorld()
            {
                if (ServerManager.SaveManager == null) {
                    return;
                }

                ServerManager.SaveManager.WorldDataBase.BeginTransaction();
            }

            /// <summary>
            /// Triggers one more world autosave on quit.
            /// </summary>
            [ModLoader.ModCallbackAttribute("trigger_autosave")]
            public void OnQuit()
            {
                if (ServerManager.SaveManager == null) {
                    return;
                }

                ModLoader.Callbacks.OnAutoSaveWorld.Invoke();
            }
        }

        /// <summary>
        /// Outstanding jobs are completed first, because they call into the delegates and the chunk
        /// store that are disposed below.
        /// </summary>
        public void Dispose()
        {
            jobProcessingHandle.Complete();
            initializeHandle.Complete();

            updateDelegate.Dispose();
            writeDirtyChunksPtr.Dispose();
            loadIndexDelegate.Dispose();

            ChunksDataBase.Dispose();
        }
    }
}
