/*
 * Reads a construction kind from JSON and creates or restores ConstructionArea jobs. A new area is
 * refused when its block count exceeds the colony's digger or builder limit, or when the research
 * unlocking the NPC type is unfinished. A loaded area skips both checks and only reapplies its
 * saved arguments.
 */
using NetworkUI.AreaJobs;
using Newtonsoft.Json.Linq;
using NPC;
using Science;
using Shared;
using Welremex;

namespace Jobs.Implementations.Construction
{
	public class ConstructionAreaDefinition : AbstractFarmAreaJobDefinition
	{
		public EConstructionKind Kind { get; set; }

		public override EServerAreaType AreaType => EServerAreaType.ConstructionArea;

		public bool Digs => Kind == EConstructionKind.Digger || Kind == EConstructionKind.DiggerSpecial;

		public ConstructionAreaDefinition(JObject node)
		{
			Identifier = node.Value<string>("identifier");
			UsedNPCType = NPCType.GetByKeyNameOrDefault(node.Value<string>("npcType"));
			Kind = node.ValueEnum<EConstructionKind>("kind");
			MaxGathersPerRun = node.GetAsOrDefault("maxGathersPerRun", 10);
		}

		public override IAreaJob CreateAreaJob(Colony owner, Vector3Int min, Vector3Int max)
		{
			ConstructionArea area = new ConstructionArea(this, owner, min, max);
			int limit = Digs ? owner.ColonyGroup.DiggerSizeLimit : owner.ColonyGroup.BuilderSizeLimit;
			// Bounds are inclusive, so min 0 and max 9 span 10; a box of 10 x 5 x 10 gives 500.
			// The count uses long so large boxes do not overflow.
			long blocks = (long)(max.x - min.x + 1) * (max.y - min.y + 1) * (max.z - min.z + 1);
			if (blocks > limit)
			{
				area.Refuse(string.Format("Area not made; its {0} blocks are more than the colony's limit of {1}", blocks, limit));
			}
			else if (TryGetMissingResearch(owner, UsedNPCType, out string research))
			{
				area.Refuse(string.Format("Area not made; research {0} first", research));
			}
			return area;
		}

		public override IAreaJob LoadAreaJob(Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID, JObject miscData)
		{
			ConstructionArea area = new ConstructionArea(this, owner, min, max, npcID);
			area.SetArgument(miscData);
			return area;
		}

		/// <summary>
		/// An NPC type with no unlocking research, or with completed research, is not missing
		/// anything; otherwise the research key is returned for the refusal message.
		/// </summary>
		public static bool TryGetMissingResearch(Colony owner, NPCType npcType, out string research)
		{
			research = null;
			if (!ServerManager.ScienceManager.NPCTypeUnlockMapping.TryGetValue(npcType, out ScienceKey key) || key.IsCompleted(owner.ColonyGroup.ScienceData))
			{
				return false;
			}
			research = key.Researchable.GetKey();
			return true;
		}
	}
}
