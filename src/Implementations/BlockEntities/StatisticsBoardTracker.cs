/*
 * Tracks statistics board blocks and ties each one to a colony. On chunk load, saved data supplies
 * the colony ID; without data, the nearest colony within range of 200 is recovered instead, or
 * nothing is attached. When a block changes, any board entity at that position is removed, and a
 * new one is added if the new type is a board placed by a player or a colony. Each board writes
 * its colony ID when saved and keeps its chunk loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welremex;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class StatisticsBoardTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {
        /// <summary>
        /// Built once per tracker from every registered item type that has the "statisticsboard"
        /// behaviour.
        /// </summary>
        public ItemTypes.ItemType[] Types { get; } = ItemTypes._TypeByUShort.Where((pair) => pair.Value.HasBehaviour("statisticsboard")).Select((pair) => pair.Value).ToArray();
        public IEnumerable<ItemTypes.ItemType> TypesToRegister => Types;

        public class StatisticsBoard : IBlockEntityKeepLoaded, IBlockEntity, IBlockEntitySerializable
        {
            public Colony Colony { get; }

            public StatisticsBoard(Colony colony)
            {
                this.Colony = colony;
            }

            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                // The variable-length colony ID written here is what ReadVariableInt reads back in
                // OnLoadedWithDataPosition, so the two formats must stay in step.
                builder.WriteVariable(this.Colony.ColonyID.Value);
                // Requests that the chunk be loaded at startup as well as reporting that data was
                // written.
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }

            public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
            {
                return EKeepChunkLoadedResult.YesLong;
            }
        }

        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            Colony colony;

            if (reader == null)
            {
                // This is almost certainly because the data is missing; better check for a near colony and ignore otherwise
                if (ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out Colony near, out _))
                {
                    colony = near;
                    Log.WriteWarning(string.Format("Loading statisticsboard with no colony attached at {0}, recovering colony {1}", blockPosition, near.Name));
                }
                else
                {
                    return;
                }
            }
            else
            {
                colony = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));
            }

            StatisticsBoard board = new StatisticsBoard(colony);
            chunk.GetOrAllocateEntities().Add(blockPosition, board);
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin origin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // Removal runs before the add below, so a board replaced by another board type has its
            // old entity dropped first.
            if (Types.ContainsByReference(typeOld, out _))
            {
                chunk.GetEntities()?.Remove(blockPosition);
            }
            if (Types.ContainsByReference(typeNew, out _))
            {
                Colony colony = null;
                // Any other origin type leaves colony null.
                switch (origin.Type)
                {
                    case BlockChangeRequestOrigin.EType.Player:
                        colony = origin.AsPlayer.ActiveColony;
                        break;
                    case BlockChangeRequestOrigin.EType.Colony:
                        colony = origin.AsColony;
                        break;
                }

                // Without a colony, no entity is created and the placed block is left untracked.
                if (colony == null)
                {
                    return;
                }

                StatisticsBoard board = new StatisticsBoard(colony);
                chunk.GetOrAllocateEntities().Add(blockPosition, board);
            }
        }
    }
}
