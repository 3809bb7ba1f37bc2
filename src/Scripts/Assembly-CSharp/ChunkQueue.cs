/*
 * Decides each server tick which chunks to load and which to stream to each client. Requests are
 * grouped into 128-unit areas, each an AreaMask bitset of 8×8×8 chunks. Player movement fills
 * PriorityChunks, while network requests, QueuePlayerRequest and banner boxes fill per-player
 * PlayerRequestState entries. On OnUpdate, ProcessChunkCompleteLoads finishes chunks whose saved
 * data has been read. SendChunks then drains priority areas and takes player areas in turns within
 * a per-tick chunk budget, registering missing chunks with the save manager. Chunks meant for
 * clients wait in AwaitingLoad with their send counter raised, and TrySendDelayedRequests packs
 * ready ones into compressed messages sized to the connection's measured send rate.
 */
using System.Runtime.CompilerServices;
using static ModLoader;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Threadsafe;
using Shared;
using Shared.Networking;
using Steamworks;

public class ChunkQueue
{
    /// <summary>
    /// Starts true; MarkInitialLoadStarting clears it, and SendChunks sets it again on the first
    /// tick that dequeues no area at all.
    /// </summary>
    public bool CompletedInitialLoad { get; private set; } = true;

    /// <summary>
    /// Per-player pending areas and send queues; the server's own player owns banner boxes and
    /// server surroundings, whose chunks are only loaded, never sent.
    /// </summary>
    private SortedList<Players.Player, PlayerRequestState> PlayerRequestsNetwork =
        new SortedList<Players.Player, PlayerRequestState>(5, (System.Collections.Generic.IComparer<Players.Player>) null);

    /// <summary>
    /// Scratch list for QueuePlayerNetworkRequest, so a malformed request can be rejected before
    /// any area bit is set.
    /// </summary>
    private StructList<Vector3Int> PlayerRequestBuffer = new StructList<Vector3Int>(512);

    /// <summary>
    /// Areas to load near players, ordered by y, then x, then z; TryDequeuePriorityArea takes the
    /// last entry, so the highest area loads first.
    /// </summary>
    private SortedList<Vector3Int, AreaMask> PriorityChunks = new SortedList<Vector3Int, AreaMask>(20,
        (Vector3Int a, Vector3Int b) =>
        {
            int result = a.y.CompareTo(b.y);
            if (result != 0)
                return result;
            result = a.x.CompareTo(b.x);
            if (result != 0)
                return result;
            return a.z.CompareTo(b.z);
        });

    /// <summary>
    /// Chunk budget for the per-player part of SendChunks each tick, read once from server settings
    /// when the queue is built.
    /// </summary>
    private int MaxQueuedPerTick = ServerManager.ServerSettings.ChunkQueue.MaxQueueSize;
    /// <summary>
    /// Scratch output for AreaMask.GetMaskedChunks, overwritten by each dequeued area.
    /// </summary>
    private StructList<Vector3Int> chunkListBuffer = new StructList<Vector3Int>(512);
    /// <summary>
    /// Chunks whose saved data has been read and that still need finalizing on the update tick.
    /// </summary>
    private ThreadedQueue<ChunkToComplete> chunksToCompleteLoad = new ThreadedQueue<ChunkToComplete>(512);

    public void EnqueueChunkCompleteLoad(Chunk chunk)
    {
        chunksToCompleteLoad.Enqueue(new ChunkToComplete() {chunk = chunk, loadData = null});
    }

    /// <summary>
    /// Keeps the byte array read from reader so ProcessChunkCompleteLoads can replay it through a
    /// new ByteReader; the other overload leaves loadData null.
    /// </summary>
    public void EnqueueChunkCompleteLoad(Chunk chunk, ByteReader reader)
    {
        chunksToCompleteLoad.Enqueue(new ChunkToComplete() {chunk = chunk, loadData = reader.ReadBytes()});
    }

    /// <summary>
    /// Each queued chunk gets its block-entity load callbacks (with saved bytes when present),
    /// becomes Ready, is added to pathing, fires OnLoadedChunk and is handed to ChunkUpdating for
    /// its first keep-loaded check after a random delay.
    /// </summary>
    public void ProcessChunkCompleteLoads()
    {
        while (chunksToCompleteLoad.TryDequeue(out var chunkToComplete))
        {
            if (chunkToComplete.loadData != null)
            {
                using (var reader = ByteReader.Get(chunkToComplete.loadData))
                {
                    ServerManager.BlockEntityCallbacks.TriggerOnChunkLoad(chunkToComplete.chunk, reader);
                }
            }
            else
            {
                ServerManager.BlockEntityCallbacks.TriggerOnChunkLoad(chunkToComplete.chunk);
            }

            chunkToComplete.chunk.DataState = Chunk.ChunkDataState.Ready;
            ServerManager.PathingManager.AddChunk(chunkToComplete.chunk.Position, chunkToComplete.chunk);
            ModLoader.Callbacks.OnLoadedChunk.Invoke(chunkToComplete.chunk);
            ChunkUpdating.Add(chunkToComplete.chunk.Position, ChunkUpdating.GetRandomDelay());
        }
    }


    public int CalculatePriorityQueueSize()
    {
        int count = 0;
        for (int index = 0; index < PriorityChunks.Count; ++index)
            count += PriorityChunks.GetValueAtIndex(index).CalculateCount();
        return count;
    }

    /// <summary>
    /// Counts chunk bits still pending in player and server areas; chunks already moved to
    /// AwaitingLoad are not counted.
    /// </summary>
    public int CalculateMiscQueueSize()
    {
        int count = 0;
        for (int playerIndex = 0; playerIndex < PlayerRequestsNetwork.Count; ++playerIndex)
        {
            var requestState = PlayerRequestsNetwork.GetValueAtIndex(playerIndex);
            for (int areaIndex = 0; areaIndex < requestState.Areas.Count; ++areaIndex)
                count += requestState.Areas.GetValueAtIndex(areaIndex).CalculateCount();
        }

        return count;
    }

    public void MarkInitialLoadStarting()
    {
        CompletedInitialLoad = false;
    }

    /// <summary>
    /// Queues a box, inclusive min and exclusive max chunk corners, under the server player, so its
    /// chunks are loaded without being sent to anyone.
    /// </summary>
    public void QueueBannerBox(Vector3Int minChunk, Vector3Int exclusiveMaxChunk)
    {
        if (minChunk >= exclusiveMaxChunk)
            return;
        var player = Players.GetPlayer(Players.GetServerID());
        if (!PlayerRequestsNetwork.TryGetValue(player, out var requestState))
        {
            requestState = new PlayerRequestState();
            PlayerRequestsNetwork[player] = requestState;
        }

        requestState.AddBoxArea(minChunk, exclusiveMaxChunk);
    }

    public void QueuePlayerSurrounding(Vector3Int position)
    {
        // Only chunk-aligned positions are accepted; anything else logs an error and queues
        // nothing.
        if (!position.IsChunk)
        {
            Log.WriteError(string.Format("Expected chunk, but {0} received {1}", (object) nameof (QueuePlayerSurrounding), (object) position));
        }
        else
        {
            var chunk = World.GetChunk(position);
            // Ready chunks need nothing; missing or still-loading ones are marked in their area's
            // priority mask.
            if (chunk == null || chunk.DataState != Chunk.ChunkDataState.Ready)
            {
                var areaPosition = AreaMask.GetAreaPosition(position);
                int index;
                if (!PriorityChunks.Contains(areaPosition, out index))
                {
                    var areaMask = new AreaMask(areaPosition);
                    PriorityChunks.Add(areaPosition, areaMask, index);
                    areaMask.SetChunk(position);
                }
                else
                    PriorityChunks.GetValueAtIndex(index).SetChunk(position);
            }
        }
    }

    /// <summary>
    /// Expects a compressed block holding the area base chunk position, then variable-int
    /// increments ending at the first negative one; the running sums are chunk indexes inside the
    /// 8×8×8 area.
    /// </summary>
    public void QueuePlayerNetworkRequest(Players.Player sender, ByteReader comp)
    {
        PlayerRequestBuffer.ClearBlittables();
        Vector3Int areaBase;
        using (var reader = comp.ReadCompressed())
        {
            areaBase = reader.ReadChunkPosition();
            // The area base must be a multiple of 128 on every axis, the corner of an AreaMask
            // area.
            if (((areaBase.x | areaBase.y | areaBase.z) & 127) != 0)
            {
                Log.WriteWarning("Area base not correct? " + (object) areaBase);
                return;
            }

            int offset = 0;
            Vector3Int position;
            for (int increment = reader.ReadVariableInt(); increment >= 0; increment = reader.ReadVariableInt())
            {
                // E.g. increments 3 then 70 give offsets 3 and 73, chunk offsets (0,0,48) and
                // (16,16,16) from the base, the same x*64+y*8+z layout AreaMask uses.
                offset += increment;
                position = new Vector3Int(offset / 64 * 16, offset / 8 % 8 * 16, offset % 8 * 16);
                // A component outside 0..127 means the offset reached 512 or more; the whole
                // request is dropped and nothing collected so far is applied.
                if (((position.x | position.y | position.z) & -128) != 0)
                {
                    Log.WriteWarning("Area Offset out of range: " + (object) position);
                    return;
                }

                PlayerRequestBuffer.Add(areaBase + position);
            }
        }

        // An empty request does not create a player entry.
        if (PlayerRequestBuffer.Count <= 0)
            return;
        if (!PlayerRequestsNetwork.TryGetValue(sender, out var playerRequestState))
        {
            playerRequestState = new PlayerRequestState();
            PlayerRequestsNetwork[sender] = playerRequestState;
        }

        if (!playerRequestState.Areas.TryGetValue(areaBase, out var areaMask))
        {
            areaMask = new AreaMask(areaBase);
            playerRequestState.Areas[areaBase] = areaMask;
        }

        for (int index = 0; index < PlayerRequestBuffer.Count; ++index)
            areaMask.SetChunk(PlayerRequestBuffer[index]);
    }

    /// <summary>
    /// Marks one chunk for the player, creating the player entry and area as needed; unlike
    /// QueuePlayerSurrounding it does not skip chunks that are already loaded.
    /// </summary>
    public void QueuePlayerRequest(Vector3Int chunk, Players.Player player)
    {
        var areaPosition = AreaMask.GetAreaPosition(chunk);
        PlayerRequestState requestState;
        if (!PlayerRequestsNetwork.TryGetValue(player, out requestState))
        {
            requestState = new PlayerRequestState();
            PlayerRequestsNetwork[player] = requestState;
        }

        AreaMask areaMask;
        if (!requestState.Areas.TryGetValue(areaPosition, out areaMask))
        {
            areaMask = new AreaMask(areaPosition);
            requestState.Areas[areaPosition] = areaMask;
        }

        areaMask.SetChunk(chunk);
    }

    public void SendChunks()
    {
        // Flushing before and after queuing lets chunks added to AwaitingLoad this tick, such as
        // already-loaded ones, go out without waiting another tick.
        TrySendDelayedRequests();
        var processedAreas = 0;
        // Priority areas never reduce maxChunksToQueue; only chunks from player and server areas
        // count against the budget.
        for (int maxChunksToQueue = MaxQueuedPerTick; maxChunksToQueue > 0 &&
                                                      (PlayerRequestsNetwork.Count > 0 ||
                                                       PriorityChunks.Count > 0);)
        {
            var processedBefore = processedAreas;
            // Every priority area is handled before any player area is touched.
            if (TryDequeuePriorityArea(out var area))
            {
                processedAreas++;
                area.GetMaskedChunks(ref chunkListBuffer);
                if (chunkListBuffer.Count > 0)
                {
                    for (int index = 0; index < chunkListBuffer.Count; ++index)
                        ProcessChunkPriority(chunkListBuffer[index]);
                }
            }
            else
            {
                // Round-robin: each pass takes at most one area per player via TryDequeueMiscArea,
                // and passes repeat until the budget is spent or a pass dequeues nothing.
                while (maxChunksToQueue > 0 && PlayerRequestsNetwork.Count > 0)
                {
                    var playerCount = PlayerRequestsNetwork.Count;
                    var processedBeforePlayers = processedAreas;
                    for (int idx = 0; idx < playerCount; ++idx)
                    {
                        if (TryDequeueMiscArea(idx, out area, out var requestState, out var isServer))
                        {
                            processedAreas++;
                            area.GetMaskedChunks(ref chunkListBuffer);
                            if (chunkListBuffer.Count > 0)
                            {
                                // The budget is only checked between passes, so a pass overshoots
                                // it by every area it dequeues, e.g. 40 left and two players each
                                // yielding 512 chunks ends at -984.
                                maxChunksToQueue -= chunkListBuffer.Count;
                                if (isServer)
                                {
                                    for (int index = 0; index < chunkListBuffer.Count; ++index)
                                        ProcessChunkServer(chunkListBuffer[index]);
                                }
                                else
                                {
                                    for (int index = 0; index < chunkListBuffer.Count; ++index)
                                        ProcessChunkPlayer(chunkListBuffer[index], requestState);
                                }
                            }
                        }
                    }

                    if (processedAreas != processedBeforePlayers)
                        continue;
                    break;
                }
            }

            // Stops when an iteration dequeued nothing, e.g. players remain listed only because
            // their AwaitingLoad is not empty.
            if (processedAreas == processedBefore)
                break;
        }

        // After MarkInitialLoadStarting, the first tick with no areas left marks the initial load
        // done.
        if (processedAreas == 0 && !CompletedInitialLoad)
        {
			CompletedInitialLoad = true;
            Log.Write("Completed loading near-banner chunks queued from startup");
        }

        TrySendDelayedRequests();
    }

    /// <summary>
    /// For each player with chunks in AwaitingLoad, sends those that are ready, in FIFO order, as
    /// one compressed GeneralChunkData message limited by how full the connection's send queue is.
    /// </summary>
    private void TrySendDelayedRequests()
    {
        if (NetworkWrapper.Network == null)
            return;
        using (var messageBuilder = ByteBuilder.Get())
        {
            using (var payloadBuilder = ByteBuilder.Get())
            {
                using (var packetBuilder = ByteBuilder.Get())
                {
                    for (int index = 0; index < PlayerRequestsNetwork.Count; ++index)
                    {
                        var requestState = PlayerRequestsNetwork.GetValueAtIndex(index);
                        if (requestState.AwaitingLoad.Count != 0)
                        {
                            var player = PlayerRequestsNetwork.GetKeyAtIndex(index);
                            // When the connection is not ready, pending chunks are discarded and
                            // each one's send counter is lowered, so ChunkUpdating may unload it
                            // again.
                            if (!player.IsConnectionReady)
                            {
                                while (requestState.AwaitingLoad.TryPeekFront(out var staleChunk))
                                {
                                    staleChunk.DecrementIsQueuedForSend();
                                    requestState.AwaitingLoad.DequeueNoReturnKnownSafe();
                                }
                            }
                            else
                            {
                                int queueTimeMs = 0;
                                // Zero queue time and 10485760 bytes per second are used when the
                                // connection status cannot be read.
                                int sendRateBytesPerSecond = 10485760;
                                SteamNetConnectionRealTimeStatus_t connectionRealTimeStatus;
                                if (NetworkWrapper.Network.TryGetConnectionRealTimeStatus(player, out
                                    connectionRealTimeStatus))
                                {
                                    // Microseconds to milliseconds, rounded to nearest: 1500 µs
                                    // gives (1500 + 500) / 1000 = 2 ms.
                                    queueTimeMs = (int) ((connectionRealTimeStatus.m_usecQueueTime
                                        .m_SteamNetworkingMicroseconds + 500L) / 1000L);
                                    sendRateBytesPerSecond = connectionRealTimeStatus.m_nSendRateBytesPerSecond;
                                }

                                // Nothing is sent to this player while more than 50 ms of data is
                                // already queued.
                                if (queueTimeMs <= 50)
                                {
                                    // Budget is twice the bytes the connection sends in the time
                                    // left until 50 ms; e.g. 20 ms queued at 1000000 B/s gives (30
                                    // * 1000000 / 1000) * 2 = 60000 bytes.
                                    var maxBytes = (int) ((50L - queueTimeMs) * sendRateBytesPerSecond / 1000L) * 2;
                                    messageBuilder.Reset();
                                    messageBuilder.Write(ClientMessageType.GeneralChunkData);
                                    payloadBuilder.Reset();
                                    // The limit is checked before each packet, so the last packet
                                    // may take the payload past maxBytes.
                                    while (payloadBuilder.Length < maxBytes &&
                                           requestState.AwaitingLoad.TryPeekFront(out var chunk))
                                    {
                                        packetBuilder.Reset();
                                        // Order is kept: the first chunk that cannot produce a
                                        // packet ends the batch and stays at the front for a later
                                        // tick.
                                        if (chunk.TryGetNetworkPacket(packetBuilder))
                                        {
                                            // Each packet is prefixed by its length as a variable
                                            // uint; the zero length written after the loop ends
                                            // the list.
                                            payloadBuilder.WriteVariable((uint) packetBuilder.Length);
                                            payloadBuilder.Write(packetBuilder);
                                            chunk.DecrementIsQueuedForSend();
                                            requestState.AwaitingLoad.DequeueNoReturnKnownSafe();
                                        }
                                        else
                                            break;
                                    }

                                    if (payloadBuilder.Length > 0)
                                    {
                                        payloadBuilder.WriteVariable(0u);
                                        messageBuilder.WriteCompressed(payloadBuilder);
                                        NetworkWrapper.Send(messageBuilder, player);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    private bool TryDequeueMiscArea(
        int idx,
        out AreaMask area,
        out PlayerRequestState requestState,
        out bool isServer)
    {
        // Picks the area whose centre (corner plus 64 per axis) has the lowest ChunkSendPriority
        // value for the player's voxel position; -1 is only possible for an empty list, which the
        // caller rules out by checking Count first.
        int FindBestArea(Vector3Int playerPosition, SortedList<Vector3Int, AreaMask> areas)
        {
            float bestPriority = float.MaxValue;
            int bestIndex = -1;
            for (int index = 0; index < areas.Count; index++)
            {
                float priority = ChunkSendPriority.Get(areas.GetKeyAtIndex(index).Add(64, 64, 64), playerPosition);
                if (priority < bestPriority)
                {
                    bestIndex = index;
                    bestPriority = priority;
                }
            }

            return bestIndex;
        }

        area = null;
        requestState = null;
        isServer = false;
        // The index can be past the end because entries are removed during the same pass in
        // SendChunks.
        if (idx >= PlayerRequestsNetwork.Count)
            return false;
        var entry = PlayerRequestsNetwork.GetAtIndex(idx);
        var player = entry.Item1;
        requestState = entry.Item2;
        if (requestState.Areas.Count > 0)
        {
            int index;
            // The server player takes its last area and skips the connection check.
            if (isServer = Players.IsServerID(player.ID))
            {
                index = requestState.Areas.Count - 1;
            }
            else
            {
                // A player who is not connected loses all pending work, and the send counters of
                // their awaiting chunks are lowered.
                if (player.ConnectionState != Players.EConnectionState.Connected)
                {
                    requestState.ClearAwaitingLoad();
                    PlayerRequestsNetwork.RemoveAt(idx);
                    return false;
                }

                index = FindBestArea(player.VoxelPosition, requestState.Areas);
            }

            area = requestState.Areas.GetValueAtIndex(index);
            requestState.Areas.RemoveAt(index);
            return true;
        }

        // An entry without areas is removed only when nothing awaits sending, so
        // TrySendDelayedRequests can still deliver its queue.
        if (requestState.AwaitingLoad.Count == 0)
            PlayerRequestsNetwork.RemoveAt(idx);
        return false;
    }

    private bool TryDequeuePriorityArea(out AreaMask area)
    {
        if (PriorityChunks.Count == 0)
        {
            area = null;
            return false;
        }

        area = PriorityChunks.GetValueAtIndex(PriorityChunks.Count - 1);
        PriorityChunks.RemoveAt(PriorityChunks.Count - 1);
        return true;
    }

    /// <summary>
    /// Starts loading a missing chunk or advances one whose data is read but not finalized; chunks
    /// already loading or Ready are left alone.
    /// </summary>
    private void ProcessChunkPriority(Vector3Int chunkPosition)
    {
        var chunk = World.GetChunk(chunkPosition);
        if (chunk == null)
        {
            chunk = new Chunk(chunkPosition);
            World.RegisterChunk(chunk);
            ServerManager.SaveManager.EnqueueReadChunk(chunk);
        }
        else
        {
            switch (chunk.DataState)
            {
                case Chunk.ChunkDataState.Destroyed:
                    Log.WriteWarning("Unexpected destroyed chunk in ProcessChunk(pos)");
                    break;
                case Chunk.ChunkDataState.QueuedSaveManager:
                case Chunk.ChunkDataState.QueuedTerrainManager:
                case Chunk.ChunkDataState.ReadDataReadyFinalizeQueued:
                case Chunk.ChunkDataState.Ready:
                    break;
                case Chunk.ChunkDataState.ReadDataReadyCanFinalize:
                    // The state changes before enqueuing so later calls for this chunk fall into
                    // the no-op case instead of enqueuing it twice.
                    chunk.DataState = Chunk.ChunkDataState.ReadDataReadyFinalizeQueued;
                    EnqueueChunkCompleteLoad(chunk);
                    break;
                case Chunk.ChunkDataState.ReadDataReadyNeedsBytes:
                    World.Unload(chunk);
                    ProcessChunkPriority(chunkPosition);
                    break;
                default:
                    Log.WriteError(string.Format("Unexpected datastate {0}", (object) chunk.DataState));
                    break;
            }
        }
    }

    /// <summary>
    /// Queues the chunk for sending whatever its state; the raised send counter keeps ChunkUpdating
    /// from unloading it until TrySendDelayedRequests sends or drops it.
    /// </summary>
    private void ProcessChunkPlayer(Vector3Int chunkPosition, PlayerRequestState requestState)
    {
        var chunk = World.GetChunk(chunkPosition);
        if (chunk == null)
        {
            chunk = new Chunk(chunkPosition);
            chunk.IncrementIsQueuedForSend();
            requestState.AwaitingLoad.Enqueue(chunk);
            World.RegisterChunk(chunk);
            ServerManager.SaveManager.EnqueueReadChunk(chunk);
        }
        else
        {
            chunk.IncrementIsQueuedForSend();
            requestState.AwaitingLoad.Enqueue(chunk);
        }
    }

    /// <summary>
    /// Server-owned areas only need the chunk present; an existing chunk is left untouched.
    /// </summary>
    private void ProcessChunkServer(Vector3Int chunkPosition)
    {
        var chunk = World.GetChunk(chunkPosition);
        if (chunk != null)
            return;
        chunk = new Chunk(chunkPosition);
        World.RegisterChunk(chunk);
        ServerManager.SaveManager.EnqueueReadChunk(chunk);
    }

    /// <summary>
    /// Queues every chunk in the inclusive box at 16-unit steps as a priority load, with y raised
    /// to at least 0; a ±112 range gives 15 chunks per axis.
    /// </summary>
    private void LoadBox(Vector3Int min, Vector3Int max)
    {
        min.y = Math.Max(0, min.y);
        for (int x = min.x; x <= max.x; x += 16)
        {
            for (int z = min.z; z <= max.z; z += 16)
            {
                for (int y = min.y; y <= max.y; y += 16)
                    QueuePlayerSurrounding(new Vector3Int(x, y, z));
            }
        }
    }

    private class PlayerRequestState
    {
        public bool IsEmpty => Areas.Count == 0 && AwaitingLoad.Count == 0;

        public void ClearAwaitingLoad()
        {
            while (AwaitingLoad.TryDequeue(out var chunk))
                chunk.DecrementIsQueuedForSend();
        }

        /// <summary>
        /// Marks the box in every 128-unit area it overlaps; exclusiveMaxChunk - 16 is the last
        /// included chunk and finds the last area. E.g. min (0,0,0), max (256,16,16) covers areas
        /// at x = 0 and x = 128.
        /// </summary>
        public void AddBoxArea(Vector3Int minChunk, Vector3Int exclusiveMaxChunk)
        {
            var minArea = AreaMask.GetAreaPosition(minChunk);
            var maxArea = AreaMask.GetAreaPosition(exclusiveMaxChunk - 16);
            for (int x = minArea.x; x <= maxArea.x; x += AreaMask.Width)
            {
                for (int y = minArea.y; y <= maxArea.y; y += AreaMask.Width)
                {
                    for (int z = minArea.z; z <= maxArea.z; z += AreaMask.Width)
                    {
                        var key = new Vector3Int(x, y, z);
                        AreaMask areaMask;
                        int index;
                        if (Areas.Contains(key, out index))
                        {
                            areaMask = Areas.GetValueAtIndex(index);
                        }
                        else
                        {
                            areaMask = new AreaMask(key);
                            Areas.Add(key, areaMask, index);
                        }

                        areaMask.SetBox(minChunk, exclusiveMaxChunk);
                    }
                }
            }
        }

        public SortedList<Vector3Int, AreaMask> Areas =
            new SortedList<Vector3Int, AreaMask>(8, (System.Collections.Generic.IComparer<Vector3Int>) null);
        /// <summary>
        /// Chunks queued to this player, each holding one send-counter increment until sent or
        /// dropped.
        /// </summary>
        public Deque<Chunk> AwaitingLoad = new Deque<Chunk>();
    }

    /// <summary>
    /// Hooks the queue into the mod loader: one queue per selected world, surrounding loads on
    /// connect, world load and movement, and the per-tick update.
    /// </summary>
    public class Callbacks : ModLoaderInterfaces.IOnPlayerConnectedEarly, ModLoaderInterfaces.IModCallbackConsumer,
        ModLoaderInterfaces.IOnPlayerMoved, ModLoaderInterfaces.IAfterSelectedWorld, ModLoaderInterfaces.IOnUpdate,
        ModLoaderInterfaces.IAfterWorldLoad
    {
        [ModCallback("allocate_chunkqueue")]
        public void AfterSelectedWorld()
        {
            ServerManager.ChunkQueue = new ChunkQueue();
        }

        [ModCallback("welremex.server.start_loadsurroundings")]
        public void OnPlayerConnectedEarly(Players.Player player)
        {
            // An old position at y = -100000 is far from any real chunk, so OnPlayerMoved takes
            // the full-box path.
            OnPlayerMoved(player, new UnityEngine.Vector3(0.0f, -100000f, 0.0f));
        }

        [ModCallback("welremex.server.loadserversurroundings")]
        public void AfterWorldLoad()
        {
            // The server player is treated like a connecting player, so its surroundings are
            // queued once the world is loaded.
            OnPlayerConnectedEarly(Players.GetPlayer(Players.GetServerID()));
        }

        [ModCallback("welremex.server.loadsurroundings")]
        public void OnPlayerMoved(Players.Player player, UnityEngine.Vector3 oldPosition)
        {
            var chunkQueue = ServerManager.ChunkQueue;
            if (chunkQueue == null)
                return;
            var playerPosition = new Vector3Int(player.Position);
            var oldChunk = new Vector3Int(oldPosition).ToChunk();
            var newChunk = playerPosition.ToChunk();
            // Movement inside the same chunk queues nothing.
            if (newChunk == oldChunk)
                return;
            var range = new Vector3Int(ChunkUpdating.PlayerLoadedMinRange, ChunkUpdating.PlayerLoadedMinRange,
                ChunkUpdating.PlayerLoadedMinRange);
            var delta = newChunk - oldChunk;
            var max = newChunk + range;
            var min = newChunk - range;
            // A jump of more than one chunk on any axis reloads the whole cube; a one-chunk step
            // loads only the face slab on each axis that changed.
            if (delta.MaxPartAbs > 16)
            {
                chunkQueue.LoadBox(min, max);
            }
            else
            {
                // E.g. a +x step to newChunk.x = 0 gives min.x = -112 and max.x = 112, so x = 96
                // and x = 112 are queued, the two outer chunk layers on that face.
                if (delta.x == 16)
                    chunkQueue.LoadBox(new Vector3Int(max.x - 16, min.y, min.z), max);
                else if (delta.x == -16)
                    chunkQueue.LoadBox(min, new Vector3Int(min.x + 16, max.y, max.z));
                if (delta.y == 16)
                    chunkQueue.LoadBox(new Vector3Int(min.x, max.y - 16, min.z), max);
                else if (delta.y == -16)
                    chunkQueue.LoadBox(min, new Vector3Int(max.x, min.y + 16, max.z));
                if (delta.z == 16)
                    chunkQueue.LoadBox(new Vector3Int(min.x, min.y, max.z - 16), max);
                else if (delta.z == -16)
                    chunkQueue.LoadBox(min, new Vector3Int(max.x, max.y, min.z + 16));
            }
        }

        [ModCallback("ChunkQueue.Update", 100)]
        public void OnUpdate()
        {
            // ChunkUpdating.Update declares a dependency on this callback's name, so its unload
            // checks run after this.
            ServerManager.ChunkQueue?.ProcessChunkCompleteLoads();
            ServerManager.ChunkQueue?.SendChunks();
        }
    }

    /// <summary>
    /// One bit per chunk in a 128-unit cube of 8×8×8 chunks, at bit index x*64 + y*8 + z from chunk
    /// offsets 0..7.
    /// </summary>
    private class AreaMask
    {
        public readonly Vector3Int AreaPosition;
        private BitArray Mask;

        public static int Width => 128;

        public AreaMask(Vector3Int areaPosition)
        {
            Mask = new BitArray(64 * 8 * 8);
            AreaPosition = areaPosition;
        }

        public int CalculateCount()
        {
            var count = 0;
            for (int index = 0; index < 512; ++index)
            {
                if (Mask[index])
                    ++count;
            }

            return count;
        }

        /// <summary>
        /// Reads the mask 32 bits at a time: word d covers x offset d/2 and y offsets 0..3 or 4..7
        /// by d's parity, so all-set and all-clear words need no per-bit work. The mask itself is
        /// not cleared.
        /// </summary>
        public void GetMaskedChunks(ref StructList<Vector3Int> chunkListBuffer)
        {
            chunkListBuffer.Clear();
            for (int dataIndex = 0; dataIndex < 16; ++dataIndex)
            {
                int bits = Mask.Data[dataIndex];
                switch (bits)
                {
                    case -1:
                    {
                        var x = dataIndex / 2 * 16;
                        var yStartChunk = dataIndex % 2 * 4;
                        var yEndChunk = yStartChunk + 4;
                        var yStart = yStartChunk * 16;
                        var yEnd = yEndChunk * 16;
                        for (var y = yStart; y < yEnd; y += 16)
                        {
                            for (var z = 0; z < 128; z += 16)
                                chunkListBuffer.Add(AreaPosition.Add(x, y, z));
                        }

                        break;
                    }
                    case 0:
                        continue;
                    default:
                    {
                        for (var bit = 0; bit < 32; ++bit)
                        {
                            if ((bits & (1 << bit)) != 0)
                                chunkListBuffer.Add(AreaPosition.Add(dataIndex / 2 * 16, (bit / 8 + dataIndex % 2 * 4) * 16,
                                    bit % 8 * 16));
                        }

                        break;
                    }
                }
            }
        }

        public void SetChunk(Vector3Int chunk)
        {
            // Shifting by 4 turns a world offset into a chunk offset; the chunk must lie inside
            // this area for the index to be in range.
            chunk = (chunk - AreaPosition) >> 4;
            Mask[chunk.x * 8 * 8 + chunk.y * 8 + chunk.z] = true;
        }

        public void SetBox(Vector3Int minChunk, Vector3Int exclusiveMaxChunk)
        {
            // Both corners are clamped to this area, so a box spanning several areas sets only
            // this area's part, with the max still exclusive.
            minChunk = (Vector3Int.Max(AreaPosition, minChunk) - AreaPosition) / 16;
            exclusiveMaxChunk = (Vector3Int.Min(AreaPosition + Width, exclusiveMaxChunk) - AreaPosition) / 16;
            for (var x = minChunk.x; x < exclusiveMaxChunk.x; ++x)
            {
                var xOffset = x * 8 * 8;
                for (var y = minChunk.y; y < exclusiveMaxChunk.y; ++y)
                {
                    var xyOffset = xOffset + y * 8;
                    for (var z = minChunk.z; z < exclusiveMaxChunk.z; ++z)
                        Mask[xyOffset + z] = true;
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3Int GetAreaPosition(Vector3Int chunk)
        {
            // Clearing the low seven bits rounds each axis down to a multiple of 128, negatives
            // included: (208, -16, 144) becomes (128, -128, 128).
            return chunk & -128;
        }
    }

    private struct ChunkToComplete
    {
        /// <summary>
        /// A null loadData makes ProcessChunkCompleteLoads run the block-entity load callbacks
        /// without saved bytes.
        /// </summary>
        public Chunk chunk;
        public byte[] loadData;
    }
}
