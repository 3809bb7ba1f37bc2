/*
 * Reads smart_sign behaviour data once item types are defined, mapping each sign item to separate
 * side, bottom and top variants. On a right-click with such an item, the variant is chosen by the
 * face that was hit. The sign is placed only when the target position is free, its attachments are
 * met and the player holds the item, and one item is taken only after the block change succeeds.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welremex;
using Shared;

namespace BlockEntities.Implementations
{
	/// <summary>
	/// Adds support for automatically rotating signs based on what side the user clicked.
	/// </summary>
	public class SignPlacement : ModLoaderInterfaces.IAfterItemTypesDefined, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnPlayerClicked
	{
		public struct SignType
		{
			public ItemTypes.ItemType Side;
			public ItemTypes.ItemType Bottom;
			public ItemTypes.ItemType Top;

			public SignType(ItemTypes.ItemType side, ItemTypes.ItemType bottom, ItemTypes.ItemType top)
			{
				Side = side;
				Bottom = bottom;
				Top = top;
			}
		}
		
		/// <summary>
		/// Keyed by the held item type; filled by AfterItemTypesDefined and read on every click.
		/// </summary>
		public Dictionary<ItemTypes.ItemType, SignType> SmartSigns = new Dictionary<ItemTypes.ItemType, SignType>();

		[ModLoader.ModCallbackAttribute("process_smart_signs")]
		public void AfterItemTypesDefined()
		{
			foreach (ItemTypes.ItemType type in ItemTypes.NotableTypes)
			{
				if (!type.HasBehaviour("smart_sign", out JObject jsonObj))
				{
					continue;
				}

				// An exception while reading the three names or resolving their types is logged
				// and only this sign is skipped; the remaining types are still processed.
				try
				{
					ItemTypes.ItemType sideType = ItemTypes.GetType(jsonObj["side_type"].Value<string>());
					ItemTypes.ItemType bottomType = ItemTypes.GetType(jsonObj["bottom_type"].Value<string>());
					ItemTypes.ItemType topType = ItemTypes.GetType(jsonObj["top_type"].Value<string>());

					// Assigning by index means a type seen twice keeps its last definition.
					SmartSigns[type] = new SignType(sideType, bottomType, topType);
				}
				catch (Exception e)
				{
					Welremex.Log.WriteException($"Exception parsing smart_signs on type {type.Name}:", e);
				}
			}
		}

		[ModLoader.ModCallbackAttribute("use_smart_sign")]
		public void OnPlayerClicked(Players.Player player, PlayerClickedData click)
		{
			// Ignores clicks another handler already consumed, hits on anything but a block, and
			// non-right clicks.
			if (click.ConsumedType != 0)
			{
				return;
			}

			if (click.HitType != PlayerClickedData.EHitType.Block)
			{
				return;
			}

			if (click.ClickType != PlayerClickedData.EClickType.Right)
			{
				return;
			}

			if (!SmartSigns.TryGetValue(ItemTypes.GetType(click.TypeSelected), out SignType signType))
			{
				return;
			}

			// The click is marked consumed as soon as the held item is a known smart sign, so it
			// stays claimed even when a later check returns without placing.
			click.ConsumedType = PlayerClickedData.EConsumedType.ChangedBlock;
			
			var voxelHit = click.GetVoxelHit();

			if (!World.TryGetTypeAt(voxelHit.PositionBuild, out ItemTypes.ItemType typeHit))
			{
				return;
			}

			// Only a target whose type has item index 0 accepts the sign.
			if (typeHit.ItemIndex != 0)
			{
				return;
			}

			ItemTypes.ItemType placeType;
			// The top face gets the bottom variant and the underside gets the top variant, each
			// turned by the rotation tool's direction and left unrotated for any other direction.
			// A side face gets the side variant rotated to that face; hitting xPlus, for example,
			// yields Side.RotatedXPlus. Any other face places nothing.
			switch (voxelHit.SideHit)
			{
				case VoxelSide.yPlus:
					placeType = signType.Bottom;
					switch (click.RotationTool)
					{
						case VoxelSide.xPlus:
							placeType = ItemTypes.GetType(placeType.RotatedXPlus);
							break;
						case VoxelSide.xMin:
							placeType = ItemTypes.GetType(placeType.RotatedXMinus);
							break;
						case VoxelSide.zPlus:
							placeType = ItemTypes.GetType(placeType.RotatedZPlus);
							break;
						case VoxelSide.zMin:
							placeType = ItemTypes.GetType(placeType.RotatedZMinus);
							break;
					}
					break;
				case VoxelSide.xPlus:
					placeType = ItemTypes.GetType(signType.Side.RotatedXPlus);
					break;
				case VoxelSide.xMin:
					placeType = ItemTypes.GetType(signType.Side.RotatedXMinus);
					break;
				case VoxelSide.zPlus:
					placeType = ItemTypes.GetType(signType.Side.RotatedZPlus);
					break;
				case VoxelSide.zMin:
					placeType = ItemTypes.GetType(signType.Side.RotatedZMinus);
					break;
				case VoxelSide.yMin:
					placeType = signType.Top;
					switch (click.RotationTool)
					{
						case VoxelSide.xPlus:
							placeType = ItemTypes.GetType(placeType.RotatedXPlus);
							break;
						case VoxelSide.xMin:
							placeType = ItemTypes.GetType(placeType.RotatedXMinus);
							break;
						case VoxelSide.zPlus:
							placeType = ItemTypes.GetType(placeType.RotatedZPlus);
							break;
						case VoxelSide.zMin:
							placeType = ItemTypes.GetType(placeType.RotatedZMinus);
							break;
					}
					break;
				default:
					return;
			}

			if (!ServerManager.HasNeededAttachmentsWhenPlaced(voxelHit.PositionBuild, placeType))
			{
				return;
			}

			// The item is checked last, just before the change, and is removed only when
			// TryChangeBlock reports Success.
			if (player.Inventory.GetAmount(click.TypeSelected) <= 0)
			{
				return;
			}

			if (ServerManager.TryChangeBlock(voxelHit.PositionBuild, typeHit, placeType, player, ESetBlockFlags.DefaultAudio) == EServerChangeBlockResult.Success)
			{
				player.Inventory.TryRemove(click.TypeSelected, 1, -1, true);
			}
		}
	}
}
