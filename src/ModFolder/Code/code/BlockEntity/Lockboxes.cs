/*
 * Tracks blocks whose item type carries a pointstorage behaviour and keeps running sums of their
 * points and threat per owning colony. Block changes and chunk loads create or drop a
 * LockboxInstance at the position, register it in Positions and in the chunk's entity map, and
 * adjust that colony's LockboxData totals. Each instance saves its owner's ColonyID, and the load
 * path reads it back. The nested Callbacks add those totals to a colony group's point capacity and
 * threat, so each change to the totals is followed by clearing the group's caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlockEntities.Helpers;
using Newtonsoft.Json.Linq;
using Welremex;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class Lockboxes : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {
        /// <summary>
        /// Built once in the constructor; both IsLockBox overloads scan it in order and return the
        /// first match.
        /// </summary>
        public LockboxType[] Types { get; }

        public IEnumerable<ItemTypes.ItemType> TypesToRegister => Types.Select(box => box.Type);

        public InstanceTracker<LockboxInstance> Positions { get; }

        /// <summary>
        /// Keyed by ColonyID rather than by group; the Callbacks sum the entries of every colony in
        /// a group. The code here only adds and updates entries, so a colony whose boxes are all
        /// removed keeps an entry with zero totals.
        /// </summary>
        public Dictionary<ColonyID, LockboxData> StoragePerColonyGroup { get; }

        public Lockboxes()
        {
            StoragePerColonyGroup = new Dictionary<ColonyID, LockboxData>(10);
            Positions = new InstanceTracker<LockboxInstance>(7);
            
            // HasBehaviour leaves storageConfig null for types without the behaviour, and the
            // Where drops those; a missing points or threat key defaults to 0.
            Types = ItemTypes._TypeByUShort.Select(pair =>
            {
                pair.Value.HasBehaviour("pointstorage", out var storageConfig);
                return (pair.Value, storageConfig);
            }).Where(pair => pair.storageConfig != null).Select(pair => new LockboxType
            {
                PointStorage = pair.storageConfig.GetAsOrDefault("points", 0),
                Threat = pair.storageConfig.GetAsOrDefault("threat", 0),
                Type = pair.Value
            }).ToArray();
        }

        public bool IsLockBox(ItemTypes.ItemType type, out LockboxType lockType)
        {
            for (int i = 0; i < Types.Length; i++)
            {
                if (Types[i].Type == type)
                {
                    lockType = Types[i];
                    return true;
                }
            }
            // With no match, lockType is the default struct: a null Type and zero points and
            // threat.
            lockType = default;
            return false;
        }

        /// <summary>
        /// Same search as the ItemType overload but matched on ItemIndex, for the load path that
        /// only has the raw type id.
        /// </summary>
        public bool IsLockBox(ushort type, out LockboxType lockType)
        {
            for (int i = 0; i < Types.Length; i++)
            {
                if (Types[i].Type.ItemIndex == type)
                {
                    lockType = Types[i];
                    return true;
                }
            }
            lockType = default;
            return false;
        }

        /// <summary>
        /// LockboxData is a struct, so the changed copy must be written back into the dictionary or
        /// the update is lost. Example: two boxes of 500 points and 2 threat placed by one colony
        /// give TotalCapacity 1000 and TotalThreat 4.
        /// </summary>
        private void AddLockBoxType(ColonyID ID, LockboxType box)
        {
            if (StoragePerColonyGroup.TryGetValue(ID, out var data))
            {
                data.TotalCapacity += box.PointStorage;
                data.TotalThreat += box.Threat;
                StoragePerColonyGroup[ID] = data;
            }
            else
            {
                StoragePerColonyGroup[ID] = new LockboxData() { TotalCapacity = box.PointStorage, TotalThreat = box.Threat };
            }
        }

        /// <summary>
        /// Does nothing when the colony has no entry. Removing one box from the example above
        /// leaves 500 and 2; the copy is written back as in AddLockBoxType.
        /// </summary>
        private void RemoveStorage(ColonyID ID, LockboxType box)
        {
            if (StoragePerColonyGroup.TryGetValue(ID, out var data))
            {
                data.TotalCapacity -= box.PointStorage;
                data.TotalThreat -= box.Threat;
                StoragePerColonyGroup[ID] = data;
            }
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // Only a position found in Positions is undone, so an old lockbox block that never got
            // an instance changes no totals.
            if (IsLockBox(typeOld, out var lockType) && Positions.TryRemove(blockPosition, out var lockbox))
            {
                chunk.GetEntities()?.Remove(blockPosition);
                var colony = lockbox.OwnerColony;
                RemoveStorage(colony.ColonyID, lockType);
                OnUpdateGroup(colony.ColonyGroup);
            }
            // Runs after the removal, so replacing one lockbox type with another first subtracts
            // the old values and then adds the new ones.
            if (IsLockBox(typeNew, out var newLockType))
            {
                Colony colony = null;
                // Only player and colony origins name an owner; any other origin leaves colony
                // null and the block gets no entity and adds nothing to any totals.
                switch (requestOrigin.Type)
                {
                    case BlockChangeRequestOrigin.EType.Player:
                        {
                            colony = requestOrigin.AsPlayer.ActiveColony;
                            break;
                        }
                    case BlockChangeRequestOrigin.EType.Colony:
                        {
                            colony = requestOrigin.AsColony;
                            break;
                        }
                }
                if (colony == null)
                {
                    return;
                }
                LockboxInstance lockboxInstance = new LockboxInstance(colony);
                // Totals are added only when the chunk accepts the entity, so a position that
                // already holds one is not counted twice.
                if (chunk.GetOrAllocateEntities().Add(blockPosition, lockboxInstance))
                {
                    Positions.TryAdd(blockPosition, lockboxInstance);
                    AddLockBoxType(colony.ColonyID, newLockType);
                    OnUpdateGroup(colony.ColonyGroup);
                }
            }
        }

        /// <summary>
        /// Clears the group's cached point capacity and threat levels and sends the updated caps
        /// and threat levels out; used after each runtime add or remove.
        /// </summary>
        private void OnUpdateGroup(ColonyGroup group)
        {
            group.InvalidatePointsCapacityCache();
            group.SendCapsUpdate();
            group.ResetThreatLevelCaches();
            group.SendThreatLevelsToActiveOwners();
        }


        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            if (!IsLockBox(type, out var lockboxType))
            {
                return;
            }
            Colony colony;
            // A null reader means no saved owner; the box is then given to a recovered colony
            // found near the position, with 200 passed as the search argument, or skipped if none
            // is found.
            if (reader == null)
            {
                if (ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out var recoveredColony, out var _))
                {
                    colony = recoveredColony;
                    Log.WriteWarning($"Loading crate with no colony attached at {blockPosition}, recovering colony {recoveredColony.Name}");
                }
                else
                {
                    return;
                }
            }
            else
            {
                // Reads the id that SerializeToBytes wrote with WriteVariable; the null check
                // below covers an id that yields no colony.
                colony = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));
            }
            if (colony == null)
            {
                return;
            }
            LockboxInstance lockboxInstance = new LockboxInstance(colony);
            if (chunk.GetOrAllocateEntities().Add(blockPosition, lockboxInstance))
            {
                Positions.TryAdd(blockPosition, lockboxInstance);
                AddLockBoxType(colony.ColonyID, lockboxType);
                // During loading only the caches are cleared; unlike OnUpdateGroup nothing is sent
                // to players.
                colony.ColonyGroup.InvalidatePointsCapacityCache();
                colony.ColonyGroup.ResetThreatLevelCaches();
            }
        }

        public class LockboxInstance : IBlockEntityKeepLoaded, IBlockEntity, IBlockEntitySerializable
        {
            public Colony OwnerColony;
            public LockboxInstance(Colony colony)
            {
                OwnerColony = colony;
            }

            public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
            {
                // Asks for the chunk holding a lockbox to stay loaded; SerializeToBytes also flags
                // the chunk for loading on startup.
                return EKeepChunkLoadedResult.YesLong;
            }

            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                // Only the owner's id is stored; points and threat are taken again from the block
                // type when it loads.
                builder.WriteVariable(OwnerColony.ColonyID.Value);
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }
        }

        public class Callbacks : ModLoaderInterfaces.IOnRecalculatePointCapacity, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnRecalculateThreatLevel
        {
            /// <summary>
            /// Fetched lazily on first use; if the autoloaded instance is not available yet, each
            /// callback returns without adding anything and tries again on its next call.
            /// </summary>
            Lockboxes lockboxes;
            [ModLoader.ModCallback("add_lockboxes")]
            public void OnRecalculatePointCapacity(ColonyGroup.PointCapacityData capacityData)
            {
                if (lockboxes == null)
                {
                    if (!ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out lockboxes))
                        return;
                }

                ref var list = ref capacityData.Group.Colonies;
                for (int i = 0; i < list.Count; i++)
                {
                    ref var colony = ref list.GetAt(i);
                    if (lockboxes.StoragePerColonyGroup.TryGetValue(colony.ColonyID, out var lockboxData))
                    {
                        // Skips zero or negative totals, which can be left after boxes are
                        // removed, so they never lower the group's capacity.
                        if (lockboxData.TotalCapacity <= 0) continue;
                        capacityData.Capacity += lockboxData.TotalCapacity;
                    }
                }
            }

            [ModLoader.ModCallback("add_lockboxes")]
            public void OnRecalculateThreatLevel(ColonyGroup group)
            {
                if (lockboxes == null)
                {
                    if (!ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out lockboxes))
                        return;
                }
                ref var list = ref group.Colonies;
                for (int i = 0; i < list.Count; i++)
                {
                    ref var colony = ref list.GetAt(i);
                    if (lockboxes.StoragePerColonyGroup.TryGetValue(colony.ColonyID, out var lockboxData))
                    {
                        if (lockboxData.TotalThreat <= 0) continue;
                        // Threat is added to each colony's own ColonyThreat rather than to the
                        // group, with 0 as the second argument.
                        colony.ColonyThreat.AddThreatLevel(lockboxData.TotalThreat, 0f);
                    }
                }
            }
        }

        /// <summary>
        /// Per-type values copied from the pointstorage behaviour; a default instance stands for no
        /// match in IsLockBox.
        /// </summary>
        public struct LockboxType
        {
            public ItemTypes.ItemType Type;
            public int PointStorage;
            public int Threat;
        }
        /// <summary>
        /// Sums are long while per-type values are int, so adding many boxes does not overflow an
        /// int.
        /// </summary>
        public struct LockboxData
        {
            public long TotalThreat;
            public long TotalCapacity;
        }
    }
}
