/*
 * An immediate-mode debug window that lets the user pick which research is unlocked in a
 * simulation graph and then write cost spreadsheets from it. OnEnable builds the graph and a black
 * background texture, and OnDisable releases both. Each OnGUI pass draws the print and bulk-unlock
 * buttons, followed by one toggle per science node. Every button and toggle edits the graph's
 * UnlockedKeys set. AddKey pulls in prerequisites and RemoveKey cascades to dependents, so the set
 * stays closed under requirements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Text = System.Text;
using UnityEngine;

namespace DebugState
{
    public class PrintSpreadsheetOnGUI : MonoBehaviour
    {
        /// <summary>
        /// Built fresh on every enable and set to null on disable, so unlock choices do not survive
        /// closing the window.
        /// </summary>
        private SimulationGraph graph;
        /// <summary>
        /// Read back from the scroll scope at the end of each full OnGUI pass, so the view keeps
        /// its place across frames.
        /// </summary>
        private Vector2 scroll;
        private GUIStyle bgStyle;
        private Texture2D bg;
        /// <summary>
        /// Null until the first print attempt, so the label shows "Last result: " with nothing
        /// after it.
        /// </summary>
        private string lastResult;

        private void OnEnable()
        {
            // Copies the skin's box style so that changing its background does not alter other
            // boxes drawn with GUI.skin.box.
            this.bgStyle = new GUIStyle(GUI.skin.box);
            this.bg = MakeTex(1, 1, Color.black);
            this.bgStyle.normal.background = this.bg;
            // The graph is filled in a fixed order: GatherAll, then InsertMisc, then
            // InsertScience.
            this.graph = new SimulationGraph(null);
            this.graph.GatherAll();
            this.graph.InsertMisc();
            this.graph.InsertScience();
        }

        private void OnDisable()
        {
            this.graph = null;
            this.bgStyle = null;
            // Textures are engine objects and are not reclaimed with the component, so the 1x1
            // texture is destroyed explicitly.
            DestroyImmediate(this.bg);
        }

        private void OnGUI()
        {
            // The box leaves a 300-pixel strip free on the right, and the scroll view below uses
            // the same width.
            GUI.Box(new Rect(0, 0, Screen.width - 300, Screen.height), "PrintSpreadsheet", this.bgStyle);
            using (GUILayout.ScrollViewScope scope = new GUILayout.ScrollViewScope(this.scroll, 
                        GUILayout.Width(Screen.width - 300)))
            {
                if (GUILayout.Button("!!! Print spreadsheet !!!"))
                {
                    // The value returned by Setup is handed back to End in the finally block, so
                    // it is restored whether printing succeeds or throws.
                    CultureInfo prev = SimulationGraphPrinter.Setup();
                    try
                    {
                        // Runs before every printer so the RecipeCosts and ItemCosts passed to
                        // them are resolved for this click.
                        this.graph.ResolveCosts();
                        SimulationGraphPrinter.PrintRecipes(this.graph.RecipeCosts, "debug/spreadsheets/recipes.csv");
                        SimulationGraphPrinter.PrintItems(this.graph, this.graph.ItemCosts, "debug/spreadsheets/items.csv");
                        SimulationGraphPrinter.PrintDamage(this.graph, this.graph.RecipeCosts, "debug/spreadsheets/damage.csv");
                        SimulationGraphPrinter.PrintTools(this.graph, this.graph.RecipeCosts, "debug/spreadsheets/tools.csv");
                        SimulationGraphPrinter.PrintTotalCost(this.graph, this.graph.RecipeCosts, "debug/spreadsheets/totalcost.csv");
                        SimulationGraphPrinter.PrintScienceCost(this.graph, this.graph.ItemCosts, "debug/spreadsheets/science.csv");
                    }
                    catch (Exception e)
                    {
                        Welremex.Log.WriteException(e);
                        this.lastResult = "EXCEPTION: " + e.Message + ", close printer to see more";
                        // The finally block still runs after this return, and the success message
                        // below is skipped.
                        return;
                    }
                    finally
                    {
                        SimulationGraphPrinter.End(prev);
                    }
                    this.lastResult = $"success @ {Time.realtimeSinceStartup} secs";
                }
                if (GUILayout.Button("Close"))
                {
                    // Deactivating the object triggers OnDisable, which drops the graph and
                    // destroys the texture.
                    this.gameObject.SetActive(false);
                    return;
                }
                if (GUILayout.Button("Disable all"))
                {
                    this.graph.UnlockedKeys.Clear();
                    // Each button returns right after its change, so the rest of this frame's
                    // layout and the scroll save at the end are skipped, while the using block
                    // still closes the scroll view.
                    return;
                }
                if (GUILayout.Button("Enable all"))
                {
                    foreach (SimulationGraph.ScienceNode scienceNode in IterateScienceNodes(this.graph))
                    {
                        this.graph.UnlockedKeys.Add(scienceNode.Research.AssignedKey);
                    }
                    return;
                }
                if (GUILayout.Button("Enable pre-industrial"))
                {
                    foreach (SimulationGraph.ScienceNode scienceNode in IterateScienceNodes(this.graph))
                    {
                        this.graph.UnlockedKeys.Add(scienceNode.Research.AssignedKey);
                    }

                    // RemoveKey also clears every science that requires these keys, directly or
                    // through a chain, so the result stays consistent with requirements.
                    RemoveKey(this.graph, new Science.ScienceKey("welremex.lathe"));
                    RemoveKey(this.graph, new Science.ScienceKey("welremex.blastfurnace"));
                    RemoveKey(this.graph, new Science.ScienceKey("welremex.tabulator"));
                    RemoveKey(this.graph, new Science.ScienceKey("welremex.steeltools"));
                    return;
                }
                GUILayout.Label("Last result: " + this.lastResult);
                foreach (SimulationGraph.ScienceNode scienceNode in IterateScienceNodes(this.graph))
                {
                    bool isOn = this.graph.UnlockedKeys.Contains(scienceNode.Research.AssignedKey);
                    bool clicked = GUILayout.Toggle(isOn, Localization.GetSentence("en-US", scienceNode.Research.GetKey() + ".name"));
                    // Only a change of state acts: checking adds the key with its prerequisites,
                    // and unchecking removes it with its dependents.
                    if (clicked != isOn)
                    {
                        if (clicked)
                        {
                            AddKey(this.graph, scienceNode.Research.AssignedKey);
                        }
                        else
                        {
                            RemoveKey(this.graph, scienceNode.Research.AssignedKey);
                        }
                    }
                }
                this.scroll = scope.scrollPosition;
            }
        }

        private static IEnumerable<SimulationGraph.ScienceNode> IterateScienceNodes(SimulationGraph graph)
        {
            // Lazy query: each foreach re-filters the nodes and orders them by SortWeight, so
            // toggles appear in a fixed order.
            return graph.Nodes.Where(node => node is SimulationGraph.ScienceNode).Cast<SimulationGraph.ScienceNode>().OrderBy(node => node.Research.SortWeight);
        }

        /// <summary>
        /// Depth-first cascade: if A requires B and C requires A, removing B removes A and then C.
        /// </summary>
        private static void RemoveKey(SimulationGraph graph, Science.ScienceKey key)
        {
            graph.UnlockedKeys.Remove(key);
            foreach (SimulationGraph.INode node in graph.Nodes)
            {
                if (node is SimulationGraph.ScienceNode scienceNode && scienceNode.RequiredSciences.Contains(key))
                {
                    RemoveKey(graph, scienceNode.Research.AssignedKey);
                }
            }
        }

        private static void AddKey(SimulationGraph graph, Science.ScienceKey key)
        {
            // HashSet.Add returns false for a key that is already present, so each key's
            // prerequisites are walked at most once per call tree.
            if (graph.UnlockedKeys.Add(key))
            {
                foreach (Science.ScienceKey other in graph.GetScienceNode(key).RequiredSciences)
                {
                    AddKey(graph, other);
                }
            }
        }

        private static Texture2D MakeTex(int width, int height, Color col)
        {
            // Fills all width*height pixels with one colour; Apply is needed before SetPixels
            // takes effect on the texture.
            Color[] pix = new Color[width * height];
            for (int i = 0; i < pix.Length; i++)
            {
                pix[i] = col;
            }
            Texture2D result = new Texture2D(width, height);
            result.SetPixels(pix);
            result.Apply();
            return result;
        }
    }
}
