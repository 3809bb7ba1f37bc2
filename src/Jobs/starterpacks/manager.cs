/*
 * Holds the starter packs that the loader's patches assign: one for the colony stockpile, one for
 * the player, and one per item type in ItemPacks.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welremex;

namespace StarterPacks
{
    public static class Manager
    {
        public static StarterPack PrimaryStockpileStart;
        public static StarterPack PrimaryPlayerStart;
        
        public static readonly Dictionary<ItemTypes.ItemType, StarterPack> ItemPacks = new ();
    }

    public struct StarterPack
    {
        public List<InventoryItem> Items;

        public StarterPack(List<InventoryItem> items) => Items = items;
    }
}
