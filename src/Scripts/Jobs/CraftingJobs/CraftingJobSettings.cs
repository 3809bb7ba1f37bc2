/*
 * Drives a crafting NPC through alternating visits to the stockpile and the job block. At the
 * stockpile, OnNPCAtStockpile dumps the NPC inventory. When the instance has asked for items, it
 * picks a craftable recipe, sets how many to make and loads the requirements into the NPC
 * inventory. At the block, OnNPCAtJob finishes or advances the selected recipe, or starts the next
 * item from carried items. With nothing selected, it looks for a recipe and flags a haul or shows
 * an idle or missing-item indicator. OnStartCrafting and OnStopCrafting are hooks that fire
 * whenever the instance's IsCrafting flag turns on or off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jobs
{
    public class CraftingJobSettings : BlockJobSettingsSpawnableDefault<CraftingJobInstance>, Jobs.IBlockJobSettingToolSets
    {
        /// <summary>
        /// One tool set for all instances of these settings, passed by ref to each instance's
        /// PrepareUse.
        /// </summary>
        public ToolSet Tools;

        /// <summary>
        /// Seconds of crafting one haul should cover; this caps the recipe count taken at the
        /// stockpile.
        /// </summary>
        public virtual float TimeBetweenHauls { get; set; }

        public virtual string OnCraftedAudio { get; set; }

        public CraftingJobSettings(ItemTypes.ItemType blockType, string npcTypeKey, float timeBetweenHauls, ToolSet tools, string onCraftedAudio)
        {
            this.BlockTypes = new ItemTypes.ItemType[] { blockType };
            this.NPCType = NPC.NPCType.GetByKeyNameOrDefault(npcTypeKey);
            this.TimeBetweenHauls = timeBetweenHauls;
            this.OnCraftedAudio = onCraftedAudio;
            this.Tools = tools;
        }

        /// <summary>
        /// Leaving a job goal while crafting fires OnStopCrafting, so subclasses can undo crafting
        /// changes such as the lit block swap.
        /// </summary>
        public override void OnGoalChanged(BlockJobInstance instanceBlock, NPC.INPCGoal oldGoal, NPC.INPCGoal newGoal)
        {
            CraftingJobInstance instance = (CraftingJobInstance)instanceBlock;

            if (oldGoal is NPC.GoalJob && instance.IsCrafting)
            {
                instance.IsCrafting = false;
                OnStopCrafting(instance);
            }

        }

        /// <summary>
        /// Static scratch list shared by all calls, so its contents are only valid until the next
        /// craft. Results are copied into it so callback handlers can change them without touching
        /// the recipe's own list.
        /// </summary>
        protected static List<Recipes.RecipeResult> craftingResults = new List<Recipes.RecipeResult>();

        /// <summary>
        /// Override point for narrowing recipes. By default it returns every recipe the colony
        /// group offers this NPC type.
        /// </summary>
        public virtual Recipes.AvailableRecipesEnumerator GetPossibleRecipes(IJob job)
        {
            return job.Owner.ColonyGroup.RecipeData.GetAvailableRecipes(this.NPCType);
        }

        public override JobLocation GetJobLocation(BlockJobInstance instance)
        {
            return new JobLocation() { AllowStandingAtOffset = true, Location = instance.Position };
        }

		public ToolSet GetClientShownToolSet(BlockJobInstance instance)
		{
			return this.Tools;
		}

		public virtual void OnStartCrafting(BlockJobInstance instance)
		{

		}

		public virtual void OnStopCrafting(BlockJobInstance instance)
		{

		}

        private static void NPCLookAtJobBlock(BlockJobInstance instance)
        {
            instance.NPC.LookAt(instance.Position.Vector);
        }

        /// <summary>
        /// The branches below share state.JobIsDone: it is set true here and cleared by any branch
        /// that keeps the NPC working at the block.
        /// </summary>
        public override void OnNPCAtJob(BlockJobInstance blockJobInstance, ref NPC.NPCBase.NPCState state)
        {
            CraftingJobInstance instance = (CraftingJobInstance)blockJobInstance;
            Colony colony = instance.Owner;
            ColonyGroup group = colony.ColonyGroup;
            // Config for this job type at the instance's config index, used when checking and
            // matching recipes.
            JobConfigManager.GroupEntry groupEntry = ServerManager.JobConfigManager.GetGroup(new JobConfigKey(group.ColonyGroupID, this.NPCType, instance.CraftingConfigIndex));

            ref JobInstanceTools jobTools = ref instance.GetJobInstanceTools();
			// Tool preparation runs on every visit, even when nothing is crafted.
			jobTools.PrepareUse(colony, ref Tools, ref state.ShouldMoveToToolShop);

			NPCLookAtJobBlock(blockJobInstance);
            state.JobIsDone = true;

            if (instance.SelectedRecipe is not null)
            {
                // Every branch below may change recipe fields that SerializeToBytes writes, so the
                // chunk is marked dirty first.
                instance.ParentChunk.SetDirty();
                // A recipe under way continues from its progress. No requirements are taken again,
                // because they were removed when the item began.
                if (instance.SelectedRecipeProgress > 0)
                {
                    float remainingCooldown = instance.SelectedRecipe.Cooldown - instance.SelectedRecipeProgress;
                    jobTools.GetTooledCooldown(remainingCooldown, out float actualCooldown);

                    // If the tooled remaining time is under 15 seconds, the item finishes now;
                    // otherwise it advances by one 8–12 second tick.
                    if (actualCooldown < 15)
                    {
                        jobTools.RecordUse(ref colony.Statistics, actualCooldown);
                        jobTools.ConsumeToolTime(actualCooldown);

                        craftingResults.Clear();
                        craftingResults.AddRange(instance.SelectedRecipe.Results);

                        ModLoader.Callbacks.OnNPCCraftedRecipe.Invoke(instance, instance.SelectedRecipe, craftingResults);
                        if (craftingResults.Count > 0)
                        {
                            state.Inventory.Add(craftingResults);
                            ShowCrafting(ref state, instance.SelectedRecipeProgress, instance.SelectedRecipe.Cooldown, remainingCooldown, actualCooldown, instance, craftingResults);
                        }
                        else
                        {
                            state.SetIndicator(Shared.IndicatorState.NewItemIndicator(actualCooldown), true);
                        }
                        // Finishing one item lowers the count and clears progress, so the next
                        // visit starts the next item or cancels.
                        instance.SelectedRecipeCount--;
                        instance.SelectedRecipeProgress = 0;
                    }
                    else
                    {
                        float tickProgress = Welremex.Random.NextFloat(8f, 12f);
                        // The tick is scaled from tooled time back to recipe time. For example, 30
                        // recipe seconds left with a tooled time of 15 and a tick of 10 gives
                        // 10/15*30 = 20 seconds of progress.
                        float trueProgress = (tickProgress / actualCooldown) * remainingCooldown;
                        jobTools.RecordUse(ref colony.Statistics, tickProgress);
                        jobTools.ConsumeToolTime(tickProgress);
                        ShowCrafting(ref state, instance.SelectedRecipeProgress, instance.SelectedRecipe.Cooldown, trueProgress, tickProgress, instance, instance.SelectedRecipe.Results);
                        instance.SelectedRecipeProgress += trueProgress;
                    }
                    state.JobIsDone = false;
                }
                else if(instance.SelectedRecipeCount > 0 && instance.SelectedRecipe.IsPossible(colony, state.Inventory, groupEntry))
                {
                    // Requirements leave the NPC inventory once per item, when the item starts;
                    // IsPossible has just checked them against that inventory.
                    state.Inventory.Remove(instance.SelectedRecipe.Requirements);

                    float cooldown = instance.SelectedRecipe.Cooldown;
                    jobTools.GetTooledCooldown(cooldown, out float actualCooldown);
                    // Exactly 15 seconds finishes here at once, while a continued recipe at 15
                    // still ticks.
                    if (actualCooldown > 15)
                    {
                        float tickProgress = Welremex.Random.NextFloat(8f, 12f);
                        // For example, cooldown 40 with a tooled time of 20 and a tick of 10 gives
                        // 10/20*40 = 20, so half the recipe is done.
                        float trueProgress = (tickProgress / actualCooldown) * cooldown;
                        jobTools.RecordUse(ref colony.Statistics, tickProgress);
                        jobTools.ConsumeToolTime(tickProgress);
                        instance.SelectedRecipeProgress += trueProgress;
                        ShowCrafting(ref state, 0, instance.SelectedRecipe.Cooldown, trueProgress, tickProgress, instance, instance.SelectedRecipe.Results);
                    }
                    else
                    {
                        jobTools.RecordUse(ref colony.Statistics, actualCooldown);
                        jobTools.ConsumeToolTime(actualCooldown);

                        if(instance.SelectedRecipeProgress > 0)
                        {
                            instance.SelectedRecipeProgress = 0;
                        }

                        craftingResults.Clear();
                        craftingResults.AddRange(instance.SelectedRecipe.Results);

                        ModLoader.Callbacks.OnNPCCraftedRecipe.Invoke(instance, instance.SelectedRecipe, craftingResults);
                        if (craftingResults.Count > 0)
                        {
                            state.Inventory.Add(craftingResults);
                        }

                        // The short overload shows the whole tooled duration without progress
                        // values.
                        ShowCrafting(ref state, actualCooldown, instance, craftingResults);
                        instance.SelectedRecipeCount--;
                    }

                    // The start hook fires once per crafting run, not once per item.
                    if (!instance.IsCrafting)
                    {
                        instance.IsCrafting = true;
                        OnStartCrafting(instance);
                    }

                    state.JobIsDone = false;
                }
                else
                {
                    // Reached when no items remain to craft or the carried items no longer satisfy
                    // the recipe.
                    CancelRecipe(instance, ref state);
                }
            }
            else
            {
                // With no recipe selected, any crafting run has ended, so the stop hook fires
                // before searching.
                if (instance.IsCrafting)
                {
                    instance.IsCrafting = false;
                    OnStopCrafting(instance);
                }

                var available = GetPossibleRecipes(instance);
                var match = Recipes.Recipe.MatchRecipe(available, group, groupEntry);
                switch (match.MatchType)
                {
                    case Recipes.Recipe.RecipeMatchType.FoundCraftable:
                        // Only the recipe is chosen here. The count and requirements are set at
                        // the stockpile, which ShouldTakeItems requests.
                        instance.SelectedRecipe = match.FoundRecipe;
                        instance.ShouldTakeItems = true;
                        state.SetCooldown(0.2, 0.4);
                        break;
                    case Recipes.Recipe.RecipeMatchType.AllDone:
                    case Recipes.Recipe.RecipeMatchType.FoundMissingRequirements:
                        // Carried items are hauled back first. An empty-handed NPC idles 8–16
                        // seconds at the block, and that time is recorded as idle.
                        if (!state.Inventory.IsEmpty)
                        {
                            instance.ShouldTakeItems = true;
                            state.SetCooldown(0.2, 0.4);
                        }
                        else
                        {
                            state.JobIsDone = false;
                            float randTime = Welremex.Random.NextFloat(8f, 16f);
                            if (match.MatchType == Recipes.Recipe.RecipeMatchType.AllDone)
                            {
                                state.SetIndicator(Shared.IndicatorState.NewIdleIndicator(randTime));
                            }
                            else
                            {
                                state.SetIndicator(Shared.IndicatorState.NewMissingItemIndicator(randTime, match.FoundRecipe.FindMissingType(group.Stockpile)));
                            }
                            blockJobInstance.Owner.Statistics.RecordNPCIdleTime(this.NPCType, randTime);

                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Both overloads pick a weighted random result for the indicator and stretch the duration
        /// by 0.97–1.03, so 10 seconds shows as 9.7–10.3.
        /// </summary>
        private void ShowCrafting(ref NPC.NPCBase.NPCState state, float duration, CraftingJobInstance instance, List<Recipes.RecipeResult> results)
        {
            Recipes.RecipeResult randomResult = Recipes.RecipeResult.GetWeightedRandom(results);
            state.SetIndicator(Shared.IndicatorState.NewItemIndicator(ServerTimeSpan.FromSeconds(duration * Welremex.Random.NextFloat(0.97f, 1.03f)), randomResult.Type));
            if (this.OnCraftedAudio != null)
            {
                AudioManager.SendAudio(instance.Position.Vector, this.OnCraftedAudio);
            }
        }

        /// <summary>
        /// This overload also passes the starting progress, the progress gained and the recipe's
        /// full cooldown to the indicator.
        /// </summary>
        private void ShowCrafting(ref NPC.NPCBase.NPCState state, float cdStart, float cdTotal, float cdUsed, float duration, CraftingJobInstance instance, List<Recipes.RecipeResult> results)
        {
            Recipes.RecipeResult randomResult = Recipes.RecipeResult.GetWeightedRandom(results);
            state.SetIndicator(Shared.IndicatorState.NewItemIndicator(
                ServerTimeSpan.FromSeconds(duration * Welremex.Random.NextFloat(0.97f, 1.03f)),
                randomResult.Type,
                cdStart,
                cdUsed,
                cdTotal
                ));
            if (this.OnCraftedAudio != null)
            {
                AudioManager.SendAudio(instance.Position.Vector, this.OnCraftedAudio);
            }
        }

        /// <summary>
        /// Progress is left as is; this path is only reached with progress at zero or below.
        /// </summary>
        private void CancelRecipe(CraftingJobInstance instance, ref NPC.NPCBase.NPCState state)
        {
            instance.SelectedRecipe = null;
            instance.SelectedRecipeCount = 0;
            if (!state.Inventory.IsEmpty)
            {
                instance.ShouldTakeItems = true;
            }
            state.SetCooldown(0.05, 0.15);
            if (instance.IsCrafting)
            {
                instance.IsCrafting = false;
                OnStopCrafting(instance);
            }
        }

        public override void OnNPCAtStockpile(BlockJobInstance blockJobInstance, ref NPC.NPCBase.NPCState state)
        {
            CraftingJobInstance instance = (CraftingJobInstance)blockJobInstance;

            ColonyGroup group = instance.Owner.ColonyGroup;

            // Carried leftovers or products go to the colony before new items are taken.
            if (!state.Inventory.IsEmpty)
            {
                state.Inventory.Dump(instance.Owner);
                state.SetCooldown(0.2, 0.4);
            }

            state.JobIsDone = true;

            if (instance.ShouldTakeItems)
            {
                instance.ShouldTakeItems = false;
                var groupEntry = ServerManager.JobConfigManager.GetGroup(new JobConfigKey(group.ColonyGroupID, this.NPCType, instance.CraftingConfigIndex));
                var match = Recipes.Recipe.MatchRecipe(GetPossibleRecipes(instance), group, groupEntry);
                switch (match.MatchType)
                {
                    case Recipes.Recipe.RecipeMatchType.FoundCraftable:
                        instance.SelectedRecipe = match.FoundRecipe;
                        // The count is the smaller of what can be made and the number of items
                        // needed to fill TimeBetweenHauls, rounded up. For example, 60 seconds
                        // between hauls, a 25 second cooldown and 5 craftable gives min(5,
                        // ceil(2.4)) = 3.
                        instance.SelectedRecipeCount = Welremex.Math.Min(
                            match.FoundRecipeCount,
                            Welremex.Math.CeilToInt(this.TimeBetweenHauls / match.FoundRecipe.Cooldown)
                            );
                        var requirements = instance.SelectedRecipe.Requirements;
                        for(int i = 0; i < requirements.Count; i++)
                        {
                            // Each requirement times the count is added to the NPC inventory and
                            // taken from the stockpile; for example, 2 planks per item for 3 items
                            // gives 6.
                            state.Inventory.Add(requirements[i] * instance.SelectedRecipeCount);
                            group.Stockpile.TryRemove(requirements[i] * instance.SelectedRecipeCount);
                        }
                        break;
                    case Recipes.Recipe.RecipeMatchType.AllDone:
                    case Recipes.Recipe.RecipeMatchType.FoundMissingRequirements:
                        // A zero count makes the next job visit cancel any selected recipe that is
                        // not already under way.
                        instance.SelectedRecipeCount = 0;
                        break;
                }
                state.SetCooldown(0.4, 0.6);
            }
        }
    }

}
