/*
 * Schedules periodic keep-or-unload checks for loaded chunks. Chunk positions sit in a heap keyed
 * by the server millisecond at which they are due. Add inserts entries, and Update runs each tick
 * after the ChunkQueue.Update callback, pops every due entry and either reschedules the chunk or
 * unloads it. The decision comes from the OnShouldKeepChunkLoaded mod callback, which gets a
 * KeepChunkLoadedData whose Result starts false, so a chunk is unloaded unless some handler sets
 * Result to true.
 */
using static ModLoader;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Threadsafe;

[ModLoader.ModManager]
public static class ChunkUpdating
{
    public static int ChunkCount => chunkHeap.Count;

    /// <summary>
    /// Min-heap from due time (ServerTime.MillisecondsSinceStart plus a delay) to chunk position;
    /// Add does not look for an existing entry, so one position can be scheduled more than once.
    /// </summary>
    private static ThreadedBinaryHeap<long, Vector3Int> chunkHeap =
        new ThreadedBinaryHeap<long, Vector3Int>(40000, null);

    /// <summary>
    /// Reusable check records for ShouldKeepChunkLoaded; each one is handed back in a finally block
    /// after the callback runs.
    /// </summary>
    public static ThreadedObjectPool<KeepChunkLoadedData> loadedDataPool =
        new ThreadedObjectPool<KeepChunkLoadedData>(null);

    /// <summary>
    /// Bounds in milliseconds for the random delay before a chunk's next check, used by
    /// GetRandomDelay and by both ShouldKeepChunkLoaded variants.
    /// </summary>
    public static int ChunksCheckDelayMinimum = 24000;
    public static int ChunksCheckDelayMaximum = 64000;
    public static int DelayBetweenAutosaves = 16000;
    public static int PlayerLoadedMaxRange = 144;
    /// <summary>
    /// Half-width in world units of the cube around a player's chunk that
    /// ChunkQueue.Callbacks.OnPlayerMoved queues for loading; 112 is seven 16-unit chunks on each
    /// side.
    /// </summary>
    public static int PlayerLoadedMinRange = 112;

    public static int GetRandomDelay()
    {
        return Random.Next(ChunksCheckDelayMinimum, ChunksCheckDelayMaximum);
    }

    /// <summary>
    /// The key is absolute server time, e.g. delay 30000 at server time 5000 gives key 35000.
    /// </summary>
    public static void Add(Vector3Int position, int delay)
    {
        chunkHeap.Add(ServerTime.MillisecondsSinceStart + delay, position);
    }

    public static bool ShouldKeepChunkLoaded(Chunk chunk, KeepChunkLoadedData.EChunkLoadedSource loadedSource,
        out int timeTillNextUpdate)
    {
        // Handlers may rewrite MillisecondsTillNextCheck and Result, and both are read back before
        // the record returns to the pool.
        var pool = loadedDataPool.Get();
        try
        {
            pool.ChunkLoadedSource = loadedSource;
            pool.CheckedChunk = chunk;
            pool.MillisecondsTillNextCheck = Random.Next(ChunksCheckDelayMinimum, ChunksCheckDelayMaximum);
            pool.Result = false;
            ModLoader.Callbacks.OnShouldKeepChunkLoaded.Invoke(pool);
            timeTillNextUpdate = pool.MillisecondsTillNextCheck;
            return pool.Result;
        }
        finally
        {
            loadedDataPool.Return(pool);
        }
    }

    /// <summary>
    /// Same contract as ShouldKeepChunkLoaded, but the caller owns and reuses the record, and the
    /// callback is invoked without profiling.
    /// </summary>
    public static bool ShouldKeepChunkLoadedBulk(KeepChunkLoadedData keepLoadedData, Chunk chunk,
        KeepChunkLoadedData.EChunkLoadedSource loadedSource, out int timeTillNextUpdate)
    {
        keepLoadedData.ChunkLoadedSource = loadedSource;
        keepLoadedData.CheckedChunk = chunk;
        keepLoadedData.MillisecondsTillNextCheck = Random.Next(ChunksCheckDelayMinimum, ChunksCheckDelayMaximum);
        keepLoadedData.Result = false;
        ModLoader.Callbacks.OnShouldKeepChunkLoaded.InvokeNoProfiler(keepLoadedData);
        timeTillNextUpdate = keepLoadedData.MillisecondsTillNextCheck;
        return keepLoadedData.Result;
    }

    [ModCallback(ModLoader.EModCallbackType.OnUpdate, "welremex.server.chunkupdater")]
    [ModLoader.ModCallbackDependsOn("ChunkQueue.Update")]
    [ModDocumentation("Checks if chunks can be unloaded")]
    static void Update()
    {
        if (chunkHeap.Count > 0)
        {
            long now = ServerTime.MillisecondsSinceStart;
            while (chunkHeap.TryExtractKeyValueMin(out long nextTime, out Vector3Int nextChunk))
            {
                // The heap is ordered by time, so once the smallest key is in the future nothing
                // else is due; that entry is pushed back and the loop stops.
                if (nextTime > now)
                {
                    chunkHeap.Add(nextTime, nextChunk);
                    break;
                }

                // A position whose chunk is no longer registered is dropped from the schedule.
                var chunk = World.GetChunk(nextChunk);
                if (chunk != null)
                {
                    // Chunks still waiting in a player's send queue (counter raised in
                    // ChunkQueue.ProcessChunkPlayer) are never unloaded here; they get a fresh
                    // random delay.
                    if (chunk.GetIsQueuedForSend())
                    {
                        chunkHeap.Add(ServerTime.MillisecondsSinceStart + GetRandomDelay(), nextChunk);
                        continue;
                    }

                    if (ShouldKeepChunkLoaded(chunk, KeepChunkLoadedData.EChunkLoadedSource.Updater, out var timeTillNextUpdate))
                    {
                        chunkHeap.Add(ServerTime.MillisecondsSinceStart + timeTillNextUpdate, nextChunk);
                    }
                    else
                    {
                        // Reached when no handler set Result; the chunk is not re-added, so it
                        // leaves the schedule.
                        World.Unload(chunk);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Mutable record for OnShouldKeepChunkLoaded handlers; every field is overwritten before each
    /// use because instances are pooled or reused.
    /// </summary>
    public class KeepChunkLoadedData
    {
        public Chunk CheckedChunk;
        public int MillisecondsTillNextCheck;
        public bool Result;
        public EChunkLoadedSource ChunkLoadedSource;

        public enum EChunkLoadedSource
        {
            Updater,
            LoadedGenerator,
            LoadedStorage
        }
    }
}
