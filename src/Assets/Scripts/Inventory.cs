/*
 * Holds a player's fixed eight-slot item array plus a dragged item, and saves it to JSON and to a
 * network byte form. TryAdd and TryRemove check total room or stock before touching any slot, so a
 * failed call leaves the slots unchanged. Each successful change marks the owner dirty and can
 * resend the stockpile inventory. GetAt answers two special network indices with built-in tool
 * items instead of slots. Client selection changes reach mod callbacks only when the client's
 * reported type matches the server's slot.
 */
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using Welremex;
using Shared;
using StarterPacks;

using Random = UnityEngine.Random;

#pragma warning disable 0169, 0649
public class Inventory
{
	public const int INVENTORY_SIZE = 8;
	
	public struct InventorySelectionContext
	{
		public Players.Player Player;
		public ItemTypes.ItemType OldType;
		public ItemTypes.ItemType NewType;
		public int NewSelectionIndex;
	}

	public Players.Player Owner { get; }

	public InventoryItem[] Items { get; } = new InventoryItem[INVENTORY_SIZE];

	public InventoryItem DraggedItem { get; set; }

	public Inventory(Players.Player player)
	{
		Owner = player;
	}
	
	/// <summary>
	/// Only slots with a type and a positive amount are written, together with their index. The
	/// "inv" key is created on the first such slot, so an empty inventory leaves rootObj without
	/// it.
	/// </summary>
	public void SaveJSON(JObject rootObj)
	{
		JArray inventoryArray = null;
		for (int i = 0; i < INVENTORY_SIZE; i++) {
            if (Items[i].Amount > 0 && Items[i].Type != 0) {
				if (inventoryArray == null) {
					inventoryArray = new JArray();
					rootObj["inv"] = inventoryArray;
				}
				inventoryArray.Add(new JObject() {
					{"idx", i},
					{"type", Items[i].Type},
					{"amount", Items[i].Amount}
				});
			}
		}
	}

	public int GetAmount(ushort type)
	{
		int res = 0;
		for (int i = 0; i < INVENTORY_SIZE; i++) {
			if (Items[i].Type == type) {
				res += Items[i].Amount;
			}
		}
		return res;
	}

	public void Clear(bool sendUpdate = true)
	{
		// Only the eight slots are reset; DraggedItem keeps its value.
		for (int i = 0; i < Items.Length; i++) {
			Items[i] = default(InventoryItem);
		}
		if (sendUpdate) {
			Owner.SendStockpileInventory(Owner.ActiveColonyGroup?.Stockpile);
		}
		Owner.IsDirty = true;
	}

	public void SetAt(int index, InventoryItem item)
	{
		// No bounds, type or stack-size check is made and no update is sent; the only side effect
		// is marking the owner dirty.
		Items[index] = item;
		Owner.IsDirty = true;
	}

	public InventoryItem GetAt(int index)
	{
		// The tool indices are checked before the array lookup, so they never read Items. Any
		// other index outside 0 to 7 throws.
		if (index == (int)Networking.ItemIndex.CommandTool) {
			return new InventoryItem(BlockTypes.BuiltinBlocks.Indices.commandtool, 1);
		}

		if (index == (int)Networking.ItemIndex.BannerTool) {
			return new InventoryItem(BlockTypes.BuiltinBlocks.Indices.bannertool, 1);
		}

		return Items[index];
	}

	public bool TryAdd(ushort type, int amount = 1, int index = -1, bool sendUpdate = true)
	{
		ushort maxStackSize = ItemTypes.GetType(type).MaxStackSize;
		if (index >= 0) {
			// An empty target slot takes the whole amount without checking it against
			// maxStackSize.
			if (Items[index].Type == 0) {
				Items[index] = new InventoryItem(type, amount);
			}
			else if (Items[index].Type == type) {
				if (maxStackSize - Items[index].Amount < amount) {
					return false;
				}
				Items[index] = Items[index] + amount;
			}
			else {
				return false;
			}
		}
		else {
			// First pass sums room in matching stacks and empty slots, stopping once enough is
			// found. With a stack size of 100, slots [30 of type, empty] and amount 150, free
			// becomes 70 and then 170, so the add proceeds. The second pass tops the 30 up to 100,
			// leaving 80, and the third pass puts those 80 into the empty slot.
			int free = 0;
			for (int i = 0; i < Items.Length && free < amount; i++) {
				if (Items[i].Type == type) {
					free += maxStackSize - Items[i].Amount;
				}
				else if (Items[i].Type == 0) {
					free += maxStackSize;
				}
			}
			if (free < amount) {
				return false;
			}
			
			for (int i = 0; i < Items.Length && amount > 0; i++) {
				if (Items[i].Type == type) {
					int fillCount = Math.Min(amount, maxStackSize - Items[i].Amount);
					amount -= fillCount;
					Items[i] = Items[i] + fillCount;
				}
			}
			for (int i = 0; i < Items.Length && amount > 0; i++) {
				if (Items[i].Type == 0) {
					int fillCount = Math.Min(amount, (int)maxStackSize);
					amount -= fillCount;
					Items[i] = new InventoryItem(type, fillCount);
				}
			}
		}
		if (sendUpdate) {
			Owner.SendStockpileInventory(Owner.ActiveColonyGroup?.Stockpile);
		}
		Owner.IsDirty = true;
		return true;
	}

	public bool TryRemove(ushort type, int amount = 1, int index = -1, bool sendUpdate = true)
	{
		if (index >= 0) {
			if (Items[index].Type == type) {
				if (Items[index].Amount < amount) {
					return false;
				}
				if (Items[index].Amount == amount) {
					Items[index] = InventoryItem.Empty;
				}
				else {
					Items[index] = Items[index] - amount;
				}
			}
			else {
				return false;
			}
		}
		else {
			// The total held across all slots is checked first, so a removal never happens
			// partially. Slots are then drained from the lowest index: slots [5, 10] with 8 to
			// remove become [Empty, 7].
			int actualAmount = 0;
			for (int i = 0; i < Items.Length; i++) {
				if (Items[i].Type == type) {
					actualAmount += Items[i].Amount;
				}
			}
			if (actualAmount < amount) {
				return false;
			}
			
			for (int i = 0; i < Items.Length && amount > 0; i++) {
				if (Items[i].Type == type) {
					int actualRemove = Math.Min(amount, Items[i].Amount);
					amount -= actualRemove;
					Items[i] = Items[i] - actualRemove;
					if (Items[i].Amount == 0) {
						Items[i] = InventoryItem.Empty;
					}
				}
			}
		}
		if (sendUpdate) {
			Owner.SendStockpileInventory(Owner.ActiveColonyGroup?.Stockpile);
		}
		Owner.IsDirty = true;
		return true;
	}

	public void GetBytes(ByteBuilder b)
	{
		// Writes eight type/amount pairs followed by the dragged item; the reader must consume
		// them in this same order.
		for (int i = 0; i < INVENTORY_SIZE; i++) {
			b.WriteVariable(Items[i].Type);
			b.WriteVariable((uint)Items[i].Amount);
		}
		b.WriteVariable(DraggedItem.Type);
		b.WriteVariable((uint)DraggedItem.Amount);
	}

	public static Inventory Load(Players.Player player, JArray inventoryNode)
	{
		Inventory result = new Inventory(player);
		if (inventoryNode == null) {
			return result;
		}
		// Entries that aren't objects, or whose idx is outside 0 to 7, are skipped. An exception
		// stops reading, but the slots loaded so far are still returned after logging.
		try {
			for (int i = 0; i < inventoryNode.Count; i++) {
				JObject jsonItem = inventoryNode[i] as JObject;
				if (jsonItem != null) {
					int idx = jsonItem.Value<int>("idx");
					ushort type = jsonItem.Value<ushort>("type");
					int amount = jsonItem.Value<int>("amount");
					if (idx >= 0 && idx < INVENTORY_SIZE) {
						result.Items[idx] = new InventoryItem(type, amount);
					}
				}
			}
		}
		catch (System.Exception ex) {
			Log.WriteException("Exception loading inventory for " + player.Name, ex);
		}
		return result;
	}

	public static Inventory GetStartupInventory(Players.Player player)
	{
		Inventory result = new Inventory(player);
		List<InventoryItem> startPackItems = Manager.PrimaryPlayerStart.Items;
		// Copies at most eight start-pack items; slots beyond the pack's size are set to Empty.
		int count = Math.Min(startPackItems.Count, result.Items.Length);
		for (int i = 0; i < count; ++i) {
			result.Items[i] = startPackItems[i];
		}
		for (int i = count; i < result.Items.Length; ++i) {
			result.Items[i] = InventoryItem.Empty;
		}
		return result;
	}

	public static void ProcessInventorySelectionChanged(Players.Player player, ByteReader data)
	{
		// Reads the index, previous type and selected type in that order. If the selected type
		// disagrees with the server's slot, the change is dropped silently.
		int selectedIndex = data.ReadVariableInt();
		ushort previousType = data.ReadVariableUShort();
		ushort selectedType = data.ReadVariableUShort();

		ushort newType = player.Inventory.GetAt(selectedIndex).Type;

		if (selectedType == newType) {
			InventorySelectionContext context = new InventorySelectionContext() {
				Player = player,
				NewSelectionIndex = selectedIndex,
				NewType = ItemTypes.GetType(selectedType),
				OldType = ItemTypes.GetType(previousType),
			};

			ModLoader.Callbacks.OnInventorySelectionChanged.Invoke(context);
		}
	}
}
