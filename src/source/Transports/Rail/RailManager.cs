/*
 * Finds rail block types among all item types, answers lookups about them, and spawns a rail
 * vehicle when a player right-clicks a gateway block. AfterItemTypesDefined scans for items with a
 * "rail" behaviour and splits them into shaft and gateway arrays, whose indices line up with
 * parallel config arrays. Filter names become small sequential IDs, so configs compare by number.
 * The lookup methods scan those arrays, so that pass must have run first. GatewayConfig and
 * ShaftConfig turn a travel direction into the list of exits a vehicle may take next, with the way
 * it came from masked out.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using Shared;
using Unity.Mathematics;
using UnityEngine;

namespace Transport.Rail
{
	/// <summary>
	/// The constructor stores itself in Instance, so the most recently constructed manager is the
	/// one the rail settings parser writes into.
	/// </summary>
	public class RailManager: ModLoaderInterfaces.IOnPlayerClicked,
			   ModLoaderInterfaces.IModCallbackConsumer,
			   ModLoaderInterfaces.IAfterItemTypesDefined
	{
		public static RailManager Instance { get; set; }
		/// <summary>
		/// Rail settings by ID. TransportManager.ParseRailType fills it, and clicking a gateway
		/// reads it.
		/// </summary>
		public Dictionary<string, RailSettings> ElevatorSettingsLUT = new Dictionary<string, RailSettings>();

		/// <summary>
		/// GatewayTypes[i] is described by GatewayConfigs[i]; ShaftTypes and ShaftConfigs are
		/// paired the same way.
		/// </summary>
		public ItemTypes.ItemType[] GatewayTypes { get; set; }
		public GatewayConfig[] GatewayConfigs { get; set; }
		public Dictionary<string, GatewayFilterID> GatewayFilterLUT { get; set; }

		public ItemTypes.ItemType[] ShaftTypes { get; set; }
		public ShaftConfig[] ShaftConfigs { get; set; }
		public Dictionary<string, ShaftFilterID> ShaftFilterLUT { get; set; }

		public RailManager()
		{
			Instance = this;
		}
		public bool IsGatewayType(ItemTypes.ItemType shaftType, GatewayFilterID gatewayFilter)
		{
			return IsGatewayType(shaftType, gatewayFilter, out _);
		}
		/// <summary>
		/// Several gateway entries may share one item type; the first whose gateway filter value
		/// matches is returned. With no match, foundGateway is default.
		/// </summary>
		public bool IsGatewayType(ItemTypes.ItemType shaftType, GatewayFilterID gatewayFilter, out GatewayConfig foundGateway)
		{
			for (int i = 0; i < GatewayTypes.Length; i++)
			{
				if(GatewayTypes[i] == shaftType)
				{
					if(GatewayConfigs[i].GatewayFilter.Value == gatewayFilter.Value)
					{
						foundGateway = GatewayConfigs[i];
						return true;
					}
				}
			}
			foundGateway = default;
			return false;
		}

		/// <summary>
		/// True for any item in either the shaft or the gateway array, whatever its filters.
		/// </summary>
		public bool IsRailType(ItemTypes.ItemType railType)
		{
			for (int i = 0; i < ShaftTypes.Length; i++)
			{
				if (ShaftTypes[i] == railType)
				{
					return true;
				}
			}
			for (int i = 0; i < GatewayTypes.Length; i++)
			{
				if (GatewayTypes[i] == railType)
				{
					return true;
				}
			}
			return false;
		}


		/// <summary>
		/// Only the first shaft entry with this item type is checked. A filter mismatch returns
		/// false at once instead of looking at later entries.
		/// </summary>
		public bool IsShaftType(ItemTypes.ItemType shaftType, ShaftFilterID requiredShaftType, out ShaftConfig foundShaft)
		{
			foundShaft = default;
			for (int i = 0; i < ShaftTypes.Length; i++)
			{
				if (ShaftTypes[i] != shaftType)
					continue;
				if (ShaftConfigs[i].FilterID.Value == requiredShaftType.Value)
				{
					foundShaft = ShaftConfigs[i];
					return true;
				}
				else
				{
					return false;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the first gateway entry for the type and ignores filters entirely.
		/// </summary>
		public bool TryGetGatewayConfig(ItemTypes.ItemType type, out GatewayConfig config)
		{
			for (int i = 0; i < GatewayTypes.Length; i++)
			{
				if (GatewayTypes[i] == type)
				{
					config = GatewayConfigs[i];
					return true;
				}	
			}
			config = default;
			return false;
		}


		[ModLoader.ModCallback("parse_railtypes")]
		[ModLoader.ModCallbackProvidesFor("welremex.server.completeloadmiscworld")]
		public void AfterItemTypesDefined()
		{
			List<ItemTypes.ItemType> gateways = new List<ItemTypes.ItemType>();
			List<ItemTypes.ItemType> shafts = new List<ItemTypes.ItemType>();

			foreach (ItemTypes.ItemType item in ItemTypes._TypeByUShort.Values)
			{
				if (item.HasBehaviour("rail", out JObject jobj))
				{
					// Items whose rail "type" is neither "gateway" nor "shaft" are ignored.
					switch (jobj.Value<string>("type"))
					{
						case "gateway":
							gateways.Add(item);
							break;
						case "shaft":
							shafts.Add(item);
							break;
					}
				}
			}

			ShaftConfigs = new ShaftConfig[shafts.Count];
			ShaftTypes = shafts.ToArray();
			// Filter IDs are handed out in order of first appearance. Three shafts with filters
			// "a", "b", "a" get values 0, 1, 0.
			ShaftFilterLUT = new Dictionary<string, ShaftFilterID>();
			for (int i = 0; i < shafts.Count; i++)
			{
				try
				{
					// Any failure here, such as a missing shaftFilter key (a null dictionary key
					// throws) or an unknown direction name, is logged. That slot is then left at
					// default(ShaftConfig), while the item stays in ShaftTypes.
					shafts[i].HasBehaviour("rail", out JObject shaftJObj);
					string shaftFilter = shaftJObj.Value<string>("shaftFilter");
					// A missing "exits" or "exitsUp" falls back to None, but a present, unknown
					// name makes Enum.Parse throw.
					ERailDirection direction = (ERailDirection)System.Enum.Parse(typeof(ERailDirection), shaftJObj.Value<string>("exits") ?? ERailDirection.None.ToString());
					ERailDirection directionUp = (ERailDirection)System.Enum.Parse(typeof(ERailDirection), shaftJObj.Value<string>("exitsUp") ?? ERailDirection.None.ToString());
					if (!ShaftFilterLUT.TryGetValue(shaftFilter, out ShaftFilterID id))
					{
						id = new ShaftFilterID()
						{
							Value = ShaftFilterLUT.Count
						};
						ShaftFilterLUT.Add(shaftFilter, id);
					}
					ShaftConfigs[i] = new ShaftConfig(id, direction, directionUp);
				}
				catch (System.Exception e)
				{
					Log.WriteException("Exception in registering shaftType as shaft: " + shafts[i].Name, e);
				}
			}

			GatewayTypes = gateways.ToArray();
			GatewayFilterLUT = new Dictionary<string, GatewayFilterID>();
			GatewayConfigs = new GatewayConfig[gateways.Count];
			for (int i = 0; i < gateways.Count; i++)
			{
				try
				{
					ItemTypes.ItemType item = gateways[i];
					item.HasBehaviour("rail", out JObject itemObj);
					string shaftFilter = itemObj.Value<string>("shaftFilter");
					string gatewayFilter = itemObj.Value<string>("gatewayFilter");
					string vehicleSetting = itemObj.Value<string>("vehicleSettingsID");
					// Unlike the shaft exits, "direction" has no fallback. If it is missing,
					// Enum.Parse throws, and the gateway is logged and left at its default config
					// while staying in GatewayTypes.
					ERailDirection direction = (ERailDirection)System.Enum.Parse(typeof(ERailDirection), itemObj.Value<string>("direction"));

					// Shafts are registered first so gateways can resolve their shaftFilter here.
					// An unknown name is logged, the default ID is used, and the gateway is still
					// registered.
					if (!ShaftFilterLUT.TryGetValue(shaftFilter, out ShaftFilterID shaftFilterID))
					{
						Log.WriteError("Gateway " + item.Name + " wants shaft type " + shaftFilter + " but that isn't registered");
						shaftFilterID = default;
					}

					// Gateway filter IDs are numbered the same way as shaft filter IDs, in a
					// sequence of their own.
					if (!GatewayFilterLUT.TryGetValue(gatewayFilter, out GatewayFilterID gatewayFilterID))
					{
						gatewayFilterID = new GatewayFilterID()
						{
							Value = GatewayFilterLUT.Count
						};
						GatewayFilterLUT.Add(gatewayFilter, gatewayFilterID);
					}
					GatewayConfigs[i] = new GatewayConfig()
					{
						GatewayFilter = gatewayFilterID,
						ShaftFilter = shaftFilterID,
						Direction = direction,
						VehicleSettingsID = vehicleSetting
					};
				}
				catch (System.Exception e)
				{
					Log.WriteException("Exception in registering gatewayType as gateway: " + gateways[i].Name, e);
				}
			}
		}

		public void OnPlayerClicked(Players.Player player, PlayerClickedData click)
		{
			// Only unconsumed right clicks are handled. Misses, NPC hits and vehicle mesh hits
			// return early; block hits and any other hit type go on.
			if (click.ClickType != PlayerClickedData.EClickType.Right || click.ConsumedType != PlayerClickedData.EConsumedType.Reserved)
				return;
			switch (click.HitType)
			{
				case PlayerClickedData.EHitType.Missed:
				case PlayerClickedData.EHitType.NPC:
				case PlayerClickedData.EHitType.ControlledMesh:
					return;
				case PlayerClickedData.EHitType.Block:
				default:
					PlayerClickedData.VoxelHit hit = click.GetVoxelHit();
					ItemTypes.ItemType type = ItemTypes.GetType(hit.TypeHit);
					if (!TryGetGatewayConfig(type, out GatewayConfig config))
						return;
					// The click is marked consumed as soon as the block is a gateway, before the
					// settings lookup. A gateway with an unknown VehicleSettingsID therefore still
					// takes the click but spawns nothing.
					click.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
					Welremex.Vector3Int blockPos = hit.BlockHit;
					if (!ElevatorSettingsLUT.TryGetValue(config.VehicleSettingsID, out RailSettings settings))
						return;
					// Each click makes a fresh mesh ID. The transport is created at the clicked
					// block, an update is forced out at once, and then the clicking player is
					// attached to the vehicle.
					MeshedObjects.MeshedVehicleDescription vehicle = RailTransport.CreateVehicleDescription(MeshedObjects.MeshedObjectID.GetNew(), settings);
					RailTransport vehicleTransport = RailTransport.CreateElevator(blockPos, vehicle, config.Direction, type, player, settings);
					vehicleTransport.ForceSendUpdate();
					MeshedObjects.MeshedObjectManager.Attach(player, vehicle);
					return;
			}
		}
	}

	public struct GatewayConfig
	{
		public GatewayFilterID GatewayFilter;
		public ShaftFilterID ShaftFilter;
		public ERailDirection Direction;
		public string VehicleSettingsID;

		/// <summary>
		/// True when the gateway's Direction and the given direction share any X bits or any Z
		/// bits. Forward versus back on that axis does not matter.
		/// </summary>
		public bool MatchesDirHorizontal(ERailDirection direction)
		{
			if ((Direction & ERailDirection.X) != ERailDirection.None)
			{
				if ((direction & ERailDirection.X) != 0)
				{
					return true;
				}
			}
			if ((Direction & ERailDirection.Z) != ERailDirection.None)
			{
				if ((direction & ERailDirection.Z) != 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Clears the list, masks out the direction opposite to travel, and lists the gateway's
		/// remaining horizontal directions; it returns how many there are. When travelling
		/// ZForward, ZBack is masked out, so a gateway whose Direction is only ZBack yields 0
		/// exits. A travel direction without a single horizontal flag masks nothing out.
		/// </summary>
		public int GetPotentialExits(ERailDirection direction, ref StructList<ERailDirection> allowedDirections)
		{
			ERailDirection horizontalDir = direction & ERailDirection.HorizontalMask;
			allowedDirections.ClearBlittables();
			ERailDirection oppositeDir;
			switch (horizontalDir)
			{
				case ERailDirection.ZForward:
					oppositeDir = ERailDirection.ZBack; break;
				case ERailDirection.ZBack:
					oppositeDir = ERailDirection.ZForward; break;
				case ERailDirection.XForward:
					oppositeDir = ERailDirection.XBack; break;
				case ERailDirection.XBack:
					oppositeDir = ERailDirection.XForward; break;
				default:
					oppositeDir = ERailDirection.None; break;
			}
			ERailDirection mask = ERailDirection.HorizontalMask & ~oppositeDir;
			FillAllowedFlags(Direction & mask, ref allowedDirections);
			return allowedDirections.Count;
		}

		/// <summary>
		/// A single flag is added as it is. A combination is split into XForward, XBack, ZForward
		/// and ZBack, in that order, and any other bits are dropped.
		/// </summary>
		internal static void FillAllowedFlags(ERailDirection dir, ref StructList<ERailDirection> allowedDirections)
		{
			if (dir == ERailDirection.None)
				return;

			int count = math.countbits((uint)dir);
			if (count == 1)
			{
				allowedDirections.Add(dir);
				return;
			}

			if ((dir & ERailDirection.XForward) != ERailDirection.None)
			{
				allowedDirections.Add(ERailDirection.XForward);
			}

			if ((dir & ERailDirection.XBack) != ERailDirection.None)
			{
				allowedDirections.Add(ERailDirection.XBack);
			}

			if ((dir & ERailDirection.ZForward) != ERailDirection.None)
			{
				allowedDirections.Add(ERailDirection.ZForward);
			}

			if ((dir & ERailDirection.ZBack) != ERailDirection.None)
			{
				allowedDirections.Add(ERailDirection.ZBack);
			}
		}
	}
	
	public struct ShaftConfig
	{
		public ShaftFilterID FilterID;
		public ERailDirection RailOpeningMaskHorizontal;
		public ERailDirection RailOpeningMaskUp;

		/// <summary>
		/// True when the shaft opens at least one way, horizontally or upward.
		/// </summary>
		public bool IsValid => RailOpeningMaskHorizontal != ERailDirection.None || RailOpeningMaskUp != ERailDirection.None;

		public ShaftConfig(ShaftFilterID filterID, ERailDirection railOpeningMask, ERailDirection railOpeningMaskUp)
		{
			FilterID = filterID;
			RailOpeningMaskHorizontal = railOpeningMask;
			RailOpeningMaskUp = railOpeningMaskUp;
		}

		public bool MatchesDirHorizontal(ERailDirection direction)
		{
			return (RailOpeningMaskHorizontal & direction) != ERailDirection.None;
		}

		public bool MatchesDirUp(ERailDirection direction)
		{
			return (RailOpeningMaskUp & direction) != ERailDirection.None;
		}

		/// <summary>
		/// Uses the same opposite-direction masking as GetPotentialExits but only reports whether
		/// any exit remains. Upward openings count through their horizontal bits.
		/// </summary>
		public bool HasPotentialExits(ERailDirection direction)
		{
			ERailDirection horizontalDir = direction & ERailDirection.HorizontalMask;
			ERailDirection oppositeDir;
			switch (horizontalDir)
			{
				case ERailDirection.ZForward:
					oppositeDir = ERailDirection.ZBack; break;
				case ERailDirection.ZBack:
					oppositeDir = ERailDirection.ZForward; break;
				case ERailDirection.XForward:
					oppositeDir = ERailDirection.XBack; break;
				case ERailDirection.XBack:
					oppositeDir = ERailDirection.XForward; break;
				default:
					oppositeDir = ERailDirection.None; break;
			}
			ERailDirection mask = ERailDirection.HorizontalMask & ~oppositeDir;
			return ((RailOpeningMaskHorizontal | RailOpeningMaskUp) & mask) != ERailDirection.None;
		}

		/// <summary>
		/// The Up bit of the travel direction decides the order. Going up, upward exits (tagged
		/// with Up) come before horizontal ones; otherwise horizontal exits come first. When
		/// travelling XForward, a shaft opening only XBack yields 0 exits.
		/// </summary>
		public int GetPotentialExits(ERailDirection direction, ref StructList<ERailDirection> allowedDirections)
		{
			bool going_up = (direction & ERailDirection.Up) != ERailDirection.None;
			ERailDirection horizontalDir = direction & ERailDirection.HorizontalMask;
			allowedDirections.ClearBlittables();
			ERailDirection oppositeDir;
			switch (horizontalDir)
			{
				case ERailDirection.ZForward:
					oppositeDir = ERailDirection.ZBack; break;
				case ERailDirection.ZBack:
					oppositeDir = ERailDirection.ZForward; break;
				case ERailDirection.XForward:
					oppositeDir = ERailDirection.XBack; break;
				case ERailDirection.XBack:
					oppositeDir = ERailDirection.XForward; break;
				default:
					oppositeDir = ERailDirection.None; break;
			}
			ERailDirection mask = ERailDirection.HorizontalMask & ~oppositeDir;
			if (going_up)
			{
				FillAllowedFlags(RailOpeningMaskUp & mask, ref allowedDirections, ERailDirection.Up);
			}
			FillAllowedFlags(RailOpeningMaskHorizontal & mask, ref allowedDirections, ERailDirection.None);
			if (!going_up)
			{
				FillAllowedFlags(RailOpeningMaskUp & mask, ref allowedDirections, ERailDirection.Up);
			}
			return allowedDirections.Count;
		}

		/// <summary>
		/// Same splitting as GatewayConfig.FillAllowedFlags, except extraFlag is ORed onto every
		/// entry so upward exits keep their Up bit.
		/// </summary>
		internal static void FillAllowedFlags(ERailDirection dir, ref StructList<ERailDirection> allowedDirections, ERailDirection extraFlag)
		{
			if (dir == ERailDirection.None)
				return;

			int count = math.countbits((uint)dir);
			if (count == 1)
			{
				allowedDirections.Add(dir | extraFlag);
				return;
			}

			if ((dir & ERailDirection.XForward) != ERailDirection.None)
			{
				allowedDirections.Add(ERailDirection.XForward | extraFlag);
			}

			if ((dir & ERailDirection.XBack) != ERailDirection.None)
			{
				allowedDirections.Add(ERailDirection.XBack | extraFlag);
			}

			if ((dir & ERailDirection.ZForward) != ERailDirection.None)
			{
				allowedDirections.Add(ERailDirection.ZForward | extraFlag);
			}

			if ((dir & ERailDirection.ZBack) != ERailDirection.None)
			{
				allowedDirections.Add(ERailDirection.ZBack | extraFlag);
			}
		}
	}
}
