/*
 * Holds the items an NPC carries, as at most one stack per item type. Results can be added with
 * their drop chance, requirements checked and removed, and the whole load dumped into the colony
 * group's stockpile. It saves to and loads from JSON that stores item types by numeric index.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Recipes;

namespace NPC
{
	public class NPCInventory
	{
		private readonly List<InventoryItem> items = new List<InventoryItem>();

		public bool IsEmpty
		{
			get { return items.Count == 0; }
		}

		public void Add(InventoryItem item)
		{
			// Type 0 or a non-positive amount is ignored, so no empty stacks are ever stored.
			if (item.Type == 0 || item.Amount <= 0)
			{
				return;
			}
			for (int i = 0; i < items.Count; i++)
			{
				if (items[i].Type == item.Type)
				{
					// An item of a type already carried is merged into that stack, with no
					// stack-size limit applied.
					items[i] = items[i] + item.Amount;
					return;
				}
			}
			items.Add(item);
		}

		public void Add(List<RecipeResult> results)
		{
			for (int i = 0; i < results.Count; i++)
			{
				RecipeResult result = results[i];
				// A result with chance 1 or more is always added. With chance 0.25, it is added
				// when the random roll falls below 0.25.
				if (result.Chance >= 1f || Welremex.Random.NextDouble() < result.Chance)
				{
					Add(result.AsItem);
				}
			}
		}

		public bool Contains(List<InventoryItem> requirements)
		{
			for (int i = 0; i < requirements.Count; i++)
			{
				// Each requirement is compared on its own with the carried total, so two entries
				// of the same type are not summed.
				if (GetAmount(requirements[i].Type) < requirements[i].Amount)
				{
					return false;
				}
			}
			return true;
		}

		public void Remove(List<InventoryItem> toRemove)
		{
			for (int i = 0; i < toRemove.Count; i++)
			{
				for (int j = 0; j < items.Count; j++)
				{
					if (items[j].Type == toRemove[i].Type)
					{
						InventoryItem left = items[j] - toRemove[i].Amount;
						// A stack at zero or below is removed, and only the first stack of the
						// type is reduced.
						if (left.Amount > 0)
						{
							items[j] = left;
						}
						else
						{
							items.RemoveAt(j);
						}
						break;
					}
				}
			}
		}

		public void Dump(Colony colony)
		{
			Stockpile stockpile = colony.ColonyGroup.Stockpile;
			for (int i = 0; i < items.Count; i++)
			{
				stockpile.Add(items[i]);
				// Each item is also counted as produced by the colony, then the inventory is
				// emptied.
				colony.Statistics.RecordProduced(items[i]);
			}
			items.Clear();
		}

		public JToken GetJSON()
		{
			if (items.Count == 0)
			{
				// Returns null when empty, and the saved JSON then has no value for the inventory.
				return null;
			}
			JArray itemArray = new JArray();
			for (int i = 0; i < items.Count; i++)
			{
				itemArray.Add(new JObject
				{
					{ "type", items[i].Type },
					{ "amount", items[i].Amount }
				});
			}
			return itemArray;
		}

		public void AddJSON(JToken token)
		{
			if (!(token is JArray itemArray))
			{
				return;
			}
			for (int i = 0; i < itemArray.Count; i++)
			{
				if (itemArray[i] is JObject entry)
				{
					// Loaded entries go through Add, so zero, negative or type-0 entries are
					// dropped and duplicate types merge.
					Add(new InventoryItem(entry.Value<ushort>("type"), entry.Value<int>("amount")));
				}
			}
		}

		private int GetAmount(ushort type)
		{
			for (int i = 0; i < items.Count; i++)
			{
				if (items[i].Type == type)
				{
					return items[i].Amount;
				}
			}
			return 0;
		}
	}
}
