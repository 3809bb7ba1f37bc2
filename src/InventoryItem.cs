/*
 * Holds an item type index and an amount as a value type, with stacking checks, binary and JSON
 * forms, and arithmetic that returns new values. Type 0 or a non-positive amount counts as an
 * empty slot in CanAdd. The JSON form stores the type by name, and TryParseWithNames maps the name
 * back to an index.
 */
using Newtonsoft.Json.Linq;
using Welremex;

public struct InventoryItem
{
	public static readonly InventoryItem Empty = default;

	public ushort Type;
	public int Amount;

	public InventoryItem(ushort type, int amount = 1)
	{
		Type = type;
		Amount = amount;
	}

	public InventoryItem(string type, int amount = 1)
	{
		Type = ItemTypes.IndexLookup.GetIndex(type);
		Amount = amount;
	}

	public bool Contains(InventoryItem item)
	{
		// Checks for the same type with at least the asked amount: a stack of 10 holds a request
		// for 4 of that type, but not one for 11.
		return Type == item.Type && Amount >= item.Amount;
	}

	public bool CanAdd(InventoryItem item)
	{
		// An empty slot takes any item that fits within that item's own maximum stack size.
		if (Type == 0 || Amount <= 0)
		{
			return item.Amount <= ItemTypes.GetType(item.Type).MaxStackSize;
		}
		// A filled slot needs the same type and a total within the stack limit: with a limit of
		// 64, adding 5 to 60 gives 65, so the answer is false.
		return Type == item.Type && Amount + item.Amount <= ItemTypes.GetType(Type).MaxStackSize;
	}

	public void ToBytes(ByteBuilder b)
	{
		b.WriteVariable(Type);
		b.WriteVariable(Amount);
	}

	public JObject GetJObject()
	{
		return new JObject
		{
			{ "type", ItemTypes.IndexLookup.GetName(Type) },
			{ "amount", Amount }
		};
	}

	public static bool TryParseWithNames(JToken token, out InventoryItem result)
	{
		result = default;
		if (token is JObject itemObject)
		{
			string name = itemObject.Value<string>("type");
			// A missing "amount" field defaults to 1.
			int amount = itemObject.GetValue("amount")?.Value<int>() ?? 1;
			if (name != null && ItemTypes.IndexLookup.TryGetIndex(name, out ushort index))
			{
				result = new InventoryItem(index, amount);
				return true;
			}
			// Only object tokens with an unknown or missing type are logged. Any other token fails
			// silently, and result stays default.
			Log.WriteWarning("Unknown item type in " + itemObject.ToString(Newtonsoft.Json.Formatting.None));
		}
		return false;
	}

	public static InventoryItem operator +(InventoryItem item, int amount)
	{
		return new InventoryItem(item.Type, item.Amount + amount);
	}

	public static InventoryItem operator -(InventoryItem item, int amount)
	{
		return new InventoryItem(item.Type, item.Amount - amount);
	}

	public static InventoryItem operator *(InventoryItem item, int multiplier)
	{
		return new InventoryItem(item.Type, item.Amount * multiplier);
	}
}
