/*
 * Builds a simulation graph of recipes, items and science, resolves their time costs, and writes
 * several CSV spreadsheets from the results. PrintAll builds and resolves the graph once, then
 * hands its RecipeCosts and ItemCosts dictionaries to each Print method. Each Print method follows
 * the same pattern: Setup switches the thread to the invariant culture, OpenFile creates or
 * truncates the target file, a CSVTable is filled row by row and printed, and End restores the
 * previous culture. CSVTable keeps its header in row 0, grows on demand and joins cells with bare
 * commas.
 */
using BlockEntities;
using BlockEntities.Implementations.Traps;
using BlockTypes;
using Jobs;
using Welremex;
using Welremex.Helpers;
using Recipes;
using ScriptAssembly;
using Science;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using static ItemTypes;
using static DebugState.SimulationGraph;

namespace DebugState
{
    public static class SimulationGraphPrinter
    {
        public static void PrintAll()
        {
            // The graph is filled and extended before ResolveCosts runs, so the cost dictionaries
            // read below cover the misc and science nodes as well.
            SimulationGraph graph = new SimulationGraph(null);
            graph.GatherAll();
            graph.InsertMisc();
            graph.InsertScience();
            graph.ResolveCosts();

            // The paths are relative, so the files land under the process working directory;
            // OpenFile creates the folders as needed.
            PrintRecipes(graph.RecipeCosts, "debug/spreadsheets/recipes.csv");
            PrintItems(graph, graph.ItemCosts, "debug/spreadsheets/items.csv");
            PrintDamage(graph, graph.RecipeCosts, "debug/spreadsheets/damage.csv");
            PrintTools(graph, graph.RecipeCosts, "debug/spreadsheets/tools.csv");
            PrintTotalCost(graph, graph.RecipeCosts, "debug/spreadsheets/totalcost.csv");
            PrintScienceCost(graph, graph.ItemCosts, "debug/spreadsheets/science.csv");
        }

        /// <summary>
        /// Writes one row per available manual recipe that produces a tool item, so a tool with two
        /// such recipes gets two rows. Time saved is the durability in seconds times (CraftingSpeed
        /// - 1), and return on investment divides that by the per-item crafting time. For example,
        /// DurabilityMS 100000 and speed 1.5 give 100 s of use and 50 s saved; at 20 s to craft the
        /// ratio is 2.5.
        /// </summary>
        public static void PrintTools(SimulationGraph graph, Dictionary<ManualRecipeNode, RecursiveCostState> recipeCosts, string csvPath)
        {
            // Setup returns the previous culture, which must be handed back to End once the file
            // is written.
            CultureInfo cultureWhatever = Setup();

            using (StreamWriter writer = OpenFile(csvPath))
            {

                CSVTable table = new CSVTable(7);
                table.SetHeader(0, "Tool Type");
                table.SetHeader(1, "Crafting Speed");
                table.SetHeader(2, "Durability (secs)");
                table.SetHeader(3, "Made at");
                table.SetHeader(4, "Total time to make");
                table.SetHeader(5, "Time saved when used");
                table.SetHeader(6, "Return on investment");

                int index = 0;

                foreach (var core in ItemTypesServer.ItemToolConfigs.Values.Select(item => item.CoreData))
                {
                    var itemNode = graph.GetItemNode(core.ItemType);

                    // Tool items absent from the graph produce no rows.
                    if (itemNode != null)
                        foreach (var source in itemNode.Producers)
                            if (source is ManualRecipeNode manual && manual.IsAvailable(graph))
                            {
                                var row = table.GetRow(index++);
                                row[0] = itemNode.Type.Name;
                                row[1] = core.CraftingSpeed.ToString();
                                row[2] = (core.DurabilityMS * 0.001f).ToString();
                                row[3] = manual.Recipe.Name;

                                // Without a cost entry, columns 4 to 6 stay null and print as
                                // empty cells.
                                if (recipeCosts.TryGetValue(manual, out var costState))
                                {
                                    // Expected yield of this item per craft is Amount times
                                    // Chance, with a missing chance counted as 1; for example
                                    // Amount 2 at Chance 0.5 gives 1.
                                    float craftedAmount = manual.ItemsOut.Where(item => item.Node == itemNode)
                                                             .Select(item => item.Amount * (item.Chance ?? 1f))
                                                             .First();
                                    // Dividing the recipe's full time by the yield gives seconds
                                    // per single tool.
                                    float craftingCost = (costState.RecipeBaseCost + costState.RecipeRecursiveCost) / craftedAmount;

                                    row[4] = craftingCost.ToString();
                                    row[5] = (core.DurabilityMS * 0.001f * (core.CraftingSpeed - 1f)).ToString();
                                    row[6] = (core.DurabilityMS * 0.001f * (core.CraftingSpeed - 1f) / craftingCost).ToString();
                                }
                            }
                }

                table.Print(writer);
            }
            End(cultureWhatever);
        }

        /// <summary>
        /// Collects every guard job and trap into DamagingItem entries, then writes one row per
        /// available manual recipe that makes the ammo each one uses.
        /// </summary>
        public static void PrintDamage(SimulationGraph graph, Dictionary<ManualRecipeNode, RecursiveCostState> recipeCosts, string csvPath)
        {
            CultureInfo cultureWhatever = Setup();

            using (StreamWriter writer = OpenFile(csvPath))
            {
                List<DamagingItem> list = new List<DamagingItem>();
                // Only auto-loaded BlockJobManager<GuardJobInstance> instances whose settings are
                // GuardJobSettings with at least one shoot item count; only the first shoot item
                // is used, and guards get a fixed speed multiplier of 1.
                list.AddRange(
                   ServerManager.BlockEntityCallbacks.AutoLoadedInstances
                                .Select(instance => instance as BlockJobManager<GuardJobInstance>)
                                .Where(manager => manager != null)
                                .Select(manager => manager.Settings as GuardJobSettings)
                                .Where(settings => settings != null && settings.ShootItem.Count > 0)
                                .Select(settings => new DamagingItem()
                                {
                                    Damage = GetDamage(settings),
                                    Item = settings.ShootItem[0],
                                    SpeedMultiplier = 1f,
                                    Type = settings.NPCTypeKey,
                                    Cooldown = settings.CooldownShot
                                })
                    );

                // Traps are added only when a TrapTracker instance is registered; each trap's ammo
                // is counted as one item of its AmmoType.
                if (ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance<TrapTracker>(out var trapTracker))
                    list.AddRange(trapTracker.Configs.Select(config => new DamagingItem()
                                {
                                    Cooldown = config.ReloadTimeSeconds,
                                    Damage = config.Damage,
                                    Item = new InventoryItem(config.AmmoType, 1),
                                    SpeedMultiplier = config.HitSpeedMultiplier,
                                    Type = config.TrapName
                                }));

                CSVTable table = new CSVTable(9);
                table.SetHeader(0, "Trap/Guard Type");
                table.SetHeader(1, "Required Type");
                table.SetHeader(2, "Damage");
                table.SetHeader(3, "Cooldown");
                table.SetHeader(4, "Damage/sec");
                table.SetHeader(5, "SpeedMultiplier");
                table.SetHeader(6, "Seconds to make");
                table.SetHeader(7, "Seconds/damage");
                table.SetHeader(8, "Recipe");

                int index = 0;

                foreach (var item in list)
                {
                    ItemType type = ItemTypes.GetType(item.Item.Type);

                    var itemNode = graph.GetItemNode(type);

                    if (itemNode != null)
                        foreach (var source in itemNode.Producers)
                            if (source is ManualRecipeNode manual && manual.IsAvailable(graph))
                            {
                                // Expected ammo yield per craft, Amount times Chance with a
                                // missing chance counted as 1.
                                float arrowAmount = manual.ItemsOut.Where(edge => edge.Node == itemNode)
                                         .Select(edge => edge.Amount * (edge.Chance ?? 1f))
                                         .First();
                                var row = table.GetRow(index++);
                                row[0] = item.Type;
                                row[1] = type.Name;
                                row[2] = item.Damage.ToString();
                                row[3] = item.Cooldown.ToString();
                                row[4] = (item.Damage / item.Cooldown).ToString();
                                row[5] = item.SpeedMultiplier.ToString();

                                if (recipeCosts.TryGetValue(manual, out var cost))
                                {
                                    // Seconds to make one unit of ammo; for example a 30 s recipe
                                    // yielding 10 arrows gives 3.
                                    row[6] = ((cost.RecipeBaseCost + cost.RecipeRecursiveCost) / arrowAmount).ToString();
                                    // Seconds of crafting per point of damage; continuing the
                                    // example, 3 s per arrow at 50 damage gives 0.06.
                                    row[7] = ((cost.RecipeBaseCost + cost.RecipeRecursiveCost) / arrowAmount / item.Damage).ToString();
                                }
                                else
                                {
                                    // A recipe with no cost entry still gets its row, marked with
                                    // " ?? " in both cost columns.
                                    row[6] = " ?? ";
                                    row[7] = " ?? ";
                                }
                                row[8] = manual.Recipe.Name;
                            }
                }

                table.Print(writer);
            }
            End(cultureWhatever);
        }

        /// <summary>
        /// Common shape for guard and trap entries so both feed the same table loop.
        /// </summary>
        private struct DamagingItem
        {
            public InventoryItem Item;
            public float Damage;
            public string Type;
            public float SpeedMultiplier;
            public float Cooldown;
        }

        /// <summary>
        /// Adds damage over time to the direct damage; for example Damage 40 with 3 ticks of 10
        /// gives 70.
        /// </summary>
        private static float GetDamage(GuardJobSettings settings)
        {
            float damage = settings.Damage;
            if (settings.DamageTicks != null)
            {
                var data = settings.DamageTicks.Value;
                damage += data.ticks * data.damage;
            }
            return damage;
        }
        /// <summary>
        /// Writes one row per costed recipe, sorted by the cost state's Name, splitting total time
        /// into the recipe's own time and its ingredients' time.
        /// </summary>
        public static void PrintRecipes(Dictionary<ManualRecipeNode, RecursiveCostState> costs, string csvPath)
        {
            CultureInfo cultureWhatever = Setup();

            using (StreamWriter writer = OpenFile(csvPath))
            {
                CSVTable table = new CSVTable(4);
                table.SetHeader(0, "Recipe key");
                table.SetHeader(1, "Time total");
                table.SetHeader(2, "Time (itself)");
                table.SetHeader(3, "Time (ingredients)");

                int index = 0;

                foreach (var pair in costs.OrderBy(pair => pair.Value.Name))
                {
                    ManualRecipeNode node = pair.Key;
                    var row = table.GetRow(index++);

                    row[0] = node.Recipe.Name;
                    row[1] = (pair.Value.RecipeBaseCost + pair.Value.RecipeRecursiveCost).ToString();
                    row[2] = pair.Value.RecipeBaseCost.ToString();
                    row[3] = pair.Value.RecipeRecursiveCost.ToString();
                }

                table.Print(writer);
            }
            End(cultureWhatever);
        }
        /// <summary>
        /// Works in two passes. The first stores the item time of each available science node; the
        /// second writes one row per science node with its own cost, the cost of all its transitive
        /// requirements, and the cost of only the most expensive requirement chain.
        /// </summary>
        public static void PrintScienceCost(SimulationGraph graph, Dictionary<ItemNode, ItemSource> itemCosts, string csvPath)
        {
            CultureInfo cultureWhatever = Setup();
            using (StreamWriter writer = OpenFile(csvPath))
            {
                Dictionary<ScienceKey, float> CostPerScience = new Dictionary<ScienceKey, float>();
                CSVTable table = new CSVTable(6);
                table.SetHeader(0, "Science key");
                table.SetHeader(1, "Available?");
                table.SetHeader(2, "Reqs time (this)");
                table.SetHeader(3, "Reqs time a+b");
                table.SetHeader(4, "Reqs time max(a or b)");
                table.SetHeader(5, "Science name");

                //first all the available science nodes
                foreach (var node in graph.Nodes.Where(node => node is ScienceNode).Cast<ScienceNode>().OrderBy(node => node.Research.GetKey()))
                {
                    // Own cost is the sum of FullCostPerItem times amount over the node's item
                    // costs, keyed by AssignedKey.
                    if (node.IsAvailable(graph, out string reason))
                    {
                        float totalCost = 0f;
                        foreach (var itemCost in node.ItemCost)
                        {
                            var itemNode = graph.GetItemNode(ItemTypes.GetType(itemCost.Type));
                            if (itemCosts.TryGetValue(itemNode, out var itemSource))
                            {
                                totalCost += itemSource.FullCostPerItem * itemCost.Amount;
                            }
                            else
                                Log.WriteWarning("Science " + node.Research.GetKey() + " is available but requires item " + itemNode.Type.Name + " which is not available!");
                        }
                        CostPerScience[node.Research.AssignedKey] = totalCost;
                    }
                }

                int index = 0;

                //now lookup time costs for science that requires science
                foreach (var node in graph.Nodes.Where(node => node is ScienceNode).Cast<ScienceNode>().OrderBy(node => node.Research.GetKey()))
                {
                    var row = table.GetRow(index++);
                    row[0] = node.Research.GetKey();
                    // CSVTable does not quote cells, so commas in the localized name are turned
                    // into periods to keep the columns aligned.
                    row[5] = Localization.GetSentence("en-US", node.Research.GetKey() + ".name").Replace(',', '.');

                    if (node.IsAvailable(graph, out string reason))
                    {
                        row[1] = "Yes";
                        //first (easiest) calculate time cost of this node
                        row[2] = CostPerScience.TryGetValue(node.Research.AssignedKey, out float cost) ? ((long)cost).ToString() : " ?? ";

                        //now calculate sum cost
                        (var sumKeys, var sum) = GetSumCost(node);
                        // The printed value sums the deduplicated key set, not the returned float.
                        // If A needs B and C and both need D, the float counts D twice, while the
                        // set {A, B, C, D} counts it once; the float is only used to tell whether
                        // every requirement had a cost.
                        row[3] = sum.HasValue ? ((long)(sumKeys.Sum(entry => CostPerScience[entry]))).ToString() : " ?? ";

                        //now calculate max if/or
                        (var maxKeys, var max) = GetMaxCost(node);
                        // A null max means some requirement in the chain has no stored cost,
                        // usually because it is unavailable.
                        row[4] = max.HasValue ? ((long)(maxKeys.Sum(entry => CostPerScience[entry]))).ToString() : " ?? ";
                    }
                    else
                    {
                        // The reason comes from IsAvailable and explains what is missing.
                        row[1] = "MISSING: " + reason;
                    }
                }


                (HashSet<ScienceKey>, float?) GetSumCost(ScienceNode node)
                {
                    // A node without a stored cost makes the whole sum unknown, and so does any
                    // requirement reached recursively.
                    if (CostPerScience.TryGetValue(node.Research.AssignedKey, out float cost))
                    {
                        HashSet<ScienceKey> result = new HashSet<ScienceKey>();
                        result.Add(node.Research.AssignedKey);

                        for (int i = 0; i < node.RequiredSciences.Count; i++)
                        {
                            (var names, var otherCost) = GetSumCost(graph.GetScienceNode(node.RequiredSciences[i]));
                            if (otherCost.HasValue)
                            {
                                cost += otherCost.Value;
                                result.UnionWith(names);
                            }
                            else
                            {
                                // Returning a null set here is safe because callers only read the
                                // set when the cost has a value.
                                return (default, null);
                            }
                        }
                        return (result, cost);
                    }
                    else
                        return (default, null);
                }

                (HashSet<ScienceKey> keys, float? cost) GetMaxCost(ScienceNode node)
                {
                    // Follows only the most expensive requirement at each level, so the resulting
                    // keys form a single chain down the requirement tree.
                    if (CostPerScience.TryGetValue(node.Research.AssignedKey, out float cost))
                    {
                        float? max = null;
                        HashSet<ScienceKey> otherKeys = null;
                        for (int i = 0; i < node.RequiredSciences.Count; i++)
                        {
                            (var names, var other) = GetMaxCost(graph.GetScienceNode(node.RequiredSciences[i]));
                            if (other.HasValue)
                            {
                                if (max.HasValue)
                                {
                                    // Only a strictly greater cost replaces the current pick, so
                                    // on a tie the earlier requirement in RequiredSciences wins.
                                    if (other.Value > max.Value)
                                    {
                                        max = other.Value;
                                        otherKeys = names;
                                    }
                                }
                                else
                                {
                                    max = other.Value;
                                    otherKeys = names;
                                }
                            }
                            else
                            {
                                // The default tuple is (null, null), which marks the chain as
                                // unknown to the caller.
                                return default;
                            }
                        }
                        HashSet<ScienceKey> keys = new HashSet<ScienceKey>();
                        keys.Add(node.Research.AssignedKey);
                        if (otherKeys != null)
                            keys.UnionWith(otherKeys);
                        // A node with no requirements keeps max null and so returns its own cost
                        // alone.
                        return (keys, cost + (max ?? 0f));
                    }
                    else
                        return default;
                }


                table.Print(writer);
            }
            End(cultureWhatever);
        }

        /// <summary>
        /// Lists each available manual recipe that has a cost entry, sorted by name, with its
        /// total, own and requirement cost, then one line per recursive source below it.
        /// </summary>
        public static void PrintTotalCost(SimulationGraph graph, Dictionary<ManualRecipeNode, RecursiveCostState> recipeCosts, string csvPath)
        {
            CultureInfo cultureWhatever = Setup();

            using (StreamWriter writer = OpenFile(csvPath))
            {
                CSVTable table = new CSVTable(4);
                table.SetHeader(0, "------");
                table.SetHeader(1, "Total cost");
                table.SetHeader(2, "Base cost");
                table.SetHeader(3, "Reqs cost");

                int index = 0;

                // Both the availability filter and the Cast rely on the safe cast, so non-recipe
                // nodes are dropped before the Cast runs.
                foreach (var recipe in graph.Nodes.Where(node => (node as ManualRecipeNode)?.IsAvailable(graph) ?? false).Cast<ManualRecipeNode>().OrderBy(node => node.Recipe.Name))
                {
                    if (recipeCosts.TryGetValue(recipe, out var cost))
                    {
                        var row = table.GetRow(index++);
                        row[0] = recipe.Recipe.Name;
                        // The dictionary can hold a null cost state; such a recipe still gets its
                        // name row but no figures.
                        if (cost != null)
                        {
                            row[1] = (cost.RecipeBaseCost + cost.RecipeRecursiveCost).ToString();
                            row[2] = cost.RecipeBaseCost.ToString();
                            row[3] = cost.RecipeRecursiveCost.ToString();

                            for (int i = 0; i < cost.RecursiveSources.Count; i++)
                            {
                                var sourceRow = table.GetRow(index++);
                                sourceRow[0] = cost.RecursiveSources[i].ToString();
                            }
                        }
                        // The skipped rows only exist once a later GetRow pads up to them, so no
                        // blank rows follow the last recipe.
                        index += 2; //empty space for remaining requirements to look nice in a sheet
                    }
                }

                table.Print(writer);
            }

            End(cultureWhatever);
        }

        /// <summary>
        /// Writes one row per item whose cost source has a recipe, including meal and sanctified
        /// values, a tool mark, and the best point value found among the recipes that consume it.
        /// </summary>
        public static void PrintItems(SimulationGraph graph, Dictionary<ItemNode, ItemSource> items, string csvPath)
        {
            CultureInfo cultureWhatever = Setup();

            using (StreamWriter writer = OpenFile(csvPath))
            {
                CSVTable table = new CSVTable(10);
                table.SetHeader(0, "Item name");
                table.SetHeader(1, "Item localized");
                table.SetHeader(2, "Recipe source");
                table.SetHeader(3, "Seconds per item craft");
                table.SetHeader(4, "Meal");
                table.SetHeader(5, "Tool");
                table.SetHeader(6, "Point worth");
                table.SetHeader(7, "Points / seconds");
                table.SetHeader(8, "Sanctified Points");
                int index = 0;
                foreach (var pair in items.OrderBy(pair => pair.Key.Type.Name))
                {
                    float maxpoints = 0f;
                    ItemNode node = pair.Key;
                    if (node.Consumers.Count > 0)
                    {
                        foreach (var consumer in node.Consumers)
                        {
                            // HasPointRequirement is given the recipe's outputs, so this matches
                            // recipes that consume the item and produce points.
                            if (consumer is ManualRecipeNode manual
                               && manual.IsAvailable(graph)
                               && HasPointRequirement(manual.ItemsOut, out float points))
                            {
                                // Points per unit of this item; for example a recipe taking 4
                                // bread and giving 10 points yields 2.5, and the best such value
                                // over all consumers is kept.
                                int amountNeeded = manual.ItemsIn.Where(item => item.Node == node).Sum(item => item.Amount);

                                maxpoints = System.Math.Max(points / amountNeeded, maxpoints);
                            }
                        }
                    }

                    // Items whose source has no recipe are skipped entirely, even if a point value
                    // was found above.
                    if (pair.Value.Recipe != null)
                    {

                        ManualRecipeNode source = pair.Value.Recipe;
                        var row = table.GetRow(index++);
                        row[0] = node.Type.Name;
                        row[1] = Localization.GetType("en-US", node.Type);
                        row[2] = source.Recipe.Name;
                        row[3] = pair.Value.FullCostPerItem.ToString();
                        if (node.Type.ColonyPointsMeal > 0)
                        {
                            row[4] = node.Type.ColonyPointsMeal.ToString();
                        }
                        if (node.Type.HasBehaviour("tool"))
                        {
                            row[5] = "x";
                        }
                        if (maxpoints > 0f)
                        {
                            row[6] = maxpoints.ToString();
                            // Points earned per second of crafting; for example 2.5 points at 5 s
                            // per item gives 0.5.
                            row[7] = (maxpoints / pair.Value.FullCostPerItem).ToString();
                        }
                        if (node.Type.SanctifiedPointsMeal > 0)
                        {
                            row[8] = node.Type.SanctifiedPointsMeal.ToString();
                        }
                    }
                }
                table.Print(writer);
            }

            End(cultureWhatever);
        }

        /// <summary>
        /// Returns the expected amount of the first edge whose item type is the points block,
        /// counting a missing chance as 1; the first match wins if there are several.
        /// </summary>
        static private bool HasPointRequirement(List<RecipeItemEdge> itemsIn, out float points)
        {
            for (int i = 0; i < itemsIn.Count; i++)
            {
                if (itemsIn[i].Node.Type == BuiltinBlocks.Types.points)
                {
                    points = itemsIn[i].Amount * (itemsIn[i].Chance ?? 1f);
                    return true;
                }
            }
            points = 0f;
            return false;
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, and the returned writer owns the stream, so
        /// disposing the writer closes the file.
        /// </summary>
        private static StreamWriter OpenFile(string path)
        {
            IOHelper.CreateDirectoryFromFile(path);
            return new StreamWriter(File.Open(path, FileMode.Create, FileAccess.Write));
        }


        /// <summary>
        /// Invariant culture writes decimals with a period, so formatted floats never add commas
        /// that would split CSV cells; the change applies only to the calling thread.
        /// </summary>
        public static CultureInfo Setup()
        {
            CultureInfo existingThreadLanguage = Thread.CurrentThread.CurrentCulture;
            //need to temporarily change it to period usage
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            return existingThreadLanguage;
        }

        /// <summary>
        /// Restores the culture saved by Setup on the same thread; every Print method calls it
        /// after the writer is disposed.
        /// </summary>
        public static void End(CultureInfo cultureWhatever)
        {
            Thread.CurrentThread.CurrentCulture = cultureWhatever;
        }
    }

    /// <summary>
    /// Row 0 holds the headers, and data row i is stored at list position i + 1; every row has
    /// exactly Width cells.
    /// </summary>
    public class CSVTable
    {
        private readonly int Width;
        private readonly List<string[]> rows;
        public CSVTable(int width)
        {
            Width = width;
            rows = new List<string[]>();
            // The header row exists from construction, so SetHeader can write to it before any
            // GetRow call.
            rows.Add(new string[width]);
        }

        public void SetHeader(int index, string str)
        {
            rows[0][index] = str;
        }
        public string[] GetRow(int index)
        {
            // Shifts past the header row, so GetRow(0) returns the first data row.
            index++;
            // Asking for a row beyond the end adds empty rows up to it, so rows skipped by a
            // caller print as lines of bare commas.
            while (index >= rows.Count)
            {
                rows.Add(new string[Width]);
            }
            return rows[index];
        }

        /// <summary>
        /// Joins the cells of each row with commas and ends each row with a newline; null cells
        /// print as nothing, and cells are not quoted or escaped.
        /// </summary>
        public void Print(StreamWriter writer)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < rows.Count; i++)
            {
                string[] row = rows[i];
                // One builder is reused for all rows, and clearing it first keeps the previous
                // row's text out of the current one.
                sb = sb.Clear();
                for (int j = 0; j < row.Length - 1; j++)
                {
                    sb.Append(row[j]);
                    sb.Append(',');
                }
                // The last cell is written without a trailing comma, so every line holds Width - 1
                // separators.
                sb.Append(row[row.Length - 1]);
                sb.AppendLine();
                writer.Write(sb.ToString());
            }
        }
    }
}
