/*
 * Holds an item by type name and amount until item types can be looked up. JSON amount defaults to
 * 1. A null name resolves to InventoryItem.Empty, and an unknown name also gives Empty after a
 * logged warning.
 */
using Newtonsoft.Json.Linq;
using Welremex;

public struct InventoryItemUnresolved
{
	public string type;
	public int amount;

	public InventoryItemUnresolved(string type, int amount = 1)
	{
		this.type = type;
		this.amount = amount;
	}

	public static InventoryItemUnresolved FromJSON(JObject node)
	{
		return new InventoryItemUnresolved(node.Value<string>("type"), node.GetValue("amount")?.Value<int>() ?? 1);
	}

	public InventoryItem Resolve()
	{
		if (type == null)
		{
			return InventoryItem.Empty;
		}
		if (!ItemTypes.IndexLookup.TryGetIndex(type, out ushort index))
		{
			Log.WriteWarning("Could not find item type " + type);
			return InventoryItem.Empty;
		}
		return new InventoryItem(index, amount);
	}
}
