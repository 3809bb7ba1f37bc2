/*
 * Lets a player place smart lanterns whose top, side or bottom variant follows the face of the
 * block they right-click. After item types are defined, each notable type with a smart_lantern
 * behaviour is mapped to its three variant types in SmartLanterns. The click handler looks up the
 * selected item there, picks the variant from the hit face, builds it in the cell next to that
 * face, and takes one item from the inventory only when the block change succeeds.
 */
using static ModLoader;
using Newtonsoft.Json.Linq;
using Welremex;
using Shared;
using System;
using System.Collections.Generic;

namespace BlockEntities.Implementations
{
    public class LanternPlacement : ModLoaderInterfaces.IAfterItemTypesDefined, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnPlayerClicked
    {
        public struct LanternType
        {
            public ItemTypes.ItemType Top;
            public ItemTypes.ItemType Side;
            public ItemTypes.ItemType Bottom;
            public LanternType(ItemTypes.ItemType top, ItemTypes.ItemType side, ItemTypes.ItemType bottom)
            {
                Top = top;
                Side = side;
                Bottom = bottom;
            }
        }

        /// <summary>
        /// Filled by AfterItemTypesDefined; a type whose config throws while parsing is logged and
        /// left out.
        /// </summary>
        public Dictionary<ItemTypes.ItemType, LanternType> SmartLanterns = new Dictionary<ItemTypes.ItemType, LanternType>();

        [ModCallback("process_smart_lantern")]
        public void AfterItemTypesDefined()
        {
            foreach (ItemTypes.ItemType type in ItemTypes.NotableTypes)
            {
                    if (type.HasBehaviour("smart_lantern", out JObject jObject))
                {
                    try
                    {
                        ItemTypes.ItemType top = ItemTypes.GetType(jObject["top_type"].Value<string>());
                        ItemTypes.ItemType side = ItemTypes.GetType(jObject["side_type"].Value<string>());
                        ItemTypes.ItemType bottom = ItemTypes.GetType(jObject["bottom_type"].Value<string>());
                        SmartLanterns[type] = new LanternType(top, side, bottom);
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("Exception parsing smart_lantern on type " + type.Name + ":", e);
                    }
                }
            }
        }

        [ModCallback("use_smart_lantern")]
        public void OnPlayerClicked(Players.Player player, PlayerClickedData click)
        {
            // Only right-clicks on a block that nothing else has consumed, with a mapped item
            // selected, are handled.
            if (click.ConsumedType != 0 || click.HitType != PlayerClickedData.EHitType.Block || click.ClickType != PlayerClickedData.EClickType.Right || !SmartLanterns.TryGetValue(ItemTypes.GetType(click.TypeSelected), out LanternType lanternType))
            {
                return;
            }
            // Marked consumed before the checks below, so the click counts as handled even when
            // nothing gets built.
            click.ConsumedType = PlayerClickedData.EConsumedType.ChangedBlock;
            PlayerClickedData.VoxelHit hit = click.GetVoxelHit();
            // The build position must be readable and hold the type whose ItemIndex is 0, or
            // nothing is built.
            if (!World.TryGetTypeAt(hit.PositionBuild, out ItemTypes.ItemType typeBase) || typeBase.ItemIndex != 0)
            {
                return;
            }
            ItemTypes.ItemType typeToBuild;
            // Uses the opposite direction on the same axis: an xMin hit takes Side's RotatedXPlus
            // variant, and likewise for x and z; a yMin hit takes Top and a yPlus hit takes
            // Bottom. Any other side returns without building.
            switch (hit.SideHit)
            {
                case VoxelSide.xMin:
                    typeToBuild = ItemTypes.GetType(lanternType.Side.RotatedXPlus);
                    break;
                case VoxelSide.xPlus:
                    typeToBuild = ItemTypes.GetType(lanternType.Side.RotatedXMinus);
                    break;
                case VoxelSide.yMin:
                    typeToBuild = lanternType.Top;
                    break;
                case VoxelSide.yPlus:
                    typeToBuild = lanternType.Bottom;
                    break;
                case VoxelSide.zMin:
                    typeToBuild = ItemTypes.GetType(lanternType.Side.RotatedZPlus);
                    break;
                case VoxelSide.zPlus:
                    typeToBuild = ItemTypes.GetType(lanternType.Side.RotatedZMinus);
                    break;
                default:
                    return;
            }
            // Needs the placement's attachments and at least one of the selected item; the item is
            // removed only on a Success result, so a failed change costs nothing.
            if (ServerManager.HasNeededAttachmentsWhenPlaced(hit.PositionBuild, typeToBuild) && player.Inventory.GetAmount(click.TypeSelected) > 0)
            {
                switch (ServerManager.TryChangeBlock(hit.PositionBuild, typeBase, typeToBuild, player, ESetBlockFlags.DefaultAudio))
                {
                    case EServerChangeBlockResult.Success:
                        player.Inventory.TryRemove(click.TypeSelected);
                        break;
                }
            }
        }
    }
}
