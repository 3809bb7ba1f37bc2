/*
 * Describes a network UI table: its size, margins, an optional header item and a list of row
 * items. Serialize writes it to bytes, and Deserialize reads it back in the same field order.
 * Header and rows are nested items, each written with its own type byte. Spawn builds the UI
 * object from a prefab and passes the table to the prefab's TableMonobehaviour for layout.
 */
using System.Collections.Generic;
using UnityEngine;
using Welremex;

namespace NetworkUI.Items
{
	[NetworkUIBlockType((byte)ENetworkBlockType.Table)]
	public class Table : IItem
	{
		public static readonly Color32 HEADER_COLOR = new Color32(34, 34, 34, 255);
		public static readonly Color32 ITEM_BG_COLOR = new Color32(58, 58, 58, 255);

		public int Width;
		public int Height;
		public float ExternalMarginHorizontal;
		public float InternalMarginHorizontal = 4f;
		public float InternalMarginVertical = 4f;
		public float MarginBetweenRows = 4f;
		public bool AutoExpandHeight = true;
		public IItem Header;
		public List<IItem> Rows;

		public Table(int width, int height)
		{
			Width = width;
			Height = height;
		}

		public void Serialize(ByteBuilder b)
		{
			// The type byte goes first, so a reader can choose the item's deserializer. The fields
			// after it must match the read order in Deserialize exactly.
			b.Write((byte)ENetworkBlockType.Table);
			b.WriteVariable(Width);
			b.WriteVariable(Height);
			b.Write(ExternalMarginHorizontal);
			b.Write(InternalMarginHorizontal);
			b.Write(InternalMarginVertical);
			b.Write(MarginBetweenRows);
			b.Write(AutoExpandHeight);
			// A presence flag is written before the header, so a null header costs one boolean.
			b.Write(Header != null);
			if (Header != null)
			{
				Header.Serialize(b);
			}
			// A null row list is written as zero rows.
			int rowCount = Rows == null ? 0 : Rows.Count;
			b.WriteVariable(rowCount);
			for (int i = 0; i < rowCount; i++)
			{
				Rows[i].Serialize(b);
			}
		}

		public Table Deserialize(ByteReader r)
		{
			Width = r.ReadVariableInt();
			Height = r.ReadVariableInt();
			ExternalMarginHorizontal = r.ReadF32();
			InternalMarginHorizontal = r.ReadF32();
			InternalMarginVertical = r.ReadF32();
			MarginBetweenRows = r.ReadF32();
			AutoExpandHeight = r.ReadBool();
			// Each nested item starts with its type byte, read here and passed to
			// NetworkMenu.DeserializeItem.
			Header = r.ReadBool() ? NetworkMenu.DeserializeItem((ENetworkBlockType)r.ReadU8(), r) : null;
			int rowCount = r.ReadVariableInt();
			Rows = new List<IItem>(rowCount);
			for (int i = 0; i < rowCount; i++)
			{
				IItem row = NetworkMenu.DeserializeItem((ENetworkBlockType)r.ReadU8(), r);
				if (row == null)
				{
					// Reading stops at the first row that comes back null, and later rows are not
					// read.
					break;
				}
				Rows.Add(row);
			}
			return this;
		}

		private static GameObject PrefabTable;

		public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetSide, float width)
		{
			// The prefab is loaded once and kept in a static field for all tables.
			if (PrefabTable == null)
			{
				PrefabTable = Resources.Load<GameObject>("NetworkTable");
			}
			// The external margin is taken off both sides: an adjusted width of 400 with a margin
			// of 10 leaves 380, placed 10 in from the given side inset.
			width = CommonMethods.GetAdjustedWidth(parent, width, Width) - ExternalMarginHorizontal * 2;
			RectTransform container = Object.Instantiate(PrefabTable, parent).GetComponent<RectTransform>();
			CommonMethods.SetInsetAndSize(container, insetSide + ExternalMarginHorizontal, insetTop, width, Height);
			return container.GetComponent<TableMonobehaviour>().Set(rootMenu, this);
		}
	}
}
