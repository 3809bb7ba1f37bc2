using System.Collections.Generic;
using Welremex;
using UnityEngine;

namespace NetworkUI.Items{
    [NetworkUIBlockType((byte)ENetworkBlockType.HorizontalRow)]
    /// <summary>This blocktype spawns multiple items within the same horizontal place (some button left and right is the best example).
    /// NOTE: Due to a bug/issue in UI code, you can NOT add HorizontalRow to a HorizontalRow. That'll make the items display at the default place (left-upper corner) and not break the rest of the UI (the HorizontalRow-s you add to this blocktype Items will behave normal otherwise).</summary>
    public class HorizontalRow : IItem
    {
        /// <summary>
        /// Each width is the slot passed to that child as its maxWidth. Children are laid out left
        /// to right in list order.
        /// </summary>
        public List<(IItem item, int width)> Items;
        public int Height;
        public float InsetLeft, InsetTop;
        public float MarginBetweenItems;

        /// <summary>Do not use the constructor, it is meant for Deserialization!</summary>
        public HorizontalRow(){}
        public HorizontalRow(List<(IItem, int)> Items, int Height) : this(Items, Height, 0,0,4){}
        public HorizontalRow(List<(IItem Item, int Width)> Items, int Height=-1, float insetLeft = 0, float insetTop = 0, float marginBetweenItems = 4)
        {
            this.Items = Items;
            this.Height = Height;
            this.InsetLeft = insetLeft; this.InsetTop = insetTop; this.MarginBetweenItems = marginBetweenItems;
        }

        public void Serialize(ByteBuilder b){
            b.Write((byte)ENetworkBlockType.HorizontalRow);
            b.WriteVariable(Height);
            b.Write(InsetLeft);
            b.Write(InsetTop);
            b.Write(MarginBetweenItems);
            // The count is written signed here and read with ReadVariableInt; keep both the same.
            b.WriteVariable(Items.Count);
            for (int i = 0; i < Items.Count; i++) {
                var pair = Items[i];
                var blockType = pair.item;
                var width = pair.width;
                // Each slot width comes before the child's own type byte, matching the read order
                // in Deserialize.
                b.WriteVariable(width);
                blockType.Serialize(b);
            }
        }
        
        public HorizontalRow Deserialize(ByteReader reader){
            Height = reader.ReadVariableInt();
            InsetLeft = reader.ReadF32(); InsetTop = reader.ReadF32();
            MarginBetweenItems = reader.ReadF32();
            int numItems = reader.ReadVariableInt();
            if (Items==null) Items = new List<(IItem, int)>();
            else Items.Clear();
            for (int i = 0; i < numItems; i++) {
                int width = reader.ReadVariableInt();
                var itemResult = (ENetworkBlockType)reader.ReadU8();
                var item = NetworkMenu.DeserializeItem(itemResult, reader);
                // A null item stops the loop, so the remaining declared items are not read.
                if (item == null) break;
                Items.Add((item, width));
            }
            return this;
        }

        public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
        {
            float width = 0f;
            if (Items.Count>0)
            {
                for (int j = 0; j < Items.Count; j++) width += Items[j].width;
                // Total width is the sum of the slots plus one margin between each pair. For
                // example, slots of 100 and 100 with margin 4 give 204.
                width += MarginBetweenItems * (float)(Items.Count - 1);
            }
            
            insetLeft += InsetLeft;
            insetTop += InsetTop;
            maxWidth = CommonMethods.GetAdjustedWidth(parent, maxWidth, width);
            // The starting height is Height plus InsetTop. The result is the larger of that and
            // the tallest child, so with the default Height of -1 the children decide.
            var returnResult = new SpawnResult(this.Height + this.InsetTop);
            float currentShift = 0f;
            for (int i = 0; i < Items.Count; i++)
            {
                var pair = Items[i];
                var blockType = pair.item;
                var itemWidth = pair.width;
                // All children share the row's top inset and go into the same parent, each shifted
                // by the preceding slot widths and margins.
                var result = blockType.Spawn(rootMenu, parent, insetTop, insetLeft + currentShift, itemWidth);
                if (result.Height > returnResult.Height) returnResult.Height = result.Height;
                currentShift += itemWidth + MarginBetweenItems;
            }
            return returnResult;
        }
    }
}
