/*
 * Works out which research and recipes can be reached from a fixed set of starting item types, on
 * a background task, and writes a report to reachability.txt. StackData copies all recipes and
 * research on the calling thread and owns the log file. ReachableState grows sets of reached item
 * types, recipes and research. Research becomes reachable once its dependency keys and stockpile
 * items are reached. Its recipe unlocks add progress toward each recipe's required count, and
 * unlocked recipes add their result types. WaitTask re-invokes itself on the main thread until the
 * task finishes, then logs the outcome.
 */
using System;
using System.Linq;
using Text = System.Text;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace DebugState
{
    public static class ReachabilityChecker
    {
        /// <summary>
        /// Mutable reachability snapshot: the three sets only grow, and ResearchProgress counts how
        /// many unlocks each recipe has received.
        /// </summary>
        public class ReachableState
        {
            public HashSet<ItemTypes.ItemType> ReachedTypes
            {
                get;
            }

            public HashSet<Recipes.Recipe> ReachedRecipes
            {
                get;
            }

            public HashSet<Science.IResearchable> ReachedResearchables
            {
                get;
            }

            /// <summary>
            /// Per-recipe count of unlock grants; a recipe is reached once this count reaches its
            /// RequiredResearchCount.
            /// </summary>
            public Dictionary<Recipes.Recipe, byte> ResearchProgress
            {
                get;
                private set;
            }

            public ReachableState()
            {
                this.ReachedTypes = new HashSet<ItemTypes.ItemType>();
                this.ReachedRecipes = new HashSet<Recipes.Recipe>();
                this.ReachedResearchables = new HashSet<Science.IResearchable>();
                this.ResearchProgress = new Dictionary<Recipes.Recipe, byte>();
            }

            /// <summary>
            /// Merges another state in. Set members are combined, and progress counts are added,
            /// not maxed, so two states that each gave a recipe one grant give it 2.
            /// </summary>
            public void UnionWith(ReachableState reachableState)
            {
                this.ReachedTypes.UnionWith(reachableState.ReachedTypes);
                this.ReachedRecipes.UnionWith(reachableState.ReachedRecipes);
                this.ReachedResearchables.UnionWith(reachableState.ReachedResearchables);
                
                foreach (KeyValuePair<Recipes.Recipe, byte> entry in reachableState.ResearchProgress)
                {
                    if (!ResearchProgress.TryGetValue(entry.Key, out byte count))
                    {
                        count = 0;
                    }
                    // The sum is cast to byte, so totals above 255 wrap; for example 200 + 100
                    // becomes 44.
                    ResearchProgress[entry.Key] = (byte) (count + entry.Value);
                }
            }

            /// <summary>
            /// Each missing requirement gets its own line, so a reached recipe lacking two input
            /// types logs twice.
            /// </summary>
            public void CheckCanMake(StringBuilder b)
            {
                foreach (Recipes.Recipe recipe in this.ReachedRecipes)
                {
                    foreach (InventoryItem req in recipe.Requirements)
                    {
                        if (!this.ReachedTypes.Contains(ItemTypes.GetType(req.Type)))
                        {
                            b.AppendLine("Recipe " + recipe.Name + " was unlocked but could not be made (missing " + ItemTypes.GetType(req.Type).Name + ")");
                        }
                    }
                }
            }

            public void CheckCanResearch(StackData data, Science.IResearchable researchable, StringBuilder log)
            {
                // The caller's StackData is passed on, so missing items are listed together with
                // the recipes that make them.
                List<string> missing = this.GetMissing(researchable, data);
                if (missing.Count == 0)
                {
                    log.AppendLine("Research " + researchable.GetKey() + " can be reached");
                }
                else
                {
                    log.AppendLine("Research " + researchable.GetKey() + " cannot be reached: missing " + string.Join(", ", missing));
                }
            }

            /// <summary>
            /// Returns readable reasons, and an empty list means every condition is met; research
            /// with neither condition type always returns empty.
            /// </summary>
            public List<string> GetMissing(Science.IResearchable researchable, StackData data)
            {
                List<string> missing = new List<string>();
                if (researchable.TryGetCondition(out Science.ScienceDependenciesCondition dependencies))
                {
                    foreach (string dependency in dependencies.Dependencies)
                    {
                        // Dependencies are matched by comparing key strings with GetKey of each
                        // reached researchable, a linear scan per dependency.
                        if (!this.ReachedResearchables.Any(res => res.GetKey() == dependency))
                        {
                            missing.Add("research " + dependency);
                        }
                    }
                }
                if (researchable.TryGetCondition(out Science.StockpileItemsCondition items))
                {
                    foreach (InventoryItem item in items.Items)
                    {
                        ItemTypes.ItemType type = ItemTypes.GetType(item.Type);
                        if (!this.ReachedTypes.Contains(type))
                        {
                            // A null data argument, as used during traversal, gives a short
                            // message without the cost of searching all recipes.
                            if (data == null)
                            {
                                missing.Add("item " + type.Name);
                            }
                            else
                            {
                                // Searches every recipe, reached or not, for one whose results
                                // include the item, so the message points at what would have to be
                                // unlocked.
                                string[] makers = data.AllRecipes.Where(recipe => recipe.Results.Any(result => result.Type == item.Type)).Select(recipe => recipe.Name).ToArray();
                                missing.Add("item " + type.Name + " (" + (makers.Length == 0 ? "no recipe makes it" : "made by " + string.Join(", ", makers)) + ")");
                            }
                        }
                    }
                }
                return missing;
            }

            public void LogState(StringBuilder b, Science.IResearchable researchable)
            {
                // Numbers the reached research from 0 in the set's enumeration order, one line
                // each.
                int i = 0;
                foreach (Science.IResearchable res in this.ReachedResearchables)
                {
                    b.AppendLine(string.Format("Unlocked science {0} = {1}", i++, res.GetKey()));
                }
            }

            /// <summary>
            /// Depth-first closure over research. The Add check stops repeats and cycles. Each call
            /// first unlocks recipes, which may add item types, then scans every researchable for
            /// any whose conditions are now met. An item produced deep in one branch can therefore
            /// still unlock research skipped earlier in an outer loop.
            /// </summary>
            public void GatherUnlocksRecursively(Science.IResearchable res, Action<ReachableState, Science.IResearchable> OnUnlock, StringBuilder b, int loglevel = 0)
            {
                if (!this.ReachedResearchables.Add(res))
                {
                    return;
                }
                this.UnlockRecipes(res, b, loglevel);
                // The callback runs after the recipes are applied, so it sees this research's
                // result types already in the state.
                OnUnlock?.Invoke(this, res);
                foreach (Science.IResearchable next in ServerManager.ScienceManager.ScienceKeyToResearchableMapping.Values)
                {
                    // GetMissing is called with null data because only the count matters here.
                    if (!this.ReachedResearchables.Contains(next) && this.GetMissing(next, null).Count == 0)
                    {
                        this.GatherUnlocksRecursively(next, OnUnlock, b, loglevel);
                    }
                }
            }

            public void UnlockRecipes(Science.IResearchable res, StringBuilder b, int loglevel = 0)
            {
                
                // Only DefaultResearchable provides recipe unlocks, so other researchable types
                // add no recipes, and a null unlock list is skipped.
                if (res is Science.DefaultResearchable researchable)
                {
                    IList<Science.RecipeUnlock> unlocksRecipes = researchable.GetRecipeUnlocks();
                    if (unlocksRecipes != null)
                    {
                        foreach (Science.RecipeUnlock recipeUnlock in unlocksRecipes)
                        {
                            UnlockRecipe(recipeUnlock, b, loglevel);
                        }
                    }
                }
            }

            public void UnlockRecipe(Science.RecipeUnlock unlock, StringBuilder b, int loglevel = 0)
            {
                Science.ERecipeUnlockType type = unlock.UnlockType;

                // Switch values other than Recipe and RecipeGroup fall through with no effect.
                switch (type)
                {
                    case Science.ERecipeUnlockType.Recipe:
                        {
                            if (Recipes.RecipeKey.TryGetRecipe(unlock.Identifier, out Recipes.Recipe recipe))
                            {
                                // Example: with RequiredResearchCount 2, the first grant stores 1
                                // and nothing unlocks; the second grant reaches 2 and unlocks. A
                                // further grant reaches 3, calls UnlockRecipe again and logs the
                                // already-unlocked line.
                                byte progress = (byte) (this.ResearchProgress.GetValueOrDefault(recipe) + 1);
                                if (progress >= recipe.RequiredResearchCount)
                                {
                                    this.UnlockRecipe(recipe, b, loglevel);
                                }
                                // Progress is stored after the threshold check and keeps growing
                                // past it, held as a byte.
                                this.ResearchProgress[recipe] = progress;
                            }
                        }
                        break;
                    case Science.ERecipeUnlockType.RecipeGroup:
                        {
                            // The identifier is resolved as an NPC type key, and each recipe in
                            // that type's group gets one grant; an identifier with no stored group
                            // is skipped.
                            if (ServerManager.RecipeStorage.TryGetRecipes(NPC.NPCType.GetByKeyNameOrDefault(unlock.Identifier), out List<Recipes.Recipe> recipes))
                            {
                                for (int i = 0; i < recipes.Count; i++)
                                {
                                    Recipes.Recipe recipe = recipes[i];
                                    byte progress = (byte) (this.ResearchProgress.GetValueOrDefault(recipe) + 1);
                                    if (progress >= recipe.RequiredResearchCount)
                                    {
                                        this.UnlockRecipe(recipe, b, loglevel);
                                    }
                                    this.ResearchProgress[recipe] = progress;
                                }
                            }
                        }
                        break;
                }
            }

            public void UnlockRecipe(Recipes.Recipe recipe, StringBuilder b, int loglevel = 0)
            {
                // Result types are added only on the first unlock, which is when the state can
                // newly reach their items.
                if (ReachedRecipes.Add(recipe))
                {
                    if (loglevel > 0)
                    {
                        b.AppendLine("Unlocked recipe " + recipe.Name);
                    }
                    this.ReachedTypes.UnionWith(recipe.Results.Select(res => ItemTypes.GetType(res.Type)));
                }
                else
                {
                    // Written whatever the loglevel, unlike the unlock line above.
                    b.AppendLine("Already unlocked recipe " + recipe.Name + "; can't do it again");
                }
            }
        }

        /// <summary>
        /// Holds data copied on the thread that builds it, so the background task reads arrays and
        /// not the live storage, and owns the report file until disposed.
        /// </summary>
        public class StackData : IDisposable
        {
            public Recipes.Recipe[] AllRecipes
            {
                get;
            }

            public Science.IResearchable[] AllResearch
            {
                get;
            }

            private System.IO.StreamWriter LogWriter
            {
                get;
            }

            public StackData()
            {
                this.AllRecipes = ServerManager.RecipeStorage.Recipes.Values.ToArray();
                this.AllResearch = ServerManager.ScienceManager.ScienceKeyToResearchableMapping.Values.ToArray();
                // Opens reachability.txt relative to the working directory, overwriting it, as
                // UTF-8.
                this.LogWriter = new System.IO.StreamWriter("reachability.txt", false, Text.Encoding.UTF8);
            }

            public void Log(Text.StringBuilder b)
            {
                // The string is built before taking the lock, so only the write itself is
                // serialized on the writer.
                var safe = b.ToString();
                lock (this.LogWriter)
                {
                    this.LogWriter.WriteLine(safe);
                }
            }

            public void Dispose()
            {
                this.LogWriter.Dispose();
            }
        }

        /// <summary>
        /// Seeds the traversal with the listed item types, then unlocks every recipe needing zero
        /// research, which adds its results as reached types.
        /// </summary>
        public static ReachableState GetInitialState(Text.StringBuilder b, int loglevel = 0)
        {
            ReachableState state = new ReachableState();

            // This is sufficient for the base game, at least
            foreach (ItemTypes.ItemType initialType in new[] {
                "berry", "berrybush", "cherryblossom", "clay", "coalore", "copper", "cratebread",
                "dirt", "galenalead", "galenasilver", "goldore", "grasscolddry", "grasscoldmid",
                "grasscoldwet", "grasshotdriest", "grasshotdry", "grasshotmid", "grasshotwet", "grasstaigadry",
                "grasstaigawet", "grasstropicdriest", "grasstropicdry", "grasstropicmid", "grasstropicwet",
                "grasstundradry", "grasstundrawet", "gypsum", "ironore", "leavesfallorange", "leavesfallred",
                "leavesfallyellow", "leavesgreendark", "leavesgreenlight", "leavestaiga", "leavestemperate",
                "logtemperate", "logtaiga", "sand", "salpeter", "snow", "stonebricks", "straw", "tin", "cassava"
            }.Select(str => ItemTypes.GetType(str)))
            {
                state.ReachedTypes.Add(initialType);
            }

            foreach (Recipes.Recipe recipe in ServerManager.RecipeStorage.Recipes.Values)
            {
                // Null entries in the recipe storage are skipped.
                if (recipe != null && recipe.RequiredResearchCount == 0)
                {
                    state.UnlockRecipe(recipe, b, loglevel);
                }
            }

            return state;
        }

        public static void CheckReachableStates()
        {
            // Built before Task.Run so ServerManager is read on the calling thread; the task's
            // using block disposes it, which closes the file.
            StackData stack = new StackData();
            Task task = Task.Run(() =>
            {
                using (stack)
                {
                    StringBuilder b = new StringBuilder();
                    ReachableState state = GetInitialState(b, 1);
                    // Starts a traversal from each research with nothing missing; research already
                    // reached by an earlier traversal is skipped.
                    foreach (Science.IResearchable res in stack.AllResearch)
                    {
                        if (!state.ReachedResearchables.Contains(res) && state.GetMissing(res, null).Count == 0)
                        {
                            state.GatherUnlocksRecursively(res, (reached, research) => b.AppendLine("Reached research " + research.GetKey()), b, 1);
                        }
                    }
                    // Report phase: reachability of each research, then of each recipe, then the
                    // can't-make check and the reached list, all written in one Log call.
                    foreach (Science.IResearchable res in stack.AllResearch)
                    {
                        state.CheckCanResearch(stack, res, b);
                    }
                    foreach (Recipes.Recipe recipe in stack.AllRecipes)
                    {
                        if (state.ReachedRecipes.Contains(recipe))
                        {
                            b.AppendLine("Recipe " + recipe.Name + " can be reached");
                        }
                        else
                        {
                            // Unreached recipes show their progress, for example "research
                            // progress 1 of 2".
                            b.AppendLine("Recipe " + recipe.Name + " cannot be reached: research progress " + state.ResearchProgress.GetValueOrDefault(recipe) + " of " + recipe.RequiredResearchCount);
                        }
                    }
                    state.CheckCanMake(b);
                    state.LogState(b, null);
                    stack.Log(b);
                }
            });
            WaitTask(stack, task);
        }

        /// <summary>
        /// Checks the task each time it runs. While the task is unfinished it logs "Waiting..." and
        /// schedules itself again through ThreadManager with a 0.5 argument. When done, it logs any
        /// fault and then "Done", even after an error.
        /// </summary>
        private static void WaitTask(StackData stack, Task task)
        {
            if (task.IsCompleted)
            {
                if (task.IsFaulted)
                {
                    Welremex.Log.WriteException("Errored", task.Exception);
                }
                Welremex.Log.WriteWarning("Done");
            }
            else
            {
                Welremex.Log.WriteWarning("Waiting...");
                ThreadManager.InvokeOnMainThread(() => WaitTask(stack, task), 0.5);
            }
        }
    }
}
