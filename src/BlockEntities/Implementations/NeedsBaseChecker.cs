/*
 * Breaks blocks that need a base or have attachment requirements once a neighbouring change leaves
 * them unsupported, and hands out their removal drops. Each surviving block is first checked
 * against the new neighbour and then turned into air. Drops go to the player's inventory when a
 * player caused the change, and otherwise, or on overflow, to a stockpile. That stockpile comes
 * from the acting colony, the player's active colony group, or the closest banner within the
 * exclusive radius.
 */
using BlockEntities.Helpers;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class NeedsBaseChecker : IUpdatedAdjacentType, IMultiBlockEntityMapping, IEntityManager
    {
        public IEnumerable<ItemTypes.ItemType> TypesToRegister => ItemTypes._TypeByUShort
            .Where(pair => pair.Value.AttachmentRequirements.Count > 0 || pair.Value.NeedsBase)
            .Select(pair => pair.Value);

        public void OnUpdateAdjacent(AdjacentUpdateData data)
        {
            // The offset is negated so the check looks from the dependent block back toward the
            // block that changed, using that neighbour's new type; if the block is still
            // supported, nothing happens.
            if (data.UpdatePositionType.SatisfiesAttachmentAfterChange(new Welremex.Vector3Byte(data.UpdatePositionOffset * -1), data.NewType))
                return;
            // Drops are given only when the block was really removed.
            if (ServerManager.TryChangeBlock(data.UpdatePosition, data.UpdatePositionType, BlockTypes.BuiltinBlocks.Types.air, data.RequestOrigin, ESetBlockFlags.Default) != EServerChangeBlockResult.Success)
                return;
            if (data.UpdatePositionType.OnRemoveItems == null || data.UpdatePositionType.OnRemoveItems.Count == 0)
                return;
            Stockpile stockpile = null;
            bool searchBanner = false;
            switch (data.RequestOrigin.Type)
            {
                case BlockChangeRequestOrigin.EType.Colony:
                    stockpile = data.RequestOrigin.AsColony.ColonyGroup.Stockpile;
                    break;
                case BlockChangeRequestOrigin.EType.Player:
                    stockpile = data.RequestOrigin.AsPlayer.ActiveColonyGroup?.Stockpile;
                    // A player with no active colony group falls back to the closest banner's
                    // stockpile.
                    searchBanner = stockpile == null;
                    break;
                case BlockChangeRequestOrigin.EType.Unknown:
                case BlockChangeRequestOrigin.EType.Misc:
                    searchBanner = true;
                    break;
            }
            // If no banner lies within the radius, stockpile stays null and the drops that would
            // go there are lost through the ?. calls.
            if (searchBanner && ServerManager.BlockEntityTracker.BannerTracker.TryGetClosest(data.UpdatePosition, out var banner, ServerManager.ServerSettings.Colony.ExclusiveRadius))
                stockpile = banner.Colony.ColonyGroup.Stockpile;
            if (data.RequestOrigin.Type == BlockChangeRequestOrigin.EType.Player)
            {
                var inventory = data.RequestOrigin.AsPlayer.Inventory;
                for (int i = 0; i < data.UpdatePositionType.OnRemoveItems.Count; i++)
                    if (Welremex.Random.NextDouble() <= data.UpdatePositionType.OnRemoveItems[i].chance)
                        if (!inventory.TryAdd(data.UpdatePositionType.OnRemoveItems[i].item.Type, data.UpdatePositionType.OnRemoveItems[i].item.Amount, -1, true))
                            stockpile?.Add(data.UpdatePositionType.OnRemoveItems[i].item);
            }
            else
            {
                for (int i = 0; i < data.UpdatePositionType.OnRemoveItems.Count; i++)
                    if (Welremex.Random.NextDouble() <= data.UpdatePositionType.OnRemoveItems[i].chance)
                        stockpile?.Add(data.UpdatePositionType.OnRemoveItems[i].item);
            }
        }
    }
}
