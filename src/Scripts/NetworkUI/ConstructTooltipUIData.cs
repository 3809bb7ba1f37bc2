/*
 * Packs a network menu together with what a tooltip is hovering over, and moves them as one
 * compressed block. Serialize writes the menu, then the hover type, key and item into a scratch
 * builder and compresses that into the target. The ByteReader constructor decompresses and reads
 * the fields back in the same order, with the menu identifier first.
 */
using Newtonsoft.Json.Linq;
using static ModLoader;
using NetworkUI.Items;
using Welremex;
using UnityEngine;

namespace NetworkUI {

    public class ConstructTooltipUIData
    {
        public NetworkMenu menu;
        public Shared.ETooltipHoverType hoverType;
        public ushort hoverItem;
        public string hoverKey;

        public ConstructTooltipUIData() { }
        public ConstructTooltipUIData(NetworkMenu m, Shared.ETooltipHoverType hover, ushort item, string key)
        {
            this.menu = m;
            this.hoverType = hover;
            this.hoverItem = item;
            this.hoverKey = key;
        }

        public ConstructTooltipUIData(ByteReader data)
        {
            using (ByteReader reader = data.ReadCompressed())
            {
                string identifier = reader.ReadString();
                this.menu = NetworkMenu.Deserialize(identifier, reader);

                // The hover type travels as a variable int narrowed through byte, so its value
                // must fit in 0 to 255; the key is read before the item to match Serialize.
                this.hoverType = (Shared.ETooltipHoverType)(byte)reader.ReadVariableInt();
                this.hoverKey = reader.ReadOptionalString();
                this.hoverItem = reader.ReadVariableUShort();
            }
        }

        public void Serialize(ByteBuilder b)
        {
            using (ByteBuilder menuBuilder = ByteBuilder.Get())
            {
                menu.Serialize(menuBuilder);
                menuBuilder.WriteVariable((int)(byte)hoverType);
                menuBuilder.WriteOptionalString(this.hoverKey);
                menuBuilder.WriteVariable(this.hoverItem);
                b.WriteCompressed(menuBuilder);
            }
        }
    }
}
