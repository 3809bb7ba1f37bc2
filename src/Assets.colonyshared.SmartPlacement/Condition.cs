/*
 * One test on the block at an offset from a placement position, parsed from JSON. It holds an
 * optional type set (from "types", or else a single "type"), an optional solidity check, and a
 * "not" flag that inverts the match. TryPass returns false whenever the block can't be read,
 * whatever Not says.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welremex;

namespace Assets.colonyshared.SmartPlacement
{
	public class Condition
	{
		public Vector3Int Offset;
		public HashSet<ItemTypes.ItemType> Types;
		public bool? Solid;
		public bool Not;

		public static Condition New(JObject node)
		{
			var condition = new Condition();
			if (node["offset"] is JArray offset)
			{
				condition.Offset = new Vector3Int(offset[0].Value<int>(), offset[1].Value<int>(), offset[2].Value<int>());
			}
			if (node["types"] is JArray types)
			{
				condition.Types = new HashSet<ItemTypes.ItemType>();
				foreach (JToken type in types)
				{
					condition.Types.Add(ItemTypes.GetType(type.Value<string>()));
				}
			}
			else if (node["type"] is JValue singleType)
			{
				condition.Types = new HashSet<ItemTypes.ItemType> { ItemTypes.GetType(singleType.Value<string>()) };
			}
			if (node["solid"] is JValue solid)
			{
				condition.Solid = solid.Value<bool>();
			}
			condition.Not = node.Value<bool>("not");
			return condition;
		}

		public bool TryPass(Vector3Int mainPosition)
		{
			if (!World.TryGetTypeAt(mainPosition + Offset, out ItemTypes.ItemType type))
			{
				return false;
			}
			bool matches = (Types == null || Types.Contains(type)) && (Solid == null || type.IsSolid == Solid.Value);
			// Not flips the match, so a matching block with Not set fails and a non-matching one
			// passes.
			return matches != Not;
		}
	}
}
