/*
 * Settings for a crafting job that needs water beside or below its block. Each visit to the block
 * first checks for water through a cached position or a scan, then turns the NPC toward a rotated
 * block's facing side. It then crafts one matched recipe straight from the colony stockpile into
 * the NPC inventory. Crafting time adds up on the instance until TimeBetweenHauls is reached,
 * which sends the NPC to the stockpile. There OnNPCAtStockpile dumps the inventory and resets the
 * counter.
 */
using System;
using System.Collections.Generic;
using Welremex;

namespace Jobs
{
    public class CraftingJobWaterSettings : BlockJobSettingsSpawnableDefault<CraftingJobWaterInstance>, Jobs.IBlockJobSettingToolSets
    {
        public ToolSet Tools;
        public virtual string OnCraftedAudio { get; set; }
        public virtual float TimeBetweenHauls { get; set; }
		/// <summary>
		/// How many layers below the block the water scan reaches; the shorter constructor uses 1.
		/// </summary>
		public virtual int WaterDistanceBelow {  get; set; }

		public CraftingJobWaterSettings(ItemTypes.ItemType coreType, string npcType, float timeBetweenHauls, ToolSet tools, string onCraftedAudio) : this(coreType, npcType, timeBetweenHauls, tools, onCraftedAudio, 1)
        {
        }

        public CraftingJobWaterSettings(ItemTypes.ItemType coreType, string npcType, float timeBetweenHauls, ToolSet tools, string onCraftedAudio, int waterDistanceBelow)
        {
            // Rotatable blocks list the base at index 0 and rotations X+, X-, Z+, Z- at 1–4, which
            // OnNPCAtJob uses for the look direction.
            if (coreType.IsRotatable)
            {
                this.BlockTypes = new ItemTypes.ItemType[] {
                    coreType,
                    ItemTypes.GetType(coreType.RotatedXPlus),
                    ItemTypes.GetType(coreType.RotatedXMinus),
                    ItemTypes.GetType(coreType.RotatedZPlus),
                    ItemTypes.GetType(coreType.RotatedZMinus)
                };
            }
            else
            {
                this.BlockTypes = new ItemTypes.ItemType[] { coreType };
            }
            this.NPCType = NPC.NPCType.GetByKeyNameOrDefault(npcType);
            this.TimeBetweenHauls = timeBetweenHauls;
            this.OnCraftedAudio = onCraftedAudio;
            this.Tools = tools;
            this.WaterDistanceBelow = waterDistanceBelow;
        }

		public ToolSet GetClientShownToolSet(BlockJobInstance instance)
		{
			return this.Tools;
		}

		/// <summary>
		/// Static scratch list reused by every call. Results are copied into it so callback
		/// handlers can change them without touching the recipe's list.
		/// </summary>
		protected static List<Recipes.RecipeResult> CraftingResults = new List<Recipes.RecipeResult>();

        public override JobLocation GetJobLocation(BlockJobInstance instance)
        {
            return new JobLocation() { Location = instance.Position, AllowStandingAtOffset = false };
        }

        public override void OnNPCAtJob(BlockJobInstance blockJobInstance, ref NPC.NPCBase.NPCState state)
        {
            CraftingJobWaterInstance instance = (CraftingJobWaterInstance)blockJobInstance;
            var colony = instance.Owner;


            state.JobIsDone = true;
            // Without water nothing is crafted and the NPC waits 0.3–0.5 seconds; CheckWater may
            // already have removed the block.
            if (!CheckWater(instance))
            {
                state.SetCooldown(0.3, 0.5);
                return;
            }

            // Index 0 (unrotated) is skipped. Other indices turn the NPC toward a point one block
            // from its own position along the facing axis.
            if (this.BlockTypes.ContainsByReference(instance.BlockType, out int type) && type > 0)
            {
                UnityEngine.Vector3 look = instance.NPC.Position.Vector;
                switch (type)
                {
                    case 1:
                        look.x += 1;
                        break;
                    case 2:
                        look.x -= 1;
                        break;
                    case 3:
                        look.z += 1;
                        break;
                    case 4:
                        look.z -= 1;
                        break;
                }
                instance.NPC.LookAt(look);
            }

            var group = colony.ColonyGroup;
            var available = group.RecipeData.GetAvailableRecipes(this.NPCType);
            var instanceConfig = ServerManager.JobConfigManager.GetGroup(new JobConfigKey(group.ColonyGroupID, this.NPCType, instance.CraftingConfigIndex));
            var match = Recipes.Recipe.MatchRecipe(available, group, instanceConfig);
            switch (match.MatchType)
            {
                case Recipes.Recipe.RecipeMatchType.FoundCraftable:
                    var recipe = match.FoundRecipe;
                    // Requirements come directly from the stockpile, not from the NPC inventory,
                    // and a failed removal crafts nothing.
                    if (group.Stockpile.TryRemove(recipe.Requirements))
                    {
                        CraftingResults.Clear();
                        for (int i = 0; i < recipe.Results.Count; i++)
						{
                            CraftingResults.Add(recipe.Results[i]);
						}
                        if (this.OnCraftedAudio != null)
                        {
                            AudioManager.SendAudio(instance.Position.Vector, this.OnCraftedAudio);
                        }

                        ModLoader.Callbacks.OnNPCCraftedRecipe.Invoke(blockJobInstance, recipe, CraftingResults);

						Recipes.RecipeResult randomResult = Recipes.RecipeResult.GetWeightedRandom(CraftingResults);
						ref JobInstanceTools jobTool = ref instance.GetJobInstanceTools();
						jobTool.PrepareUse(colony, ref Tools, ref state.ShouldMoveToToolShop);
						// The duration is the recipe cooldown jittered by ±10% and then adjusted
						// for tools, so 20 seconds becomes 18–22 before tools.
						float initialDuration = recipe.Cooldown * Welremex.Random.NextFloat(0.9f, 1.1f);
						jobTool.GetTooledCooldown(initialDuration, out float duration);
                        
						// A weighted pick with zero amount gets a plain cooldown instead of an
						// item indicator.
						if (randomResult.Amount > 0)
                        {
                            state.SetIndicator(Shared.IndicatorState.NewItemIndicator(duration, randomResult.Type));
                        }
                        else
                        {
                            state.SetCooldown(duration);
                        }

                        state.Inventory.Add(CraftingResults);

						jobTool.RecordUse(ref colony.Statistics, duration);
						jobTool.ConsumeToolTime(duration);

						// For example, with TimeBetweenHauls 30 and durations 9, 11 and 12, the
						// total goes 9, 20, 32, so the third craft resets it and requests a haul.
						instance.TimeGathered += duration;
                        if (instance.TimeGathered >= this.TimeBetweenHauls)
                        {
                            instance.TimeGathered = 0f;
                            instance.ShouldTakeItems = true;
                        }
                    }
                    else
                    {
                        state.SetCooldown(0.4, 0.6);
                    }
                    break;
                case Recipes.Recipe.RecipeMatchType.AllDone:
                case Recipes.Recipe.RecipeMatchType.FoundMissingRequirements:
                    // Carried products are hauled first. With nothing carried, the NPC idles 5–10
                    // seconds and that time is recorded as idle.
                    if (!state.Inventory.IsEmpty)
                    {
                        instance.ShouldTakeItems = true;
                        state.SetCooldown(0.4, 0.6);
                    }
                    else
                    {
                        state.JobIsDone = true;
                        float cooldown = Welremex.Random.NextFloat(5f, 10f);
                        if(match.MatchType == Recipes.Recipe.RecipeMatchType.AllDone)
                        {
                            state.SetIndicator(Shared.IndicatorState.NewIdleIndicator(cooldown));
                        }
                        else
                        {
                            state.SetIndicator(Shared.IndicatorState.NewMissingItemIndicator(cooldown, match.FoundRecipe.FindMissingType(group.Stockpile)));
                        }
						blockJobInstance.Owner.Statistics.RecordNPCIdleTime(this.NPCType, cooldown);
					}
                    break;
            }

        }

        /// <summary>
        /// Returns true if water is reachable. A cached position is used while it still holds
        /// water. An unreadable cached block returns false without rescanning, and a cached block
        /// that became something else is cleared.
        /// </summary>
        private bool CheckWater(CraftingJobWaterInstance instance)
        {
            if (instance.WaterPosition != Vector3Int.invalidPos)
            {
                if (!World.TryGetTypeAt(instance.WaterPosition, out ushort type))
                {
                    return false;
                }
                else if (type == global::BlockTypes.BuiltinBlocks.Indices.water)
                {
                    return true;
                }
                else
                {
                    instance.WaterPosition = Vector3Int.invalidPos;
                }
            }

            // Scans x and z from -1 to 1 and y from -WaterDistanceBelow to 1, which is 27 blocks
            // for a distance of 1, and caches the first water found in x, y, z order. An
            // unreadable block stops the scan and returns false without removing anything.
            for (int x = -1; x <= 1; x++)
            {
                for (int y = -this.WaterDistanceBelow; y <= 1; y++)
                {
                    for (int z = -1; z <= 1; z++)
                    {
                        if (World.TryGetTypeAt(instance.Position.Add(x, y, z), out ushort type))
                        {
                            if (type == global::BlockTypes.BuiltinBlocks.Indices.water)
                            {
                                instance.WaterPosition = instance.Position.Add(x, y, z);
                                return true;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }

            // A full scan without water replaces the job block with air.
            ServerManager.TryChangeBlock(instance.Position, instance.BlockType, global::BlockTypes.BuiltinBlocks.Types.air, new BlockChangeRequestOrigin(instance.Owner), ESetBlockFlags.Default);
            return false;//if it goes here it means it didn't find water in the for loop
        }

        public override void OnNPCAtStockpile(BlockJobInstance blockJobInstance, ref NPC.NPCBase.NPCState state)
        {
            ((CraftingJobWaterInstance)blockJobInstance).TimeGathered = 0f;
            // The gathered time and the haul request are both reset, so the next haul comes after
            // another full TimeBetweenHauls of crafting.
            blockJobInstance.ShouldTakeItems = false;
            state.Inventory.Dump(blockJobInstance.Owner);
            state.SetCooldown(0.2, 0.4);
            state.JobIsDone = true;
        }
    }
}
