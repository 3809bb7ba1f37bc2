/*
 * Labelled checkbox element of a network menu: text on the left and, on the right, a toggle bound
 * to a local-storage key.
 */
using UnityEngine;
using Welremex;

namespace NetworkUI.Items
{
	[NetworkUIBlockType((byte)ENetworkBlockType.Toggle)]
	public class Toggle : IItem
	{
		public LabelData Text;
		public string StorageIndexer;
		public int Height = 30;
		public int ToggleSize = 20;

		public Toggle()
		{
		}

		public void Serialize(ByteBuilder b)
		{
			b.Write((byte)ENetworkBlockType.Toggle);
			b.WriteVariable(Height);
			b.WriteVariable(ToggleSize);
			b.Write(StorageIndexer);
			Text.WriteTo(b);
		}

		public Toggle Deserialize(ByteReader reader)
		{
			Height = reader.ReadVariableInt();
			ToggleSize = reader.ReadVariableInt();
			StorageIndexer = reader.ReadString();
			Text = new LabelData(reader);
			return this;
		}

		public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
		{
			float width = CommonMethods.GetAdjustedWidth(parent, maxWidth, -1);
			// The label gets the full width minus the toggle and a 4-unit gap: with width 300 and
			// ToggleSize 20 the label is 276 wide and the toggle starts at insetLeft + 280.
			float labelWidth = width - ToggleSize - 4;
			CommonMethods.CreateLabel(rootMenu, Text, parent, insetTop, insetLeft, Height, labelWidth, false);
			// Vertical centering: Height 30 with ToggleSize 20 puts the toggle 5 below insetTop.
			CommonMethods.CreateToggle(rootMenu, StorageIndexer, insetLeft + labelWidth + 4, insetTop + (Height - ToggleSize) * 0.5f, ToggleSize, parent);
			return new SpawnResult(Height);
		}
	}
}
