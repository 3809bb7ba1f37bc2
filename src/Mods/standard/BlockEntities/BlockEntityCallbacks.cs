/*
 * Keeps, for each block item type, the entity managers that want to hear about it, and dispatches
 * chunk load, chunk unload, block change and adjacent-update events to them. Managers come from a
 * reflection search for marked types, or are passed in directly. The mapping interfaces each
 * manager implements decide which item types it covers, and its capability interfaces decide which
 * delegate lists it joins. The per-index flag array RegisteredCallbackTypes is checked before any
 * dictionary lookup. Loading with saved data walks a serialized stream of delta-encoded offsets in
 * step with the chunk's data runs.
 */
using NPC;
using Welremex;
using Welremex.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BlockEntities
{
    [ModLoader.ModManager]
    public class BlockEntityCallbacks
    {
        /// <summary>
        /// On quit, disposes the position callback manager of the server's instance; the
        /// null-conditional chain makes this a no-op when either is absent.
        /// </summary>
        public class Callbacks : ModLoaderInterfaces.IOnQuit, ModLoaderInterfaces.IModCallbackConsumer
        {
            public void OnQuit()
            {
                ServerManager.BlockEntityCallbacks?.EntityPositionCallbacks?.Dispose();
            }
        }

        /// <summary>
        /// Invoked with each whole batch before any manager in it is processed, so handlers see the
        /// array as passed, including null entries.
        /// </summary>
        public static ModLoader.ModCallbackHandler<IEntityManager[]> OnRegisteringEntityManagers;

        /// <summary>
        /// Indexed by item index; each registered event kind ORs its flag in, so a zero entry lets
        /// the triggers skip the dictionary lookup.
        /// </summary>
        public ERegisteredEventTypes[] RegisteredCallbackTypes;
        /// <summary>
        /// Holds every manager that passed the mapping checks, in registration order, whether it
        /// was found by the search or passed in directly; TryGetAutoLoadedInstance scans it.
        /// </summary>
        public List<IEntityManager> AutoLoadedInstances = new List<IEntityManager>();

        /// <summary>
        /// Keyed by item index; each list keeps delegates in registration order, and several load
        /// interfaces on one manager each add their own entry here.
        /// </summary>
        public Dictionary<ushort, StructList<Delegates.OnLoadWithDataDelegate>> LoadedWithDataEvents;
        public Dictionary<ushort, StructList<Delegates.DataIterationDelegate>> UnloadedEvents;
        public Dictionary<ushort, StructList<Delegates.OnBlockChangeDelegate>> ChangedEvents;
        public Dictionary<ushort, StructList<Delegates.OnUpdateAdjacentDelegate>> AdjacentEvents;
        public EntityPositionCallbackManager EntityPositionCallbacks;

        public BlockEntityCallbacks()
        {
            EntityPositionCallbacks = new EntityPositionCallbackManager();
            // The +1 makes MaxRegistered itself a valid index.
            RegisteredCallbackTypes = new ERegisteredEventTypes[ItemTypes.IndexLookup.MaxRegistered + 1];
            UnloadedEvents = new Dictionary<ushort, StructList<Delegates.DataIterationDelegate>>();
            ChangedEvents = new Dictionary<ushort, StructList<Delegates.OnBlockChangeDelegate>>();
            LoadedWithDataEvents = new Dictionary<ushort, StructList<Delegates.OnLoadWithDataDelegate>>();
            AdjacentEvents = new Dictionary<ushort, StructList<Delegates.OnUpdateAdjacentDelegate>>();
        }

        /// <summary>
        /// Takes only concrete types carrying the attribute directly (inherit false) and sorts them
        /// by CallbackSortIndex. Lower indices therefore register first and run first within each
        /// delegate list. Types that fail construction or are not IEntityManager drop out before
        /// registration.
        /// </summary>
        public void SearchAssembliesForAutoLoaders()
        {
            var entities = ModLoader.LoadedMods
                .Where(mod => mod.HasAssembly)
                .SelectMany(mod => mod.LoadedAssemblyTypes)
                .Where(type => type != null && !type.IsAbstract && type.GetCustomAttribute<BlockEntityAutoLoaderAttribute>(false) != null)
                .OrderBy(type => type.GetCustomAttribute<BlockEntityAutoLoaderAttribute>(false).CallbackSortIndex)
                .Select(type => TryCreateInstance(type) as IEntityManager)
                .Where(manager => manager != null)
                .ToArray();

            RegisterEntityManager(entities);
        }

        /// <summary>
        /// Logs and returns null on any construction failure, so one bad type does not abort the
        /// whole search; Activator.CreateInstance needs a public parameterless constructor.
        /// </summary>
        static private object TryCreateInstance(Type type)
        {
            try
            {
                return Activator.CreateInstance(type);
            }
            catch (Exception e)
            {
                Log.WriteException($"Exception creating BlockEntityAutoLoaderAttribute marked instance of type {type};", e);
                return null;
            }
        }

        public void RegisterEntityManager(IEntityManager instance)
        {
            RegisterEntityManager(new IEntityManager[] { instance });
        }

        /// <summary>
        /// For each manager it resolves the covered item types, strips air, records the instance,
        /// then adds one delegate per implemented capability interface to the matching dictionary.
        /// </summary>
        public void RegisterEntityManager(IEntityManager[] instances)
        {
            OnRegisteringEntityManagers.Invoke(instances);

            foreach (IEntityManager entityManager in instances)
            {
                // Null entries are skipped silently; the single-instance overload can pass one.
                if (entityManager == null)
                    continue;

                ItemTypes.ItemType[] itemTypesToRegister;

                // A single mapping yields exactly its one type, without the null filtering that
                // the multi mapping gets.
                if (entityManager is ISingleBlockEntityMapping singleCast)
                    itemTypesToRegister = new ItemTypes.ItemType[] { singleCast.TypeToRegister };
                else if(entityManager is IMultiBlockEntityMapping multiCast)
                    itemTypesToRegister = multiCast.TypesToRegister.Where(item => item != null).ToArray();
                else
                {
                    // A manager without either mapping interface is skipped entirely and is never
                    // added to AutoLoadedInstances.
                    Log.WriteWarning($"EntityManager of type {entityManager.GetType()} is missing ISingleBlockEntity or IMultiBlockEntity!");
                    continue;
                }

                // The check compares references, and the filter below removes every air entry, so
                // a list of only air ends up empty.
                if(itemTypesToRegister.ContainsByReference(BlockTypes.BuiltinBlocks.Types.air))
                {
                    Log.WriteWarning($"Trying to register entity of type {entityManager.GetType()} to air! Removing those types");
                    if (entityManager is Jobs.BlockJobManagerBase jobManager)
                        Log.WriteWarning($"Air-registered-entityManager was block job with npctype {jobManager.BaseSettings.NPCType}");
                    itemTypesToRegister = itemTypesToRegister.Where(testtype => testtype != BlockTypes.BuiltinBlocks.Types.air).ToArray();
                }

                // Added even when no item types remain, so the manager stays findable through
                // TryGetAutoLoadedInstance while receiving no events.
                AutoLoadedInstances.Add(entityManager);

                if (entityManager is IChangedWithType changedEntity)
                {
                    RegisterEvent<Delegates.OnBlockChangeDelegate>(ERegisteredEventTypes.OnChanged, itemTypesToRegister, ChangedEvents, changedEntity.OnChangedWithType);
                }

                if (entityManager is IUpdatedAdjacentType adjacentEntity)
                {
                    RegisterEvent<Delegates.OnUpdateAdjacentDelegate>(ERegisteredEventTypes.OnUpdateAdjacent, itemTypesToRegister, AdjacentEvents, adjacentEntity.OnUpdateAdjacent);
                }

                // The four load interfaces below all feed OnLoadWithData; the Wrap helpers adapt
                // their signatures. A manager implementing two of them is called twice per block.
                if (entityManager is ILoadedWithDataByPosition loadEntityD_NT_P3)
                {
                    RegisterEvent(ERegisteredEventTypes.OnLoadWithData, itemTypesToRegister, LoadedWithDataEvents, Delegates.WrapToLoadWithData(loadEntityD_NT_P3.OnLoadedWithDataPosition));
                }

                if (entityManager is ILoadedByPosition loadEntityD_NT_P)
                {
                    RegisterEvent(ERegisteredEventTypes.OnLoadWithData, itemTypesToRegister, LoadedWithDataEvents, Delegates.WrapToLoadWithData(loadEntityD_NT_P.OnLoadedPosition));
                }

                // Both unload interfaces are wrapped into the run-based DataIterationDelegate, so
                // they share UnloadedEvents.
                if (entityManager is IUnloadedByPosition unloadE_P3)
                {
                    RegisterEvent(ERegisteredEventTypes.OnUnload, itemTypesToRegister, UnloadedEvents, Delegates.WrapToDataIteration(unloadE_P3.OnUnloadedPosition));
                }

                if (entityManager is ILoadedWithDataByPositionType loadEntityDT_P3)
                {
                    RegisterEvent<Delegates.OnLoadWithDataDelegate>(ERegisteredEventTypes.OnLoadWithData, itemTypesToRegister, LoadedWithDataEvents, loadEntityDT_P3.OnLoadedWithDataPosition);
                }

                if (entityManager is ILoadedByPositionType loadEntityDT_P)
                {
                    RegisterEvent(ERegisteredEventTypes.OnLoadWithData, itemTypesToRegister, LoadedWithDataEvents, Delegates.WrapToLoadWithData(loadEntityDT_P.OnLoadedPositionType));
                }

                if (entityManager is IUnloadedByPositionType unloadEntityDT_P)
                {
                    RegisterEvent(ERegisteredEventTypes.OnUnload, itemTypesToRegister, UnloadedEvents, Delegates.WrapToDataIteration(unloadEntityDT_P.OnUnloadedPositionType));
                }
            }
        }

        /// <summary>
        /// A linear scan returns the first instance whose runtime type is assignable to T, so when
        /// two managers match, the earlier-registered one wins; on a miss the result is default(T).
        /// </summary>
        public bool TryGetAutoLoadedInstance<T>(out T result)
        {
            for (int i = 0; i < AutoLoadedInstances.Count; i++)
            {
                if (typeof(T).IsAssignableFrom(AutoLoadedInstances[i].GetType()))
                {
                    result = (T)(object)AutoLoadedInstances[i];
                    return true;
                }
            }

            result = default(T);
            return false;
        }

        /// <summary>
        /// For each item type it sets the flag bit, then appends the delegate to that index's list,
        /// creating a list of capacity 4 on first use. A type listed twice receives the delegate
        /// twice.
        /// </summary>
        public void RegisterEvent<T>(ERegisteredEventTypes flag, IEnumerable<ItemTypes.ItemType> itemTypes, Dictionary<ushort, StructList<T>> events, T eventToAdd)
        {
            StructList<T> entityList;
            foreach (ItemTypes.ItemType itemType in itemTypes)
            {
                RegisteredCallbackTypes[itemType.ItemIndex] |= flag;
                if (!events.TryGetValue(itemType.ItemIndex, out entityList))
                    entityList = new StructList<T>(4);
                entityList.Add(eventToAdd);
                // The list is written back after every Add, so the stored entry reflects the
                // addition even if the list is copied on read.
                events[itemType.ItemIndex] = entityList;
            }
        }

        /// <summary>
        /// Cached static delegates let each ForeachData call reuse one instance instead of
        /// allocating per chunk.
        /// </summary>
        private static Chunk.DataIterationDelegate<BlockEntityCallbacks> Internal_ChunkLoadedDelegate = Internal_ChunkLoadedCallback;
        private static Chunk.DataIterationDelegate<(BlockEntityCallbacks callbacks, ByteReader reader, ushort nextOffset)> Internal_ChunkLoadedWithDataDelegate = Internal_ChunkLoadedWithDataCallback;
        private static Chunk.DataIterationDelegate<BlockEntityCallbacks> Internal_ChunkUnloadedDelegate = Internal_ChunkUnloadedCallback;

        public void TriggerOnChunkLoad(Chunk chunk)
        {
            BlockEntityCallbacks callbacks = this;
            // ForeachData takes its state by ref, so this is copied into a local first.
            chunk.ForeachData(Internal_ChunkLoadedDelegate, ref callbacks);
        }

        /// <summary>
        /// The stream starts with the first offset that has data, as a variable ushort. Each entry
        /// is then a variable-uint length, that many bytes, and, unless the stream ends, a ushort
        /// delta to the next offset. For example, entries at offsets 3 and 10 are stored as 3, len,
        /// bytes, 7, len, bytes.
        /// </summary>
        public void TriggerOnChunkLoad(Chunk chunk, ByteReader dataReader)
        {
            (BlockEntityCallbacks callbacks, ByteReader reader, ushort nextOffset) loadState = (this, dataReader, dataReader.ReadVariableUShort());
            chunk.ForeachData(Internal_ChunkLoadedWithDataDelegate, ref loadState);
        }

        public void TriggerOnChunkUnload(Chunk chunk)
        {
            BlockEntityCallbacks callbacks = this;
            chunk.ForeachData(Internal_ChunkUnloadedDelegate, ref callbacks);
        }

        /// <summary>
        /// Used when a run has no saved data. Every load delegate is called for every block of the
        /// run with a null reader. Each call is caught separately, so one failing delegate does not
        /// stop the others.
        /// </summary>
        private static void Internal_ChunkLoadedCallback(ref Chunk.DataIteration iteration, ref BlockEntityCallbacks data)
        {
            if ((data.RegisteredCallbackTypes[iteration.DataType] & ERegisteredEventTypes.OnLoadWithData) != 0 && data.LoadedWithDataEvents.TryGetValue(iteration.DataType, out var loadDataEvents))
            {
                int end = iteration.DataOffset + iteration.DataCount;
                for (int offset = iteration.DataOffset; offset < end; offset++)
                {
                    var position = iteration.OffsetToWorldPosition(offset);
                    for (int i = 0; i < loadDataEvents.Count; i++)
                    {
                        try
                        {
                            loadDataEvents[i].Invoke(iteration.Chunk, position, iteration.DataType, null);
                        }
                        catch (Exception e)
                        {
                            Log.WriteException("Exception in OnLoad block entity events:", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One try wraps the whole run, so an exception here stops the remaining blocks of this
        /// run, unlike the per-call catch in the plain load path.
        /// </summary>
        private static void Internal_ChunkLoadedWithDataCallback(ref Chunk.DataIteration iteration, ref (BlockEntityCallbacks callbacks, ByteReader reader, ushort nextOffset) data)
        {
            try
            {
                // The next data offset lies outside this run, so the run carries no entries and
                // falls back to the null-reader path.
                if (data.nextOffset < iteration.DataOffset || data.nextOffset >= iteration.DataOffset + iteration.DataCount)
                {
                    Internal_ChunkLoadedDelegate(ref iteration, ref data.callbacks);
                    return;
                }

                // Managers are not listening for this type, but its entries still have to be
                // consumed so that later runs stay aligned with the stream.
                if ((data.callbacks.RegisteredCallbackTypes[iteration.DataType] & ERegisteredEventTypes.OnLoadWithData) == 0)
                {
                    DataReadingMover(ref iteration, ref data);
                    return;
                }

                if (!data.callbacks.LoadedWithDataEvents.TryGetValue(iteration.DataType, out var loadDataEvents))
                {
                    DataReadingMover(ref iteration, ref data);
                    return;
                }

                // One pooled reader is reused for every entry in the run and is pointed at a slice
                // of the main buffer.
                using (var byteReader = ByteReader.Get())
                {
                    int end = iteration.DataOffset + iteration.DataCount;
                    for (int offset = iteration.DataOffset; offset < end; offset++)
                    {
                        ByteReader reader = null;

                        // Blocks without an entry keep reader as null, so handlers must accept
                        // both cases.
                        if (offset == data.nextOffset)
                        {
                            int length = (int)data.reader.ReadVariableUInt();
                            byteReader.SetData(data.reader.Buffer, data.reader.PositionInt, length);
                            // The main reader skips the full length no matter how much the
                            // handlers later read, so it lands on the next delta.
                            data.reader.IncrementPosition(length);

                            if (!data.reader.AtEnd)
                            {
                                // With offset 3 and delta 7, nextOffset becomes 10. At the end of
                                // the stream it stays equal to the current offset, so no later
                                // offset in this run matches, and later runs fail the range check
                                // above.
                                data.nextOffset += data.reader.ReadVariableUShort();
                            }

                            reader = byteReader;
                        }

                        Vector3Int position = iteration.OffsetToWorldPosition(offset);
                        for (int i = 0; i < loadDataEvents.Count; i++)
                        {
                            loadDataEvents[i].Invoke(iteration.Chunk, position, iteration.DataType, reader);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException("Exception in OnLoadData block entity events:", e);
            }
        }

        /// <summary>
        /// Advances the stream past each entry in the run without handing it to any handler, using
        /// the same length and delta layout as the loading loop.
        /// </summary>
        internal static void DataReadingMover(ref Chunk.DataIteration iteration, ref (BlockEntityCallbacks callbacks, ByteReader reader, ushort nextOffset) data)
        {
            int end = iteration.DataOffset + iteration.DataCount;
            for (int offset = iteration.DataOffset; offset < end; offset++)
            {
                if (offset != data.nextOffset)
                    continue;

                int length = (int)data.reader.ReadVariableUInt();
                data.reader.IncrementPosition(length);

                if (!data.reader.AtEnd)
                    data.nextOffset += data.reader.ReadVariableUShort();
            }
        }

        /// <summary>
        /// Unload delegates receive the whole iteration run rather than one position, and a single
        /// try covers all of them for this run.
        /// </summary>
        private static void Internal_ChunkUnloadedCallback(ref Chunk.DataIteration iteration, ref BlockEntityCallbacks data)
        {
            try
            {
                if ((data.RegisteredCallbackTypes[iteration.DataType] & ERegisteredEventTypes.OnUnload) != 0 && data.UnloadedEvents.TryGetValue(iteration.DataType, out var unloadEvents))
                {
                    for (int i = 0; i < unloadEvents.Count; i++)
                    {
                        unloadEvents[i].Invoke(ref iteration);
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException("Exception in OnUnload block entity events:", e);
            }
        }

        /// <summary>
        /// Dispatch is keyed on UpdatePositionType. There is no catch here, so a handler's
        /// exception reaches the caller and skips the remaining handlers.
        /// </summary>
        public void TriggerOnUpdateAdjacent(AdjacentUpdateData data)
        {
            ushort itemType = data.UpdatePositionType.ItemIndex;
            if ((RegisteredCallbackTypes[itemType] & ERegisteredEventTypes.OnUpdateAdjacent) != 0 && AdjacentEvents.TryGetValue(itemType, out var adjacentEvents))
            {
                for (int i = 0; i < adjacentEvents.Count; i++)
                {
                    adjacentEvents[i].Invoke(data);
                }
            }
        }

        /// <summary>
        /// Listeners of the old type run first, then listeners of the new type, and both get old
        /// and new. Replacing A with B runs A's handlers, then B's. If old and new are the same
        /// type, its handlers run twice.
        /// </summary>
        public void TriggerOnChanged(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int position, ItemTypes.ItemType itemTypeOld, ItemTypes.ItemType itemTypeNew)
        {
            if ((RegisteredCallbackTypes[itemTypeOld.ItemIndex] & ERegisteredEventTypes.OnChanged) != 0 && ChangedEvents.TryGetValue(itemTypeOld.ItemIndex, out var foundEvents))
            {
                for (int j = 0; j < foundEvents.Count; j++)
                {
                    try
                    {
                        foundEvents[j].Invoke(chunk, requestOrigin, position, itemTypeOld, itemTypeNew);
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("Exception in OnChanged block entity events (old):", e);
                    }
                }
            }

            if ((RegisteredCallbackTypes[itemTypeNew.ItemIndex] & ERegisteredEventTypes.OnChanged) != 0 && ChangedEvents.TryGetValue(itemTypeNew.ItemIndex, out foundEvents))
            {
                for (int j = 0; j < foundEvents.Count; j++)
                {
                    try
                    {
                        foundEvents[j].Invoke(chunk, requestOrigin, position, itemTypeOld, itemTypeNew);
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("Exception in OnChanged block entity events (new):", e);
                    }
                }
            }
        }
    }
}
