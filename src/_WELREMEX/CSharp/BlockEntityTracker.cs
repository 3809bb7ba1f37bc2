/*
 * Schedules timed updates for block entities and holds each chunk's entities keyed by their index
 * within the chunk. The outer tracker keeps a thread-safe min-heap of EntityChunk objects keyed by
 * the earliest time any of their entities wants an update. Each EntityChunk keeps its own heap of
 * per-entity update times. A chunk can sit in the global heap several times, but only the entry
 * matching its MostRecentQueuedKey is live; older entries are skipped. The Callbacks class drives
 * UpdateEntities from the mod loader's update callback, and the tracker properties fetch shared
 * auto-loaded instances on first use.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using BlockEntities.Implementations;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Threadsafe;

namespace BlockEntities
{
    public class BlockEntityTracker
    {
        private const int INITIAL_CAPACITY_CHUNK_COUNT = 50;

        public ThreadedBinaryHeap<ServerTimeStamp, EntityChunk> EntitiesByMinUpdate { get; private set; }

        private CrateTracker crates;
        /// <summary>
        /// Looked up on first access and cached; if the lookup fails the field stays null, so the
        /// next access tries again. The four properties below work the same way.
        /// </summary>
        public CrateTracker CrateTracker
        {
            get
            {
                if (crates == null)
                {
                    ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out crates);
                }
                return crates;
            }
        }

        private BedTracker beds;
        public BedTracker BedTracker
        {
            get
            {
                if (beds == null)
                {
                    ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out beds);
                }
                return beds;
            }
        }

        private BannerTracker banners;
        public BannerTracker BannerTracker
        {
            get
            {
                if (banners == null)
                {
                    ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out banners);
                }
                return banners;
            }
        }

        private NPCShopTracker npcShops;
        public NPCShopTracker NPCShopTracker
        {
            get
            {
                if (npcShops == null)
                {
                    ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out npcShops);
                }
                return npcShops;
            }
        }

        private ToolshopTracker toolShops;
        public ToolshopTracker ToolShopTracker
        {
            get
            {
                if (toolShops == null)
                {
                    ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out toolShops);
                }
                return toolShops;
            }
        }

        public BlockEntityTracker()
        {
            EntitiesByMinUpdate = new ThreadedBinaryHeap<ServerTimeStamp, EntityChunk>(INITIAL_CAPACITY_CHUNK_COUNT);
        }

        /// <summary>
        /// Allocates the chunk's entity store on demand and returns false when an entity already
        /// occupies that position.
        /// </summary>
        public bool OnAddedEntity(Vector3Int position, IBlockEntity entity)
        {
            Chunk chunk = World.GetChunk(position.ToChunk());
            return chunk.GetOrAllocateEntities().Add(position, entity);
        }

        public void OnRemoveEntity(Vector3Int position)
        {
            Chunk chunk = World.GetChunk(position.ToChunk());
            // A chunk that never allocated an entity store returns null here, so removal is then a
            // no-op.
            chunk.GetEntities()?.Remove((ushort)position.ToChunkLocal().Index);
        }

        /// <summary>
        /// Pops every chunk whose queued time is at or before now; each popped chunk re-queues
        /// itself if it still has pending updates.
        /// </summary>
        public void UpdateEntities()
        {
            ServerTimeStamp now = ServerTimeStamp.Now;
            while (EntitiesByMinUpdate.TryExtractKeyValueMinIf(ShouldExtractDelegate, ref now, out ServerTimeStamp key, out EntityChunk chunk))
            {
                // Stale entry: the chunk was queued again under an earlier key, or emptied, after
                // this entry was added, so only the matching entry triggers work.
                if (key != chunk.MostRecentQueuedKey)
                    continue;
                chunk.UpdateEntities(now, key, EntitiesByMinUpdate);
            }
        }

        static bool ShouldExtract(ServerTimeStamp key, ref ServerTimeStamp data)
        {
            return key <= data;
        }

        /// <summary>
        /// Held in a static field so each call reuses one delegate instance instead of converting
        /// the method group again.
        /// </summary>
        static BinaryHeap<ServerTimeStamp, EntityChunk>.ShouldExtractKeyValueDelegate<ServerTimeStamp> ShouldExtractDelegate = ShouldExtract;

        /// <summary>
        /// Per-chunk store that pairs a sorted list of entities by local block index with a heap of
        /// pending update times by index.
        /// </summary>
        public class EntityChunk
        {
            public BinaryHeap<ServerTimeStamp, ushort> EntitiesByUpdateTime { get; private set; }
            public SortedList<ushort, IBlockEntity> EntitiesByPosition { get; private set; }

            /// <summary>
            /// Key under which this chunk was last pushed to the global heap; heap entries with any
            /// other key are ignored.
            /// </summary>
            public ServerTimeStamp MostRecentQueuedKey { get; private set; }

            public Chunk Chunk { get; private set; }

            public Vector3Int ChunkPosition
            {
                get { return Chunk.Position; }
            }
            
            public EntityChunk(Chunk chunk)
            {
                this.Chunk = chunk;
                EntitiesByUpdateTime = new BinaryHeap<ServerTimeStamp, ushort>(5);
                EntitiesByPosition = new SortedList<ushort, IBlockEntity>(5);
            }

            public bool TryGet(Vector3Byte localPosition, out IBlockEntity entity)
            {
                ushort index = (ushort)localPosition.Index;
                return EntitiesByPosition.TryGetValue(index, out entity);
            }

            /// <summary>
            /// Returns false both when the position is empty and when the stored entity is not a T.
            /// </summary>
            public bool TryGet<T>(Vector3Byte localPosition, out T entity) where T : IBlockEntity
            {
                ushort index = (ushort)localPosition.Index;
                if (EntitiesByPosition.TryGetValue(index, out IBlockEntity ret))
                {
                    if (ret is T t)
                    {
                        entity = t;
                        return true;
                    }
                }
                entity = default;
                return false;
            }

            public void Unload()
            {
                Vector3Int position = ChunkPosition;

                for (int i = 0; i < EntitiesByPosition.Count; i++)
                {
                    if (EntitiesByPosition.GetValueAtIndex(i) is IBlockEntityUnloaded unloaded)
                    {
                        unloaded.OnUnloaded(new Vector3Byte(EntitiesByPosition.GetKeyAtIndex(i)).ToWorld(position));
                    }
                }
            }

            /// <summary>
            /// Combines the flags from every keep-loaded entity; once YesLong is present, the
            /// remaining entities are not consulted.
            /// </summary>
            public EKeepChunkLoadedResult KeepChunkLoaded()
            {
                EKeepChunkLoadedResult result = EKeepChunkLoadedResult.No;
                Vector3Int position = ChunkPosition;

                for (int i = 0; i < EntitiesByPosition.Count; i++)
                {
                    if (EntitiesByPosition.GetValueAtIndex(i) is IBlockEntityKeepLoaded keepLoaded)
                    {
                        Vector3Int entityWorldPosition = new Vector3Byte(EntitiesByPosition.GetKeyAtIndex(i)).ToWorld(position);
                        result |= keepLoaded.OnKeepChunkLoaded(entityWorldPosition);
                        if ((result & EKeepChunkLoadedResult.YesLong) != 0)
                        {
                            return result;
                        }
                    }
                }

                return result;
            }
            
            /// <summary>
            /// Writes one record per entity that reports WroteData, in ascending index order, and
            /// returns the OR of all results.
            /// </summary>
            public ESerializeEntityResult SaveEntities(ByteBuilder builder)
            {
                ESerializeEntityResult result = ESerializeEntityResult.None;
                ByteBuilder data = null;
                Vector3Int chunkPosition = ChunkPosition;

                int lastIndex = -1;
                for (int i = 0; i < EntitiesByPosition.Count; i++)
                {
                    if (EntitiesByPosition.GetValueAtIndex(i) is IBlockEntitySerializable serializable)
                    {
                        int index = EntitiesByPosition.GetKeyAtIndex(i);

                        // One pooled scratch builder is taken on first use, reset for each later
                        // entity and disposed at the end.
                        if (data == null)
                        {
                            data = ByteBuilder.Get();
                        }
                        else
                        {
                            data.Reset();
                        }
                        
                        ESerializeEntityResult current;
                        try
                        {
                            current = serializable.SerializeToBytes(Chunk, new Vector3Byte(index), data);
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(String.Format("Exception serializing entity type {0} at {1}", serializable.GetType(), new Vector3Byte(index).ToWorld(chunkPosition)), e);
                            // A failing entity is logged and skipped; it writes nothing and does
                            // not move lastIndex.
                            continue;
                        }

                        result |= current;

                        if ((current & ESerializeEntityResult.WroteData) != 0)
                        {
                            // Indices are stored as gaps from the previous written index, the
                            // first as absolute; for example, indices 10, 13 and 40 are written as
                            // 10, 3 and 27. Each record is the gap, then the payload length, then
                            // the payload.
                            int delta = index;
                            if (lastIndex >= 0)
                            {
                                delta -= lastIndex;
                            }
                            lastIndex = index;
                            builder.WriteVariable((ushort)delta);
                            builder.WriteVariable((uint)data.Length);
                            builder.Write(data);
                        }
                    }
                }

                if (data != null)
                {
                    data.Dispose();
                }
                return result;
            }

            public bool Add(Vector3Int worldPosition, IBlockEntity entity)
            {
                return AddInternal((ushort)worldPosition.ToChunkLocal().Index, entity, ServerManager.BlockEntityTracker.EntitiesByMinUpdate);
            }

            /// <summary>
            /// Re-schedules an entity that is already stored, using the same queueing rule as
            /// AddInternal; it fails with a warning if nothing is at that position.
            /// </summary>
            public bool RestartUpdating(Vector3Int worldPosition, IBlockEntityUpdatable entityUpdatable)
            {
                ushort localIndex = (ushort)worldPosition.ToChunkLocal().Index;
                if (!EntitiesByPosition.Contains(localIndex))
                {
                    WarnNonExisting(entityUpdatable, localIndex);
                    return false;
                }

                ServerTimeStamp updateTime = entityUpdatable.GetFirstUpdate();

                if (MostRecentQueuedKey.Milliseconds <= 0 || MostRecentQueuedKey > updateTime)
                {
                    MostRecentQueuedKey = updateTime;
                    ServerManager.BlockEntityTracker.EntitiesByMinUpdate.Add(MostRecentQueuedKey, this);
                }

                EntitiesByUpdateTime.Add(updateTime, localIndex);
                return true;
            }

            bool AddInternal(ushort index, IBlockEntity entity, ThreadedBinaryHeap<ServerTimeStamp, EntityChunk> entitiesByMin)
            {
                // The out value is the existing entry's list index when found, and otherwise the
                // sorted insertion point used just below.
                if (EntitiesByPosition.Contains(index, out int insertIndex))
                {
                    WarnExisting(entity, index, insertIndex);
                    return false;
                }

                EntitiesByPosition.Add(index, entity, insertIndex);

                if (entity is IBlockEntityUpdatable updatable)
                {
                    ServerTimeStamp updateTime = updatable.GetFirstUpdate();

                    // The chunk is pushed to the global heap only when it has no queued key or the
                    // new time is earlier. For example, with the queue at 500 ms, a new 200 ms
                    // entity re-queues it at 200 and leaves the 500 entry stale. An 800 ms entity
                    // only joins the local heap and is picked up when the chunk next wakes.
                    if (EntitiesByPosition.Count == 0 || MostRecentQueuedKey.Milliseconds <= 0 || MostRecentQueuedKey > updateTime)
                    {
                        MostRecentQueuedKey = updateTime;
                        entitiesByMin.Add(MostRecentQueuedKey, this);
                    }

                    EntitiesByUpdateTime.Add(updateTime, index);
                }

                return true;
            }

            void WarnExisting(IBlockEntity newEntity, ushort blockIndex, int listIndex)
            {
                Welremex.Log.WriteWarning(String.Format("Trying to add entity of type {0} at {1} but already contains entity type {2}", newEntity.GetType(), new Vector3Byte(blockIndex).ToWorld(ChunkPosition), EntitiesByPosition.GetValueAtIndex(listIndex).GetType()));
            }

            void WarnNonExisting(IBlockEntity newEntity, ushort blockIndex)
            {
                Welremex.Log.WriteWarning(String.Format("Trying to re-add entity of type {0} at {1} but does not contain entity yet", newEntity.GetType(), new Vector3Byte(blockIndex).ToWorld(ChunkPosition)));
            }

            public void Remove(Vector3Int worldPosition)
            {
                Remove((ushort)worldPosition.ToChunkLocal().Index);
            }

            /// <summary>
            /// The pending update entry for this index stays in the heap; UpdateEntities drops it
            /// later when the lookup finds nothing.
            /// </summary>
            public void Remove(ushort index)
            {
                if (EntitiesByPosition.Contains(index, out int listIndex))
                {
                    IBlockEntity type = EntitiesByPosition.GetValueAtIndex(listIndex);
                    EntitiesByPosition.RemoveAt(listIndex);
                    (type as IBlockEntityOnRemove)?.OnRemove(new Vector3Byte(index).ToWorld(ChunkPosition));
                }
            }

            /// <summary>
            /// Called after the chunk has been popped from the global heap, so it must push itself
            /// back when work remains.
            /// </summary>
            public bool UpdateEntities(ServerTimeStamp timeNow, ServerTimeStamp updateTime, ThreadedBinaryHeap<ServerTimeStamp, EntityChunk> ChunkEntitiesByMinUpdate)
            {
                if (MostRecentQueuedKey != updateTime)
                    return false;

                // A KeepUpdating result whose next time is still at or before timeNow is handled
                // again within this same loop.
                while (EntitiesByUpdateTime.Count > 0 && EntitiesByUpdateTime.PeekMinKey() <= timeNow)
                {
                    EntitiesByUpdateTime.ExtractKeyValueMin(out updateTime, out ushort index);
                    if (EntitiesByPosition.TryGetValue(index, out IBlockEntity entity))
                    {
                        if (entity is IBlockEntityUpdatable updatable)
                        {
                            Vector3Int worldPosition = new Vector3Byte(index).ToWorld(ChunkPosition);
                            switch (updatable.OnEntityUpdate(this.Chunk, worldPosition, updateTime, out ServerTimeStamp nextTime))
                            {
                                case EUpdatableBlockEntityResult.StopUpdating:
                                    break;
                                case EUpdatableBlockEntityResult.KeepUpdating:
                                    EntitiesByUpdateTime.Add(nextTime, index);
                                    break;
                                case EUpdatableBlockEntityResult.RemoveBlock:
                                // Any other result is treated like RemoveBlock: the entity is
                                // dropped and its removal hook is run.
                                default:
                                    EntitiesByPosition.Remove(index);
                                    (entity as IBlockEntityOnRemove)?.OnRemove(worldPosition);
                                    break;
                            }
                        }
                    }
                }

                // Re-queues under the earliest remaining time, which becomes the only live key for
                // this chunk.
                if (EntitiesByUpdateTime.Count > 0)
                {
                    MostRecentQueuedKey = EntitiesByUpdateTime.PeekMinKey();
                    ChunkEntitiesByMinUpdate.Add(MostRecentQueuedKey, this);
                    return true;
                }

                // With nothing pending, the key is reset to a -1 stamp so later additions queue
                // the chunk afresh.
                MostRecentQueuedKey = new ServerTimeStamp(-1);

                return false;
            }
        }

        public class Callbacks : ModLoaderInterfaces.IOnUpdate, ModLoaderInterfaces.IModCallbackConsumer
        {
            [ModLoader.ModCallback("updateblockentities")]
            public void OnUpdate()
            {
                // Skipped when no tracker exists.
                ServerManager.BlockEntityTracker?.UpdateEntities();
            }
        }
    }
}
