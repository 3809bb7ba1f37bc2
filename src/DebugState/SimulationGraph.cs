using System.Collections.Generic;
using System.Linq;
using Recipes;
using Science;

namespace DebugState
{
	/// <summary>
	/// Builds a graph of recipes, items, science and fallback sources from server data, then
	/// estimates each item's cost in recipe cooldown time per item. GatherAll creates recipe and
	/// item nodes. InsertScience links science to recipes that already exist, so it needs GatherAll
	/// first. InsertMisc gives a free source to every item node that has no producer at the time it
	/// runs. ResolveCosts then relaxes item costs across the recipes whose science is available.
	/// </summary>
	public class SimulationGraph
	{
		/// <summary>
		/// True when constructed with null keys; InsertScience then adds every science key it meets
		/// to UnlockedKeys.
		/// </summary>
		private readonly bool unlockAllScience;
		private readonly Dictionary<ItemTypes.ItemType, ItemNode> itemNodes = new Dictionary<ItemTypes.ItemType, ItemNode>();
		private readonly Dictionary<Recipe, ManualRecipeNode> recipeNodes = new Dictionary<Recipe, ManualRecipeNode>();
		private readonly Dictionary<ScienceKey, ScienceNode> scienceNodes = new Dictionary<ScienceKey, ScienceNode>();

		public HashSet<ScienceKey> UnlockedKeys { get; }

		public List<INode> Nodes { get; } = new List<INode>();

		public Dictionary<ManualRecipeNode, RecursiveCostState> RecipeCosts { get; private set; } = new Dictionary<ManualRecipeNode, RecursiveCostState>();

		public Dictionary<ItemNode, ItemSource> ItemCosts { get; private set; } = new Dictionary<ItemNode, ItemSource>();

		public SimulationGraph(IEnumerable<ScienceKey> unlockedKeys)
		{
			unlockAllScience = unlockedKeys == null;
			UnlockedKeys = unlockedKeys == null ? new HashSet<ScienceKey>() : new HashSet<ScienceKey>(unlockedKeys);
		}

		public ItemNode GetItemNode(ItemTypes.ItemType type)
		{
			if (type != null && itemNodes.TryGetValue(type, out ItemNode node))
			{
				return node;
			}
			return null;
		}

		public ScienceNode GetScienceNode(ScienceKey key)
		{
			return scienceNodes.TryGetValue(key, out ScienceNode node) ? node : null;
		}

		public void GatherAll()
		{
			foreach (Recipe recipe in ServerManager.RecipeStorage.Recipes.Values)
			{
				// Skips null recipes and recipes already added.
				if (recipe == null || recipeNodes.ContainsKey(recipe))
				{
					continue;
				}
				ManualRecipeNode node = new ManualRecipeNode(recipe);
				recipeNodes[recipe] = node;
				Nodes.Add(node);
				foreach (InventoryItem requirement in recipe.Requirements)
				{
					// Requirements of unknown item types get no edge.
					ItemNode itemNode = GetOrAddItemNode(requirement.Type);
					if (itemNode != null)
					{
						// Requirement edges carry no chance, so costing treats them as always
						// consumed.
						node.ItemsIn.Add(new RecipeItemEdge(itemNode, requirement.Amount, null));
						itemNode.AddConsumer(node);
					}
				}
				foreach (RecipeResult result in recipe.Results)
				{
					ItemNode itemNode = GetOrAddItemNode(result.Type);
					if (itemNode != null)
					{
						node.ItemsOut.Add(new RecipeItemEdge(itemNode, result.Amount, result.Chance));
						itemNode.AddProducer(node);
					}
				}
			}
		}

		public void InsertMisc()
		{
			foreach (ItemNode itemNode in itemNodes.Values.ToList())
			{
				// Items nothing produces get a source that ResolveCosts prices at 0.
				if (itemNode.Producers.Count == 0)
				{
					MiscSourceNode source = new MiscSourceNode(itemNode);
					itemNode.AddProducer(source);
					Nodes.Add(source);
				}
			}
		}

		public void InsertScience()
		{
			foreach (IResearchable researchable in ServerManager.ScienceManager.ScienceKeyToResearchableMapping.Values)
			{
				// Only DefaultResearchable entries are used, and only the first one per key.
				if (!(researchable is DefaultResearchable research) || scienceNodes.ContainsKey(research.AssignedKey))
				{
					continue;
				}
				ScienceNode node = new ScienceNode(research);
				scienceNodes[research.AssignedKey] = node;
				Nodes.Add(node);
				if (unlockAllScience)
				{
					UnlockedKeys.Add(research.AssignedKey);
				}
				if (research.TryGetCondition(out ScienceDependenciesCondition dependencies))
				{
					foreach (string dependency in dependencies.Dependencies)
					{
						IResearchable required = ServerManager.ScienceManager.GetResearch(dependency);
						if (required != null)
						{
							node.RequiredSciences.Add(required.AssignedKey);
						}
						else
						{
							// Unknown dependency names are kept, which makes this science
							// permanently unavailable.
							node.MissingDependencies.Add(dependency);
						}
					}
				}
				if (research.TryGetCondition(out StockpileItemsCondition itemCondition) && itemCondition.Items != null)
				{
					foreach (InventoryItem item in itemCondition.Items)
					{
						node.ItemCost.Add(item);
						GetOrAddItemNode(item.Type)?.AddConsumer(node);
					}
				}
				// Unlocks link only to recipe nodes GatherAll already created.
				IList<RecipeUnlock> unlocks = research.GetRecipeUnlocks();
				if (unlocks != null)
				{
					foreach (RecipeUnlock unlock in unlocks)
					{
						foreach (Recipe recipe in GetUnlockedRecipes(unlock))
						{
							if (recipeNodes.TryGetValue(recipe, out ManualRecipeNode recipeNode))
							{
								recipeNode.UnlockedBy.Add(node);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Seeds fallback sources at cost 0, then repeatedly prices each available recipe from its
		/// current input costs and lowers output item costs. Example: cooldown 10 with 2 free
		/// inputs and 4 outputs gives 2.5 per item; a recipe with cooldown 6 using 3 of those gives
		/// 6 + 7.5 = 13.5 for its one output.
		/// </summary>
		public void ResolveCosts()
		{
			ItemCosts = new Dictionary<ItemNode, ItemSource>();
			RecipeCosts = new Dictionary<ManualRecipeNode, RecursiveCostState>();
			// Availability is decided once, from UnlockedKeys and science nodes, before costing
			// starts.
			List<ManualRecipeNode> available = Nodes.OfType<ManualRecipeNode>().Where(node => node.IsAvailable(this)).ToList();
			foreach (MiscSourceNode source in Nodes.OfType<MiscSourceNode>())
			{
				ItemCosts[source.Item] = new ItemSource(source.Item, null, 0f);
			}
			bool changed = true;
			// Stops when a pass changes nothing, or after available.Count + 1 passes so recipe
			// cycles that keep lowering costs still end.
			for (int pass = 0; changed && pass <= available.Count; pass++)
			{
				changed = false;
				foreach (ManualRecipeNode recipe in available)
				{
					if (!TryGetCost(recipe, out RecursiveCostState cost))
					{
						continue;
					}
					float total = cost.RecipeBaseCost + cost.RecipeRecursiveCost;
					foreach (RecipeItemEdge output in recipe.ItemsOut)
					{
						// Expected output is amount times chance; zero or less is skipped to avoid
						// dividing by zero.
						float amount = output.Amount * (output.Chance ?? 1f);
						if (amount <= 0f)
						{
							continue;
						}
						float perItem = total / amount;
						// Only a strictly cheaper price replaces a source, so ties keep the
						// earlier recipe.
						if (!ItemCosts.TryGetValue(output.Node, out ItemSource current) || perItem < current.FullCostPerItem)
						{
							ItemCosts[output.Node] = new ItemSource(output.Node, recipe, perItem);
							changed = true;
						}
					}
				}
			}
			// Final recipe costs use settled item costs; recipes with any unpriced input are left
			// out.
			foreach (ManualRecipeNode recipe in available)
			{
				if (TryGetCost(recipe, out RecursiveCostState cost))
				{
					RecipeCosts[recipe] = cost;
				}
			}
		}

		/// <summary>
		/// Fails if any input item has no price yet. The base cost is the recipe's cooldown, and
		/// the recursive cost is the sum of input price times amount times chance.
		/// </summary>
		private bool TryGetCost(ManualRecipeNode recipe, out RecursiveCostState cost)
		{
			float recursiveCost = 0f;
			List<ItemSource> sources = new List<ItemSource>(recipe.ItemsIn.Count);
			foreach (RecipeItemEdge input in recipe.ItemsIn)
			{
				if (!ItemCosts.TryGetValue(input.Node, out ItemSource source))
				{
					cost = null;
					return false;
				}
				recursiveCost += source.FullCostPerItem * input.Amount * (input.Chance ?? 1f);
				sources.Add(source);
			}
			cost = new RecursiveCostState(recipe.Recipe.Name, recipe.Recipe.Cooldown, recursiveCost, sources);
			return true;
		}

		/// <summary>
		/// Returns null for unknown types; otherwise gets or creates the node, adding new ones to
		/// Nodes.
		/// </summary>
		private ItemNode GetOrAddItemNode(ushort type)
		{
			ItemTypes.ItemType itemType = ItemTypes.GetType(type);
			if (itemType == null)
			{
				return null;
			}
			if (!itemNodes.TryGetValue(itemType, out ItemNode node))
			{
				node = new ItemNode(itemType);
				itemNodes[itemType] = node;
				Nodes.Add(node);
			}
			return node;
		}

		/// <summary>
		/// A Recipe unlock resolves one recipe by key, a RecipeGroup unlock resolves all recipes of
		/// the named NPC type, and anything unresolved yields nothing.
		/// </summary>
		private static IEnumerable<Recipe> GetUnlockedRecipes(RecipeUnlock unlock)
		{
			switch (unlock.UnlockType)
			{
				case ERecipeUnlockType.Recipe:
					if (RecipeKey.TryGetRecipe(unlock.Identifier, out Recipe recipe))
					{
						return new Recipe[] { recipe };
					}
					break;
				case ERecipeUnlockType.RecipeGroup:
					if (ServerManager.RecipeStorage.TryGetRecipes(NPC.NPCType.GetByKeyNameOrDefault(unlock.Identifier), out List<Recipe> recipes))
					{
						return recipes;
					}
					break;
			}
			return Enumerable.Empty<Recipe>();
		}

		public interface INode
		{
		}

		public class ItemNode : INode
		{
			public ItemTypes.ItemType Type { get; }

			public List<INode> Producers { get; } = new List<INode>();

			public List<INode> Consumers { get; } = new List<INode>();

			public ItemNode(ItemTypes.ItemType type)
			{
				Type = type;
			}

			/// <summary>
			/// Producers and consumers are deduplicated by reference.
			/// </summary>
			public void AddProducer(INode node)
			{
				if (!Producers.Contains(node))
				{
					Producers.Add(node);
				}
			}

			public void AddConsumer(INode node)
			{
				if (!Consumers.Contains(node))
				{
					Consumers.Add(node);
				}
			}

			public override string ToString()
			{
				return Type.Name;
			}
		}

		public class MiscSourceNode : INode
		{
			public ItemNode Item { get; }

			public MiscSourceNode(ItemNode item)
			{
				Item = item;
			}
		}

		/// <summary>
		/// A null Chance means the amount is always produced or consumed.
		/// </summary>
		public struct RecipeItemEdge
		{
			public ItemNode Node;
			public int Amount;
			public float? Chance;

			public RecipeItemEdge(ItemNode node, int amount, float? chance)
			{
				Node = node;
				Amount = amount;
				Chance = chance;
			}
		}

		public class ManualRecipeNode : INode
		{
			public Recipe Recipe { get; }

			public List<RecipeItemEdge> ItemsIn { get; } = new List<RecipeItemEdge>();

			public List<RecipeItemEdge> ItemsOut { get; } = new List<RecipeItemEdge>();

			public List<ScienceNode> UnlockedBy { get; } = new List<ScienceNode>();

			public ManualRecipeNode(Recipe recipe)
			{
				Recipe = recipe;
			}

			/// <summary>
			/// Recipes needing no research are always available; otherwise at least
			/// RequiredResearchCount of the linked science nodes must be available.
			/// </summary>
			public bool IsAvailable(SimulationGraph graph)
			{
				if (Recipe.RequiredResearchCount == 0)
				{
					return true;
				}
				int unlockCount = 0;
				foreach (ScienceNode science in UnlockedBy)
				{
					if (science.IsAvailable(graph, out string _))
					{
						unlockCount++;
					}
				}
				return unlockCount >= Recipe.RequiredResearchCount;
			}

			public override string ToString()
			{
				return Recipe.Name;
			}
		}

		public class ScienceNode : INode
		{
			public DefaultResearchable Research { get; }

			public List<ScienceKey> RequiredSciences { get; } = new List<ScienceKey>();

			public List<string> MissingDependencies { get; } = new List<string>();

			public List<InventoryItem> ItemCost { get; } = new List<InventoryItem>();

			public ScienceNode(DefaultResearchable research)
			{
				Research = research;
			}

			public bool IsAvailable(SimulationGraph graph, out string reason)
			{
				return IsAvailable(graph, out reason, new HashSet<ScienceNode>());
			}

			/// <summary>
			/// Checks in order: key unlocked, no unknown dependencies, no cycle, then each required
			/// science recursively. visiting holds only the current path and is cleared on every
			/// exit after the Add. A prerequisite shared by two branches is therefore not taken for
			/// a cycle, while A needs B, B needs A fails with "depends on itself".
			/// </summary>
			private bool IsAvailable(SimulationGraph graph, out string reason, HashSet<ScienceNode> visiting)
			{
				if (!graph.UnlockedKeys.Contains(Research.AssignedKey))
				{
					reason = Research.GetKey() + " is not unlocked";
					return false;
				}
				if (MissingDependencies.Count > 0)
				{
					reason = Research.GetKey() + " depends on unknown science " + MissingDependencies[0];
					return false;
				}
				if (!visiting.Add(this))
				{
					reason = Research.GetKey() + " depends on itself";
					return false;
				}
				foreach (ScienceKey key in RequiredSciences)
				{
					ScienceNode required = graph.GetScienceNode(key);
					if (required == null)
					{
						reason = Research.GetKey() + " depends on science " + key.Index + " which is not in the graph";
						visiting.Remove(this);
						return false;
					}
					if (!required.IsAvailable(graph, out string requiredReason, visiting))
					{
						reason = requiredReason;
						visiting.Remove(this);
						return false;
					}
				}
				visiting.Remove(this);
				reason = null;
				return true;
			}

			public override string ToString()
			{
				return Research.GetKey();
			}
		}

		/// <summary>
		/// Cheapest known way to obtain an item; Recipe is null for fallback sources.
		/// </summary>
		public class ItemSource
		{
			public ItemNode Item { get; }

			public ManualRecipeNode Recipe { get; }

			public float FullCostPerItem { get; }

			public ItemSource(ItemNode item, ManualRecipeNode recipe, float fullCostPerItem)
			{
				Item = item;
				Recipe = recipe;
				FullCostPerItem = fullCostPerItem;
			}

			public override string ToString()
			{
				return Item.Type.Name + " @ " + FullCostPerItem + " s/item (" + (Recipe != null ? Recipe.Recipe.Name : "no recipe") + ")";
			}
		}

		/// <summary>
		/// Price of one recipe run: cooldown as base plus input costs, with the input sources used.
		/// </summary>
		public class RecursiveCostState
		{
			public string Name { get; }

			public float RecipeBaseCost { get; }

			public float RecipeRecursiveCost { get; }

			public List<ItemSource> RecursiveSources { get; }

			public RecursiveCostState(string name, float recipeBaseCost, float recipeRecursiveCost, List<ItemSource> recursiveSources)
			{
				Name = name;
				RecipeBaseCost = recipeBaseCost;
				RecipeRecursiveCost = recipeRecursiveCost;
				RecursiveSources = recursiveSources;
			}
		}
	}
}
