/*
 * Keeps a registry of shop blocks, each tied to one colony, both in the chunk's entity store and
 * in the position-keyed Positions tracker. Shops enter the registry in two ways. When a chunk
 * loads, the colony ID that SerializeToBytes wrote is read back; if there is no saved data, the
 * nearest recoverable colony is used. When a shop block is placed, the owner is the placing
 * player's active colony or the colony that placed it. Replacing or removing a shop block takes it
 * out of both stores. Landmark filtering keeps only the shops that belong to the asking colony.
 */
using BlockEntities.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Welremex;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class NPCShopTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {
        /// <summary>
        /// Holds nothing but its owning colony; that colony's ID is the only data saved for each
        /// shop.
        /// </summary>
        public class NPCShop : IBlockEntityKeepLoaded, IBlockEntity, IBlockEntitySerializable
        {
            public Colony Colony { get; }
            public NPCShop(Colony colony)
            {
                Colony = colony;
            }
            /// <summary>
            /// Every shop asks for its chunk to stay loaded, whatever its position.
            /// </summary>
            public EKeepChunkLoadedResult OnKeepChunkLoaded(Welremex.Vector3Int blockPosition) => EKeepChunkLoadedResult.YesLong;
            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Welremex.Vector3Byte blockPosition, Welremex.ByteBuilder builder)
            {
                // Written as a variable-length int; OnLoadedWithDataPosition reads it back with
                // ReadVariableInt, so the two formats must stay matched.
                builder.WriteVariable(Colony.ColonyID.Value);
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }
        }


        /// <summary>
        /// Filled once in the constructor, so an item type given the "npcshop" behaviour after
        /// construction is never tracked.
        /// </summary>
        public ItemTypes.ItemType[] Types { get; }
        public InstanceTracker<NPCShop> Positions { get; protected set; }
        public IEnumerable<ItemTypes.ItemType> TypesToRegister => Types;
        public NPCShopTracker()
        {
            Positions = new InstanceTracker<NPCShop>(7);
            Types = ItemTypes._TypeByUShort.Where(pair => pair.Value.HasBehaviour("npcshop")).Select(pair => pair.Value).ToArray();
        }

        public void OnLoadedWithDataPosition(Chunk chunk, Welremex.Vector3Int blockPosition, ushort type, Welremex.ByteReader reader)
        {
            Colony colony;
            // A null reader means the block has no saved colony, so the code tries to recover the
            // nearest colony instead; if none is found, the block gets no entity.
            if (reader == null) 
            {
                if (ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out colony, out _))
                {
                    Welremex.Log.WriteWarning($"Loading npcshop with no colony attached at {blockPosition}, recovering colony {colony.Name}");
                }
                else
                {
                    return;
                }
            }
            else
            {
                // An ID that no longer maps to a colony gives null, and the check below then skips
                // the block.
                colony = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));
            }
            if (colony == null)
                return;
            var shop = new NPCShop(colony);
            // Positions is updated only when the chunk store accepts the add, so the two stores
            // stay in step.
            if (chunk.GetOrAllocateEntities().Add(blockPosition, shop))
            {
                Positions.TryAdd(blockPosition, shop);
            }
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin origin, Welremex.Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // The chunk entity is dropped only when the old type was a shop and the tracker really
            // held that position.
            if (Types.ContainsByReference(typeOld, out _) && Positions.TryRemove(blockPosition, out _))
            {
                chunk.GetEntities()?.Remove(blockPosition);
            }
            if (Types.ContainsByReference(typeNew, out _))
            {
                Colony colony = null;
                // Any other origin type leaves colony null, so a shop placed that way gets no
                // entity.
                if (origin.Type == BlockChangeRequestOrigin.EType.Player)
                    colony = origin.AsPlayer.ActiveColony;
                else if(origin.Type == BlockChangeRequestOrigin.EType.Colony)
                    colony = origin.AsColony;
                if (colony == null)
                    return;
                var shop = new NPCShop(colony);
                if (chunk.GetOrAllocateEntities().Add(blockPosition, shop))
                {
                    Positions.TryAdd(blockPosition, shop);
                }
            }
        }

        public void FilterLandmarks(Welremex.Vector3Int chunk, Colony colony, ref Welremex.Collections.Native.UnsafeNativeSortedList<ushort, AI.PlausibleLandmark, AI.LandmarkSorter, Welremex.Collections.Native.UnsafePersistentAllocator> plausibleLandmarks) => 
            Positions.FilterLandmarks(chunk, colony, ref plausibleLandmarks, FilterLandmarkToColony);
        /// <summary>
        /// Compares by reference, so only the very same Colony object passes; a null shop never
        /// passes.
        /// </summary>
        public static bool FilterLandmarkToColony(Colony colony, NPCShop shop) => shop != null && (object)shop.Colony == (object)colony;
    }
}
