/*
 * Server side of network menus. A popup request names a menu identifier; for known identifiers the
 * matching mod callback fills an empty NetworkMenu, which is then sent to the player. Tooltip
 * requests are built the same way through OnConstructTooltipUI. UI actions sent back by a client
 * are decoded into callback data objects and passed to the matching callback. Every message sent
 * starts with SetNetworkUI, followed by an ENetworkUIKind byte that tells the client whether a
 * popup or a tooltip follows.
 */
using Newtonsoft.Json.Linq;
using Shared;
using Shared.Networking;
using Welremex;
using static Players;

namespace NetworkUI
{
	public static class NetworkMenuManager
	{
		/// <summary>
		/// Menu identifiers that clients send in RequestNetworkUI and that are written into
		/// NetworkMenu.Identifier.
		/// </summary>
		public const string COLONY_MANAGE_JOBS = "colonymanagement.managejobs";
		public const string COLONY_DIPLOMACY = "colonymanagement.diplomacy";
		public const string COLONY_OWNER_MANAGEMENT = "colonymanagement.owners";
		public const string BANNER_PLACEMENT = "bannerplacement";
		public const string COLONY_START_SETTINGS = "colonystartsettings";
		public const string OUTPOST_START_SETTINGS = "outpoststartsettings";
		public const string POINT_UPGRADES = "pointupgrades";
		/// <summary>
		/// Used only for tooltips built by RequestTooltip; RequestNetworkUI treats it as unknown.
		/// </summary>
		public const string TOOLTIP = "tooltip";

		/// <summary>
		/// Second byte of every SetNetworkUI message; it selects how the client reads the rest.
		/// </summary>
		enum ENetworkUIKind : byte
		{
			Popup,
			Tooltip
		}

		public static void SendServerPopup(Player player, NetworkMenu menu)
		{
			// The message type, the Popup kind and the serialized menu are written in that order
			// into a builder from ByteBuilder.Get, which the using block disposes.
			using (ByteBuilder b = ByteBuilder.Get())
			{
				b.Write(ClientMessageType.SetNetworkUI);
				b.Write((byte)ENetworkUIKind.Popup);
				menu.Serialize(b);
				NetworkWrapper.Send(b, player);
			}
		}

		/// <summary>
		/// Server-initiated path: builds the job-management menu for the given colony and sends it
		/// without a client request.
		/// </summary>
		public static void SendColonyManageJobsUI(Player player, Colony colony)
		{
			NetworkMenu menu = new NetworkMenu();
			menu.Identifier = COLONY_MANAGE_JOBS;
			ModLoader.Callbacks.OnConstructColonyManageJobsUI.Invoke(player, menu, colony);
			SendServerPopup(player, menu);
		}

		public static void RequestNetworkUI(ByteReader data, Player player)
		{
			string identifier = data.ReadString();
			NetworkMenu menu = new NetworkMenu();
			menu.Identifier = identifier;
			Colony colony = player.ActiveColony;
			// Each case fills the same empty menu; cases that return skip sending entirely.
			switch (identifier)
			{
				case COLONY_MANAGE_JOBS:
					// Colony menus need an active colony; without one the request is dropped and
					// nothing is sent.
					if (colony == null)
					{
						return;
					}
					ModLoader.Callbacks.OnConstructColonyManageJobsUI.Invoke(player, menu, colony);
					break;
				case COLONY_DIPLOMACY:
					if (colony == null)
					{
						return;
					}
					ModLoader.Callbacks.OnConstructDiplomacyUI.Invoke(player, menu, colony);
					break;
				case COLONY_OWNER_MANAGEMENT:
					ModLoader.Callbacks.OnConstructColonyOwnerManagementUI.Invoke(player, menu);
					break;
				case BANNER_PLACEMENT:
					ModLoader.Callbacks.OnConstructBannerPlacementUI.Invoke(player, menu);
					break;
				case COLONY_START_SETTINGS:
					ModLoader.Callbacks.OnConstructColonyStartSettingsUI.Invoke(player, menu);
					break;
				case OUTPOST_START_SETTINGS:
					ModLoader.Callbacks.OnConstructOutpostStartSettingsUI.Invoke(player, menu);
					break;
				case POINT_UPGRADES:
					ModLoader.Callbacks.OnConstructPointUpgradesMenu.Invoke(player, menu);
					break;
				default:
					// Unknown identifiers are logged and get no reply.
					Log.WriteWarning("Player {0} requested unknown network UI {1}", player, identifier);
					return;
			}
			SendServerPopup(player, menu);
		}

		public static void RequestTooltip(ByteReader data, Player player)
		{
			// The read order is fixed by the client message: hover type, optional key, hovered
			// item, then menu version.
			ETooltipHoverType hoverType = (ETooltipHoverType)(byte)data.ReadVariableInt();
			string hoverKey = data.ReadOptionalString();
			ushort hoverItem = data.ReadVariableUShort();
			NetworkMenu menu = new NetworkMenu();
			menu.Identifier = TOOLTIP;
			menu.IsInteractive = false;
			// The client's version is copied into the menu and sent back with the tooltip.
			menu.Version = data.ReadVariableInt();
			ConstructTooltipUIData tooltip = new ConstructTooltipUIData(menu, hoverType, hoverItem, hoverKey);
			ModLoader.Callbacks.OnConstructTooltipUI.Invoke(player, tooltip);
			using (ByteBuilder b = ByteBuilder.Get())
			{
				b.Write(ClientMessageType.SetNetworkUI);
				b.Write((byte)ENetworkUIKind.Tooltip);
				// The tooltip data object is serialized rather than the bare menu.
				tooltip.Serialize(b);
				NetworkWrapper.Send(b, player);
			}
		}

		public static void ReceivePlayerNetworkUIAction(ByteReader data, Player player)
		{
			// The first byte picks the action; each case then reads its own fields in order.
			ENetworkUIActionType actionType = (ENetworkUIActionType)data.ReadU8();
			switch (actionType)
			{
				case ENetworkUIActionType.ButtonCallback:
					{
						ButtonPressCallbackData callbackData = new ButtonPressCallbackData();
						callbackData.Player = player;
						callbackData.ButtonIdentifier = data.ReadString();
						// The as cast yields null when the storage token is not a JSON object.
						callbackData.Storage = JSONHelper.DeserializeToToken(data) as JObject;
						// Button payloads use the same flag-then-token layout as
						// SliderInt.SliderPayload.
						callbackData.ButtonPayload = ReadOptionalToken(data);
						ModLoader.Callbacks.OnPlayerPushedNetworkUIButton.Invoke(callbackData);
					}
					break;
				case ENetworkUIActionType.InputFieldCallback:
					{
						InputfieldEditCallbackData callbackData = new InputfieldEditCallbackData();
						callbackData.Player = player;
						callbackData.InputfieldIdentifier = data.ReadString();
						callbackData.Storage = JSONHelper.DeserializeToToken(data) as JObject;
						ModLoader.Callbacks.OnPlayerEditedNetworkInputfield.Invoke(callbackData);
					}
					break;
				case ENetworkUIActionType.SliderIntCallback:
					{
						SliderIntEditCallbackData callbackData = new SliderIntEditCallbackData();
						callbackData.Player = player;
						callbackData.SliderIdentifier = data.ReadString();
						callbackData.Value = data.ReadVariableInt();
						callbackData.Payload = ReadOptionalToken(data);
						ModLoader.Callbacks.OnPlayerEditedNetworkSliderInt.Invoke(callbackData);
					}
					break;
				default:
					// Unknown action types are logged, and the rest of the message is left unread.
					Log.WriteWarning("Player {0} sent unknown network UI action {1}", player, actionType);
					break;
			}
		}

		static JToken ReadOptionalToken(ByteReader data)
		{
			// Reads a bool presence flag, then a token only when the flag is true; otherwise
			// returns null.
			return data.ReadBool() ? JSONHelper.DeserializeToToken(data) : null;
		}
	}
}
