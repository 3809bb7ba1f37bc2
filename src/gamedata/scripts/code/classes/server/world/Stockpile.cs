/*
 * Holds a colony group's item counts, keyed by item type in a sorted list, together with the rules
 * for taking tools and meals from them. Changes queue the stockpile with StockpileManager, which
 * later calls SendToOwners to push the inventory to connected owners; methods with a sendUpdate
 * flag can skip that queuing. Type 0 is never stored and counts as always available to removals
 * and tool checks. GetBytes writes the entry count followed by type and amount pairs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Welremex.Collections;
using System.Linq;

public class Stockpile
{
    public const int DEFAULT_TOOL_SPARES = 3;

    /// <summary>
    /// Sorted by the item type.
    /// </summary>
    public Welremex.Collections.SortedList<ushort, int> Items
    {
        get;
        private set;
    }

    public ColonyGroup Owner
    {
        get;
        private set;
    }

    /// <summary>
    /// Per-tool overrides of DEFAULT_TOOL_SPARES; a type that is not listed keeps 3 spares in
    /// reserve.
    /// </summary>
    public StructList<ToolMinimum> ToolMinimums;

    public struct ToolMinimum
    {
        public ushort Type;
        public ushort MinimumSpares;
    }

    /// <summary>
    /// Guards MarkDirty so the stockpile is queued at most once until SendToOwners clears the flag.
    /// </summary>
    private bool IsDirty
    {
        get;
        set;
    }

    public int ItemCount
    {
        get
        {
            return Items.Count;
        }
    }

    public long TotalMeals
    {
        get
        {
            // Counts units, not meal points: 5 of one food and 3 of another give 8, whatever each
            // is worth.
            return Items.Sum((KeyValuePair<ushort, int> pair) => ItemTypes.GetType(pair.Key).ColonyPointsMeal > 0 ? pair.Value : 0L);
        }
    }

    public Stockpile(ColonyGroup owner)
    {
        Owner = owner;
        Items = new Welremex.Collections.SortedList<ushort, int>();
    }

    public void Clear()
    {
        Items.Clear();
        ToolMinimums.ClearBlittables();
        MarkDirty();
    }

    public void MarkDirty()
    {
        if (!IsDirty)
        {
            IsDirty = true;
            StockpileManager.AddDirtyStockpile(this);
        }
    }

    public void SendToOwners()
    {
        // Cleared before sending, so changes made during the send queue the stockpile again.
        IsDirty = false;
        if (Players.ShouldSendAny(Owner.Owners, Owner))
        {
            for (int i = 0; i < Owner.Owners.Count; i++)
            {
                Players.Player player = Owner.Owners[i];
                if (player.IsConnectionReady && player.ActiveColonyGroup?.Stockpile == this)
                {
                    player.SendStockpileInventory(this);
                }
            }
        }
    }

    public InventoryItem GetByIndex(int index)
    {
        // The index follows the sorted key order, so index 0 holds the lowest item type.
        return new InventoryItem(Items.GetKeyAtIndex(index), Items.GetValueAtIndex(index));
    }

    public int AmountContained(ushort type)
    {
        return Items.GetValueOrDefault(type, 0);
    }

    public bool Contains(InventoryItem item)
    {
        return this.Contains(item.Type, item.Amount);
    }

    public bool Contains(ushort type, int amount = 1)
    {
        // An absent type counts as 0, so a request for 0 or fewer passes even when the type is
        // missing.
        return AmountContained(type) >= amount;
    }

    public bool Contains(IList<InventoryItem> containsItems)
    {
        // Each entry is checked on its own, so a list with the same type twice, such as 3 and 3
        // against a stock of 4, passes even though 6 are not there.
        for (int i = 0; i < containsItems.Count; i++)
        {
            if (!this.Contains(containsItems[i]))
            {
                return false;
            }
        }
        return true;
    }

    public int TakeUpTo(ushort type, int amount, bool sendUpdate = true)
    {
        // Non-positive amounts and type 0 return the amount unchanged without touching the stock.
        if (amount <= 0 || type == 0)
        {
            return amount;
        }

        if (Items.Contains(type, out int foundAtIndex))
        {
            int existingCount = Items.GetValueAtIndex(foundAtIndex);
            // Takes the whole request when more than enough is left; otherwise it removes the
            // entry and returns what was there, e.g. a stock of 2 and a request of 5 returns 2.
            if (existingCount > amount)
            {
                Items.SetValueAtIndex(foundAtIndex, existingCount - amount);
                if (sendUpdate)
                {
                    MarkDirty();
                }
                return amount;
            }

            Items.RemoveAt(foundAtIndex, 1);
            if (sendUpdate)
            {
                MarkDirty();
            }
            return existingCount;
        }
        return 0;
    }

    public bool HasToolsAvailable(ushort type)
    {
        if (type == 0)
        {
            return true;
        }

        // Example: with the default 3 spares, a count of 4 leaves one usable tool and returns
        // true, while a count of 3 returns false.
        int spares = DEFAULT_TOOL_SPARES;
        for (int i = 0; i < ToolMinimums.Count; i++)
        {
            if (ToolMinimums.GetAt(i).Type == type)
            {
                // If a type is listed twice, only the first matching entry counts.
                spares = ToolMinimums.GetAt(i).MinimumSpares;
                break;
            }
        }

        if (!Items.Contains(type, out int foundAtIndex))
        {
            return false;
        }

        if (Items.GetValueAtIndex(foundAtIndex) - spares < 1)
        {
            return false;
        }
        return true;
    }

    public bool TryRemoveTool(ushort type, bool sendUpdate = true)
    {
        if (type == 0)
        {
            return true;
        }

        int spares = DEFAULT_TOOL_SPARES;
        for (int i = 0; i < ToolMinimums.Count; i++)
        {
            if (ToolMinimums.GetAt(i).Type == type)
            {
                spares = ToolMinimums.GetAt(i).MinimumSpares;
                break;
            }
        }

        if (!Items.Contains(type, out int foundAtIndex))
        {
            return false;
        }

        int count = Items.GetValueAtIndex(foundAtIndex);

        // Same reserve rule as HasToolsAvailable: at least spares plus one must be present before
        // one is taken.
        if (count - spares < 1)
        {
            return false;
        }

        Items.SetValueAtIndex(foundAtIndex, count - 1);
        if (sendUpdate)
        {
            MarkDirty();
        }
        return true;
    }

    public bool TryRemove(ushort type, int amount = 1, bool sendUpdate = true)
    {
        if (amount <= 0 || type == 0)
        {
            return true;
        }

        if (Items.Contains(type, out int foundAtIndex))
        {
            int existingCount = Items.GetValueAtIndex(foundAtIndex);
            // An exact match removes the entry so no zero counts are kept; asking for more than is
            // stored returns false and changes nothing.
            if (existingCount > amount)
            {
                Items.SetValueAtIndex(foundAtIndex, existingCount - amount);
            }
            else if (existingCount == amount)
            {
                Items.RemoveAt(foundAtIndex, 1);
            }
            else
            {
                return false;
            }

            if (sendUpdate)
            {
                MarkDirty();
            }
            return true;
        }
        return false;
    }

    public bool TryRemove(IList<InventoryItem> toRemoveItems)
    {
        // Checked up front so the removal is all or nothing, which is why the results of the
        // individual removals are not read.
        if (this.Contains(toRemoveItems))
        {
            for (int i = 0; i < toRemoveItems.Count; i++)
            {
                TryRemove(toRemoveItems[i]);
            }
            return true;
        }
        return false;
    }

    public bool TryRemove(InventoryItem item)
    {
        return TryRemove(item.Type, item.Amount);
    }

    public void Add(ushort type, int amount = 1)
    {
        // A ushort cannot be negative, so this only rejects type 0.
        if (amount <= 0 || type <= 0)
        {
            return;
        }

        if (Items.Contains(type, out int foundAtIndex))
        {
            Items.SetValueAtIndex(foundAtIndex, Items.GetValueAtIndex(foundAtIndex) + amount);
        }
        else
        {
            Items.Add(type, amount);
        }
        // Queues directly with the manager without setting IsDirty; the manager's own duplicate
        // check keeps the stockpile in its list only once.
        StockpileManager.AddDirtyStockpile(this);
    }

    public void Add(InventoryItem item)
    {
        Add(item.Type, item.Amount);
    }

    public void Add(IList<InventoryItem> list)
    {
        for (int i = 0; i < list.Count; i++)
        {
            this.Add(list[i]);
        }
    }

    /// <summary>
    /// The generic constraint means a struct collection is not boxed when passed in.
    /// </summary>
    public void AddEnumerable<T>(T toAddItems) where T : IEnumerable<InventoryItem>
    {
        using (IEnumerator<InventoryItem> enumerator = toAddItems.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                InventoryItem current = enumerator.Current;
                this.Add(current);
            }
        }
    }

    /// <summary>
    /// NOT thread safe! It takes one meal from the food you have the most of.
    /// </summary>
    public bool TryTakeMeal(ref Statistics.ColonyStatsTracker stats)
    {
        // Starts at 0 and compares with >, so only foods with a positive count can win, and a tie
        // goes to the lower item type.
        int maxCount = 0;
        ushort type = 0;
        int index = -1;
        for (int i = 0; i < Items.Count; i++)
        {
            ushort rType = Items.GetKeyAtIndex(i);
            int count = Items.GetValueAtIndex(i);
            if (count > maxCount && ItemTypes.GetType(rType).ColonyPointsMeal > 0)
            {
                maxCount = count;
                index = i;
                type = rType;
            }
        }

        if (index == -1)
        {
            return false;
        }

        // Recorded before the stock changes; stats is passed by ref, so the caller's tracker is
        // updated.
        stats.RecordConsumed(new InventoryItem(type, 1));
        StockpileManager.AddDirtyStockpile(this);
        if (maxCount == 1)
        {
            Items.RemoveAt(index, 1);
        }
        else
        {
            Items.SetValueAtIndex(index, maxCount - 1);
        }

        return true;
    }

    public bool TryTakeMeal(int mealCount, ref Statistics.ColonyStatsTracker stats)
    {
        // The total is checked first so a request that cannot be met takes nothing. Example: with
        // food A (the lower type) at 5 and B at 3, a request for 3 takes A, then A again, then A
        // on the 3-to-3 tie, leaving A at 2 and B at 3.
        if (mealCount > TotalMeals)
        {
            return false;
        }

        while (mealCount > 0)
        {
            int maxCount = 0;
            int index = -1;
            ushort type = 0;
            for (int i = 0; i < Items.Count; i++)
            {
                ushort rType = Items.GetKeyAtIndex(i);
                int count = Items.GetValueAtIndex(i);
                if (count > maxCount && ItemTypes.GetType(rType).ColonyPointsMeal > 0)
                {
                    maxCount = count;
                    index = i;
                    type = rType;
                }
            }
            if (index == -1)
            {
                return false;
            }

            stats.RecordConsumed(new InventoryItem(type, 1));
            if (maxCount == 1)
            {
                Items.RemoveAt(index, 1);
            }
            else
            {
                Items.SetValueAtIndex(index, maxCount - 1);
            }
            mealCount--;
        }

        // Queued once after the loop rather than once per meal.
        StockpileManager.AddDirtyStockpile(this);
        return true;
    }

    public void GetBytes(Welremex.ByteBuilder b)
    {
        // The count and the amounts are written as variable-length unsigned integers, and each
        // amount is cast to uint.
        b.WriteVariable((uint)Items.Count);
        for (int i = 0; i < Items.Count; i++)
        {
            b.WriteVariable(Items.GetKeyAtIndex(i));
            b.WriteVariable((uint)Items.GetValueAtIndex(i));
        }
    }
}
