/*
 * Turns right-clicks made with a "smart moulding" item into the placing of rotated moulding
 * pieces, and clears away orphaned corner pieces. AfterItemTypesDefined reads each notable type's
 * behaviour data into SmartMouldings, a table of four rotations each of the side, outside-corner
 * and inside-corner pieces. OnPlayerClicked picks a side rotation from the face that was clicked.
 * If the target already holds a side piece, it turns it into an inside corner. It then places the
 * piece, takes one item and adds outside corners in empty cells beside it. MouldingCornerRemover
 * builds its sets from Instance.SmartMouldings in its constructor, so the table must be filled
 * before the block entity autoloaders create it.
 */
using BlockEntities.Helpers;
using static ModLoader;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Welremex;

namespace BlockEntities.Implementations
{
    public class MouldingPlacement : ModLoaderInterfaces.IAfterItemTypesDefined, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnPlayerClicked
    {
        /// <summary>
        /// All three arrays use the same index order, 0 = RotatedXPlus, 1 = RotatedXMinus, 2 =
        /// RotatedZPlus, 3 = RotatedZMinus, and OnPlayerClicked relies on these indices everywhere.
        /// </summary>
        public struct MouldingType
        {
            public ItemTypes.ItemType[] TopSide;
            public ItemTypes.ItemType[] TopOutside;
            public ItemTypes.ItemType[] TopInside;
            public MouldingType(ItemTypes.ItemType side, ItemTypes.ItemType outside, ItemTypes.ItemType inside)
            {
                TopSide = new ItemTypes.ItemType[]
                {
                    ItemTypes.GetType(side.RotatedXPlus),
                    ItemTypes.GetType(side.RotatedXMinus),
                    ItemTypes.GetType(side.RotatedZPlus),
                    ItemTypes.GetType(side.RotatedZMinus),
                };
                TopOutside = new ItemTypes.ItemType[]
                {
                    ItemTypes.GetType(outside.RotatedXPlus),
                    ItemTypes.GetType(outside.RotatedXMinus),
                    ItemTypes.GetType(outside.RotatedZPlus),
                    ItemTypes.GetType(outside.RotatedZMinus),
                };
                TopInside = new ItemTypes.ItemType[]
                {
                    ItemTypes.GetType(inside.RotatedXPlus),
                    ItemTypes.GetType(inside.RotatedXMinus),
                    ItemTypes.GetType(inside.RotatedZPlus),
                    ItemTypes.GetType(inside.RotatedZMinus),
                };
            }
        }

        /// <summary>
        /// Set by the constructor and read by MouldingCornerRemover; if more than one instance is
        /// built, the last one wins.
        /// </summary>
        public static MouldingPlacement Instance;
        /// <summary>
        /// The key is the item the player holds, not a placed piece; the value lists that item's
        /// placeable rotations.
        /// </summary>
        public Dictionary<ItemTypes.ItemType, MouldingType> SmartMouldings = new Dictionary<ItemTypes.ItemType, MouldingType>();
        public MouldingPlacement()
        {
            Instance = this;
        }

        [ModCallback("process_smart_moulding")]
        [ModCallbackProvidesFor("blockentitycallback.autoloaders")]
        public void AfterItemTypesDefined()
        {
            foreach (var type in ItemTypes.NotableTypes)
            {
                // The data must give three type names, top_side, top_outside and top_inside.
                if (type.HasBehaviour("smart_moulding", out var data))
                {
                    // The try is per type, so a bad or missing entry is logged and only that type
                    // is left out of SmartMouldings.
                    try
                    {
                        ItemTypes.ItemType sideType = ItemTypes.GetType(data["top_side"].Value<string>());
                        ItemTypes.ItemType outsideType = ItemTypes.GetType(data["top_outside"].Value<string>());
                        ItemTypes.ItemType insideType = ItemTypes.GetType(data["top_inside"].Value<string>());
                        SmartMouldings[type] = new MouldingType(sideType, outsideType, insideType);
                    }
                    catch (Exception ex)
                    {
                        Welremex.Log.WriteException("Exception parsing smart_moulding on type " + type.Name + ":", ex);
                    }
                }
            }
        }

        [ModCallback("use_smart_moulding")]
        public void OnPlayerClicked(Players.Player player, Shared.PlayerClickedData click)
        {
            // Only an unhandled right-click on a block, made with a registered moulding item
            // selected, goes on.
            if (click.ConsumedType != Shared.PlayerClickedData.EConsumedType.Not)
                return;
            if (click.HitType != Shared.PlayerClickedData.EHitType.Block)
                return;
            if (click.ClickType != Shared.PlayerClickedData.EClickType.Right)
                return;
            if (!SmartMouldings.TryGetValue(ItemTypes.GetType(click.TypeSelected), out var moulding))
                return;
            // The click is marked as handled before any check below, so it stays consumed even
            // when a later check places nothing.
            click.ConsumedType = Shared.PlayerClickedData.EConsumedType.ChangedBlock;
            var blockHit = click.GetVoxelHit();
            // Looks at the cell at PositionBuild+side. Only when that cell is empty (ItemIndex 0)
            // does it look one step further along forward. If a side piece there faces back toward
            // the new piece, or an inside corner has an axis doing so, the empty cell gets an
            // outside corner. The helper captures blockHit, moulding and player.
            void CheckOutsideCornerAdd(Welremex.Vector3Int forward, Welremex.Vector3Int side)
            {
                if (!World.TryGetTypeAt(blockHit.PositionBuild + side, out ItemTypes.ItemType cornerType))
                    return;
                if (cornerType.ItemIndex != 0)
                    return;
                if (!World.TryGetTypeAt(blockHit.PositionBuild + side + forward, out ItemTypes.ItemType checkType))
                    return;
                if (moulding.TopSide.ContainsByReference(checkType, out var cornerIndex))
                {
                    Welremex.Vector3Int direction;
                    // Turns the side piece's rotation index into the direction it faces: 0→+x,
                    // 1→−x, 2→+z, 3→−z, in the same order as the constructor.
                    switch (cornerIndex)
                    {
                        case 0:
                            direction = new Welremex.Vector3Int(1, 0, 0);
                            break;
                        case 1:
                            direction = new Welremex.Vector3Int(-1, 0, 0);
                            break;
                        case 2:
                            direction = new Welremex.Vector3Int(0, 0, 1);
                            break;
                        case 3:
                            direction = new Welremex.Vector3Int(0, 0, -1);
                            break;
                        default:
                            return;
                    }
                    // The neighbour must face opposite to side; with side (0,0,1), only index 3,
                    // which faces (0,0,−1), passes.
                    if (direction != side * -1)
                        return;
                    ItemTypes.ItemType newc;
                    // Picks the outside rotation from forward and side; for example, forward
                    // (1,0,0) with side (0,0,1) gives TopOutside[3], and with side (0,0,−1) gives
                    // TopOutside[0].
                    if (forward == new Welremex.Vector3Int(1, 0, 0))
                    {
                        if (side == new Welremex.Vector3Int(0, 0, 1))
                        {
                            newc = moulding.TopOutside[3];
                        }
                        else
                        {
                            newc = moulding.TopOutside[0];
                        }
                    }
                    else if (forward == new Welremex.Vector3Int(-1, 0, 0))
                    {
                        if (side == new Welremex.Vector3Int(0, 0, 1))
                        {
                            newc = moulding.TopOutside[1];
                        }
                        else
                        {
                            newc = moulding.TopOutside[2];
                        }
                    }
                    else if (forward == new Welremex.Vector3Int(0, 0, 1))
                    {
                        if (side == new Welremex.Vector3Int(1, 0, 0))
                        {
                            newc = moulding.TopOutside[2];
                        }
                        else
                        {
                            newc = moulding.TopOutside[0];
                        }
                    }
                    else
                    {
                        if (side == new Welremex.Vector3Int(1, 0, 0))
                        {
                            newc = moulding.TopOutside[1];
                        }
                        else
                        {
                            newc = moulding.TopOutside[3];
                        }
                    }
                    // The corner cell's current type is passed as the expected old type, and the
                    // player is the origin of the change.
                    ServerManager.TryChangeBlock(blockHit.PositionBuild + side, cornerType, newc, player, ESetBlockFlags.Default);
                }
                else if (moulding.TopInside.ContainsByReference(checkType, out var insideCornerIndex))
                {
                    Welremex.Vector3Int facingXAxis;
                    Welremex.Vector3Int facingZAxis;
                    // Each inside-corner rotation faces along two axes; for example, index 2 faces
                    // (0,0,1) and (−1,0,0).
                    switch (insideCornerIndex)
                    {
                        case 0:
                            facingXAxis = new Welremex.Vector3Int(1, 0, 0);
                            facingZAxis = new Welremex.Vector3Int(0, 0, 1);
                            break;
                        case 1:
                            facingXAxis = new Welremex.Vector3Int(-1, 0, 0);
                            facingZAxis = new Welremex.Vector3Int(0, 0, -1);
                            break;
                        case 2:
                            facingXAxis = new Welremex.Vector3Int(0, 0, 1);
                            facingZAxis = new Welremex.Vector3Int(-1, 0, 0);
                            break;
                        case 3:
                            facingXAxis = new Welremex.Vector3Int(0, 0, -1);
                            facingZAxis = new Welremex.Vector3Int(1, 0, 0);
                            break;
                        default:
                            return;
                    }
                    // One axis opposite to side is enough: with index 2 and side (1,0,0), the axis
                    // (−1,0,0) equals side*−1, so the check passes.
                    if (facingXAxis != side * -1 && facingZAxis != side * -1)
                        return;
                    ItemTypes.ItemType newc;
                    if (forward == new Welremex.Vector3Int(1, 0, 0))
                    {
                        if (side == new Welremex.Vector3Int(0, 0, 1))
                        {
                            newc = moulding.TopOutside[3];
                        }
                        else
                        {
                            newc = moulding.TopOutside[0];
                        }
                    }
                    else if (forward == new Welremex.Vector3Int(-1, 0, 0))
                    {
                        if (side == new Welremex.Vector3Int(0, 0, 1))
                        {
                            newc = moulding.TopOutside[1];
                        }
                        else
                        {
                            newc = moulding.TopOutside[2];
                        }
                    }
                    else if (forward == new Welremex.Vector3Int(0, 0, 1))
                    {
                        if (side == new Welremex.Vector3Int(1, 0, 0))
                        {
                            newc = moulding.TopOutside[2];
                        }
                        else
                        {
                            newc = moulding.TopOutside[0];
                        }
                    }
                    else
                    {
                        if (side == new Welremex.Vector3Int(1, 0, 0))
                        {
                            newc = moulding.TopOutside[1];
                        }
                        else
                        {
                            newc = moulding.TopOutside[3];
                        }
                    }
                    ServerManager.TryChangeBlock(blockHit.PositionBuild + side, cornerType, newc, player, ESetBlockFlags.Default);
                }
            }
            // If the target type cannot be read, nothing is placed and no corners are checked.
            if (World.TryGetTypeAt(blockHit.PositionBuild, out ItemTypes.ItemType selected))
            {
                // The player must hold at least one of the selected item, even though only a
                // successful change takes it.
                if (player.Inventory.GetAmount(click.TypeSelected) <= 0)
                    return;
                ItemTypes.ItemType newtype;
                // The clicked face picks the side rotation: xMin→0, xPlus→1, zMin→2, zPlus→3. The
                // top face, the combined x value and any other side place nothing.
                switch (blockHit.SideHit)
                {
                    case VoxelSide.yPlus:
                        return;
                    case VoxelSide.xMin:
                        newtype = moulding.TopSide[0];
                        break;
                    case VoxelSide.xPlus:
                        newtype = moulding.TopSide[1];
                        break;
                    case VoxelSide.xMin | VoxelSide.xPlus:
                        return;
                    case VoxelSide.zPlus:
                        newtype = moulding.TopSide[3];
                        break;
                    case VoxelSide.zMin:
                        newtype = moulding.TopSide[2];
                        break;
                    default:
                        return;
                }
                // An occupied target must already be a side piece, which is then merged with the
                // new rotation into an inside corner; any other occupied block stops the
                // placement.
                if (selected.ItemIndex != 0)
                {
                    if (!moulding.TopSide.ContainsByReference(selected, out var faceIndex))
                        return;
                    // newtype was taken from TopSide just above, so its index is always found
                    // here.
                    moulding.TopSide.ContainsByReference(newtype, out var newSideIndex);
                    ItemTypes.ItemType result;
                    // Two perpendicular side rotations make an inside corner. Face 0 with new side
                    // 2 gives TopInside[0], and with 3 gives TopInside[3]. Two parallel rotations
                    // (both in 0–1 or both in 2–3) give null and nothing is placed.
                    switch (faceIndex)
                    {
                        case 0:
                            switch (newSideIndex)
                            {
                                case 0:
                                    result = null;
                                    break;
                                case 1:
                                    result = null;
                                    break;
                                case 2:
                                    result = moulding.TopInside[0];
                                    break;
                                case 3:
                                    result = moulding.TopInside[3];
                                    break;
                                default:
                                    return;
                            }
                            break;
                        case 1:
                            switch (newSideIndex)
                            {
                                case 0:
                                    result = null;
                                    break;
                                case 1:
                                    result = null;
                                    break;
                                case 2:
                                    result = moulding.TopInside[2];
                                    break;
                                case 3:
                                    result = moulding.TopInside[1];
                                    break;
                                default:
                                    return;
                            }
                            break;
                        case 2:
                            switch (newSideIndex)
                            {
                                case 0:
                                    result = moulding.TopInside[0];
                                    break;
                                case 1:
                                    result = moulding.TopInside[2];
                                    break;
                                case 2:
                                    result = null;
                                    break;
                                case 3:
                                    result = null;
                                    break;
                                default:
                                    return;
                            }
                            break;
                        case 3:
                            switch (newSideIndex)
                            {
                                case 0:
                                    result = moulding.TopInside[3];
                                    break;
                                case 1:
                                    result = moulding.TopInside[1];
                                    break;
                                case 2:
                                    result = null;
                                    break;
                                case 3:
                                    result = null;
                                    break;
                                default:
                                    return;
                            }
                            break;
                        default:
                            return;
                    }
                    if (result == null)
                        return;
                    newtype = result;
                }
                // Attachment rules are checked against the final type, so an inside corner is
                // tested too.
                if (!ServerManager.HasNeededAttachmentsWhenPlaced(blockHit.PositionBuild, newtype))
                    return;
                // One item is taken only when the change succeeds.
                if (ServerManager.TryChangeBlock(blockHit.PositionBuild, selected, newtype, player, ESetBlockFlags.DefaultAudio) == EServerChangeBlockResult.Success)
                    player.Inventory.TryRemove(click.TypeSelected, 1, -1, true);
                // Corner checks run whatever the result of the change. forward points away from
                // the clicked face, and both horizontal perpendiculars are tried as side; for
                // example, an xPlus hit uses forward (−1,0,0) with sides ±z.
                switch (blockHit.SideHit)
                {
                    case VoxelSide.xPlus:
                        CheckOutsideCornerAdd(new Welremex.Vector3Int(-1, 0, 0), new Welremex.Vector3Int(0, 0, 1));
                        CheckOutsideCornerAdd(new Welremex.Vector3Int(-1, 0, 0), new Welremex.Vector3Int(0, 0, -1));
                        break;
                    case VoxelSide.xMin:
                        CheckOutsideCornerAdd(new Welremex.Vector3Int(1, 0, 0), new Welremex.Vector3Int(0, 0, 1));
                        CheckOutsideCornerAdd(new Welremex.Vector3Int(1, 0, 0), new Welremex.Vector3Int(0, 0, -1));
                        break;
                    case VoxelSide.zPlus:
                        CheckOutsideCornerAdd(new Welremex.Vector3Int(0, 0, -1), new Welremex.Vector3Int(-1, 0, 0));
                        CheckOutsideCornerAdd(new Welremex.Vector3Int(0, 0, -1), new Welremex.Vector3Int(1, 0, 0));
                        break;
                    case VoxelSide.zMin:
                        CheckOutsideCornerAdd(new Welremex.Vector3Int(0, 0, 1), new Welremex.Vector3Int(-1, 0, 0));
                        CheckOutsideCornerAdd(new Welremex.Vector3Int(0, 0, 1), new Welremex.Vector3Int(1, 0, 0));
                        break;
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// Registered for the outside-corner types only. When a horizontal neighbour of a corner
        /// stops being a moulding piece, the corner is turned into air if none of its four
        /// horizontal neighbours is a moulding piece any more.
        /// </summary>
        [BlockEntityAutoLoader]
        public class MouldingCornerRemover : IMultiBlockEntityMapping, IEntityManager, IUpdatedAdjacentType
        {
            /// <summary>
            /// Every rotation of every piece kind across all mouldings, used for the neighbour
            /// tests.
            /// </summary>
            private HashSet<ItemTypes.ItemType> MouldTypes;
            private HashSet<ItemTypes.ItemType> MouldTypesCorner;
            public MouldingCornerRemover()
            {
                // Built once from the table, so the table must already be filled, and mouldings
                // registered later are not seen.
                MouldTypes = MouldingPlacement.Instance.SmartMouldings.Values.SelectMany(mold => mold.TopInside.Concat(mold.TopOutside).Concat(mold.TopSide)).ToHashSet();
                MouldTypesCorner = MouldingPlacement.Instance.SmartMouldings.Values.SelectMany(mold => mold.TopOutside).ToHashSet();
            }
            public IEnumerable<ItemTypes.ItemType> TypesToRegister => MouldTypesCorner;
            public void OnUpdateAdjacent(AdjacentUpdateData data)
            {
                // Changes above or below the corner are ignored; only horizontal neighbours count.
                if (data.UpdatePositionOffset.y != 0)
                    return;
                // Only a change that turns a moulding piece into something else can orphan the
                // corner.
                if (!MouldTypes.Contains(data.OldType))
                    return;
                if (MouldTypes.Contains(data.NewType))
                    return;
                var pos = data.UpdatePosition;
                // Any neighbour that is still a moulding keeps the corner; a position whose type
                // cannot be read counts as no moulding.
                if (World.TryGetTypeAt(pos.Add(1, 0, 0), out ItemTypes.ItemType check) && MouldTypes.Contains(check))
                    return;
                if (World.TryGetTypeAt(pos.Add(-1, 0, 0), out check) && MouldTypes.Contains(check))
                    return;
                if (World.TryGetTypeAt(pos.Add(0, 0, 1), out check) && MouldTypes.Contains(check))
                    return;
                if (World.TryGetTypeAt(pos.Add(0, 0, -1), out check) && MouldTypes.Contains(check))
                    return;
                // The corner is removed under the same request origin as the change that set this
                // off.
                ServerManager.TryChangeBlock(pos, data.UpdatePositionType, BlockTypes.BuiltinBlocks.Types.air, data.RequestOrigin, ESetBlockFlags.Default);
            }
        }
    }
}
