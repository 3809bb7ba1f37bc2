/*
 * Text input element of a network menu. It is serialized to bytes, read back, and spawned as a UI
 * input field whose edits are written into the menu's local storage.
 */
using UnityEngine;
using Welremex;

namespace NetworkUI.Items
{
	[NetworkUIBlockType((byte)ENetworkBlockType.InputField)]
	public class InputField : IItem
	{
		public string UniqueIdentifier;
		public int Width = -1;
		public int Height = 30;
		public float MarginLeft;
		public float MarginRight;
		public float MarginVertical;

		public InputField()
		{
		}

		public void Serialize(ByteBuilder b)
		{
			// Writes the type byte first; Deserialize reads the remaining fields in the same order
			// and does not read that byte itself.
			b.Write((byte)ENetworkBlockType.InputField);
			b.Write(UniqueIdentifier);
			b.WriteVariable(Width);
			b.WriteVariable(Height);
			b.Write(MarginLeft);
			b.Write(MarginRight);
			b.Write(MarginVertical);
		}

		public InputField Deserialize(ByteReader reader)
		{
			UniqueIdentifier = reader.ReadString();
			Width = reader.ReadVariableInt();
			Height = reader.ReadVariableInt();
			MarginLeft = reader.ReadF32();
			MarginRight = reader.ReadF32();
			MarginVertical = reader.ReadF32();
			return this;
		}

		public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
		{
			float width = CommonMethods.GetAdjustedWidth(parent, maxWidth, Width);
			CommonMethods.CreateInputfield(rootMenu, UniqueIdentifier, insetLeft + MarginLeft, MarginRight, insetTop + MarginVertical, width, Height, parent, delegate(string text)
			{
				// Each edit replaces the stored text under UniqueIdentifier and marks local
				// storage dirty.
				rootMenu.LocalStorage[UniqueIdentifier] = text;
				rootMenu.SetLocalStorageDirty();
			});
			// The reported height includes the vertical margin above and below: Height 30 with
			// MarginVertical 5 gives 40.
			return new SpawnResult(Height + MarginVertical * 2);
		}
	}
}
