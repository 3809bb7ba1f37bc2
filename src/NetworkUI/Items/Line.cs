/*
 * Coloured bar element of a network menu: a background prefab stretched to the given width and
 * height and tinted with Color.
 */
using UnityEngine;
using UnityEngine.UI;
using Welremex;

namespace NetworkUI.Items
{
	[NetworkUIBlockType((byte)ENetworkBlockType.Line)]
	public class Line : IItem
	{
		public int Height = 4;
		public int Width = -1;
		/// <summary>
		/// Opaque white unless changed.
		/// </summary>
		public Color32 Color = new Color32(255, 255, 255, 255);

		static GameObject PrefabLine;

		public Line()
		{
		}

		public void Serialize(ByteBuilder b)
		{
			b.Write((byte)ENetworkBlockType.Line);
			b.WriteVariable(Height);
			b.WriteVariable(Width);
			// The colour goes out as four single bytes in r, g, b, a order, which Deserialize
			// reads back in the same order.
			b.Write(Color.r);
			b.Write(Color.g);
			b.Write(Color.b);
			b.Write(Color.a);
		}

		public Line Deserialize(ByteReader reader)
		{
			Height = reader.ReadVariableInt();
			Width = reader.ReadVariableInt();
			Color = new Color32(reader.ReadU8(), reader.ReadU8(), reader.ReadU8(), reader.ReadU8());
			return this;
		}

		public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
		{
			if (PrefabLine == null)
			{
				// Loaded once on first use and shared by every Line instance.
				PrefabLine = Resources.Load<GameObject>("NetworkBackground");
			}
			float width = CommonMethods.GetAdjustedWidth(parent, maxWidth, Width);
			RectTransform line = Object.Instantiate(PrefabLine, parent).GetComponent<RectTransform>();
			CommonMethods.SetInsetAndSize(line, insetLeft, insetTop, width, Height);
			line.GetComponent<RawImage>().color = Color;
			// The reported height is Height alone; the width does not affect the layout below.
			return new SpawnResult(Height);
		}
	}
}
