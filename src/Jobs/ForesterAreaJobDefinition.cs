/*
 * Builds a forester job definition from a JSON node and creates ForesterAreaJob instances for new
 * or loaded areas. The stages pair air with the configured sapling, and the sapling's own
 * fertility requirement becomes the area's requirement.
 */
using Newtonsoft.Json.Linq;
using NPC;
using Welremex;

namespace Jobs
{
	public class ForesterAreaJobDefinition : AbstractFarmAreaJobDefinition
	{
		public ForesterAreaJobDefinition(JObject node)
		{
			Identifier = node.Value<string>("identifier");
			UsedNPCType = NPCType.GetByKeyNameOrDefault(node.Value<string>("npcType"));
			// Falls back to 10 when the node has no maxGathersPerRun entry.
			MaxGathersPerRun = node.GetAsOrDefault("maxGathersPerRun", 10);
			ItemTypes.ItemType sapling = ItemTypes.GetType(node.Value<string>("sapling"));
			Stages = new ushort[] { global::BlockTypes.BuiltinBlocks.Indices.air, sapling.ItemIndex };
			RequiredFertility = sapling.RequiredFertilityBelow;
		}

		public override IAreaJob CreateAreaJob(Colony owner, Vector3Int min, Vector3Int max)
		{
			return new ForesterAreaJob(this, owner, min, max);
		}

		public override IAreaJob LoadAreaJob(Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID, JObject miscData)
		{
			// miscData is ignored; only the bounds and the assigned NPC are restored.
			return new ForesterAreaJob(this, owner, min, max, npcID);
		}
	}
}
