/*
 * Square item-icon element of a network menu; it carries an item type and size across the wire and
 * spawns an icon prefab of that size.
 */
using UnityEngine;
using Welremex;

namespace NetworkUI.Items
{
	[NetworkUIBlockType((byte)ENetworkBlockType.ItemIcon)]
	public class ItemIcon : IItem
	{
		public ushort ItemType;
		public int Size;

		/// <summary>
		/// The prefab is loaded on the first Spawn and kept for all later instances.
		/// </summary>
		static GameObject PrefabItemIcon;

		public ItemIcon()
		{
		}

		public ItemIcon(ushort itemType, int size)
		{
			ItemType = itemType;
			Size = size;
		}

		public void Serialize(ByteBuilder b)
		{
			b.Write((byte)ENetworkBlockType.ItemIcon);
			b.WriteVariable(ItemType);
			// The field order here must match Deserialize, which starts after the type byte.
			b.WriteVariable(Size);
		}

		public ItemIcon Deserialize(ByteReader reader)
		{
			ItemType = reader.ReadVariableUShort();
			Size = reader.ReadVariableInt();
			return this;
		}

		public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
		{
			if (PrefabItemIcon == null)
			{
				PrefabItemIcon = Resources.Load<GameObject>("NetworkItemIcon");
			}
			RectTransform icon = Object.Instantiate(PrefabItemIcon, parent).GetComponent<RectTransform>();
			// Width and height are both Size, and Size is also the height reported back.
			CommonMethods.SetInsetAndSize(icon, insetLeft, insetTop, Size, Size);
			return new SpawnResult(Size);
		}
	}
}
