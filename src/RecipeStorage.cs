/*
 * Stores the server's recipes and gives each recipe name a lasting numeric key that is saved in
 * the world database; recipes are grouped into player, point and per-NPC-type lists. JSON recipe
 * files reach it through registered handlers that queue patches, and these patches are read
 * asynchronously. The AfterItemTypesDefined callback first calls LoadMapping, then consumes the
 * NPC, player and point patches in that order, and last applies the queued block-to-NPC-type
 * mappings. Science dependencies gathered during parsing are kept until OnModifyResearchables
 * attaches recipe unlocks to researchables. A compressed network package and a
 * production-to-source table are both cached, and each is rebuilt lazily after a change clears it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welremex;
using Science;
using Shared.Networking;

namespace Recipes
{
    [ModLoader.ModManager]
    public class RecipeStorage
    {
        public enum ENPCRecipePatchType
        {
            AddOrReplace = 0,
        }

        public enum EPlayerRecipePatchType
        {
            AddOrReplace = 0,
        }

        /// <summary>
        /// A queued NPC recipe file: the parsed recipe array plus the NPC type key name that the
        /// recipes are registered under.
        /// </summary>
        public struct NPCRecipePatch : ModLoader.IPatch
        {
            public int Index { get; }
            public ENPCRecipePatchType Type;
            public JArray Data;
            public string NPCType;

            public NPCRecipePatch(ENPCRecipePatchType type, int index, JArray data, string npcType)
            {
                this.Type = type;
                this.Index = index;
                this.Data = data;
                this.NPCType = npcType;
            }
        }
        public struct PlayerRecipePatch : ModLoader.IPatch
        {
            public int Index { get; }
            public EPlayerRecipePatchType Type;
            public JArray Data;

            public PlayerRecipePatch(EPlayerRecipePatchType type, int index, JArray data)
            {
                this.Type = type;
                this.Index = index;
                this.Data = data;
            }
        }
        public struct PointRecipePatch : ModLoader.IPatch
        {
            public int Index { get; }
            public JArray Data;

            public PointRecipePatch(int index, JArray data)
            {
                this.Index = index;
                this.Data = data;
            }
        }
        
        /// <summary>
        /// Static queues filled by the Queue* methods; the load callback sets each one to null
        /// after consuming it, so queuing is only possible before AfterItemTypesDefined runs.
        /// </summary>
        private static ModLoader.AsyncPatchLoader<NPCRecipePatch> NPCRecipePatches = new ModLoader.AsyncPatchLoader<NPCRecipePatch>();
        private static ModLoader.AsyncPatchLoader<PlayerRecipePatch> PlayerRecipePatches = new ModLoader.AsyncPatchLoader<PlayerRecipePatch>();
        private static ModLoader.AsyncPatchLoader<PointRecipePatch> PointRecipePatches = new ModLoader.AsyncPatchLoader<PointRecipePatch>();

        /// <summary>
        /// Lazily built cache behind SourceBlockTypesPerProductionItem; null means it must be
        /// rebuilt, and AddBlockToLimitTypeMapping resets it.
        /// </summary>
        private Welremex.Collections.SortedList<ushort, ushort> productionItemToSourceMapping;

        /// <summary>
        /// Cached output of CreateRecipesPackage; AddRecipe and AddBlockToLimitTypeMapping set it
        /// to null so the next send rebuilds it.
        /// </summary>
        private byte[] recipesPackage;

        /// <summary>
        /// Next candidate index for a recipe name that has no stored key; LoadMapping raises it
        /// above every index read from the database.
        /// </summary>
        private uint NextRecipeKey { get; set; }
        /// <summary>
        /// Recipes and RecipeKeys are null until LoadMapping runs, so AddRecipe must not be called
        /// before it.
        /// </summary>
        public Dictionary<RecipeKey, Recipe> Recipes { get; private set; }

        public Dictionary<string, RecipeKey> RecipeKeys { get; private set; }

        public List<Recipe> PlayerRecipes { get; private set; }

        public List<Recipe> PointRecipes { get; private set; }

        public Dictionary<NPC.NPCType, List<Recipe>> RecipesPerLimitType { get; private set; }

        public Dictionary<ItemTypes.ItemType, NPC.NPCType> BlockTypeToLimitsUIMapping { get; private set; }

        public Welremex.Collections.SortedList<ushort, ushort> SourceBlockTypesPerProductionItem
        {
            get
            {
                if (productionItemToSourceMapping == null)
                {
                    productionItemToSourceMapping = CreateProductionToSourceMapping();
                }
                return productionItemToSourceMapping;
            }
        }

        public RecipeStorage()
        {
            this.RecipesPerLimitType = new Dictionary<NPC.NPCType, List<Recipe>>();
            this.BlockTypeToLimitsUIMapping = new Dictionary<ItemTypes.ItemType, NPC.NPCType>();
            this.PlayerRecipes = new List<Recipe>();
            this.PointRecipes = new List<Recipe>();
            this.NextRecipeKey = 1; //skip index zero
        }

        /// <summary>
        /// Replaces both dictionaries, which drops any recipes added earlier, then loads the saved
        /// name-to-index pairs so known names keep their indexes.
        /// </summary>
        public void LoadMapping()
        {
            this.RecipeKeys = new Dictionary<string, RecipeKey>();
            this.Recipes = new Dictionary<RecipeKey, Recipe>();
            Dictionary<string, int> mapping = ServerManager.SaveManager.WorldDataBase.ExtractRecipeMapping();
            foreach (KeyValuePair<string, int> pair in mapping)
            {
                RecipeKey key = new RecipeKey((uint)pair.Value);
                // Example: stored indexes 3 and 7 with NextRecipeKey at 1 leave it at 8, so new
                // names never reuse a saved index.
                this.NextRecipeKey = Welremex.Math.Max(key.Index + 1, this.NextRecipeKey);
                this.RecipeKeys[pair.Key] = key;
            }
        }

        public void AddPlayerRecipe(Recipe recipe)
        {
            this.AddRecipe(recipe);
            this.PlayerRecipes.Add(recipe);
        }

        public void AddPointRecipe(Recipe recipe)
        {
            this.AddRecipe(recipe);
            this.PointRecipes.Add(recipe);
        }

        /// <summary>
        /// Known names reuse their saved key, and new names get the next free index, which is
        /// persisted at once; a recipe already stored under the same key is replaced.
        /// </summary>
        public void AddRecipe(Recipe recipe)
        {
            RecipeKey recipeKey;
            if (!this.RecipeKeys.TryGetValue(recipe.Name, out recipeKey))
            {
                // Skips indexes already taken in Recipes, so a fresh key never overwrites a recipe
                // stored under a key that was not counted.
                while (this.Recipes.ContainsKey(new RecipeKey(this.NextRecipeKey)))
                {
                    this.NextRecipeKey++;
                }
                recipeKey = new RecipeKey(this.NextRecipeKey++);
                this.RecipeKeys[recipe.Name] = recipeKey;
                // Saving the pair means the next LoadMapping gives this name the same index.
                ServerManager.SaveManager.WorldDataBase.InsertRecipeMapping(recipe.Name, (int)recipeKey.Index);
            }
            recipe.Key = recipeKey;
            this.Recipes[recipeKey] = recipe;
            // Any recipe change makes the cached network package stale.
            recipesPackage = null;
        }

        public bool TryGetRecipe(RecipeKey key, out Recipe recipe)
        {
            return this.Recipes.TryGetValue(key, out recipe);
        }

        public bool TryGetRecipes(NPC.NPCType limitType, out List<Recipe> recipes)
        {
            return this.RecipesPerLimitType.TryGetValue(limitType, out recipes);
        }

        /// <summary>
        /// The block mapping feeds both the network package and the production-to-source table, so
        /// both caches are cleared.
        /// </summary>
        public void AddBlockToLimitTypeMapping(ItemTypes.ItemType block, NPC.NPCType type)
        {
            productionItemToSourceMapping = null;
            this.BlockTypeToLimitsUIMapping[block] = type;
            recipesPackage = null;
        }

        /// <summary>
        /// Registers the recipe through AddRecipe and then appends it to the list for its NPC type,
        /// creating the list on first use; adding the same recipe twice lists it twice.
        /// </summary>
        public void AddLimitTypeRecipe(NPC.NPCType identifier, Recipe recipe)
        {
            AddRecipe(recipe);
            List<Recipe> recipes;
            if (this.RecipesPerLimitType.TryGetValue(identifier, out recipes))
            {
                recipes.Add(recipe);
            }
            else
            {
                this.RecipesPerLimitType[identifier] = new List<Recipe>() { recipe };
            }
        }

        public void AddLimitTypeRecipes(NPC.NPCType identifier, IList<Recipe> recipes)
        {
            for (int i = 0; i < recipes.Count; i++)
            {
                AddLimitTypeRecipe(identifier, recipes[i]);
            }
        }

        /// <summary>
        /// Only raises the recipe's required research count; each call adds one.
        /// </summary>
        public void AddScienceRequirement(Recipe recipe)
        {
            recipe.RequiredResearchCount++;
        }

        /// <summary>
        /// The package is built once and the same bytes are sent to every player until a change
        /// clears the cache.
        /// </summary>
        public void SendRecipesAndLimits(Players.Player player)
        {
            if (recipesPackage == null)
            {
                recipesPackage = CreateRecipesPackage();
            }
            NetworkWrapper.Send(recipesPackage, player);
        }

        /// <summary>
        /// Writes the message type uncompressed, followed by one compressed block. Inside that
        /// block come: the block-mapping count and each (item index, NPC type) pair; the player
        /// recipe count and those recipes; the point recipe count and those recipes; and the
        /// NPC-type count, each with its type, recipe count and recipes. The order of the fields
        /// sets the layout of the data.
        /// </summary>
        private byte[] CreateRecipesPackage()
        {
            using (ByteBuilder bytes = ByteBuilder.Get())
            {
                bytes.Write(ClientMessageType.Recipes);
                using (ByteBuilder recipesBytes = ByteBuilder.Get())
                {
                    recipesBytes.WriteVariable((uint)this.BlockTypeToLimitsUIMapping.Count);
                    foreach (KeyValuePair<ItemTypes.ItemType, NPC.NPCType> pair in this.BlockTypeToLimitsUIMapping)
                    {
                        recipesBytes.WriteVariable(pair.Key.ItemIndex);
                        recipesBytes.WriteVariable(pair.Value.Type);
                    }
                    recipesBytes.WriteVariable((uint)this.PlayerRecipes.Count);
                    foreach (Recipe recipe in this.PlayerRecipes)
                    {
                        recipe.WriteTo(recipesBytes);
                    }
                    recipesBytes.WriteVariable((uint)this.PointRecipes.Count);
                    foreach (Recipe recipe in this.PointRecipes)
                    {
                        recipe.WriteTo(recipesBytes);
                    }
                    recipesBytes.WriteVariable((uint)this.RecipesPerLimitType.Count);
                    foreach (KeyValuePair<NPC.NPCType, List<Recipe>> pair in this.RecipesPerLimitType)
                    {
                        recipesBytes.WriteVariable(pair.Key.Type);
                        recipesBytes.WriteVariable((uint)pair.Value.Count);
                        foreach (Recipe recipe in pair.Value)
                        {
                            recipe.WriteTo(recipesBytes);
                        }
                    }
                    bytes.WriteCompressed(recipesBytes);
                }
                return bytes.ToArray();
            }
        }

        /// <summary>
        /// Maps each non-optional result item of an NPC type's recipes to the root block type
        /// mapped to that NPC type, so one product can list several source blocks under the same
        /// key.
        /// </summary>
        private Welremex.Collections.SortedList<ushort, ushort> CreateProductionToSourceMapping()
        {
            HashSet<ushort> alreadyAdded = new HashSet<ushort>();
            //Mapping from production => source => direct source
            Welremex.Collections.SortedList<ushort, ushort> mapping = new Welremex.Collections.SortedList<ushort, ushort>(200);
            foreach (KeyValuePair<ItemTypes.ItemType, NPC.NPCType> pair in this.BlockTypeToLimitsUIMapping)
            {
                // Block variants that share a root parent collapse into one source, and
                // alreadyAdded means only the first pair met for each root is processed.
                ItemTypes.ItemType itemType = pair.Key.GetRootParentType();
                if (itemType.Icon.IsValid && alreadyAdded.Add(itemType.ItemIndex))
                {
                    // Returns null when no recipes are registered for that NPC type, which is
                    // logged and skipped.
                    List<Recipe> recipesForLimitType = this.RecipesPerLimitType.GetValueOrDefault(pair.Value);
                    if (recipesForLimitType == null)
                    {
                        Log.WriteWarning($"Could not find recipes registered to group {pair.Value}, which was registered to block type {itemType.Name}");
                        continue;
                    }
                    for (int i = 0; i < recipesForLimitType.Count; i++)
                    {
                        Recipe recipe = recipesForLimitType[i];
                        for (int j = 0; j < recipe.Results.Count; j++)
                        {
                            RecipeResult result = recipe.Results[j];
                            // Optional results are not treated as products of the block.
                            if (result.IsOptional == false)
                            {
                                int idxFound;
                                bool alreadyMapped = false;
                                // Contains yields the index of one matching key, and the scans
                                // expect equal keys to sit next to each other. Example: with
                                // (5→10),(5→12),(5→14) found at index 1, a new source 14 fails the
                                // check at index 0 but matches at index 2, so nothing is added.
                                if (mapping.Contains(result.Type, out idxFound))
                                {
                                    //already contains the result type ...
                                    if (mapping.GetValueAtIndex(idxFound) == itemType.ItemIndex)
                                    {
                                        // This continue moves on to the next result, not the next
                                        // recipe.
                                        continue;//already added this one
                                    }
                                    int idx = idxFound;
                                    while (!alreadyMapped && idx > 0 && mapping.GetKeyAtIndex(idx - 1) == result.Type)
                                    {
                                        alreadyMapped = mapping.GetValueAtIndex(idx - 1) == itemType.ItemIndex;
                                        idx--;
                                    }
                                    idx = idxFound;
                                    while (!alreadyMapped && idx + 1 < mapping.Count && mapping.GetKeyAtIndex(idx + 1) == result.Type)
                                    {
                                        alreadyMapped = mapping.GetValueAtIndex(idx + 1) == itemType.ItemIndex;
                                        idx++;
                                    }
                                }
                                if (!alreadyMapped)
                                {
                                    mapping.Add(result.Type, itemType.ItemIndex);
                                }
                            }
                        }
                    }
                }
            }
            return mapping;
        }

        /// <summary>
        /// The file is read inside the lambda that the async loader runs. A null token casts to
        /// null Data, which consumption logs and skips; a top-level token that is not an array
        /// fails the cast.
        /// </summary>
        public static void QueuePlayerRecipesFile(string filePath, EPlayerRecipePatchType patchType, int index)
        {
            PlayerRecipePatches.AddPatchAsync(() => new PlayerRecipePatch(patchType, index, (JArray)JSONHelper.DeserializeToToken(filePath)));
        }

        public static void QueuePointRecipesFile(string filePath, int index)
        {
            PointRecipePatches.AddPatchAsync(() => new PointRecipePatch(index, (JArray)JSONHelper.DeserializeToToken(filePath)));
        }

        public static void QueuePlayerRecipes(PlayerRecipePatch patch)
        {
            PlayerRecipePatches.AddPatch(patch);
        }

        public static void QueuePointRecipes(PointRecipePatch patch)
        {
            PointRecipePatches.AddPatch(patch);
        }

        /// <summary>
        /// Pairs of block name and NPC type key name, created on first use; the names are resolved
        /// to types only in AfterItemTypesDefined.
        /// </summary>
        private static List<KeyValuePair<string, string>> queuedLimitsMapping;

        public static void QueueLimitsMapping(string block, string limitNPCType)
        {
            if (queuedLimitsMapping == null)
            {
                queuedLimitsMapping = new List<KeyValuePair<string, string>>();
            }

            queuedLimitsMapping.Add(new KeyValuePair<string, string>(block, limitNPCType));
        }

        /// <summary>
        /// Reads npcType from the file's description node and queues every name in its optional
        /// limitsUIMapping array as a block mapped to that type, before the recipe file itself is
        /// queued.
        /// </summary>
        public static void QueueNPCRecipesFile(string filePath, ENPCRecipePatchType patchType, int index, JObject jsonFiledescription)
        {
            string npcType = jsonFiledescription.Value<string>("npcType");
            if (jsonFiledescription.ContainsKey("limitsUIMapping"))
            {
                foreach (JValue blockName in jsonFiledescription["limitsUIMapping"].Children<JValue>())
                {
                    QueueLimitsMapping(blockName.Value<string>(), npcType);
                }
            }
            NPCRecipePatches.AddPatchAsync(() => new NPCRecipePatch(patchType, index, (JArray)JSONHelper.DeserializeToToken(filePath), npcType));
        }

        public static void QueueNPCRecipes(NPCRecipePatch patch)
        {
            NPCRecipePatches.AddPatch(patch);
        }

        /// <summary>
        /// Mod-loader hooks: registering file handlers, loading recipes once item types are
        /// defined, and applying science unlocks.
        /// </summary>
        private class Callbacks : ModLoaderInterfaces.IOnAssemblyLoaded, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IAfterItemTypesDefined, ModLoaderInterfaces.IOnModifyResearchables
        {
            /// <summary>
            /// Recipe name to the science names it depends on, filled by Recipe.TryParse during
            /// loading and cleared after OnModifyResearchables uses it.
            /// </summary>
            private Dictionary<string, List<string>> scienceDeps;
            
            [ModLoader.ModCallback(@"recipes.registerjsonfilehandlers")]
            public void OnAssemblyLoaded(string file)
            {
                // Each handler key routes matching JSON files to the queue for their recipe kind.
                ModLoader.RegisterJSONFileHandler("addOrReplacePlayerRecipes", (path, index, node) =>
                {
                    QueuePlayerRecipesFile(path, EPlayerRecipePatchType.AddOrReplace, index);
                });
                ModLoader.RegisterJSONFileHandler("addOrReplaceNPCRecipes", (path, index, node) =>
                {
                    QueueNPCRecipesFile(path, ENPCRecipePatchType.AddOrReplace, index, node);
                });
                ModLoader.RegisterJSONFileHandler("addOrReplacePointRecipes", (path, index, node) =>
                {
                    QueuePointRecipesFile(path, index);
                });
            }
            [ModLoader.ModCallback(@"welremex.server.recipeload")]
            [ModLoader.ModCallbackDependsOn(@"create_servermanager_trackers")]
            public void AfterItemTypesDefined()
            {
                RecipeStorage recipeStorage = ServerManager.RecipeStorage;
                // Must come first, because it creates the dictionaries that AddRecipe uses.
                recipeStorage.LoadMapping();

                scienceDeps = new Dictionary<string, List<string>>();

                // A name already known to RecipeKey.TryGetRecipe only has its settings overwritten
                // in place, so it stays in the list it was first added to and is not added to
                // another.
                NPCRecipePatches.Consume((patch) =>
                {
                    if (patch.Data == null)
                    {
                        Log.WriteWarning($"Skipping Recipe patch for npc {patch.NPCType}, type {patch.Type}; data was null (missing file?)");
                        return;
                    }
                    switch (patch.Type)
                    {
                        case ENPCRecipePatchType.AddOrReplace:
                            foreach (JToken token in patch.Data)
                            {
                                Recipe inRecipe;
                                if (Recipe.TryParse(token, out inRecipe, true, scienceDeps))
                                {
                                    Recipe existing;
                                    if (RecipeKey.TryGetRecipe(inRecipe.Name, out existing))
                                    {
                                        existing.CopySettingsFrom(inRecipe);
                                    }
                                    else
                                    {
                                        recipeStorage.AddLimitTypeRecipe(NPC.NPCType.GetByKeyNameOrDefault(patch.NPCType), inRecipe);
                                    }
                                }
                            }
                            break;
                        default:
                            Log.WriteWarning<ENPCRecipePatchType>("Unexpected patch type: {0}", patch.Type);
                            break;
                    }
                });
                // Releases the queue; any later QueueNPCRecipes call would dereference null.
                NPCRecipePatches = null;

                // Player recipes are processed after NPC recipes, so a name already loaded as an
                // NPC recipe only copies settings here.
                PlayerRecipePatches.Consume((patch) =>
                {
                    if (patch.Data == null)
                    {
                        Log.WriteWarning($"Skipping Player Recipe patch type {patch.Type}; data was null (missing file?)");
                        return;
                    }
                    switch (patch.Type)
                    {
                        case EPlayerRecipePatchType.AddOrReplace:
                            foreach (JToken token in patch.Data)
                            {
                                Recipe inRecipe;
                                if (Recipe.TryParse(token, out inRecipe, false, scienceDeps))
                                {
                                    Recipe existing;
                                    if (RecipeKey.TryGetRecipe(inRecipe.Name, out existing))
                                    {
                                        existing.CopySettingsFrom(inRecipe);
                                    }
                                    else
                                    {
                                        recipeStorage.AddPlayerRecipe(inRecipe);
                                    }
                                }
                            }
                            break;
                        default:
                            Log.WriteWarning<EPlayerRecipePatchType>("Unexpected patch type: {0}", patch.Type);
                            break;
                    }
                });
                PlayerRecipePatches = null;

                // Point patches have no patch type, so every token is handled as add-or-replace.
                PointRecipePatches.Consume((patch) =>
                {
                    if (patch.Data == null)
                    {
                        Log.WriteWarning($"Skipping Point Recipe patch; data was null (missing file?)");
                        return;
                    }
                    foreach (JToken token in patch.Data)
                    {
                        Recipe inRecipe;
                        if (Recipe.TryParse(token, out inRecipe, false, scienceDeps))
                        {
                            Recipe existing;
                            if (RecipeKey.TryGetRecipe(inRecipe.Name, out existing))
                            {
                                existing.CopySettingsFrom(inRecipe);
                            }
                            else
                            {
                                recipeStorage.AddPointRecipe(inRecipe);
                            }
                        }
                    }
                });
                PointRecipePatches = null;
                
                // Mappings are applied only after all recipes are loaded. Unknown block names are
                // logged and skipped, while the NPC type goes through GetByKeyNameOrDefault
                // without a check.
                if (queuedLimitsMapping != null)
                {
                    for (int i = 0; i < queuedLimitsMapping.Count; i++)
                    {
                        ItemTypes.ItemType blockType = ItemTypes.GetType(queuedLimitsMapping[i].Key);
                        NPC.NPCType npcType = NPC.NPCType.GetByKeyNameOrDefault(queuedLimitsMapping[i].Value);
                        
                        if(blockType == null)
                        {
                            Log.WriteWarning($"Missing itemtype {queuedLimitsMapping[i].Key} which wanted to be mapped to limittype {queuedLimitsMapping[i].Value}");
                            continue;
                        }

                        // Each call clears both caches, so they are rebuilt on first use after
                        // loading.
                        recipeStorage.AddBlockToLimitTypeMapping(blockType, npcType);
                    }
                }
            }

            /// <summary>
            /// For each recipe, adds an unlock for it to every science it names that resolves to a
            /// DefaultResearchable; missing names and other researchable types are logged.
            /// </summary>
            public void OnModifyResearchables(Dictionary<string, IResearchable> researchables)
            {
                // Also returns when a previous call has already used and cleared the dependencies.
                if (scienceDeps == null || scienceDeps.Count == 0)
                    return;

                foreach (KeyValuePair<string, List<string>> recipe in scienceDeps)
                {
                    string recipeName = recipe.Key;

                    foreach (string scienceName in recipe.Value)
                    {
                        if (researchables.TryGetValue(scienceName, out IResearchable res) && res is DefaultResearchable r)
                        {
                            r.AddUnlocksRecipe(recipeName);
                        }
                        else
                        {
                            Log.WriteWarning("Can't find science dep " + scienceName + " for recipe " + recipeName);
                        }
                    }
                }

                // Cleared so the unlocks are added only once.
                scienceDeps = null;
            }
        }
    }
}
