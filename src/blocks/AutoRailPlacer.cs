/*
 * When one of four directional elevator blocks is placed into air, places the matching shaft block
 * directly above it and charges one elevator shaft rail item. Only the elevator types are
 * registered, and the shaft types are not lookup keys, so placing the shaft does not start another
 * placement. The rail supply is checked before the block change, and one rail is removed only
 * after the change succeeds.
 */
using static ModLoader;
using Welremex;
using System.Collections.Generic;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class AutoRailPlacer : IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {
        public IEnumerable<ItemTypes.ItemType> TypesToRegister { get; }

        Dictionary<ItemTypes.ItemType, ItemTypes.ItemType> ShaftLookup;

        public AutoRailPlacer()
        {
            ShaftLookup = new Dictionary<ItemTypes.ItemType, ItemTypes.ItemType>() {
                { BlockTypes.BuiltinBlocks.Types.elevatorxn, BlockTypes.BuiltinBlocks.Types.elevatorshaftxn},
                { BlockTypes.BuiltinBlocks.Types.elevatorxp, BlockTypes.BuiltinBlocks.Types.elevatorshaftxp},
                { BlockTypes.BuiltinBlocks.Types.elevatorzn, BlockTypes.BuiltinBlocks.Types.elevatorshaftzn},
                { BlockTypes.BuiltinBlocks.Types.elevatorzp, BlockTypes.BuiltinBlocks.Types.elevatorshaftzp},
            };
            // Registering only the four elevator keys means this handler sees no other block
            // changes.
            TypesToRegister = ShaftLookup.Keys;
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Welremex.Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            if (typeOld == BlockTypes.BuiltinBlocks.Types.air && ShaftLookup.TryGetValue(typeNew, out var shaft))
            {
                var rails = BlockTypes.BuiltinBlocks.Types.elevatorshaft;
                // A colony pays from its stockpile. A player pays from their inventory, falling
                // back to the active colony group's stockpile. Any other origin gets no shaft.
                if (requestOrigin.Type == BlockChangeRequestOrigin.EType.Colony)
                {
                    if (requestOrigin.AsColony.ColonyGroup.Stockpile.AmountContained(rails.ItemIndex) <= 0)
                    {
                        return;
                    }
                }
                else if (requestOrigin.Type == BlockChangeRequestOrigin.EType.Player)
                {
                    var player = requestOrigin.AsPlayer;
                    if (player.Inventory.GetAmount(rails.ItemIndex) <= 0)
                    {
                        if (player.ActiveColonyGroup is not ColonyGroup group || group.Stockpile.AmountContained(rails.ItemIndex) <= 0)
                        {
                            return;
                        }
                    }
                }
                else
                {
                    return;
                }

                // The change expects air above the elevator, so an occupied block stops the
                // placement and nothing is charged.
                if (ServerManager.TryChangeBlock(blockPosition.Add(0, 1, 0), BlockTypes.BuiltinBlocks.Types.air, shaft, requestOrigin, ESetBlockFlags.Default) == EServerChangeBlockResult.Success)
                {
                    if (requestOrigin.Type == BlockChangeRequestOrigin.EType.Colony)
                    {
                        requestOrigin.AsColony.ColonyGroup.Stockpile.TryRemove(rails.ItemIndex, 1, true);
                    }
                    else if (requestOrigin.Type == BlockChangeRequestOrigin.EType.Player)
                    {
                        Players.Player player = requestOrigin.AsPlayer;
                        // Inventory is tried first, matching the check above; the colony stockpile
                        // is used only when the inventory removal fails.
                        if (!player.Inventory.TryRemove(rails.ItemIndex, 1, -1, true))
                        {
                            player.ActiveColonyGroup.Stockpile.TryRemove(rails.ItemIndex, 1, true);
                        }
                    }
                }
            }
        }
    }
}
