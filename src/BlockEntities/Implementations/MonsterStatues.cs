/*
 * Tracks placed blocks whose type has a threatstatue configuration and adds their threat to the
 * colony that owns them. Placing a statue stores a StatueInstance holding its owner colony, both
 * as a chunk entity and in Positions. It also adds the type's threat and weight to that colony's
 * entry in StoragePerColonyGroup, and breaking the statue undoes both and refreshes the group's
 * threat. Instances save the colony ID and read it back on chunk load to rebuild the totals. When
 * a group recalculates its threat, Callbacks adds each colony's totals to its ColonyThreat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlockEntities.Helpers;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;

namespace BlockEntities.Implementations;

[BlockEntityAutoLoader]
public class MonsterStatues : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
{
    /// <summary>
    /// Built once from every item type with a threatstatue config; a missing threatweight or
    /// threatcaused key counts as 0.
    /// </summary>
    public StatueType[] Types { get; }
    public IEnumerable<ItemTypes.ItemType> TypesToRegister => Types.Select(box => box.Type);
    public InstanceTracker<StatueInstance> Positions { get; }

    /// <summary>
    /// Keyed by colony ID. Entries are created on the first statue a colony gets and are never
    /// removed, only reduced.
    /// </summary>
    public Dictionary<ColonyID, StatueData> StoragePerColonyGroup { get; }
    public MonsterStatues()
    {
        StoragePerColonyGroup = new Dictionary<ColonyID, StatueData>(10);
        Positions = new InstanceTracker<StatueInstance>(7);
        Types = ItemTypes._TypeByUShort.Select(pair =>
        {
            // Types without the behaviour leave statueConfig null and are filtered out by the next
            // Where.
            pair.Value.HasBehaviour("threatstatue", out JObject statueConfig);
            return (pair.Value, statueConfig);
        }).Where(pair => pair.statueConfig != null).Select(pair => new StatueType()
        {
            ThreatWeight = pair.statueConfig.GetAsOrDefault("threatweight", 0),
            Threat = pair.statueConfig.GetAsOrDefault("threatcaused", 0),
            Type = pair.Value
        }).ToArray();
    }
    /// <summary>
    /// Entity stored on each tracked statue block. It keeps its chunk loaded and marks its saved
    /// data to load the chunk on startup, so the statue's threat is counted again after a restart.
    /// </summary>
    public class StatueInstance : IBlockEntityKeepLoaded
    {
        public Colony OwnerColony;
        public StatueInstance(Colony colony)
        {
            OwnerColony = colony;
        }
        public EKeepChunkLoadedResult OnKeepChunkLoaded(Welremex.Vector3Int blockPosition)
        {
            return EKeepChunkLoadedResult.YesLong;
        }

        public ESerializeEntityResult SerializeToBytes(Chunk chunk, Welremex.Vector3Byte blockPosition, ByteBuilder builder)
        {
            // Read back by ReadVariableInt in OnLoadedWithDataPosition.
            builder.WriteVariable(OwnerColony.ColonyID.Value);
            return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
        }
    }

    public class Callbacks : ModLoaderInterfaces.IOnRecalculateThreatLevel
    {
        /// <summary>
        /// Fetched on the first callback and cached; if the lookup fails, the method returns and
        /// tries again on the next call.
        /// </summary>
        MonsterStatues? statues;
        [ModLoader.ModCallbackAttribute("add_monsterstatues")]
        public void OnRecalculateThreatLevel(ColonyGroup group)
        {
            if(statues == null && !ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out statues))
            {
                return;
            }
            // Colonies are reached by ref and by index, which avoids copying them.
            ref var list = ref group.Colonies;
            for(int i=0; i < list.Count; i++)
            {
                ref var colony = ref list.GetAt(i);
                if (statues.StoragePerColonyGroup.TryGetValue(colony.ColonyID, out var statueData))
                {
                    // Colonies with no statue entry add nothing.
                    colony.ColonyThreat.AddThreatLevel(statueData.TotalThreat, statueData.TotalThreatWeight);
                }
            }
        }
    }

    public struct StatueType
    {
        public ItemTypes.ItemType Type;
        public int ThreatWeight;
        public int Threat;
    }

    /// <summary>
    /// Linear search over Types; the first match wins and the out value is default when nothing
    /// matches.
    /// </summary>
    public bool IsMonsterStatue(ItemTypes.ItemType type, out StatueType statueType)
    {
        for(int i=0; i < Types.Length; i++)
        {
            if(Types[i].Type == type)
            {
                statueType = Types[i];
                return true;
            }
        }
        statueType = default;
        return false;
    }

    /// <summary>
    /// Same search as above, matched on the numeric item index that chunk loading supplies.
    /// </summary>
    public bool IsMonsterStatue(ushort type, out StatueType statueType)
    {
        for(int i=0; i < Types.Length; i++)
        {
            if(Types[i].Type.ItemIndex == type)
            {
                statueType = Types[i];
                return true;
            }
        }
        statueType = default;
        return false;
    }

    /// <summary>
    /// StatueData is a struct, so the changed copy must be written back into the dictionary;
    /// RemoveStatue does the same.
    /// </summary>
    private void AddStatueType(ColonyID ID, StatueType statue)
    {
        if(StoragePerColonyGroup.TryGetValue(ID, out var data))
        {
            data.TotalThreatWeight += statue.ThreatWeight;
            data.TotalThreat += statue.Threat;
            StoragePerColonyGroup[ID] = data;
        }
        else
        {
            StoragePerColonyGroup[ID] = new StatueData()
            {
                TotalThreatWeight = statue.ThreatWeight,
                TotalThreat = statue.Threat
            };
        }
    }
    /// <summary>
    /// Does nothing for a colony with no entry.
    /// </summary>
    private void RemoveStatue(ColonyID ID, StatueType box)
    {
        if(StoragePerColonyGroup.TryGetValue(ID, out var data))
        {
            data.TotalThreatWeight -= box.ThreatWeight;
            data.TotalThreat -= box.Threat;
            StoragePerColonyGroup[ID] = data;
        }
    }

    /// <summary>
    /// Removal comes first, so replacing statue A with statue B subtracts A's values and then adds
    /// B's. Removal runs only when Positions still held an instance for that spot.
    /// </summary>
    public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
    {
        if(IsMonsterStatue(typeOld, out var oldStatueType) && Positions.TryRemove(blockPosition, out var oldInstance))
        {
            chunk.GetEntities()?.Remove(blockPosition);
            Colony ownerColony = oldInstance.OwnerColony;
            RemoveStatue(ownerColony.ColonyID, oldStatueType);
            OnUpdateGroup(ownerColony.ColonyGroup);
        }
        if(IsMonsterStatue(typeNew, out var newStatueType))
        {
            Colony? ownerColony = null;
            // Any other origin leaves ownerColony null, so the block is placed but not tracked and
            // adds no threat.
            switch (requestOrigin.Type)
            {
                case BlockChangeRequestOrigin.EType.Player:
                    ownerColony = requestOrigin.AsPlayer.ActiveColony;
                    break;

                case BlockChangeRequestOrigin.EType.Colony:
                    ownerColony = requestOrigin.AsColony;
                    break;
            }
            if (ownerColony == null)
            {
                return;
            }

            StatueInstance instance = new StatueInstance(ownerColony);
            // The statue is tracked and counted only when the chunk accepts the entity.
            if (chunk.GetOrAllocateEntities().Add(blockPosition, instance))
            {
                Positions.TryAdd(blockPosition, instance);

                AddStatueType(ownerColony.ColonyID, newStatueType);

                OnUpdateGroup(ownerColony.ColonyGroup);
            }
        }
    }

    /// <summary>
    /// Caches are reset before the new levels are sent.
    /// </summary>
    private void OnUpdateGroup(ColonyGroup group)
    {
        group.ResetThreatLevelCaches();
        group.SendThreatLevelsToActiveOwners();
    }

    public void OnLoadedWithDataPosition(Chunk chunk, Welremex.Vector3Int blockPosition, ushort type, Welremex.ByteReader? reader)
    {
        if (!IsMonsterStatue(type, out var box)) return;
        Colony colony;
        // No saved data means no stored colony, so the nearest colony the tracker can recover
        // within 200 is adopted instead; if there is none, the statue stays untracked.
        if(reader == null)
        {
            if(ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out Colony? recoveredColony, out int distance))
            {
                colony = recoveredColony;
                Log.WriteWarning($"Loading monsterstatue with no colony attached at {blockPosition}, recovering colony {recoveredColony.Name}");
            }
            else
            {
                return;
            }
        }
        else
        {
            // An unknown ID yields null, which the check below rejects.
            colony = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));
        }
        if(colony== null)
        {
            // unknown colony
            return;
        }
        StatueInstance instance = new StatueInstance(colony);
        if (chunk.GetOrAllocateEntities().Add(blockPosition, instance))
        {
            Positions.TryAdd(blockPosition, instance);
            AddStatueType(colony.ColonyID, box);

            // Unlike OnUpdateGroup, loading only resets the caches and sends nothing to owners.
            colony.ColonyGroup.ResetThreatLevelCaches();
        }
    }


    /// <summary>
    /// Running sums for one colony, lowered again when its statues are removed.
    /// </summary>
    public struct StatueData
    {
        public long TotalThreat;
        public long TotalThreatWeight;
    }
}
