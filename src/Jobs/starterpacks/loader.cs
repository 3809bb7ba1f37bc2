using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Helpers;

namespace StarterPacks
{
    /// <summary>
    /// Registered as a mod manager so the loader runs the ModCallback methods in this class.
    /// </summary>
    [ModLoader.ModManager]
    public static class Loader
    {
        /// <summary>
        /// Read from the "packType" JSON string. Invalid, and numeric strings that name no member,
        /// still parse but produce no patch.
        /// </summary>
        public enum EPackPatchType
        {
            Invalid,
            ColonyStarterPackPrimary,
            PlayerStarterPackPrimary,
            ColonyStarterPackSecondary
        }
        
        #region Patches
        
        public interface IPackPatch : ModLoader.IPatch { }

        /// <summary>
        /// Applied in the AfterItemTypesDefined callback, once item types exist.
        /// </summary>
        public interface IPackPatchAfterItemTypes : IPackPatch
        {
            void Apply();
        }

        /// <summary>
        /// Applied in the AddItemTypes callback, which passes the item table so patches can add
        /// entries to it.
        /// </summary>
        public interface IPackPatchAddItemTypes : IPackPatch
        {
            void Apply(Dictionary<string, ItemTypesServer.ItemTypeRaw> items);
        }
        
        const string PARSE_STARTERPACK_PATCHES_AFTERITEMTYPES = "parse_starterpack_patches_afteritemtype";
        const string PARSE_STARTERPACK_PATCHES_ADDITEMTYPES = "parse_starterpack_patches_additemtypes";
        
        /// <summary>
        /// Does some generalized patch loading. Parses the JSON node into a <see cref="IPackPatch"/>,
        /// then queues them properly for execution.
        /// </summary>
        /// <param name="pathRoot">Directory path to parse items relatively.</param>
        /// <param name="loadIndex">Load index, used for replacement.</param>
        /// <param name="json">Json node containing the pack patch.</param>
        public static void QueueStarterPack(string pathRoot, int loadIndex, JObject json)
        {
            // Unknown or unsupported pack types come back null and are dropped without a log.
            IPackPatch patch = ParsePack(pathRoot, loadIndex, json);
            if (patch == null)
                return;
            QueueStarterPack(patch);
        }
        
        /// <summary>
        /// Does some generalized patch queueing.
        /// </summary>
        /// <param name="patch">Pack patch to queue.</param>
        /// <typeparam name="T">Pack patch type.</typeparam>
        public static void QueueStarterPack<T>(T patch)
            where T : IPackPatch
        {
            // if it's a starter pack, queue it for after the item types are defined
            if (patch is IPackPatchAfterItemTypes afterItemType)
                PatchesAfterItemType.AddPatch(afterItemType);
            
            // if it's a add item type patch, queue it for when the item types are created
            if (patch is IPackPatchAddItemTypes addItemType)
                PatchesAddItemTypes.AddPatch(addItemType);
        }
        
        /// <summary>
        /// Parses out a <see cref="JObject"/> into <see cref="IPackPatch"/>.
        /// </summary>
        /// <param name="fileRoot">Directory path to parse items relatively.</param>
        /// <param name="index">Load index, used for replacement.</param>
        /// <param name="node">Json node containing the pack patch.</param>
        public static IPackPatch ParsePack(string fileRoot, int index, JObject node)
        {
            // Entries with no amount, no type, or type "air" are removed before resolving. If
            // every entry is removed, the pack is empty.
            List<InventoryItemUnresolved> GetContents() =>
                node["contents"]
                    .Children<JObject>()
                    .Select(itemJson => InventoryItemUnresolved.FromJSON(itemJson))
                    .Where(item => item.amount > 0 && item.type != default && item.type != "air").ToList();

            // parse the pack patch type
            if (!Enum.TryParse(node.Value<string>("packType"), out EPackPatchType patchType))
                return null;

            // parse the patch for its pack type
            switch (patchType)
            {
                // Both primary kinds share one patch class; Apply picks the target from PackType.
                case EPackPatchType.ColonyStarterPackPrimary:
                case EPackPatchType.PlayerStarterPackPrimary:
                    return new PrimaryPackPatch()
                    {
                        index = index,
                        
                        contents = GetContents(),

                        PackType = patchType
                    };
                
                case EPackPatchType.ColonyStarterPackSecondary:

                    // A missing or empty icon falls back to the banner texture. A given icon path
                    // is resolved relative to the directory of the JSON file that declared the
                    // pack.
                    string icon = node.Value<string>("icon");
                    if (string.IsNullOrEmpty(icon))
                        icon = IOHelper.SimplifyRelativeDirectory("gamedata/textures/icons/banner.png", "");
                    else
                        icon = IOHelper.SimplifyRelativeDirectory(icon, Path.GetDirectoryName(fileRoot));

                    // A createPlayerRecipe that is absent or null counts as false.
                    return new SecondaryPackPatch()
                    {
                        index = index,

                        contents = GetContents(),

                        PackType = patchType,

                        ItemType = node.Value<string>("itemType"),
                        CreatePlayerRecipe = node.Value<bool?>("createPlayerRecipe") ?? false,
                        Icon = icon,
                    };
            }

            // Reached for Invalid and for numeric pack types with no named member.
            return null;
        }

        #endregion
        
        /// <summary>
        /// Register a callback to parse starter packs.
        /// </summary>
        /// <param name="assemblyPath">Assembly path to register the starter pack to.</param>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAssemblyLoaded, "register_starterpack_handler")]
        static void OnLoaded(string assemblyPath) => 
            ModLoader.RegisterJSONFileHandler(
                "addOrReplaceStarterPack", 
                (path, index, json) => QueueStarterPack(path, index, json));

        
        /// <summary>
        /// Set to null once ParsePacks has consumed it, so every pack patch must be queued before
        /// AfterItemTypesDefined runs.
        /// </summary>
        public static ModLoader.AsyncPatchLoader<IPackPatchAfterItemTypes> PatchesAfterItemType = new ();

        /// <summary>
        /// Parses all starter patches for the colony and adds them to the queue.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, PARSE_STARTERPACK_PATCHES_AFTERITEMTYPES)]
        [ModLoader.ModCallbackProvidesFor("welremex.server.recipeload")]
        static void ParsePacks()
        {
            // Applying queues player recipes, which is why this callback must provide for recipe
            // loading. When several patches target the same pack, the last one applied replaces
            // the others.
            PatchesAfterItemType.Consume(patch => patch.Apply());
            PatchesAfterItemType = null;
        }

        /// <summary>
        /// Set to null once CreateTypes has consumed it, so patches queued after AddItemTypes runs
        /// have nowhere to go.
        /// </summary>
        public static ModLoader.AsyncPatchLoader<IPackPatchAddItemTypes> PatchesAddItemTypes = new ();

        /// <summary>
        /// Creates the item types from the <see cref="SecondaryPackPatch"/>
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.AddItemTypes, PARSE_STARTERPACK_PATCHES_ADDITEMTYPES)]
        static void CreateTypes(Dictionary<string, ItemTypesServer.ItemTypeRaw> items)
        {
            // A later patch with the same ItemType overwrites the earlier entry in items.
            PatchesAddItemTypes.Consume(patch => patch.Apply(items));
            PatchesAddItemTypes = null;
        }

        /// <summary>
        /// Patches the primary colony or player starter pack.
        /// </summary>
        public class PrimaryPackPatch : IPackPatchAfterItemTypes
        {
            public int index;
            public List<InventoryItemUnresolved> contents;

            public int Index => index;

            public EPackPatchType PackType;
            
            public void Apply()
            {
                // Amounts are filtered again after Resolve, because only resolved items with a
                // positive amount are kept in the pack.
                StarterPack pack = new StarterPack(contents.Select(item => item.Resolve()).Where(item => item.Amount > 0).ToList());

                // Any other PackType is logged and ignored, and the built pack is discarded.
                switch (PackType)
                {
                    case EPackPatchType.ColonyStarterPackPrimary:
                        Manager.PrimaryStockpileStart = pack;
                        break;

                    case EPackPatchType.PlayerStarterPackPrimary:
                        Manager.PrimaryPlayerStart = pack;
                        break;

                    default:
                        Log.WriteWarning($"Ignored primary pack patch with type: {PackType}, was unexpected.");
                        break;
                }
            }
        }

        /// <summary>
        /// Patches the starter pack for all the item banners.
        /// </summary>
        public class SecondaryPackPatch : IPackPatchAfterItemTypes, IPackPatchAddItemTypes
        {
            /// <summary>
            /// This class is queued in both loaders, once for each interface, and each phase calls
            /// its own explicit Apply.
            /// </summary>
            public int index;
            public List<InventoryItemUnresolved> contents;

            public int Index => index;

            public EPackPatchType PackType;
            public string ItemType;
            public bool CreatePlayerRecipe;
            public string Icon;

            void IPackPatchAfterItemTypes.Apply()
            {
                StarterPack pack = new StarterPack(contents.Select(item => item.Resolve()).Where(item => item.Amount > 0).ToList());

                // ItemTypes.GetType depends on the type that the AddItemTypes Apply created in the
                // earlier phase.
                if (PackType == EPackPatchType.ColonyStarterPackSecondary)
                    Manager.ItemPacks[ItemTypes.GetType(ItemType)] = pack;
                else
                    Log.WriteWarning($"Ignored secondary pack patch with type: {PackType}, was unexpected.");

                if (CreatePlayerRecipe)
                {
                    // The recipe requires exactly the pack's items and yields one ItemType. For
                    // example, type "x" gives a recipe named "welremex.player.x".
                    JArray recipe = new JArray
                    {
                        new JObject
                        {
                            { "name", "welremex.player." + ItemType },
                            { "requires", new JArray(pack.Items.Select(item => item.GetJObject()))},
                            { "results", new JArray(new InventoryItem(ItemType, 1).GetJObject()) }
                        }
                    };

                    // AddOrReplace is passed the patch's load index, which is used for
                    // replacement.
                    Recipes.RecipeStorage.QueuePlayerRecipes(new Recipes.RecipeStorage.PlayerRecipePatch(Recipes.RecipeStorage.EPlayerRecipePatchType.AddOrReplace, index, recipe));
                }
            }

            void IPackPatchAddItemTypes.Apply(Dictionary<string, ItemTypesServer.ItemTypeRaw> items)
            {
                // Without an ItemType there is no item to create.
                if (string.IsNullOrEmpty(ItemType))
                    return;
                
                // Overwrites any existing entry with this name. The item cannot be placed and is
                // listed under essential and colonykits.
                items[ItemType] = new ItemTypesServer.ItemTypeRaw(
                    ItemType,
                    new JObject
                    {
                        {"isPlaceable", false},
                        {
                            "categories", new JArray
                            {
                                "essential",
                                "colonykits"
                            }
                        },
                        { "icon", Icon}
                    });
            }
        }
    }
}
