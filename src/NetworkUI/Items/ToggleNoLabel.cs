/*
 * Bare checkbox element of a network menu, bound to a local-storage key and placed at its own
 * offset inside the parent.
 */
using UnityEngine;
using Welremex;

namespace NetworkUI.Items
{
	[NetworkUIBlockType((byte)ENetworkBlockType.ToggleNoLabel)]
	public class ToggleNoLabel : IItem
	{
		public string StorageIndexer;
		public int Size = 20;
		public float InsetLeft;
		public float InsetTop;

		public ToggleNoLabel()
		{
		}

		public void Serialize(ByteBuilder b)
		{
			// This is the field order Deserialize reads after the type byte.
			b.Write((byte)ENetworkBlockType.ToggleNoLabel);
			b.WriteVariable(Size);
			b.Write(StorageIndexer);
			b.Write(InsetLeft);
			b.Write(InsetTop);
		}

		public ToggleNoLabel Deserialize(ByteReader reader)
		{
			Size = reader.ReadVariableInt();
			StorageIndexer = reader.ReadString();
			InsetLeft = reader.ReadF32();
			InsetTop = reader.ReadF32();
			return this;
		}

		public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
		{
			CommonMethods.CreateToggle(rootMenu, StorageIndexer, insetLeft + InsetLeft, insetTop + InsetTop, Size, parent);
			// The square toggle plus its top offset is the height taken; InsetLeft only shifts it
			// sideways.
			return new SpawnResult(Size + InsetTop);
		}
	}
}
