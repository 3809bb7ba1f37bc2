using Welremex;
using System.Collections.Generic;
using Recipes;

namespace Science
{
    /// <summary> Handles the server side implementation of a science unlock. </summary>
    public class DefaultResearchable : AbstractResearchable
    {
        /// <summary> Recipe keys which are completed when this science key is unlocked. </summary>
        protected List<RecipeUnlock> RecipeUnlocks;

        /// <summary> Callback actions to perform when this science key is completed. </summary>
        protected List<OnCompleteAction> OnCompleteActions;

        /// <summary> String key identifying this science key. </summary>
        protected string Key;

        /// <summary> Sent to the client for rendering in UI. </summary>
        protected string Icon;

        /// <summary> Contains the file ID for the icon. </summary>
        protected FileTable.FileID IconID;

        /// <summary>
        /// Sent to the client ahead of the recipe-derived unlocks in GetClientUnlocks.
        /// </summary>
        public List<Shared.ScienceUnlockClient> AdditionalClientUnlocks;

        /// <summary>
        /// If set, increase this much threat for each player.
        /// </summary>
        public float? ThreatIncrease;

        /// <summary>
        /// Gets the contained file ID for the icon.
        /// </summary>
        /// <returns></returns>
        public override FileTable.FileID GetIcon()
        {
            // The icon starts loading only once, and its ID is cached. With no Icon set, every
            // call logs again and returns an invalid default ID.
            if(!IconID.IsValid)
            {
                if(Icon == null)
                {
                    Log.WriteWarning("No icon for researchable " + Key);
                    return default;
                }
                IconID = ServerManager.FileTable.StartLoading(Icon, Shared.ECachedFileType.Icon);
            }
            return IconID;
        }

        /// <summary>
        /// Callback for when a science key is completed.
        /// </summary>
        /// <param name="manager">The science manager.</param>
        /// <param name="reason">The reason for why it is complete. Gained from a science click, trade, contribution, loading, etc.</param>
        public override void OnResearchComplete(ColonyScienceState manager, EResearchCompletionReason reason)
        {
            // Each entry is handled on its own: a missing recipe or group logs a warning and the
            // remaining entries still unlock.
            if (RecipeUnlocks != null)
            {
                RecipeColony recipeMapping = manager.Colony.RecipeData;
                for (int i = 0; i < RecipeUnlocks.Count; i++)
                {
                    RecipeUnlock unlock = RecipeUnlocks[i];
                    switch (unlock.UnlockType)
                    {
                        case ERecipeUnlockType.Recipe:
                            if (RecipeKey.TryGetRecipe(unlock.Identifier, out Recipe recipe))
                                recipeMapping.UnlockPartial(recipe);
                            else
                                Log.WriteWarning("Missing recipe to unlock: " + unlock.Identifier + " for science " + GetKey());
                            break;
                        
                        case ERecipeUnlockType.RecipeGroup:
                            // A group is looked up by NPC type key name, and every recipe of that
                            // type is unlocked.
                            if (ServerManager.RecipeStorage.TryGetRecipes(NPC.NPCType.GetByKeyNameOrDefault(unlock.Identifier), out List<Recipe> recipes))
                            {
                                for (int j = 0; j < recipes.Count; j++)
                                    recipeMapping.UnlockPartial(recipes[j]);
                            }
                            else
                                Log.WriteWarning("Missing recipe group to unlock: " + unlock.Identifier + " for science " + GetKey());
                            break;
                    }
                }
            }
            if (OnCompleteActions != null)
            {
                for (int i = 0; i < OnCompleteActions.Count; i++)
                {
                    // Each action runs in its own try, so one that throws does not stop the rest.
                    try
                    {
                        OnCompleteActions[i](this, manager, reason);
                    }
                    catch (System.Exception e)
                    {
                        Log.WriteException("Exception in OnCompleteActions for science key " + Key, e);
                    }
                }
            }
            // Only whether ThreatIncrease is set matters here. Completions while loading skip the
            // recalculation and the send to owners.
            if (ThreatIncrease.HasValue && reason != EResearchCompletionReason.Loaded)
            {
                manager.Colony.RecalculateThreat();
                manager.Colony.SendThreatLevelsToActiveOwners();
            }
        }

        /// <summary>
        /// Sets the key.
        /// </summary>
        /// <param name="key">Key.</param>
        public void SetKey(string key)
        {
            this.Key = key;
        }

        /// <summary>
        /// Gets the action to take when unlocking this science key.
        /// </summary>
        /// <returns>The on complete actions.</returns>
        public List<OnCompleteAction> GetOnCompleteActions()
        {
            return OnCompleteActions;
        }

        /// <summary>
        /// The delegate prototype for on complete actions.
        /// </summary>
        public delegate void OnCompleteAction(DefaultResearchable researchable, ColonyScienceState manager, EResearchCompletionReason completionReason);

        /// <summary>
        /// Add a callback action for when this science key is completed.
        /// </summary>
        /// <param name="action">The <see cref="OnCompleteAction"/>.</param>
        public void AddOnCompleteAction(OnCompleteAction action)
        {
            // The lists are created on the first add. A null list means nothing was added, so the
            // getters can return null.
            if (OnCompleteActions == null)
                OnCompleteActions = new List<OnCompleteAction>();
            OnCompleteActions.Add(action);
        }

        /// <summary>
        /// Sets the icon.
        /// </summary>
        /// <param name="icon">Icon.</param>
        public void SetIcon(string icon)
        {
            this.Icon = icon;
        }
        /// <summary>
        /// Adds a new dependency. Creates a <see cref="ScienceDependenciesCondition"/> if needed.
        /// </summary>
        /// <param name="dependency">Dependency.</param>
        public void AddDependency(string dependency)
        {
            // Each researchable keeps a single ScienceDependenciesCondition, and further
            // dependencies are appended to it. Duplicate entries are not filtered out.
            if(!this.TryGetCondition(out ScienceDependenciesCondition condition))
            {
                condition = new ScienceDependenciesCondition();
                Conditions.Add(condition);
            }
            condition.Dependencies.Add(dependency);
        }

        /// <summary>
        /// Adds a new unlock of a specified recipe.
        /// </summary>
        /// <param name="key">Key.</param>
        public void AddUnlocksRecipe(string key)
        {
            if (RecipeUnlocks == null)
                RecipeUnlocks = new List<RecipeUnlock>();
            RecipeUnlocks.Add(new RecipeUnlock(key, ERecipeUnlockType.Recipe));
        }

        /// <summary>
        /// Adds a new unlock of a specified recipe group.
        /// </summary>
        /// <param name="key">Key.</param>
        public void AddUnlocksRecipeGroup(string key)
        {
            if (RecipeUnlocks == null)
                RecipeUnlocks = new List<RecipeUnlock>();
            RecipeUnlocks.Add(new RecipeUnlock(key, ERecipeUnlockType.RecipeGroup));
        }

        public void AddUnlocksRecipe(RecipeUnlock unlock)
        {
            if (RecipeUnlocks == null)
                RecipeUnlocks = new List<RecipeUnlock>();
            RecipeUnlocks.Add(unlock);
        }

        public void AddUnlocksRecipe(IEnumerable<RecipeUnlock> unlock)
        {
            if (RecipeUnlocks == null)
                RecipeUnlocks = new List<RecipeUnlock>();
            RecipeUnlocks.AddRange(unlock);
        }

        /// <summary>
        /// Gets the key.
        /// </summary>
        /// <returns>The key.</returns>
        public override string GetKey()
        {
            return Key;
        }

        /// <summary>
        /// Gets the recipe unlocks.
        /// </summary>
        /// <returns>The recipe unlocks.</returns>
        public virtual IList<RecipeUnlock> GetRecipeUnlocks()
        {
            return RecipeUnlocks;
        }

        /// <inheritdoc/>
        public override IList<Shared.ScienceUnlockClient> GetClientUnlocks()
        {
            if ((RecipeUnlocks?.Count ?? AdditionalClientUnlocks?.Count ?? (ThreatIncrease != null ? 1 : 0)) == 0)
                return default;

            // Output order is the additional unlocks, then the recipe entries in list order, then
            // threat last.
            List<Shared.ScienceUnlockClient> list = new List<Shared.ScienceUnlockClient>();
            if (AdditionalClientUnlocks != null)
            {
                for (int i = 0; i < AdditionalClientUnlocks.Count; i++)
                    list.Add(AdditionalClientUnlocks[i]);
            }

            if (RecipeUnlocks != null)
            {
                for (int i = 0; i < RecipeUnlocks.Count; i++)
                {
                    RecipeUnlock unlock = RecipeUnlocks[i];

                    switch (unlock.UnlockType)
                    {
                        case ERecipeUnlockType.Recipe:
                            // Recipes that have no results are not reported to the client.
                            RecipeKey key = new RecipeKey(unlock.Identifier);
                            
                            // skip recipes with no results
                            if (key.Recipe?.Results is {Count: > 0} results)
                                list.Add(new Shared.ScienceUnlockClient
                                {
                                    UnlockType = Shared.ScienceUnlockClient.EType.Recipe,
                                    Payload = key.Index
                                });
                            break;

                        case ERecipeUnlockType.RecipeGroup:
                            NPC.NPCType npcType = NPC.NPCType.GetByKeyNameOrDefault(unlock.Identifier);

                            // NPC types whose key name does not resolve are skipped.
                            if(npcType.IsValid)
                                list.Add(new Shared.ScienceUnlockClient
                                {
                                    UnlockType = Shared.ScienceUnlockClient.EType.NPCType,
                                    Payload = npcType.Type
                                });
                            break;
                    }
                }
            }

            // Sent as hundredths rounded to an integer. For example, 0.25 becomes 25 and 1.234
            // becomes 123.
            if (ThreatIncrease != null)
                list.Add(new Shared.ScienceUnlockClient(
                    Shared.ScienceUnlockClient.EType.ThreatIncrease,
                    (uint)UnityEngine.Mathf.RoundToInt(ThreatIncrease.Value * 100f)));
            
            return list;
        }
    }
}
