/*
 * Builds the server-side popup menus for the command tool and turns button presses in them into
 * area-selection requests sent to the client. A click with the command tool opens the main menu.
 * Each button press is first looked up in AreaDescriptions: a match starts a tool selection, and
 * otherwise the identifier picks which submenu to send. Hover tooltips are assembled from
 * MenuTooltips and from the science that unlocks the area's NPC type. The nested helper keeps each
 * player's chosen construction shape and selected block types in static dictionaries, which are
 * cleared when that player disconnects.
 */
using System;
using System.Collections.Generic;
using BlockTypes;
using ModLoaderInterfaces;
using NetworkUI;
using Welremex;
using Jobs;
using NetworkUI.AreaJobs;
using NetworkUI.Items;
using Newtonsoft.Json;
using Science;
using Newtonsoft.Json.Linq;
using Shared;
using Shared.Networking;
using Jobs.Implementations.Construction.Iterators;
using NPC;
using static Players;

namespace Jobs
{
    /// <summary>
    /// Registered with the mod loader so that it receives click, button-press and tooltip
    /// callbacks. Every registry and menu builder here is static, so the instance only forwards
    /// those callbacks into static code.
    /// </summary>
    [ModLoader.ModManager]
    public class CommandToolManager : IOnPlayerClicked, IModCallbackConsumer, IOnPlayerPushedNetworkUIButton, IOnConstructTooltipUI
    {
        /// <summary>
        /// Holds per-player construction settings between popups and handles the shape-menu
        /// buttons. CommandToolManager also receives the "construction.*" presses, but they match
        /// neither a tool nor a menu there, so only this class acts on them.
        /// </summary>
        public class ConstructionMenuHelper : IOnPlayerDisconnected, IModCallbackConsumer, IOnPlayerPushedNetworkUIButton, IOnPlayerSelectedTypePopup
        {
            /// <summary>
            /// A player with no entry is treated as FullBox by GetShape, so entries only exist
            /// after the player picks a shape.
            /// </summary>
            private static Dictionary<Player, EShape> ConfiguredShapes = new Dictionary<Player, EShape>();
            /// <summary>
            /// Per player, a JSON object that maps a key (default "type") to the name of the item
            /// type picked in a type popup. It is merged into other arguments by AddSelectedTypes.
            /// </summary>
            private static Dictionary<Player, JObject> SelectedTypes = new Dictionary<Player, JObject>();

            /// <summary>
            /// Copies the stored selections into args without overwriting keys that args already
            /// has. Example: args {"type":"a"} and stored {"type":"b","fill":"c"} gives
            /// {"type":"a","fill":"c"}. A player with nothing stored leaves args unchanged.
            /// </summary>
            public static void AddSelectedTypes(Player player, JObject args)
            {
                if (SelectedTypes.TryGetValue(player, out var types))
                    foreach (var pair in types)
                        if (!args.ContainsKey(pair.Key))
                            args[pair.Key] = pair.Value;
            }

            /// <summary>
            /// Creates the player's object on first use. After that, repeated picks for the same
            /// key overwrite each other, so only the latest choice per key is kept.
            /// </summary>
            public void OnPlayerSelectedTypePopup(Player player, ushort typeSelected, JToken payload)
            {
                if (!SelectedTypes.TryGetValue(player, out var types))
                    SelectedTypes[player] = types = new JObject();
                // A missing payload or a payload without "key" stores the choice under "type". The
                // stored value is the type's name rather than its numeric index.
                types[payload?.Value<string>("key") ?? "type"] = ItemTypes.GetType(typeSelected).Name;
            }

            /// <summary>
            /// FullBox is the fallback shape for players who never opened the shape menu, and it is
            /// also the shape shown first in that menu.
            /// </summary>
            public static EShape GetShape(Player player)
            {
                if (ConfiguredShapes.TryGetValue(player, out var s))
                    return s;
                return EShape.FullBox;
            }

            /// <summary>
            /// Both maps are keyed by the Player object, so without this removal their entries
            /// would stay in the static dictionaries after the player leaves.
            /// </summary>
            public void OnPlayerDisconnected(Player player)
            {
                ConfiguredShapes.Remove(player);
                SelectedTypes.Remove(player);
            }

            /// <summary>
            /// Only the two construction identifiers are handled here; every other press falls
            /// through with no effect.
            /// </summary>
            public void OnPlayerPushedNetworkUIButton(ButtonPressCallbackData data)
            {
                if (data.ButtonIdentifier == "construction.shapemenu")
                {
                    SendShapeSelectMenu(data.Player);
                    return;
                }

                if (data.ButtonIdentifier == "construction.setshape")
                {
                    // Reads the integer that MakeShapeButton put into the button payload and casts
                    // it back to the enum.
                    EShape newShape = (EShape)(data.ButtonPayload["shape"].Value<int>());
                    ConfiguredShapes[data.Player] = newShape;
                    // Reopens the builder menu straight away, so that its "current shape" label
                    // shows the new choice.
                    SendBuilderMenu(data.Player);
                }
            }

            /// <summary>
            /// Uses the same identifier, header and 600 by 360 size as GenerateMenuBase. The back
            /// button's identifier is Menus.BUILDER_MENU, which CommandToolManager routes back to
            /// SendBuilderMenu.
            /// </summary>
            public static void SendShapeSelectMenu(Player player)
            {
                NetworkMenu menu = new NetworkMenu();
                menu.Identifier = "commandtool";
                menu.LocalStorage.SetAs("header", Localization.GetType(player.LastKnownLocale, BuiltinBlocks.Types.commandtool));
                menu.Width = 600;
                menu.Height = 360;
                menu.ForceClosePopups = true;

                menu.Items.Add(new HorizontalRow(new List<(IItem, int)>()
                    {
                        (GetButtonMenu(player, CommandToolManager.Menus.BUILDER_MENU, "<", true, 35, false, 35), 35),
                        (new Label(new LabelData("popup.toolconstruction.shapemenudescription", ELabelAlignment.MiddleCenter, 16, LabelData.ELocalizationType.Localize), 35, -10, 0)
                        {
                            Width=600
                        }, 500)
                    }, Height: 35, insetLeft: 0, insetTop: 0));


                menu.Items.Add(new EmptySpace(10));

                // The language key is built from the enum member's name, so FullBox looks up
                // "popup.toolconstruction.shapes.FullBox". Renaming an enum member therefore needs
                // a matching localization entry.
                EShape currentShape = ConstructionMenuHelper.GetShape(player);
                string langKey = string.Format("popup.toolconstruction.shapes.{0}", currentShape);
                string currentShapeString = Localization.GetSentence(player.LastKnownLocale, langKey);
                // The text is localized here and formatted with the shape name, which is why the
                // label uses ELocalizationType.None and is not translated a second time on the
                // client.
                Label m = new Label(new LabelData(Localization.GetSentenceFormat(player.LastKnownLocale, "popup.toolconstruction.currentshape", currentShapeString), ELabelAlignment.MiddleCenter, 16, LabelData.ELocalizationType.None), 30, 213, 0) { Width = 373 };
                menu.Items.Add(m);

                // A local function so that every shape button shares the player's locale and the
                // same "construction.setshape" identifier. Each button differs only in its label
                // and in the integer shape value in its payload.
                ButtonCallback MakeShapeButton(EShape shape)
                {
                    string shapeKey = string.Format("popup.toolconstruction.shapes.{0}", shape);
                    LabelData lbl = new LabelData(Localization.GetSentence(player.LastKnownLocale, shapeKey), ELabelAlignment.Default, 16, LabelData.ELocalizationType.None);
                    return new ButtonCallback("construction.setshape", lbl, -1, 30, ButtonCallback.EOnClickActions.ClosePopup, JObject.FromObject(new { shape = (int)shape }));
                }

                CommandToolManager.GenerateTwoColumnCenteredRow(menu, MakeShapeButton(EShape.FullBox), MakeShapeButton(EShape.HollowBox));
                CommandToolManager.GenerateTwoColumnCenteredRow(menu, MakeShapeButton(EShape.Walls), MakeShapeButton(EShape.WallsCylinder));
                // Five shapes fill two and a half rows, so an empty label pads the second column
                // of the last row.
                CommandToolManager.GenerateTwoColumnCenteredRow(menu, MakeShapeButton(EShape.SolidCylinder), new Label(""));

                NetworkMenuManager.SendServerPopup(player, menu);
            }
        }


        /// <summary>
        /// Localization keys used in the menus.
        /// </summary>
        public static class LocalizationKey
        {
            public const string ALKANETFARMER = "npcs.welremex.alkanetfarmer";
            public const string HOLLYHOCKFARMER = "npcs.welremex.hollyhockfarmer";
            public const string WOLFSBANEFARMER = "npcs.welremex.wolfsbanefarmer";
            public const string BERRYFARMER = "popup.tooljob.berryfarmer";
            public const string FLAXFARMER = "popup.tooljob.flaxfarmer";
            public const string FORESTER = "popup.tooljob.forester";
            public const string WHEATFARMER = "popup.tooljob.wheatfarmer";
            public const string CONSTRUCTIONJOB = "popup.tooljob.constructionjob";
            public const string DIGGERAREA = "popup.tooljob.diggerarea";
            public const string BUILDERAREA = "popup.tooljob.builderarea";
            public const string DIGGERSPECIAL = "popup.tooljob.diggerspecial";
            public const string HEMPFARMER = "popup.tooljob.hempfarmer";
            public const string BEEKEEPER = "popup.tooljob.beekeeper";
            public const string BARLEYFARMER = "popup.tooljob.barleyfarmer";
            public const string CHICKENFARMER = "popup.tooljob.chickenfarmer";
            public const string CABBAGEFARMER = "popup.tooljob.cabbagefarmer";
            public const string COTTONFARMER = "npcs.welremex.cottonfarmer";
        }

        /// <summary>
        /// Localization keys for all menus.
        /// </summary>
        public static class Menus
        {
            /// <summary>
            /// These strings double as button identifiers, as MenuTooltips keys and as the cases in
            /// OnPlayerPushedNetworkUIButton, so a change here must keep all of those in step.
            /// </summary>
            public const string MAIN_MENU = "popup.toolconstruction.header";
            public const string BUILDER_MENU = "popup.tooljob.construction";
            public const string DYER_MENU = "popup.tooljob.dyers";
        }

        /// <summary>
        /// Area identifiers used for all of the jobs/areas that the command tool will be able to spawn in
        /// </summary>
        public static class AreaType
        {
            /// <summary>
            /// Each value is used as a button identifier and as a key in both MenuTooltips and
            /// AreaDescriptions. Pressing a button whose identifier equals one of these starts that
            /// area's selection. CONSTRUCTIONJOB is the only one without the "welremex." prefix.
            /// </summary>
            public const string ALKANETFARMER = "welremex.alkanetfarmer";
            public const string HOLLYHOCKFARMER = "welremex.hollyhockfarmer";
            public const string WOLFSBANEFARMER = "welremex.wolfsbanefarmer";
            public const string BERRYFARMER = "welremex.berryfarm";
            public const string FLAXFARMER = "welremex.flaxfarm";
            public const string FORESTER = "welremex.temperateforest";
            public const string WHEATFARMER = "welremex.wheatfarm";
            public const string CONSTRUCTIONJOB = "constructionjob";
            public const string HEMPFARMER = "welremex.hempfarmer";
            public const string DIGGERAREA = "welremex.digger";
            public const string BUILDERAREA = "welremex.builder";
            public const string DIGGERSPECIAL = "welremex.diggerspecial";
            public const string BEEKEEPER = "welremex.beekeeperfarm";
            public const string BARLEYFARMER = "welremex.barleyfarmer";
            public const string CHICKENFARMER = "welremex.chickenfarm";
            public const string CABBAGEFARMER = "welremex.cabbagefarm";
            public const string COTTONFARMER = "welremex.cottonfarmer";
        }

        /// <summary>
        /// Keyed by button identifier, that is, the tooltip hover key. The value holds a header key
        /// and a body key, each localized when shown. A null half adds no label, so the MAIN_MENU
        /// entry produces no tooltip text at all. "welremex.builderreplacer" is spelled out as a
        /// literal here, in AreaDescriptions and in SendBuilderMenu, and all three must match.
        /// </summary>
        public static Dictionary<string, (string, string)> MenuTooltips { get; set; } = new Dictionary<string, (string, string)>
        {
            { CommandToolManager.Menus.MAIN_MENU,       (null, null) },
            { CommandToolManager.Menus.BUILDER_MENU, ("popup.tooljob.construction1", "popup.tooljob.construction2") },
            { CommandToolManager.Menus.DYER_MENU,    ("popup.tooljob.dyer1",     "popup.tooljob.dyer2") },
            { CommandToolManager.AreaType.BERRYFARMER,  ("popup.tooljob.berrya", "popup.tooljob.requiresarable") },
            { CommandToolManager.AreaType.WHEATFARMER,  ("popup.tooljob.wheatfarmer", "popup.tooljob.requiresarable") },
            { CommandToolManager.AreaType.HEMPFARMER,   ("popup.tooljob.hempfarmer", "popup.tooljob.requiresarable") },
            { CommandToolManager.AreaType.FLAXFARMER,   ("popup.tooljob.flaxfarmertool", "popup.tooljob.flaxfarmer") },
            { CommandToolManager.AreaType.FORESTER,     ("popup.tooljob.forestera", "popup.tooljob.foresterb") },
            { CommandToolManager.AreaType.CONSTRUCTIONJOB, ("popup.tooljob.constructionjoba", "popup.tooljob.constructionjobb") },
            { CommandToolManager.AreaType.DIGGERAREA,   ("popup.tooljob.diggera", "popup.tooljob.diggerb") },
            { CommandToolManager.AreaType.BUILDERAREA,  ("popup.tooljob.buildera", "popup.tooljob.builderb") },
            { CommandToolManager.AreaType.DIGGERSPECIAL,("popup.tooljob.diggerspeciala", "popup.tooljob.diggerspecialb") },
            { "welremex.builderreplacer",  ("popup.tooljob.builderreplacera", "popup.tooljob.builderreplacerb") },
            { CommandToolManager.AreaType.BEEKEEPER,    ("popup.tooljob.beekeepera", "popup.tooljob.requiresarable") },
            { CommandToolManager.AreaType.BARLEYFARMER, ("popup.tooljob.barleya", "popup.tooljob.requiresarable") },
            { CommandToolManager.AreaType.CHICKENFARMER,("popup.tooljob.chickenfarmera", "popup.tooljob.requiresarable") },
            { CommandToolManager.AreaType.CABBAGEFARMER,("popup.tooljob.cabbagea", "popup.tooljob.requiresarable") },
            { CommandToolManager.AreaType.COTTONFARMER, ("npcs.welremex.cottonfarmer", "popup.tooljob.requiresarable") },
            { CommandToolManager.AreaType.ALKANETFARMER,   ("npcs.welremex.alkanetfarmer", "popup.tooljob.requiresarable") },
            { CommandToolManager.AreaType.HOLLYHOCKFARMER,   ("npcs.welremex.hollyhockfarmer", "popup.tooljob.requiresarable") },
            { CommandToolManager.AreaType.WOLFSBANEFARMER,   ("npcs.welremex.wolfsbanefarmer", "popup.tooljob.requiresarable") },
        };

        /// <summary>
        /// Keyed by area type, which is also the button identifier. The runtime type of each value
        /// chooses which StartCommandToolSelection overload, and so which client message tag, is
        /// used. Each entry's NPCTypeKey also decides whether its button is enabled and whether a
        /// tooltip shows missing science.
        /// </summary>
        public static Dictionary<string, IToolDescription> AreaDescriptions { get; } = new Dictionary<string, IToolDescription>
        {
            {
                CommandToolManager.AreaType.BERRYFARMER,
                AreaToolDescriptionSettings.NewBlockFarm(CommandToolManager.LocalizationKey.BERRYFARMER, CommandToolManager.AreaType.BERRYFARMER, "welremex.berryfarmer", 8, 12, new string[] { "air", "berrybush" }, ItemTypes.EFertileState.Normal)
            },
            {
                CommandToolManager.AreaType.FLAXFARMER,
                AreaToolDescriptionSettings.NewStandard(CommandToolManager.LocalizationKey.FLAXFARMER, CommandToolManager.AreaType.FLAXFARMER, "welremex.flaxfarmer", new string[] { "air", "flaxstage1", "flaxstage2" }, ItemTypes.EFertileState.Normal)

            },
            {
                CommandToolManager.AreaType.FORESTER,
                AreaToolDescriptionSettings.NewForest(CommandToolManager.LocalizationKey.FORESTER, CommandToolManager.AreaType.FORESTER, "welremex.forester", ItemTypes.EFertileState.Normal)
            },
            {
                CommandToolManager.AreaType.WHEATFARMER,
                AreaToolDescriptionSettings.NewStandard(CommandToolManager.LocalizationKey.WHEATFARMER, CommandToolManager.AreaType.WHEATFARMER, "welremex.wheatfarmer", new string[] { "air", "wheatstage1", "wheatstage2", "wheatstage3" }, ItemTypes.EFertileState.Normal)
            },
            {
                CommandToolManager.AreaType.HEMPFARMER,
                AreaToolDescriptionSettings.NewStandard(CommandToolManager.LocalizationKey.HEMPFARMER, CommandToolManager.AreaType.HEMPFARMER, "welremex.hempfarmer", new string[] { "air", "wheatstage1", "wheatstage2", "wheatstage3", "hempstage4" }, ItemTypes.EFertileState.Fen)
            },
            {
                CommandToolManager.AreaType.CONSTRUCTIONJOB,
                new BlockToolDescriptionSettings(CommandToolManager.LocalizationKey.CONSTRUCTIONJOB, CommandToolManager.AreaType.CONSTRUCTIONJOB, "welremex.constructor", EBlockToolHoverType.GreenIfConstructionNear)
            },
            {
                CommandToolManager.AreaType.DIGGERAREA,
                new ConstructionAreaToolSettings(CommandToolManager.LocalizationKey.DIGGERAREA, CommandToolManager.AreaType.DIGGERAREA, "welremex.digger", EConstructionKind.Digger)
            },
            {
                CommandToolManager.AreaType.BUILDERAREA,
                new ConstructionAreaToolSettings(CommandToolManager.LocalizationKey.BUILDERAREA, CommandToolManager.AreaType.BUILDERAREA, "welremex.builder", EConstructionKind.Builder)
            },
            {
                CommandToolManager.AreaType.DIGGERSPECIAL,
                new ConstructionAreaToolSettings(CommandToolManager.LocalizationKey.DIGGERSPECIAL, CommandToolManager.AreaType.DIGGERSPECIAL, "welremex.diggerspecial", EConstructionKind.DiggerSpecial)
            },
             {
                "welremex.builderreplacer",
                new ConstructionAreaToolSettings("popup.tooljob.builderreplacer", "welremex.builderreplacer", "welremex.builderreplacer", EConstructionKind.BuilderReplace)
            },
             {
                CommandToolManager.AreaType.CHICKENFARMER,
                AreaToolDescriptionSettings.NewBlockFarm(CommandToolManager.LocalizationKey.CHICKENFARMER, CommandToolManager.AreaType.CHICKENFARMER, "welremex.chickenfarmer", 4, 8, new string[] { "air", "chickencoop" }, ItemTypes.EFertileState.Normal)
            },
            {
                CommandToolManager.AreaType.BEEKEEPER,
                AreaToolDescriptionSettings.NewBlockFarm(CommandToolManager.LocalizationKey.BEEKEEPER, CommandToolManager.AreaType.BEEKEEPER, "welremex.beekeeper", 4, 8, new string[] { "air", "beehive" }, ItemTypes.EFertileState.Normal)
            },
                        {
                CommandToolManager.AreaType.BARLEYFARMER,
                AreaToolDescriptionSettings.NewStandard(CommandToolManager.LocalizationKey.BARLEYFARMER, CommandToolManager.AreaType.BARLEYFARMER, "welremex.barleyfarmer", new string[] { "air", "barleystage1", "barleystage2" }, ItemTypes.EFertileState.Normal)
            },
            {
                CommandToolManager.AreaType.CABBAGEFARMER,
                AreaToolDescriptionSettings.NewStandard(CommandToolManager.LocalizationKey.CABBAGEFARMER, CommandToolManager.AreaType.CABBAGEFARMER, "welremex.cabbagefarmer", new string[] { "air", "cabbagestage1", "cabbagestage2" }, ItemTypes.EFertileState.Normal)
            },
            {
                CommandToolManager.AreaType.COTTONFARMER,
                AreaToolDescriptionSettings.NewStandard(CommandToolManager.LocalizationKey.COTTONFARMER, CommandToolManager.AreaType.COTTONFARMER, "welremex.cottonfarmer", new string[] { "air", "cottonstage1", "cottonstage2" }, ItemTypes.EFertileState.Heath)
            },
             {
                CommandToolManager.AreaType.ALKANETFARMER,
                AreaToolDescriptionSettings.NewStandard(CommandToolManager.LocalizationKey.ALKANETFARMER, CommandToolManager.AreaType.ALKANETFARMER, "welremex.alkanetfarmer", new string[] { "air", "alkanetstage1", "alkanetstage2" }, ItemTypes.EFertileState.Fen)
            },
            {
                CommandToolManager.AreaType.HOLLYHOCKFARMER,
                AreaToolDescriptionSettings.NewStandard(CommandToolManager.LocalizationKey.HOLLYHOCKFARMER, CommandToolManager.AreaType.HOLLYHOCKFARMER, "welremex.hollyhockfarmer", new string[] { "air", "hollyhockstage1", "hollyhockstage2" }, ItemTypes.EFertileState.Fen)
            },
            {
                CommandToolManager.AreaType.WOLFSBANEFARMER,
                AreaToolDescriptionSettings.NewStandard(CommandToolManager.LocalizationKey.WOLFSBANEFARMER, CommandToolManager.AreaType.WOLFSBANEFARMER, "welremex.wolfsbanefarmer", new string[] { "air", "wolfsbanestage1", "wolfsbanestage2" }, ItemTypes.EFertileState.Fen)
            },
        };

        /// <summary>
        /// Adds or replaces the tooltip for a button identifier, including the built-in entries.
        /// </summary>
        public static void AddButtonTooltip(string areaType, string tooltipHeader, string tooltipBody)
        {
            MenuTooltips[areaType] = (tooltipHeader, tooltipBody);
        }

        /// <summary>
        /// These overloads all store the settings under settings.Key, replacing any earlier entry
        /// with that key, built-in or not. The stored type then decides how
        /// TryStartCommandToolSelection sends it.
        /// </summary>
        public static void AddAreaJobSettings(AreaToolDescriptionSettings settings)
        {
            AreaDescriptions[settings.Key] = settings;
        }

        public static void AddAreaJobSettings(BlockToolDescriptionSettings settings)
        {
            AreaDescriptions[settings.Key] = settings;
        }

        
        public static void AddAreaJobSettings(ConstructionAreaToolSettings settings)
        {
            AreaDescriptions[settings.Key] = settings;
        }

        public static void AddAreaJobSettings(GenericCommandToolSettings settings)
        {
            AreaDescriptions[settings.Key] = settings;
        }

        /// <summary>
        /// Acts only when a network UI button is hovered. itemCount is taken before anything is
        /// added, so the trailing spacer is appended only when this method actually contributed a
        /// label.
        /// </summary>
        public void OnConstructTooltipUI(Player player, ConstructTooltipUIData data)
        {
            if (data.hoverType == ETooltipHoverType.NetworkUiButton)
            {
                int itemCount = data.menu.Items.Count;
                if (MenuTooltips.TryGetValue(data.hoverKey, out var tup))
                {
                    if (tup.Item1 != null)
                    {
                        // Header at size 18 with a vertical offset of 3, and body at size 15, both
                        // given as keys for the client to localize.
                        data.menu.Items.Add(new Label(new LabelData(tup.Item1, ELabelAlignment.Default, 18, LabelData.ELocalizationType.Localize), -1, 3, 0));
                    }
                    if (tup.Item2 != null)
                    {
                        data.menu.Items.Add(new Label(new LabelData(tup.Item2, ELabelAlignment.Default, 15, LabelData.ELocalizationType.Localize)));
                    }
                }
                if (AreaDescriptions.TryGetValue(data.hoverKey, out var value))
                {
                    // The science line appears only when the area is locked and a science key is
                    // known. Without an active colony NPCAreaUnlocked returns false but leaves key
                    // null, so no line is added in that case.
                    if (!NPCAreaUnlocked(player, value.NPCTypeKey, out ScienceKey? key) && key.HasValue)
                    {
                        // The research item's key with ".name" appended gives its display name.
                        // That name fills the {0} placeholder of the "missingscience" sentence in
                        // the player's locale.
                        string locKey = key.Value.Researchable.GetKey();
                        string sentence = Localization.GetSentence(player.LastKnownLocale, locKey + ".name");
                        string text = Localization.GetSentence(player.LastKnownLocale, "popup.tooljob.missingscience");
                        text = string.Format(text, sentence);
                        data.menu.Items.Add(new Label(new LabelData(text, ELabelAlignment.Default, 15, LabelData.ELocalizationType.Localize)));
                    }
                }
                if (itemCount != data.menu.Items.Count)
                {
                    data.menu.Items.Add(new EmptySpace(5));
                }
            }
        }

        /// <summary>
        /// Ignores clicks that something else has already consumed and clicks made with any other
        /// selected type. Otherwise the command tool opens the main menu on every click.
        /// </summary>
        public void OnPlayerClicked(Player player, PlayerClickedData click)
        {
            if (click.ConsumedType == PlayerClickedData.EConsumedType.Not &&
                click.TypeSelected == BuiltinBlocks.Indices.commandtool)
            {
                SendMainMenu(player);
            }
        }

        /// <summary>
        /// Generic settings go through AreaJobTracker, unlike the three overloads below, which
        /// build the client message themselves.
        /// </summary>
        public static void StartCommandToolSelection(Player player, GenericCommandToolSettings data)
        {
            AreaJobTracker.StartCommandToolSelection(player, data);
        }

        public static void StartCommandToolSelection(Player player, BlockToolDescriptionSettings data)
        {
            // The message consists of the selection message type, a variable-length integer tag
            // and the JSON-serialized settings. The tag (3 here, 2 and 4 below) is all that
            // distinguishes the three settings types on the wire, so each tag must stay paired
            // with its overload.
            using (ByteBuilder message = ByteBuilder.Get())
            {
                message.Write(ClientMessageType.CommandToolSelection);
                message.WriteVariable(3); //BlockToolDescriptionSettings
                message.Write(JSONHelper.SerializeToMemory(data)); //serializes data to memory
                NetworkWrapper.Send(message, player);  //sends the built message to client
            }
        }

        public static void StartCommandToolSelection(Player player, AreaToolDescriptionSettings data)
        {
            using (ByteBuilder message = ByteBuilder.Get())
            {
                message.Write(ClientMessageType.CommandToolSelection);
                message.WriteVariable(2); //AreaToolDescriptionSettings
                message.Write(JSONHelper.SerializeToMemory(data)); //serializes data to memory
                NetworkWrapper.Send(message, player);  //sends the built message to client
            }
        }

        public static void StartCommandToolSelection(Player player, ConstructionAreaToolSettings data)
        {
            using (ByteBuilder message = ByteBuilder.Get())
            {
                message.Write(ClientMessageType.CommandToolSelection);
                message.WriteVariable(4); //ConstructionAreaToolSettings
                message.Write(JSONHelper.SerializeToMemory(data)); //serializes data to memory
                NetworkWrapper.Send(message, player);  //sends the built message to client
            }
        }

        /// <summary>
        /// Returns true whenever the identifier is a registered key, even if the stored value
        /// matches none of the four checked types. In that case nothing is sent, and the caller
        /// still treats the press as handled.
        /// </summary>
        public static bool TryStartCommandToolSelection(Player player, string areaType)
        {
            if (AreaDescriptions.TryGetValue(areaType, out var value))
            {
                if (value is AreaToolDescriptionSettings setting1)
                {
                    StartCommandToolSelection(player, setting1);
                }
                else if (value is BlockToolDescriptionSettings setting2)
                {
                    StartCommandToolSelection(player, setting2);
                }
                else if (value is ConstructionAreaToolSettings setting3)
                {
                    StartCommandToolSelection(player, setting3);
                }
                else if (value is GenericCommandToolSettings setting4)
                {
                    StartCommandToolSelection(player, setting4);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tool identifiers are checked first, so an AreaDescriptions key equal to one of the Menus
        /// constants would start a selection instead of opening that menu. Unknown identifiers,
        /// including the construction shape buttons, do nothing here.
        /// </summary>
        public void OnPlayerPushedNetworkUIButton(ButtonPressCallbackData data)
        {
            if (!TryStartCommandToolSelection(data.Player, data.ButtonIdentifier))
            {
                switch (data.ButtonIdentifier)
                {
                    case Menus.MAIN_MENU:
                        SendMainMenu(data.Player);
                        break;
                    case Menus.BUILDER_MENU:
                        SendBuilderMenu(data.Player);
                        break;
                    case Menus.DYER_MENU:
                        SendDyerMenu(data.Player);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// A call with two arguments binds to this overload rather than to the one with the
        /// optional margin. Both give a margin of 10, so the result is the same.
        /// </summary>
        public static NetworkMenu GenerateMenuBase(Player player, bool showBackButton)
        {
            return GenerateMenuBase(player, showBackButton, 10);
        }

        /// <summary>
        /// Every command tool popup shares this identifier, header and size. With showBackButton
        /// the description sits beside a "&lt;" button whose identifier is Menus.MAIN_MENU, so
        /// pressing it returns to the main menu through OnPlayerPushedNetworkUIButton.
        /// </summary>
        public static NetworkMenu GenerateMenuBase(Player player, bool showBackButton, int margin = 10)
        {
            NetworkMenu menu = new NetworkMenu();
            menu.Identifier = "commandtool";
            menu.LocalStorage.SetAs("header", Localization.GetType(player.LastKnownLocale, BuiltinBlocks.Types.commandtool));
            menu.Width = 600;
            menu.Height = 360;
            menu.ForceClosePopups = true;

            if (showBackButton)
            {
                menu.Items.Add(new HorizontalRow(new List<(IItem, int)>()
                {
                    (GetButtonMenu(player, CommandToolManager.Menus.MAIN_MENU, "<", true, 35, false, 35), 35),
                    (new Label(new LabelData("popup.toolconstruction.description", ELabelAlignment.MiddleCenter, 16, LabelData.ELocalizationType.Localize), 35, -10, 0)
                    {
                        Width=600
                    }, 500)
                }, Height: 35, insetLeft: 0, insetTop: 0));
            }
            else
            {
                menu.Items.Add(new Label(new LabelData("popup.toolconstruction.description", ELabelAlignment.MiddleCenter, 16, LabelData.ELocalizationType.Localize), 35)
                {
                    Width=600
                });
            }
            // A margin of zero or less adds no spacer. SendBuilderMenu passes 3 to keep its shape
            // row close to the header.
            if (margin > 0)
            {
                menu.Items.Add(new EmptySpace(margin));
            }

            return menu;
        }

        /// <summary>
        /// Four rows of three buttons, separated by 10-pixel spacers. Tool buttons enable
        /// themselves through GetButtonTool. The two submenu buttons are enabled only when the
        /// constructor and alkanet farmer NPC types are unlocked, and their out keys are not used.
        /// </summary>
        public static void SendMainMenu(Player player)
        {
            NetworkMenu menu = GenerateMenuBase(player, showBackButton: false);

            GenerateThreeColumnCenteredRow(menu, new IItem[]
            {
                GetButtonTool(player, CommandToolManager.AreaType.BERRYFARMER, "popup.tooljob.berryfarmer", width: 120),
                GetButtonTool(player, CommandToolManager.AreaType.WHEATFARMER, "popup.tooljob.wheatfarmer", width: 120),
                GetButtonTool(player, CommandToolManager.AreaType.FLAXFARMER, "popup.tooljob.flaxfarmer", width: 200)
            });
            menu.Items.Add(new EmptySpace(10));

            GenerateThreeColumnCenteredRow(menu, new IItem[]
            {
                GetButtonTool(player, CommandToolManager.AreaType.FORESTER, "popup.tooljob.forester", width: 120),
                GetButtonTool(player, CommandToolManager.AreaType.HEMPFARMER, "popup.tooljob.hempfarmer", width: 120),
                GetButtonMenu(player, CommandToolManager.Menus.BUILDER_MENU, "popup.tooljob.construction", NPCAreaUnlocked(player, "welremex.constructor", out ScienceKey? key), width: 120, height: 45)
            });
            menu.Items.Add(new EmptySpace(10));

            GenerateThreeColumnCenteredRow(menu, new IItem[]
            {
                GetButtonTool(player, CommandToolManager.AreaType.BARLEYFARMER, "popup.tooljob.barleyfarmer", width: 120),
                GetButtonTool(player, CommandToolManager.AreaType.CABBAGEFARMER, "popup.tooljob.cabbagefarmer", width: 120),
                GetButtonTool(player, CommandToolManager.AreaType.CHICKENFARMER, "popup.tooljob.chickenfarmer", width: 120)
            });
            menu.Items.Add(new EmptySpace(10));

            GenerateThreeColumnCenteredRow(menu, new IItem[]
            {
                GetButtonTool(player, CommandToolManager.AreaType.BEEKEEPER, "popup.tooljob.beekeeper", width: 120),
                GetButtonTool(player, CommandToolManager.AreaType.COTTONFARMER, CommandToolManager.LocalizationKey.COTTONFARMER, width: 120),
                GetButtonMenu(player, CommandToolManager.Menus.DYER_MENU, "popup.tooljob.dyers", NPCAreaUnlocked(player, "welremex.alkanetfarmer", out ScienceKey? key2), width: 120, height: 45)
            });

            // Runs after the built-in rows and before sending, so mods can append items to or
            // change the menu. The third argument tells them which menu is being built.
            ModLoader.Callbacks.OnConstructCommandTool.Invoke(player, menu, Menus.MAIN_MENU);
            NetworkMenuManager.SendServerPopup(player, menu);
        }

        public static void SendDyerMenu(Player player)
        {
            // The back button leads to the main menu. The three dye farmer buttons use the same
            // unlock check as every other tool button.
            NetworkMenu menu = GenerateMenuBase(player, showBackButton: true);
            GenerateThreeColumnCenteredRow(menu, new IItem[]
            {
                GetButtonTool(player, CommandToolManager.AreaType.ALKANETFARMER, CommandToolManager.LocalizationKey.ALKANETFARMER, width: 120),
                GetButtonTool(player, CommandToolManager.AreaType.HOLLYHOCKFARMER, CommandToolManager.LocalizationKey.HOLLYHOCKFARMER, width: 120),
                GetButtonTool(player, CommandToolManager.AreaType.WOLFSBANEFARMER, CommandToolManager.LocalizationKey.WOLFSBANEFARMER, width: 120)
            });

            ModLoader.Callbacks.OnConstructCommandTool.Invoke(player, menu, Menus.DYER_MENU);
            NetworkMenuManager.SendServerPopup(player, menu);
        }

        public static void SendBuilderMenu(Player player)
        {
            // The first row shows the current shape next to an "edit" button whose identifier
            // opens ConstructionMenuHelper's shape menu.
            NetworkMenu menu = GenerateMenuBase(player, showBackButton: true, margin: 3);

            // shape settings
            EShape currentShape = ConstructionMenuHelper.GetShape(player);
            string langKey = string.Format("popup.toolconstruction.shapes.{0}", currentShape);
            string currentShapeString = Localization.GetSentence(player.LastKnownLocale, langKey);
            Label m = new Label(new LabelData(Localization.GetSentenceFormat(player.LastKnownLocale, "popup.toolconstruction.currentshape", currentShapeString), ELabelAlignment.MiddleCenter, 16, LabelData.ELocalizationType.None), 30, 155, 0) { Width = 330 };
            ButtonCallback cb = new ButtonCallback("construction.shapemenu", new LabelData("general.edit", ELabelAlignment.Default, 16, LabelData.ELocalizationType.Localize), 60, 30, ButtonCallback.EOnClickActions.ClosePopup, null);
            menu.Items.Add(new HorizontalRow(new List<(IItem, int)>()
            {
                (m, 330),
                (cb, 100)
            }, Height: -1, insetTop: 4));

            menu.Items.Add(new EmptySpace(20));

            // advanced buttons
            int categoryWidth = 270 / 5;
            int space1Width = categoryWidth * 2;
            int buttonWidth = 150;
            menu.Items.Add(new HorizontalRow(new List<(IItem, int)>()
            {
                (new Label(new LabelData("", ELabelAlignment.Default, 16, LabelData.ELocalizationType.Localize)) { Width = space1Width }, space1Width),
                (GetButtonTool(player, CommandToolManager.AreaType.DIGGERAREA, CommandToolManager.LocalizationKey.DIGGERAREA, buttonWidth), buttonWidth),
                (new Label(new LabelData("", ELabelAlignment.Default, 16, LabelData.ELocalizationType.Localize)) { Width = categoryWidth }, categoryWidth),
                (GetButtonTool(player, CommandToolManager.AreaType.BUILDERAREA, CommandToolManager.LocalizationKey.BUILDERAREA, buttonWidth), buttonWidth)
            }, Height: 45));
            menu.Items.Add(new EmptySpace(10));
            menu.Items.Add(new HorizontalRow(new List<(IItem, int)>()
            {
                (new Label(new LabelData("", ELabelAlignment.Default, 16, LabelData.ELocalizationType.Localize)) { Width = space1Width }, space1Width),
                (GetButtonTool(player, CommandToolManager.AreaType.DIGGERSPECIAL, CommandToolManager.LocalizationKey.DIGGERSPECIAL, buttonWidth), buttonWidth),
                (new Label(new LabelData("", ELabelAlignment.Default, 16, LabelData.ELocalizationType.Localize)) { Width = categoryWidth }, categoryWidth),
                (GetButtonTool(player, "welremex.builderreplacer", "popup.tooljob.builderreplacer", buttonWidth), buttonWidth)
            }, Height: 45));
            menu.Items.Add(new EmptySpace(10));
            // The spacer is 108 + 54 + 150 + 58 = 370 wide, and the button is 150 / 3 * 2 = 100.
            // So the construction job button ends at 470, close to the right edge of the rows
            // above.
            menu.Items.Add(new HorizontalRow(new List<(IItem, int)>()
            {
                (new Label(new LabelData("", ELabelAlignment.Default, 16, LabelData.ELocalizationType.Localize)) { Width = space1Width + categoryWidth + buttonWidth + 58 }, space1Width + categoryWidth + buttonWidth + 58),
                (GetButtonTool(player, CommandToolManager.AreaType.CONSTRUCTIONJOB, CommandToolManager.LocalizationKey.CONSTRUCTIONJOB, buttonWidth / 3 * 2), buttonWidth / 3 * 2)
            }, Height: 45));

            // This literal equals Menus.BUILDER_MENU, so mods hooking the callback see the same
            // key as for the builder submenu.
            ModLoader.Callbacks.OnConstructCommandTool.Invoke(player, menu, "popup.tooljob.construction");
            NetworkMenuManager.SendServerPopup(player, menu);
        }

        /// <summary>
        /// Fewer than four items are padded with 125-wide blank labels, and items beyond the fourth
        /// are not shown. The row is 20 + 4 × 125 = 520 wide.
        /// </summary>
        public static void GenerateFourColumnDistributedRow(NetworkMenu menu, params IItem[] buttons)
        {
            buttons = Resize(buttons, 4, 125);
            menu.Items.Add(new HorizontalRow(new List<(IItem, int)>()
                    {
                        (new Label(new LabelData("", ELabelAlignment.Default, 16, LabelData.ELocalizationType.Localize)) { Width = 20 }, 20),
                        (buttons[0], 125),
                        (buttons[1], 125),
                        (buttons[2], 125),
                        (buttons[3], 125)
                    }, Height: 45));
        }

        /// <summary>
        /// A 90-wide left spacer plus three 125 columns gives 465. Null entries inside the array
        /// are replaced with EmptySpace, because Resize pads only missing length and leaves null
        /// elements in place.
        /// </summary>
        public static void GenerateThreeColumnCenteredRow(NetworkMenu menu, params IItem[] buttons)
        {
            buttons = Resize(buttons, 3, 125);
            menu.Items.Add(new HorizontalRow(new List<(IItem, int)>()
                    {
                        (new Label(new LabelData("", ELabelAlignment.Default, 16, LabelData.ELocalizationType.Localize)) { Width = 90 }, 90),
                        (buttons[0] ?? new EmptySpace(), 125),
                        (buttons[1] ?? new EmptySpace(), 125),
                        (buttons[2] ?? new EmptySpace(), 125)
                    }, Height: 45));
        }

        /// <summary>
        /// 80 + 200 + 10 + 200 = 490 wide. The shape menu passes a blank label as the second item
        /// when a row has only one shape.
        /// </summary>
        public static void GenerateTwoColumnCenteredRow(NetworkMenu menu, params IItem[] buttons)
        {
            buttons = Resize(buttons, 2, 200);
            menu.Items.Add(new HorizontalRow(new List<(IItem, int)>()
                    {
                        (new Label(new LabelData("", ELabelAlignment.Default, 16, LabelData.ELocalizationType.Localize)) { Width = 80 }, 80),
                        (buttons[0], 200),
                        (new Label(new LabelData("", ELabelAlignment.Default, 16, LabelData.ELocalizationType.Localize)) { Width = 10 }, 10),
                        (buttons[1], 200)
                    }, Height: 45));
        }

        /// <summary>
        /// Appends blank labels of the given width until the array reaches minLength. For one
        /// button and a minimum of three, two labels are added. An array that is already long
        /// enough is returned unchanged, and the caller reassigns its parameter because
        /// Array.Resize replaces the array.
        /// </summary>
        private static IItem[] Resize(IItem[] buttons, int minLength, int width)
        {
            while (buttons.Length < minLength)
            {
                int newIndex = buttons.Length;
                Array.Resize(ref buttons, buttons.Length + 1);
                buttons[newIndex] = new Label(new LabelData("", ELabelAlignment.Default, 16, LabelData.ELocalizationType.Localize)) { Width = width };
            }
            return buttons;
        }

        /// <summary>
        /// The checks run in this order. With no active colony the result is false. An empty key,
        /// an NPC type the registry does not know, or a type that no science unlocks all count as
        /// unlocked. Only in the final case is key set, and the result is whether that research is
        /// complete for the colony's science data.
        /// </summary>
        public static bool NPCAreaUnlocked(Player p, string npcTypeKey, out ScienceKey? key)
        {
            key = null;
            if (p.ActiveColonyGroup == null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(npcTypeKey))
            {
                return true;
            }
            NPCType npcType;
            if (!NPCTypeID.TryGetID(npcTypeKey, out npcType))
            {
                return true;
            }
            ScienceKey value;
            if (!ServerManager.ScienceManager.NPCTypeUnlockMapping.TryGetValue(npcType, out value))
            {
                return true;
            }
            key = value;
            return value.IsCompleted(p.ActiveColonyGroup.ScienceData);
        }

        /// <summary>
        /// Identifiers not in AreaDescriptions give an always-enabled button. CloseAndCallback
        /// closes the popup and reports the press, which is how tool buttons reach
        /// TryStartCommandToolSelection.
        /// </summary>
        public static IItem GetButtonTool(Player p, string id, string labelLocalizationKey, int width = 120, bool triggerHover = true)
        {
            bool enabled = true;
            if (AreaDescriptions.TryGetValue(id, out var toolDescriptor))
            {
                enabled = NPCAreaUnlocked(p, toolDescriptor.NPCTypeKey, out _);
            }
            return new ButtonCallback(id, new LabelData(labelLocalizationKey, ELabelAlignment.Default, 16, LabelData.ELocalizationType.Localize), width, 45, ButtonCallback.EOnClickActions.CloseAndCallback, null)
            {
                TriggerHoverCallback = triggerHover,
                Enabled = enabled
            };
        }

        /// <summary>
        /// Unlike GetButtonTool, this leaves enabling to the caller and uses the Nothing click
        /// action. The press still arrives at OnPlayerPushedNetworkUIButton, which then sends the
        /// named menu.
        /// </summary>
        public static IItem GetButtonMenu(Player p, string id, string labelLocalizationKey, bool enabled = true, int width = 120, bool triggerHover = true, int height = 45)
        {
            return new ButtonCallback(id, new LabelData(labelLocalizationKey, ELabelAlignment.Default, 16, LabelData.ELocalizationType.Localize), width, height, ButtonCallback.EOnClickActions.Nothing, null)
            {
                TriggerHoverCallback = triggerHover,
                Enabled = enabled
            };
        }
    }
}
