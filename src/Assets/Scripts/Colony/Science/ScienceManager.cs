/*
 * Collects science definitions from mod assemblies and JSON patch files, turns them into
 * researchables, and registers them with the shared ScienceManager. JSON file handlers set up when
 * the assembly loads queue each file on a static async patch loader, and each file's array is
 * parsed into SciencePatch structs. When OnAddResearchables runs, attributed types are created and
 * registered first. Queued patches are then merged by key into a dictionary, offered to other
 * mods, given recipe science requirements and registered, after which the patch loader is dropped,
 * so patches must be queued before that point. Colony callbacks switch off dummy science in each
 * group's mask and send science data when a player moves to another group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Recipes;
using Shared;
using static ModLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Helpers;
using ModLoaderInterfaces;
using NPC;
using static Players;

namespace Science
{
    [ModLoader.ModManagerAttribute]
    public partial class ScienceManager
    {
        #region Callbacks
        /// <summary>
        /// Mod loader hooks; each method implements one of the listed interfaces and is bound by
        /// its ModCallback name.
        /// </summary>
        class Callbacks :
            IOnAssemblyLoaded,
            IModCallbackConsumer,
            IAfterItemTypesDefined,
            IOnCreatedColonyGroup,
            IOnActiveColonyChanges,
            IOnAddResearchables
        {
            // Sets the correct science availability mask for colonies that have been created previous to defining
            // the item types in-game. ie. loading the mod or the existing world
            [ModCallback("set_colony_sciencemask", 1f)]
            [ModCallbackDependsOnAttribute("wait_complete_startup_chunks")]
            [ModCallbackDependsOnAttribute("welremex.server.endloadcolonies")]
            [ModCallbackDependsOnAttribute("create_servermanager_trackers")]
            [ModDocumentation("Will disable missing science and set the correct biome dependent science for loaded colonies")]
            public void AfterItemTypesDefined()
            {
                // Reuses the created-group handler so groups loaded from the world get the same
                // mask treatment as groups created later.
                foreach (var kvp in ServerManager.ColonyTracker.ColonyGroupsByID.KeyValueEnumerable)
                {
                    OnCreatedColonyGroup(kvp.Value);
                }
            }

            [ModCallback("sendresearch")]
            public void OnActiveColonyChanges(Player player, Colony oldColony, Colony newColony)
            {
                // Without a new colony there is nothing to send; oldColony may be null, hence the
                // null-conditional below.
                if (newColony is null)
                    return;
                // Moving between colonies of one group sends nothing; with no old colony the
                // comparison is false and data is sent.
                if (newColony.ColonyGroup == oldColony?.ColonyGroup) // needn't send the same colony!
                    return;

                newColony.ColonyGroup.ScienceData.SendOnColonyActive(player);
            }

            [ModCallback("registerresearchables")]
            [ModDocumentation("Registers AutoLoadedResearchableAttribute marked IResearchable types")]
            public void OnAddResearchables()
            {
                // RegisterResearchable only accepts entries while AllowRegistering is set, which
                // Load does only around invoking this callback.
                ScienceManager manager = ServerManager.ScienceManager;

                // load from AutoLoadedResearchableAttribute marker
                IEnumerable<Type> allClassesWithAttr = ModLoader.LoadedMods.Where(mod =>
                        mod.HasAssembly).SelectMany(mod =>
                        mod.LoadedAssemblyTypes);

                // Every type of every loaded mod assembly is visited; the attribute check happens
                // inside the loop.
                foreach (Type potentialResearchableType in allClassesWithAttr)
                {
                    if (potentialResearchableType == null)
                        continue;

                    // The try is per type, so one failing constructor is logged and the remaining
                    // types are still processed.
                    try
                    {
                        if (potentialResearchableType.IsDefined(typeof(AutoLoadedResearchableAttribute), true)) {
                            // CreateInstance needs a public parameterless constructor; a type not
                            // implementing IResearchable yields null, which RegisterResearchable
                            // ignores.
                            var researchable = Activator.CreateInstance(potentialResearchableType) as IResearchable;
                            manager.RegisterResearchable(researchable);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("Exception creating instance of type {0} as IResearchable", e, potentialResearchableType.FullName);
                    }
                }

                // load from patches
                var patches = new Dictionary<string, IResearchable>();

                // An unlocks patch only succeeds if a patch adding its key was consumed before it,
                // because the lookup uses this local dictionary alone.
                SciencePatches.Consume(patch =>
                {
                    switch(patch.patchType) {
                        case ESciencePatchType.AddScience:
                        case ESciencePatchType.AddOrOverrideScience:
                            ConsumeSciencePatch(patch, patches);
                            break;
                        case ESciencePatchType.AddScienceUnlocks:
                            // Attribute-registered researchables are not in this dictionary, so
                            // unlocks cannot target them.
                            if(!patches.TryGetValue(patch.key, out var target)) {
                                Log.WriteError("Tried adding unlocks to research " + patch.key + " but that was not registered yet");
                                return;
                            }
                            // Each unlock is copied into a new RecipeUnlock before being appended
                            // to the target.
                            if(patch.unlocksRecipes != null && target is DefaultResearchable defaultResearchable) {
                                defaultResearchable.AddUnlocksRecipe(patch.unlocksRecipes.Select(item => new RecipeUnlock(item.Identifier, item.UnlockType)));
                            }
                            break;
                        default:
                            // Returning from the lambda only ends handling of this one patch.
                            return;
                    }
                });

                // Other mods see the finished dictionary before registration and can add, replace
                // or remove entries by key.
                ModLoader.Callbacks.OnModifyResearchables.Invoke(patches);

                // register researchables, only DefaultResearchable from patches require extra processing
                foreach(var kvp in patches) {
                    // Only DefaultResearchable entries get recipe science requirements; entries
                    // replaced with other types by the callback skip that step.
                    if(kvp.Value is DefaultResearchable researchable) {
                        RegisterRecipeUnlocks(researchable);
                    }
                    manager.RegisterResearchable(kvp.Value);
                }

                // From here on the static loader is null, so every science patch must be queued
                // before this callback runs.
                SciencePatches = null; // not needed anymore
            }

            [ModCallback("science.registerjsonfilehandlers")]
            public void OnAssemblyLoaded(string path)
            {
                // Each JSON key queues the file with its own patch type; the file is read again
                // from its path, and the passed node is not used.
                ModLoader.RegisterJSONFileHandler("addScience", (file, index, node) =>
                {
                    QueueSciencePatchFile(file, index, ESciencePatchType.AddScience);
                });
                ModLoader.RegisterJSONFileHandler("addOrOverrideScience", (file, index, node) =>
                {
                    QueueSciencePatchFile(file, index, ESciencePatchType.AddOrOverrideScience);
                });
                ModLoader.RegisterJSONFileHandler("addScienceUnlocks", (file, index, node) =>
                {
                    QueueSciencePatchFile(file, index, ESciencePatchType.AddScienceUnlocks);
                });
            }

            [ModCallback("disable_some_science")]
            [ModDocumentation("Will disable any science that is missing its implementation or that requires a biome.",
                "Biome dependent science will be re-enabled after adding a banner if required")]
            public void OnCreatedColonyGroup(ColonyGroup colonyGroup)
            {
                // The mask belongs to the group's science data; the loop below clears availability
                // bit by bit.
                var availabilityMask = colonyGroup.ScienceData.ScienceMask;
                var manager = ServerManager.ScienceManager;

                // Dummy researchables are keys from the saved mapping that no mod registered, so
                // they are made unavailable in every group handled here.
                foreach (IResearchable researchable in manager.DummyResearchables)
                    availabilityMask.SetAvailable(researchable.AssignedKey, false);
            }
        }
        #endregion

        /// <summary>
        /// Largest ScienceKey index seen in the saved mapping or in registration; starts at 0 and
        /// only grows through Math.Max.
        /// </summary>
        public int HighestUsedKey { get; private set; }

        /// <summary>
        /// One parsed JSON science entry; nullable fields separate absent values from zero so that
        /// conditions are only added when the JSON gave them, while sortWeight defaults to 0.
        /// </summary>
        public struct SciencePatch : IPatch
        {
            /// <summary>
            /// The index passed with the file to the handler, shared by all entries of that file
            /// and exposed through Index.
            /// </summary>
            public int index;
            public ESciencePatchType patchType;
            public string key;
            public string icon;
            public float? threatIncrease;
            public long? colonyPointRequirement;
            public int? colonistThreshold;
            public InventoryItemUnresolved[] itemRequirements;
            public string[] dependencies;
            public RecipeUnlock[] unlocksRecipes;
            public float sortWeight;
            /// <summary>
            /// Raw data string plus hint type; ConsumeSciencePatch turns each pair into a numeric
            /// payload.
            /// </summary>
            public (string, ScienceUnlockClient.EType)[] additionalClientUnlocks;
            /// <summary>
            /// The key is read for all patch types (null when missing); everything else depends on
            /// the type, and a value of the wrong JSON shape makes the casts below throw.
            /// </summary>
            public static SciencePatch ParseScience(string relativePathRoot, int index, JObject node, ESciencePatchType patchType)
            {
                var patch = new SciencePatch
                {
                    index = index,
                    patchType = patchType,

                    key = node.GetAsOrDefault<string>("key", null),
                };

                switch (patchType) {
                    case ESciencePatchType.AddScience:
                    case ESciencePatchType.AddOrOverrideScience: {
                        patch.icon = node.GetAsOrDefault<string>("icon", null);

                        // The JSON name colonistCount fills colonistThreshold.
                        if (node.TryGetAs<int>("colonistCount", out var colonistCount))
                        {
                            patch.colonistThreshold = colonistCount;
                        }

                        if (node.TryGetAs<long>("colonyPointRequirement", out var colonyPointRequirement))
                        {
                            patch.colonyPointRequirement = colonyPointRequirement;
                        }

                        if (node.TryGetAs<float>("threatIncrease", out var threatIncrease))
                        {
                            patch.threatIncrease = threatIncrease;
                        }

                        if (node.TryGetAs<float>("sortWeight", out var sortWeight))
                        {
                            patch.sortWeight = sortWeight;
                        }

                        if (patch.icon != null)
                        {
                            // The icon path is resolved against the directory of the file that
                            // defined it.
                            patch.icon = IOHelper.SimplifyRelativeDirectory(patch.icon, Path.GetDirectoryName(relativePathRoot));
                        }

                        if (node.TryGetValue("itemRequirements", out var itemRequirementsNode))
                        {
                            // Each entry becomes an unresolved item type name and amount, with
                            // amount 1 when missing; item names are resolved later in
                            // ConsumeSciencePatch.
                            patch.itemRequirements = ((JArray)itemRequirementsNode).Children().Cast<JObject>().Select(item => new InventoryItemUnresolved(
                                        item.GetAsOrDefault<string>("type", null),
                                        item.GetAsOrDefault<int>("amount", 1)
                                    )
                            ).ToArray();
                        }

                        if (node.TryGetValue("dependencies", out var dependenciesNode))
                        {
                            patch.dependencies = (((JArray)dependenciesNode).Children()).Select(item => item.Value<string>()).ToArray();
                        }

                        // Recipe unlocks come first and group unlocks after, e.g. unlocksRecipes
                        // ["a"] with unlocksRecipeGroups ["g"] gives [a as Recipe, g as
                        // RecipeGroup].
                        IEnumerable<RecipeUnlock> unlocksRecipes = null;
                        if (node.TryGetValue("unlocksRecipes", out var unlocksRecipesNode))
                        {
                            unlocksRecipes = ((JArray)unlocksRecipesNode).Children().Select(item => new RecipeUnlock(item.Value<string>(), ERecipeUnlockType.Recipe));
                        }

                        if (node.TryGetValue("unlocksRecipeGroups", out var unlocksRecipeGroupsNode))
                        {
                            var recipeGroups = ((JArray)unlocksRecipeGroupsNode).Children().Select(item => new RecipeUnlock(item.Value<string>(), ERecipeUnlockType.RecipeGroup));
                            unlocksRecipes = unlocksRecipes == null
                                ? recipeGroups
                                : unlocksRecipes.Concat(recipeGroups);
                        }

                        // ToArray runs the lazy queries over the JSON once; null when neither list
                        // was present.
                        patch.unlocksRecipes = unlocksRecipes != null
                            ? unlocksRecipes.ToArray()
                            : null;

                        if (node.TryGetValue("unlocksClientHints", out var unlocksClientHints))
                        {
                            // Each hint object supplies a data string and an enum-valued type.
                            patch.additionalClientUnlocks = ((JArray)unlocksClientHints).Children().Cast<JObject>()
                                .Select(hint => (
                                    hint.Value<string>("data"),
                                    hint.ValueEnum<ScienceUnlockClient.EType>("type")
                                )).ToArray();
                        }
                        break;
                    }
                    // Unlock patches read only the key and the two unlock lists;
                    // patch.unlocksRecipes is still null here since the struct is new.
                    case ESciencePatchType.AddScienceUnlocks: {
                        IEnumerable<RecipeUnlock> unlocksRecipes = patch.unlocksRecipes;
                        if (node.TryGetValue("unlocksRecipes", out var unlockRecipesArr)) {
                            var unlocks = ((JArray)unlockRecipesArr).Children().Select(item => new RecipeUnlock(item.Value<string>(), ERecipeUnlockType.Recipe));
                            unlocksRecipes = unlocksRecipes != null ? unlocksRecipes.Concat(unlocks) : unlocks;
                        }

                        if (node.TryGetValue("unlocksRecipeGroups", out var unlockGroupsArr)) {
                            var unlocks = ((JArray)unlockGroupsArr).Children().Select(item => new RecipeUnlock(item.Value<string>(), ERecipeUnlockType.RecipeGroup));
                            unlocksRecipes = unlocksRecipes != null ? unlocksRecipes.Concat(unlocks) : unlocks;
                        }

                        patch.unlocksRecipes = unlocksRecipes != null
                            ? unlocksRecipes.ToArray()
                            : null;
                        break;
                    }
                    default:
                        // Any other patch type is rejected with an exception.
                        throw new ArgumentOutOfRangeException(nameof(patchType), patchType, null);
                }

                return patch;
            }

            public int Index => index;
        }

        /// <summary>
        /// AddScience refuses a key already present, AddOrOverrideScience replaces it,
        /// AddScienceUnlocks appends unlocks to an entry added by an earlier patch.
        /// </summary>
        public enum ESciencePatchType
        {
            AddScience,
            AddOrOverrideScience,
            AddScienceUnlocks
        }

        /// <summary>
        /// Static queue shared by all handlers and set to null once the researchables callback has
        /// consumed it.
        /// </summary>
        private static ModLoader.AsyncPatchLoader<SciencePatch> SciencePatches = new ModLoader.AsyncPatchLoader<SciencePatch>();

        /// <summary>
        /// Reading and parsing run later inside the async task; a missing or non-array file logs a
        /// warning and returns null instead of patches.
        /// </summary>
        public static void QueueSciencePatchFile(string file, int index, ESciencePatchType patchType)
        {
            SciencePatches.AddPatchAsync(() =>
            {
                if (!(JSONHelper.DeserializeToToken(file) is JArray array)) {
                    Log.WriteWarning("File " + file + " was not found / not a json array");
                    return null;
                }

                // Every array element is cast to JObject, so a non-object element throws.
                return array.Children().Cast<JObject>()
                    .Select(node => SciencePatch.ParseScience(file, index, node, patchType))
                    .ToArray();
            });
        }

        /// <summary>
        /// Unlike the file path, this parses the node at once and queues the result.
        /// </summary>
        public static void QueueSciencePatch(JObject data, int index, ESciencePatchType patchType, string relativePathRootFolder = null)
        {
            QueueSciencePatch(SciencePatch.ParseScience(relativePathRootFolder, index, data, patchType));
        }

        public static void QueueSciencePatch(IEnumerable<SciencePatch> patch)
        {
            SciencePatches.AddPatch(patch);
        }

        public static void QueueSciencePatch(SciencePatch patch)
        {
            SciencePatches.AddPatch(patch);
        }

        /// <summary>
        /// Marks each recipe, or every recipe of a group, as needing science in RecipeStorage;
        /// unknown recipes or groups only log a warning.
        /// </summary>
        static void RegisterRecipeUnlocks(DefaultResearchable res)
        {
            var recipeUnlocks = res.GetRecipeUnlocks();
            if (recipeUnlocks is null)
                return;
            for (int i = 0; i < recipeUnlocks.Count; i++)
            {
                var unlock = recipeUnlocks[i];
                switch (unlock.UnlockType)
                {
                    case ERecipeUnlockType.Recipe:
                        if (RecipeKey.TryGetRecipe(unlock.Identifier, out var recipe))
                            ServerManager.RecipeStorage.AddScienceRequirement(recipe);
                        else
                            Log.WriteWarning("Couldn't find recipe unlock: " + unlock.Identifier + " for science " + res.GetKey());
                        break;
                    case ERecipeUnlockType.RecipeGroup:
                        // A group identifier is an NPC type key name, and the group is that NPC
                        // type's recipe list.
                        if (ServerManager.RecipeStorage.TryGetRecipes(NPCType.GetByKeyNameOrDefault(unlock.Identifier), out var group))
                        {
                            for (int j = 0; j < group.Count; j++)
                                ServerManager.RecipeStorage.AddScienceRequirement(group[j]);
                        }
                        else
                            Log.WriteWarning("Couldn't find recipe group unlock: " + unlock.Identifier + " for science " + res.GetKey());
                        break;
                }
            }
        }

        /// <summary>
        /// A new DefaultResearchable is built for each patch, so an override replaces the whole
        /// earlier entry rather than merging fields.
        /// </summary>
        static void ConsumeSciencePatch(SciencePatch patch, Dictionary<string, IResearchable> researchables)
        {
            var defaultResearchable = new DefaultResearchable();
            defaultResearchable.SetKey(patch.key);
            defaultResearchable.SetIcon(patch.icon);
            defaultResearchable.SortWeight = patch.sortWeight;
                
            // The colonist condition is only added when the JSON contained colonistCount.
            if (patch.colonistThreshold != null)
            {
                defaultResearchable.Conditions.Add(new ColonistCountCondition
                {
                    Threshold = patch.colonistThreshold ?? 0
                });
            }

            if (patch.colonyPointRequirement != null)
            {
                defaultResearchable.Conditions.Add(new ColonyPointRequirement()
                {
                    PointCost = patch.colonyPointRequirement ?? 0
                });
            }

            if(patch.threatIncrease != null)
            {
                defaultResearchable.ThreatIncrease = patch.threatIncrease;
            }

            // Recipe hints store the recipe's index as payload, NPCType hints store the NPC type
            // id; any other type throws.
            if (patch.additionalClientUnlocks != null)
            {
                if (defaultResearchable.AdditionalClientUnlocks == null)
                {
                    defaultResearchable.AdditionalClientUnlocks = new List<ScienceUnlockClient>();
                }

                defaultResearchable.AdditionalClientUnlocks.AddRange(patch.additionalClientUnlocks.Select(tuple =>
                {
                    switch (tuple.Item2)
                    {
                        case ScienceUnlockClient.EType.Recipe:
                            return new ScienceUnlockClient
                            {
                                Payload = new RecipeKey(tuple.Item1).Index,
                                UnlockType = tuple.Item2
                            };
                        case ScienceUnlockClient.EType.NPCType:
                            return new ScienceUnlockClient
                            {
                                Payload = NPCType.GetByKeyNameOrDefault(tuple.Item1).Type,
                                UnlockType = tuple.Item2
                            };
                        default:
                            throw new ArgumentOutOfRangeException("type", tuple.Item2, "unexpected recipe unlock type");
                    }
                }));
            }

            if(patch.itemRequirements != null)
            {
                // An existing StockpileItemsCondition is reused rather than adding a second one;
                // item names are resolved only here.
                if (!defaultResearchable.TryGetCondition<StockpileItemsCondition>(out var itemReq))
                {
                    itemReq = new StockpileItemsCondition();
                    defaultResearchable.Conditions.Add(itemReq);
                }

                itemReq.Items = patch.itemRequirements.Select(item => item.Resolve()).ToList();
            }

            if(patch.dependencies != null)
            {
                foreach(string dependency in patch.dependencies)
                    defaultResearchable.AddDependency(dependency);
            }

            if(patch.unlocksRecipes != null)
            {
                defaultResearchable.AddUnlocksRecipe(patch.unlocksRecipes.Select(item => new RecipeUnlock(item.Identifier, item.UnlockType)));
            }

            // The dictionary is only touched after the researchable is fully built, e.g. two
            // AddScience patches for "x" keep the first and log an error, while a later
            // AddOrOverrideScience for "x" replaces it.
            switch (patch.patchType)
            {
                case ESciencePatchType.AddScience:
                    {
                        if (researchables.ContainsKey(patch.key))
                        {
                            Log.WriteError("Science patches already has a key " + patch.key + " registered, and this patch is not marked override");
                            return;
                        }
                        researchables.Add(patch.key, defaultResearchable);
                        break;
                    }
                case ESciencePatchType.AddOrOverrideScience:
                    {
                        researchables[patch.key] = defaultResearchable;
                        break;
                    }
                default:
                    throw new ArgumentOutOfRangeException(nameof(patch.patchType), patch.patchType, "unexpected patch type");
            }
        }

        /// <summary>
        /// Populates the NPC.NPCType -> ScienceKey mapping given currently registered DefaultResearchables
        /// </summary>
        public void ProcessUnlockedJobs()
        {
            // The mapping is replaced as a whole on each call, so stale links do not survive.
            NPCTypeUnlockMapping = new Dictionary<NPCType, ScienceKey>();

            foreach (IResearchable researchable in ServerManager.ScienceManager.ScienceKeyToResearchableMapping.Values)
            {
                // Dummy researchables and other implementations contribute no job links.
                if (!(researchable is DefaultResearchable defaultResearchable))
                    continue;

                // link NPC.NPCType -> ScienceKey for job unlocks
                if (defaultResearchable.AdditionalClientUnlocks != null)
                {
                    foreach (var unlock in defaultResearchable.AdditionalClientUnlocks.Where(unlock => unlock.UnlockType == ScienceUnlockClient.EType.NPCType))
                    {
                        // The NPCType payload is turned back into a type id; only types with
                        // standard settings are linked.
                        var type = new NPCType((ushort)unlock.Payload);
                        if (type.TryGetSettings<NPCTypeStandardSettings>(out _))
                        {
                            NPCTypeUnlockMapping[type] = researchable.AssignedKey;
                        }
                    }
                }

                var recipeUnlock = defaultResearchable.GetRecipeUnlocks();
                if (recipeUnlock != null)
                {
                    // A recipe-group unlock also unlocks the NPC type whose key matches the group
                    // identifier; a later researchable overwrites an earlier link for the same
                    // type.
                    foreach (var unlock in recipeUnlock.Where(unlock => unlock.UnlockType == ERecipeUnlockType.RecipeGroup))
                    {
                        if (!NPCTypeID.TryGetID(unlock.Identifier, out var type))
                            continue;

                        NPCTypeUnlockMapping[type] = researchable.AssignedKey;
                    }
                }
            }
        }
    }
}
