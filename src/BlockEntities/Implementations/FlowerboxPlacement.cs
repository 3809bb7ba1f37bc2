/*
 * Lets a right-click with a "smart flowerbox" item place a block variant chosen by the clicked
 * face. Side faces place the side type rotated toward the opposite direction, and a top face
 * places the bottom type rotated by the player's rotation tool. AfterItemTypesDefined fills
 * SmartBoxes once item types exist. OnPlayerClicked looks up the held type there, takes over the
 * click, checks the target, changes the block and removes one item on success.
 */
using System;
using System.Collections.Generic;
using Monsters;
using NPC;
using Welremex;
using ModLoaderInterfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex.Collections;
using Shared;

namespace BlockEntities.Implementations
{
    public class FlowerboxPlacement : IAfterItemTypesDefined, IModCallbackConsumer, IOnPlayerClicked
    {
        /// <summary>
        /// Keys are the held flowerbox item types; the values name the side and bottom types to
        /// place.
        /// </summary>
        public Dictionary<ItemTypes.ItemType, FlowerboxType> SmartBoxes = new Dictionary<ItemTypes.ItemType, FlowerboxType>();
        
        [ModLoader.ModCallbackAttribute("process_smart_flowerbox")]
        public void AfterItemTypesDefined()
        {
            foreach (ItemTypes.ItemType type in ItemTypes.NotableTypes)
            {
                // Each type is parsed on its own, so one bad entry is logged and skipped without
                // stopping the rest.
                if (!type.HasBehaviour("smart_flowerbox", out JObject behaviour)) continue;

                try
                {
                    // A missing key or unknown name throws into the catch below, so that type is
                    // left out of SmartBoxes.
                    ItemTypes.ItemType sideType = ItemTypes.GetType(behaviour["side_type"].Value<string>());
                    ItemTypes.ItemType bottomType = ItemTypes.GetType(behaviour["bottom_type"].Value<string>());
                    SmartBoxes[type] = new FlowerboxType(sideType, bottomType);
                }
                catch (Exception error)
                {
                    Log.WriteException($"Exception parsing smart_flowerbox on type {type.Name}:", error);
                }
            }
        }

        public struct FlowerboxType
        {
            public ItemTypes.ItemType Side;
            public ItemTypes.ItemType Bottom;

            public FlowerboxType(ItemTypes.ItemType side, ItemTypes.ItemType bottom)
            {
                Side = side;
                Bottom = bottom;
            }
        }

        [ModLoader.ModCallbackAttribute("use_smart_flowerbox")]
        public void OnPlayerClicked(Players.Player player, PlayerClickedData click)
        {
            // Handles only clicks that are not yet consumed or were marked as an invalid build.
            if (click.ConsumedType != PlayerClickedData.EConsumedType.Not && 
                click.ConsumedType != PlayerClickedData.EConsumedType.InvalidBuild) return;
            if (click.HitType != PlayerClickedData.EHitType.Block) return;
            if (click.ClickType != PlayerClickedData.EClickType.Right) return;
            // The held item must be a registered smart flowerbox; otherwise default handling
            // continues.
            if (!SmartBoxes.TryGetValue(ItemTypes.GetType(click.TypeSelected), out var flowerbox)) return;
            
            // Stop default place logic
            click.ConsumedType = PlayerClickedData.EConsumedType.ChangedBlock;

            // Because the click is already marked consumed, every early return below places
            // nothing at all.
            var voxel = click.GetVoxelHit();
            
            // Validate if it's even possible
            if (!World.TryGetTypeAt(voxel.PositionBuild, out ItemTypes.ItemType previous)) return;
            // Proceeds only when the build position holds item index 0.
            if (previous.ItemIndex != 0) return;
            
            ItemTypes.ItemType tryType;
            switch (voxel.SideHit)
            {
                // Side faces use the side type's variant for the opposite direction: the xPlus
                // face takes RotatedXMinus, and so on.
                case VoxelSide.xPlus:  tryType = ItemTypes.GetType(flowerbox.Side.RotatedXMinus); break;
                case VoxelSide.xMin:   tryType = ItemTypes.GetType(flowerbox.Side.RotatedXPlus); break;

                // A face value combining both x flags is rejected.
                case VoxelSide.xPlus | VoxelSide.xMin: return; // invalid

                // Top faces place the bottom type; a rotation tool value not listed below keeps
                // the unrotated bottom type.
                case VoxelSide.yPlus:
                    tryType = flowerbox.Bottom;
                    switch (click.RotationTool) {
                        case VoxelSide.xPlus: tryType = ItemTypes.GetType(tryType.RotatedXPlus); break;
                        case VoxelSide.xMin: tryType = ItemTypes.GetType(tryType.RotatedXMinus); break;

                        case VoxelSide.zPlus: tryType = ItemTypes.GetType(tryType.RotatedZPlus); break;
                        case VoxelSide.zMin: tryType = ItemTypes.GetType(tryType.RotatedZMinus); break;
                    }
                    break;

                case VoxelSide.zMin: tryType = ItemTypes.GetType(flowerbox.Side.RotatedZPlus); break;
                case VoxelSide.zPlus: tryType = ItemTypes.GetType(flowerbox.Side.RotatedZMinus); break;
                
                // What?
                default: return;
            }
            // The chosen variant must have the attachments it needs at the build position.
            if (!ServerManager.HasNeededAttachmentsWhenPlaced(voxel.PositionBuild, tryType)) return;
            
            // Player doesn't have the required amount
            if (player.Inventory.GetAmount(click.TypeSelected) <= 0) return;
            
            // Slow, but gets the job done (if there was a potion system in code we would use that)
            if (ServerManager.TryChangeBlock(voxel.PositionBuild, previous, tryType, player) ==
                EServerChangeBlockResult.Success)
            {
                // Exactly one held item is removed, and only when the block change succeeds.
                player.Inventory.TryRemove(click.TypeSelected);
            }
        }
    }
}
