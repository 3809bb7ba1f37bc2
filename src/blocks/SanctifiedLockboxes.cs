/*
 * Tracks placed sanctified lockbox blocks and keeps per-colony running totals of the points
 * capacity and threat they add. Lockbox types are the item types whose behaviour data has a
 * sanctifiedpointstorage section. Block changes and chunk loads both create an instance that
 * records the owning colony, register it in the chunk's entity table and in Positions, and add the
 * type's points and threat to that colony's totals; removing a lockbox subtracts them. After a
 * change the colony group's capacity and threat caches are invalidated, and when they are
 * recomputed the nested Callbacks class adds each member colony's positive totals back in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlockEntities.Helpers;
using Welremex;
using Welremex.Collections;
namespace BlockEntities.Implementations
{
  [BlockEntityAutoLoader]
  public class SanctifiedLockboxes : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
  {
    public SanctifiedLockboxType[] Types { get; }

    public IEnumerable<ItemTypes.ItemType> TypesToRegister => Types.Select((SanctifiedLockboxType box) => box.Type);

    public InstanceTracker<SanctifiedLockboxInstance> Positions { get; } = new InstanceTracker<SanctifiedLockboxInstance>(7);


    public Dictionary<ColonyID, SanctifiedLockboxData> StoragePerColonyGroup { get; } = new Dictionary<ColonyID, SanctifiedLockboxData>(10);

    /// <summary>
    /// Built once by scanning every registered item type: only types carrying the behaviour become
    /// entries, and points and threat default to 0 when their keys are absent. A type with both
    /// values at 0 still counts as a lockbox but never changes any totals.
    /// </summary>
    public SanctifiedLockboxes() => Types = ItemTypes._TypeByUShort.Select((KeyValuePair<ushort, ItemTypes.ItemType> pair) => new
    {
      Item = pair.Value,
      Behavior = pair.Value.HasBehaviour("sanctifiedpointstorage", out var json) ? json : null
    }).Where(pair => pair.Behavior != null).Select(pair => new SanctifiedLockboxType
    {
      Type = pair.Item,
      PointStorage = pair.Behavior.GetAsOrDefault("points", 0),
      Threat = pair.Behavior.GetAsOrDefault("threat", 0)
    }).ToArray();

    /// <summary>
    /// Linear scan comparing item type references; with no match, lockType is the default struct,
    /// with a null Type and zero values.
    /// </summary>
    public bool IsSanctifiedLockBox(ItemTypes.ItemType type, out SanctifiedLockboxType lockType)
    {
      for (int i = 0; i < Types.Length; i++)
      {
        if (Types[i].Type == type)
        {
          lockType = Types[i];
          return true;
        }
      }
      lockType = default(SanctifiedLockboxType);
      return false;
    }

    /// <summary>
    /// Same scan as IsSanctifiedLockBox, but matched by numeric item index, which is what the chunk
    /// load callback receives.
    /// </summary>
    public bool IsLockBox(ushort type, out SanctifiedLockboxType lockType)
    {
      for (int i = 0; i < Types.Length; i++)
      {
        if (Types[i].Type.ItemIndex == type)
        {
          lockType = Types[i];
          return true;
        }
      }
      lockType = default(SanctifiedLockboxType);
      return false;
    }

    /// <summary>
    /// SanctifiedLockboxData is a struct, so the copy changed after TryGetValue must be written
    /// back or the change is lost. The first box for a colony creates its entry. Example: a colony
    /// at capacity 10 adding a box worth 5 points ends at 15.
    /// </summary>
    private void AddLockBoxType(ColonyID ID, SanctifiedLockboxType box)
    {
      if (StoragePerColonyGroup.TryGetValue(ID, out var value))
      {
        value.TotalCapacity += box.PointStorage;
        value.TotalThreat += box.Threat;
        StoragePerColonyGroup[ID] = value;
      }
      else
        StoragePerColonyGroup[ID] = new SanctifiedLockboxData()
        {
          TotalCapacity = box.PointStorage,
          TotalThreat = box.Threat
        };
    }

    /// <summary>
    /// Subtracts the type's values from the copy and writes it back. A colony with no entry is left
    /// untouched, and an entry that falls to zero stays in the dictionary.
    /// </summary>
    private void RemoveStorage(ColonyID ID, SanctifiedLockboxType box)
    {
      if (StoragePerColonyGroup.TryGetValue(ID, out var value))
      {
        value.TotalCapacity -= box.PointStorage;
        value.TotalThreat -= box.Threat;
        StoragePerColonyGroup[ID] = value;
      }
    }

    public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
    {
      // Removal runs before placement, so a lockbox replaced by another lockbox first gives back
      // the old type's totals. Totals change only when Positions actually held this position.
      if (IsSanctifiedLockBox(typeOld, out var lockType1) && Positions.TryRemove(blockPosition, out var value))
      {
        chunk.GetEntities()?.Remove(blockPosition);
        Colony ownerColony = value.OwnerColony;
        RemoveStorage(ownerColony.ColonyID, lockType1);
        OnUpdateGroup(ownerColony.ColonyGroup);
      }
      if (!IsSanctifiedLockBox(typeNew, out var lockType2))
        return;
      // Only player and colony origins supply an owner, and for a player it is the active colony.
      // Any other origin, or a player with no active colony, leaves the new block untracked.
      Colony colony = null;
      switch (requestOrigin.Type)
      {
        case BlockChangeRequestOrigin.EType.Player:
          colony = requestOrigin.AsPlayer.ActiveColony;
          break;
        case BlockChangeRequestOrigin.EType.Colony:
          colony = requestOrigin.AsColony;
          break;
      }
      if (colony == null)
        return;
      SanctifiedLockboxInstance instance = new SanctifiedLockboxInstance(colony);
      // If the chunk already holds an entity at this position, nothing is tracked or counted. This
      // keeps the chunk table, Positions and the totals in step.
      if (!chunk.GetOrAllocateEntities().Add(blockPosition, instance))
        return;
      Positions.TryAdd(blockPosition, instance);
      AddLockBoxType(colony.ColonyID, lockType2);
      OnUpdateGroup(colony.ColonyGroup);
    }

    /// <summary>
    /// Runs after every totals change. The group drops its cached capacity and threat, which the
    /// Callbacks recompute from StoragePerColonyGroup, and then sends the threat levels to owners.
    /// </summary>
    private void OnUpdateGroup(ColonyGroup group)
    {
      group.InvalidateSanctifiedPointsCapacityCache();
      group.ResetThreatLevelCaches();
      group.SendThreatLevelsToActiveOwners();
    }

    /// <summary>
    /// Rebuilds tracking for a stored lockbox when its chunk loads. The reader carries the owner ID
    /// written by SerializeToBytes. With no data, a colony found near the position is used instead,
    /// and the block is skipped if none is found or the ID resolves to no colony.
    /// </summary>
    public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
    {
      if (!IsLockBox(type, out var lockType))
        return;
      Colony ownerColony;
      if (reader == null)
      {
        if (!(ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out var Colony, out var _)))
          return;
        ownerColony = Colony;
        Log.WriteWarning($"Loading sanctifiedlockbox with no colony attached at {blockPosition}, recovering colony {Colony.Name}");
      }
      else
        ownerColony = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));
      if (!(ownerColony != null))
        return;
      SanctifiedLockboxInstance instance = new SanctifiedLockboxInstance(ownerColony);
      if (!chunk.GetOrAllocateEntities().Add(blockPosition, instance))
        return;
      Positions.TryAdd(blockPosition, instance);
      AddLockBoxType(ownerColony.ColonyID, lockType);
      // Only the caches a type actually affects are reset, and unlike the placement path, no
      // threat levels are sent to owners.
      if (lockType.PointStorage != 0)
        ownerColony.ColonyGroup.InvalidateSanctifiedPointsCapacityCache();
      if (lockType.Threat == 0)
        return;
      ownerColony.ColonyGroup.ResetThreatLevelCaches();
    }

    public struct SanctifiedLockboxType
    {
      public ItemTypes.ItemType Type;
      public int PointStorage;
      public int Threat;
    }

    public struct SanctifiedLockboxData
    {
      public int TotalThreat;
      public int TotalCapacity;
    }

    public class SanctifiedLockboxInstance : IBlockEntityKeepLoaded, IBlockEntity, IBlockEntitySerializable
    {
      public Colony OwnerColony;

      public SanctifiedLockboxInstance(Colony colony)
      {
        OwnerColony = colony;
      }

      public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
      {
        // Every lockbox asks for its chunk to stay loaded long-term.
        return EKeepChunkLoadedResult.YesLong;
      }

      public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
      {
        // Writes the owner colony ID as a variable-length int, which OnLoadedWithDataPosition
        // reads back with ReadVariableInt. It also flags the chunk for loading at startup, which
        // lets that load path rebuild the totals.
        builder.WriteVariable(OwnerColony.ColonyID.Value);
        return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
      }
    }

    public class Callbacks : ModLoaderInterfaces.IOnRecalculateSanctifiedPointCapacity, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnRecalculateThreatLevel
    {
      /// <summary>
      /// Resolved on first use from the auto-loaded block entity instances; if the lookup fails,
      /// the callback adds nothing and tries again on the next call.
      /// </summary>
      private SanctifiedLockboxes tracker;

      [ModLoader.ModCallbackAttribute("add_sanctified_lockboxes")]
      public void OnRecalculateSanctifiedPointCapacity(ColonyGroup.SanctifiedPointCapacityData capacityData)
      {
        if (tracker == null)
        {
          if (!ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance<SanctifiedLockboxes>(out tracker))
            return;
        }
        // Sums each member colony's stored capacity into the group total; colonies with no entry
        // or a non-positive total add nothing. Example: member totals of 20 and 0 add 20.
        ref StructList<Colony> colonies = ref capacityData.Group.Colonies;
        for (int lockBoxesIndex = 0; lockBoxesIndex < colonies.Count; lockBoxesIndex++)
        {
          ref Colony local = ref colonies.GetAt(lockBoxesIndex);
          if (tracker.StoragePerColonyGroup.TryGetValue(key: local.ColonyID, value: out SanctifiedLockboxData value) && value.TotalCapacity > 0)
            capacityData.Capacity += value.TotalCapacity;
        }
      }

      [ModLoader.ModCallbackAttribute("add_sanctified_lockboxes")]
      public void OnRecalculateThreatLevel(ColonyGroup group)
      {
        if (tracker == null)
        {
          if (!ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance<SanctifiedLockboxes>(out tracker))
            return;
        }
        // Threat is added to each colony's own threat rather than to the group, again skipping
        // missing or non-positive totals, with 0f passed as the second argument.
        ref StructList<Colony> colonies = ref group.Colonies;
        for (int lockBoxesIndex = 0; lockBoxesIndex < colonies.Count; lockBoxesIndex++)
        {
          ref Colony ptr = ref colonies.GetAt(lockBoxesIndex);
          if (tracker.StoragePerColonyGroup.TryGetValue(key: ptr.ColonyID, value: out SanctifiedLockboxData value) && value.TotalThreat > 0)
            ptr.ColonyThreat.AddThreatLevel(value.TotalThreat, 0f);
        }
      }
    }
  }
}
