/*
 * Looks up an item type by name and hands back both the type and its item index through ref
 * parameters.
 */
using static Players;
using Shared;
using UnityEngine;
using static Shared.BlockCollider;

namespace BlockTypes
{
	public static partial class BuiltinBlocks
	{
		private static void Helper(ref ItemTypes.ItemType type, ref ushort index, string name)
		{
			type = ItemTypes.GetType(name);
			index = type.ItemIndex;
		}
	}
}
