/*
 * Spawns a colored panel from a prefab and can nest one child item inside it, padded by internal
 * margins. Serialize writes a type byte and then the fields in a fixed order. Deserialize reads
 * the same fields back in that order, starting after the type byte, which the caller has already
 * read. The child is written behind a presence flag and rebuilt through
 * NetworkMenu.DeserializeItem. Spawn sizes and colors the panel, spawns the child into it, and
 * resizes the panel to the child plus its margins when that exceeds the reported height.
 */
using Welremex;
using UnityEngine;
using UnityEngine.UI;

namespace NetworkUI.Items{
    /// <summary>This blocktype displays a raw colored image as background (with the default NetworkUI background styles)… setting a width/height to -1 will be ignored.</summary>
    [NetworkUIBlockType((byte)ENetworkBlockType.BackgroundColor)]
    public class BackgroundColor : IItem{
        public int Width, Height;
        public float InsetLeft, InsetTop;
        public float InternalMarginSides, InternalMarginTops;
        public Color32 Color;
        /// <summary>Whether the height of this item should be 0 (which means that other fixed height elements that sort in this container will not have their height written again)</summary> 
        public bool Inline = true;
        public IItem ChildItem;

        public BackgroundColor(){}
        public BackgroundColor(IItem childItem, int width=-1, int height=20, float insetLeft = 0, float insetTop = 0, float internalMarginSides = 4, float internalMarginTops = 4, Color32 color = default){
            Width = width; Height = height;
            InsetLeft = insetLeft; InsetTop = insetTop;
            // A color with zero alpha, including the default parameter, is replaced by opaque
            // white, so this constructor cannot produce a fully transparent background.
            InternalMarginSides = internalMarginSides; InternalMarginTops = internalMarginTops; Color = color.a > 0 ? color : (Color32)UnityEngine.Color.white;
            ChildItem = childItem;
        }

        public void Serialize(ByteBuilder b){
            b.Write((byte)ENetworkBlockType.BackgroundColor);
            b.WriteVariable(Width);
            b.WriteVariable(Height);
            b.Write(InsetLeft);
            b.Write(InsetTop);
            b.Write(InternalMarginSides);
            b.Write(InternalMarginTops);
            b.Write(Color.r);
            b.Write(Color.g);
            b.Write(Color.b);
            b.Write(Color.a);
            b.Write(Inline);

            // Deserialize reads this bool to decide whether a child item follows in the stream.
            b.Write(ChildItem != null);
            if (ChildItem != null) ChildItem.Serialize(b);
        }
        
        /// <summary>
        /// Reads fields in exactly the order Serialize writes them; the leading type byte is not
        /// read here.
        /// </summary>
        public BackgroundColor Deserialize(ByteReader r){
            Width = r.ReadVariableInt();
            Height = r.ReadVariableInt();
            InsetLeft = r.ReadF32();
            InsetTop = r.ReadF32();
            InternalMarginSides = r.ReadF32();
            InternalMarginTops = r.ReadF32();
            Color = new Color32(
                r.ReadU8(),
                r.ReadU8(),
                r.ReadU8(),
                r.ReadU8()
            );
            Inline = r.ReadBool();

            // The child's own type byte is read first, and its fields are then read by the
            // matching deserializer.
            if (r.ReadBool()) ChildItem = NetworkMenu.DeserializeItem((ENetworkBlockType) r.ReadU8(), r);
            return this;
        }

        /// <summary>
        /// Loaded from Resources on the first Spawn and shared by every BackgroundColor instance.
        /// </summary>
        private static GameObject PrefabBackground;
        public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
        {
            if (PrefabBackground==null) PrefabBackground = Resources.Load<GameObject>("NetworkBackground");
            insetLeft += InsetLeft; insetTop += InsetTop;
            // A positive maxWidth is capped by a positive Width: maxWidth 300 with Width -1 stays
            // 300, and with Width 200 becomes 200.
            maxWidth = CommonMethods.GetAdjustedWidth(parent, maxWidth, Width);
            RectTransform newBGContainer = Object.Instantiate(PrefabBackground, parent).GetComponent<RectTransform>();
            CommonMethods.SetInsetAndSize(newBGContainer, insetLeft, insetTop, maxWidth, Height);
            newBGContainer.GetComponent<RawImage>().color = Color;

            SpawnResult returnResult = new SpawnResult(Height);
            // An inline panel reports no height of its own, so only a child can make it take
            // vertical space.
            if (Inline) returnResult.Height = 0;
            if (ChildItem!=null){
                float internalMaxWidth = maxWidth - InternalMarginSides * 2;
                // The child sits inside the panel at the internal margins, and margins are added
                // above and below it: a child of height 20 with InternalMarginTops 4 gives 28.
                float childHeight = ChildItem.Spawn(rootMenu, newBGContainer, InternalMarginTops, InternalMarginSides, internalMaxWidth).Height + InternalMarginTops * 2;
                // The panel is resized whenever the child needs more than the reported height.
                // Non-inline: Height 20, child 28 gives 28. Inline: the reported height is 0, so
                // any positive childHeight replaces Height, even a smaller one such as 18.
                if (childHeight > returnResult.Height){
                    returnResult.Height = childHeight;
                    CommonMethods.SetHeight(newBGContainer, childHeight);
                }
            }
            return returnResult;
        }
    }
}
