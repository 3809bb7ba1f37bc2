/*
 * Builds ConstructionJob instances from JSON, with Range defaulting to 32 and gathers per run to
 * 10. New jobs shrink to their min corner and are refused while the NPC type's research is
 * unfinished; loaded jobs keep their saved bounds unchecked.
 */
using Newtonsoft.Json.Linq;
using NPC;
using Welremex;

namespace Jobs.Implementations.Construction
{
	public class ConstructionJobDefinition : AbstractFarmAreaJobDefinition
	{
		public int Range { get; set; }

		public ConstructionJobDefinition(JObject node)
		{
			Identifier = node.Value<string>("identifier");
			UsedNPCType = NPCType.GetByKeyNameOrDefault(node.Value<string>("npcType"));
			Range = node.GetAsOrDefault("range", 32);
			MaxGathersPerRun = node.GetAsOrDefault("maxGathersPerRun", 10);
		}

		public override IAreaJob CreateAreaJob(Colony owner, Vector3Int min, Vector3Int max)
		{
			// Passing min twice makes a one-block job, whatever size was dragged.
			ConstructionJob job = new ConstructionJob(this, owner, min, min);
			if (ConstructionAreaDefinition.TryGetMissingResearch(owner, UsedNPCType, out string research))
			{
				job.Refuse(string.Format("Area not made; research {0} first", research));
			}
			return job;
		}

		public override IAreaJob LoadAreaJob(Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID, JObject miscData)
		{
			return new ConstructionJob(this, owner, min, max, npcID);
		}
	}
}
