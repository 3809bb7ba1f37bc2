/*
 * Text element of a network menu; it serializes its size, insets and LabelData, and spawns a text
 * label at its own offset inside the parent.
 */
using UnityEngine;
using Welremex;

namespace NetworkUI.Items
{
	[NetworkUIBlockType((byte)ENetworkBlockType.Label)]
	public class Label : IItem
	{
		public LabelData Text;
		/// <summary>
		/// Height and Width default to -1 and are passed unchanged to CreateLabel and
		/// GetAdjustedWidth.
		/// </summary>
		public int Height = -1;
		public int Width = -1;
		public float InsetLeft;
		public float InsetTop;

		public Label()
		{
		}

		public Label(string text, int height = -1) : this(new LabelData(text), height)
		{
		}

		/// <summary>
		/// No constructor sets Width, so it keeps its -1 default unless assigned directly.
		/// </summary>
		public Label(LabelData text, int height = -1, float insetLeft = 0f, float insetTop = 0f)
		{
			Text = text;
			Height = height;
			InsetLeft = insetLeft;
			InsetTop = insetTop;
		}

		public void Serialize(ByteBuilder b)
		{
			b.Write((byte)ENetworkBlockType.Label);
			b.WriteVariable(Height);
			b.WriteVariable(Width);
			b.Write(InsetLeft);
			b.Write(InsetTop);
			Text.WriteTo(b);
		}

		public Label Deserialize(ByteReader reader)
		{
			Height = reader.ReadVariableInt();
			Width = reader.ReadVariableInt();
			InsetLeft = reader.ReadF32();
			InsetTop = reader.ReadF32();
			Text = new LabelData(reader);
			return this;
		}

		public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
		{
			float width = CommonMethods.GetAdjustedWidth(parent, maxWidth, Width);
			// CreateLabel returns a pair; only its SpawnResult is used here.
			SpawnResult result = CommonMethods.CreateLabel(rootMenu, Text, parent, insetTop + InsetTop, insetLeft + InsetLeft, Height, width, false).Item2;
			// InsetTop is added to the label's height because it shifts the label down: a 24-high
			// label with InsetTop 6 reports 30. InsetLeft only moves the label sideways.
			return new SpawnResult(result.Height + InsetTop);
		}
	}
}
