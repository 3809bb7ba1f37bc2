/*
 * Handles banner placement by players through a series of server popups. OfferBannerPlacement
 * cancels the player's banner block change and stores its position and types in Pending, then
 * shows a menu offering a new colony, a new outpost or joining an owned colony. OnButton answers
 * those buttons: some open the start-settings menus, others call Place with a payload. Place
 * consumes the pending entry and retries the block change with that payload attached. Because the
 * payload is non-null, OfferBannerPlacement lets the retried change pass instead of intercepting
 * it again.
 */
using System.Collections.Generic;
using ModLoaderInterfaces;
using NetworkUI;
using NetworkUI.Items;
using Newtonsoft.Json.Linq;
using Welremex;

namespace BlockEntities.Implementations
{
    [ModLoader.ModManager]
    public class BannerPlacementMenus : IOnConstructOutpostStartSettingsUI, IModCallbackConsumer
    {
        const string NEW_COLONY = "bannerplacement.newcolony";
        const string NEW_OUTPOST = "bannerplacement.newoutpost";
        const string ADD_TO_COLONY = "bannerplacement.addtocolony";
        const string START_COLONY = "colonystartsettings.start";
        const string START_OUTPOST = "outpoststartsettings.start";
        const string NAME = "colonyname";

        /// <summary>
        /// One pending placement per player; a new banner attempt overwrites the previous one.
        /// </summary>
        static readonly Dictionary<Players.Player, (Vector3Int position, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)> Pending = new Dictionary<Players.Player, (Vector3Int, ItemTypes.ItemType, ItemTypes.ItemType)>();

        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnTryChangeBlock, "welremex.bannerplacement.offer")]
        static void OfferBannerPlacement(ModLoader.OnTryChangeBlockData data)
        {
            // Server-side changes, non-player changes, changes already carrying a payload (the
            // retry from Place) and non-banner blocks pass through untouched.
            if (data.CallbackOrigin == ModLoader.OnTryChangeBlockData.ECallbackOrigin.Server || data.RequestOrigin.Type != BlockChangeRequestOrigin.EType.Player || data.RequestOrigin.Payload != null || !data.TypeNew.HasBehaviour("banner"))
            {
                return;
            }
            // Cancels the original change, so the block is only placed once the player picks an
            // option.
            data.CallbackState = ModLoader.OnTryChangeBlockData.ECallbackState.Cancelled;
            Pending[data.RequestOrigin.AsPlayer] = (data.Position, data.TypeOld, data.TypeNew);
            Send(data.RequestOrigin.AsPlayer, NetworkMenuManager.BANNER_PLACEMENT, ModLoader.Callbacks.OnConstructBannerPlacementUI);
        }

        /// <summary>
        /// The construct callback fills the empty menu, identified by the given identifier, before
        /// it is sent to the player.
        /// </summary>
        static void Send(Players.Player player, string identifier, ModLoader.ModCallbackHandler<Players.Player, NetworkMenu> construct)
        {
            NetworkMenu menu = new NetworkMenu();
            menu.Identifier = identifier;
            construct.Invoke(player, menu);
            NetworkMenuManager.SendServerPopup(player, menu);
        }

        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnConstructBannerPlacementUI, "welremex.bannerplacement.construct")]
        static void ConstructBannerPlacement(Players.Player player, NetworkMenu menu)
        {
            menu.Items.Add(new ButtonCallback(NEW_COLONY, new LabelData(NEW_COLONY)));
            // The outpost option appears only when the player has at least one colony group.
            if (player.ColonyGroups.Count > 0)
            {
                menu.Items.Add(new ButtonCallback(NEW_OUTPOST, new LabelData(NEW_OUTPOST)));
            }
            for (int i = 0; i < player.ColonyGroups.Count; i++)
            {
                ColonyGroup group = player.ColonyGroups[i];
                for (int j = 0; j < group.Colonies.Count; j++)
                {
                    Colony colony = group.Colonies.GetAt(j);
                    string text = string.Format(Localization.GetSentence(player.LastKnownLocale, ADD_TO_COLONY), colony.Name);
                    // The colonyID payload is read back in OnButton when this button is pressed.
                    menu.Items.Add(new ButtonCallback(ADD_TO_COLONY, new LabelData(text, ELabelAlignment.Default, 16, LabelData.ELocalizationType.None), -1, 30, ButtonCallback.EOnClickActions.ClosePopup, new JObject { { "colonyID", colony.ColonyID.Value } }));
                }
            }
        }

        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnConstructColonyStartSettingsUI, "welremex.colonystartsettings.construct")]
        static void ConstructColonyStartSettings(Players.Player player, NetworkMenu menu)
        {
            // Pre-fills the name input with the player's name; OnButton later reads it from menu
            // storage.
            menu.LocalStorage[NAME] = player.Name;
            menu.Items.Add(new Label("colonystartsettings.name"));
            menu.Items.Add(new InputField { UniqueIdentifier = NAME });
            // The plain start button carries an empty payload, which OnButton treats as a start
            // with the primary stockpile.
            menu.Items.Add(new ButtonCallback(START_COLONY, new LabelData(START_COLONY), -1, 30, ButtonCallback.EOnClickActions.ClosePopup, new JObject()));
            foreach (KeyValuePair<ItemTypes.ItemType, StarterPacks.StarterPack> pack in StarterPacks.Manager.ItemPacks)
            {
                string text = Localization.GetSentence(player.LastKnownLocale, START_COLONY) + ": " + Localization.GetType(player.LastKnownLocale, pack.Key);
                menu.Items.Add(new ButtonCallback(START_COLONY, new LabelData(text, ELabelAlignment.Default, 16, LabelData.ELocalizationType.None), -1, 30, ButtonCallback.EOnClickActions.ClosePopup, new JObject { { "pack", pack.Key.Name } }));
            }
        }

        /// <summary>
        /// Implements the interface method rather than using a callback attribute. It lists one
        /// outpost button per colony group, each carrying that group's ID.
        /// </summary>
        public void OnConstructOutpostStartSettingsUI(Players.Player player, NetworkMenu menu)
        {
            menu.LocalStorage[NAME] = player.Name;
            menu.Items.Add(new Label("colonystartsettings.name"));
            menu.Items.Add(new InputField { UniqueIdentifier = NAME });
            for (int i = 0; i < player.ColonyGroups.Count; i++)
            {
                ColonyGroup group = player.ColonyGroups[i];
                string text = string.Format(Localization.GetSentence(player.LastKnownLocale, START_OUTPOST), group.Name);
                menu.Items.Add(new ButtonCallback(START_OUTPOST, new LabelData(text, ELabelAlignment.Default, 16, LabelData.ELocalizationType.None), -1, 30, ButtonCallback.EOnClickActions.ClosePopup, new JObject { { "colonyGroupID", group.ColonyGroupID.Value } }));
            }
        }

        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnPlayerPushedNetworkUIButton, "welremex.bannerplacement.button")]
        static void OnButton(ButtonPressCallbackData data)
        {
            Players.Player player = data.Player;
            // Null when the menu sent no storage.
            string name = data.Storage?.Value<string>(NAME);
            switch (data.ButtonIdentifier)
            {
                case NEW_COLONY:
                    Send(player, NetworkMenuManager.COLONY_START_SETTINGS, ModLoader.Callbacks.OnConstructColonyStartSettingsUI);
                    break;
                case NEW_OUTPOST:
                    Send(player, NetworkMenuManager.OUTPOST_START_SETTINGS, ModLoader.Callbacks.OnConstructOutpostStartSettingsUI);
                    break;
                case ADD_TO_COLONY:
                    ColonyID colonyID = new ColonyID(data.ButtonPayload.Value<int>("colonyID"));
                    // The colony ID comes from the client payload, so ownership is checked before
                    // placing.
                    if (player.OwnsColony(colonyID))
                    {
                        Place(player, colonyID);
                    }
                    break;
                case START_COLONY:
                    string packType = data.ButtonPayload?.Value<string>("pack");
                    if (packType == null)
                    {
                        // No pending check is needed here because Place itself returns false when
                        // nothing is pending.
                        Place(player, (name, StarterPacks.Manager.PrimaryStockpileStart));
                    }
                    else if (ItemTypes.TryGetType(packType, out ItemTypes.ItemType kit) && StarterPacks.Manager.ItemPacks.TryGetValue(kit, out StarterPacks.StarterPack pack) && Pending.ContainsKey(player) && player.Inventory.TryRemove(kit.ItemIndex))
                    {
                        if (!Place(player, (name, pack)))
                        {
                            player.Inventory.TryAdd(kit.ItemIndex);
                        }
                    }
                    break;
                case START_OUTPOST:
                    // Checks that the player owns the group and fetches it for the payload in one
                    // call.
                    if (player.OwnsColony(new ColonyGroupID(data.ButtonPayload.Value<int>("colonyGroupID")), out ColonyGroup group))
                    {
                        Place(player, (name, group));
                    }
                    break;
            }
        }

        static bool Place(Players.Player player, object payload)
        {
            // The pending entry is removed even when the change below fails, so the player must
            // place the banner again.
            if (!Pending.Remove(player, out var pending))
            {
                return false;
            }
            // The payload rides in the request origin, which makes OfferBannerPlacement let this
            // change through.
            if (ServerManager.TryChangeBlock(pending.position, pending.typeOld, pending.typeNew, new BlockChangeRequestOrigin(player, payload), ESetBlockFlags.DefaultAudio) == EServerChangeBlockResult.Success)
            {
                ServerManager.SendBlockChange(pending.position, pending.typeNew.ItemIndex);
                return true;
            }
            return false;
        }
    }
}
