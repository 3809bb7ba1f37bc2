/*
 * Configures a block farm: which block is placed, what item placing costs, whether the NPC may
 * work from an offset, and how many gathers happen before a stockpile trip.
 */
using Newtonsoft.Json.Linq;
using NPC;
using Welremex;

namespace Jobs
{
	public class BlockFarmAreaJobDefinition : AbstractFarmAreaJobDefinition
	{
		public InventoryItem PlacedBlockRequirement { get; set; }

		public ItemTypes.ItemType PlacedBlockType { get; set; }

		public bool AllowGoalOffset { get; set; }

		public BlockFarmAreaJobDefinition(string identifier, string npcTypeKey, int maxGatheredBeforeCrate, InventoryItem placedBlockRequirement, ItemTypes.ItemType placedBlockType, bool allowGoalOffset)
		{
			Identifier = identifier;
			UsedNPCType = NPCType.GetByKeyNameOrDefault(npcTypeKey);
			MaxGathersPerRun = maxGatheredBeforeCrate;
			PlacedBlockRequirement = placedBlockRequirement;
			PlacedBlockType = placedBlockType;
			AllowGoalOffset = allowGoalOffset;
			// Stages are air followed by the placed block. The base CanWorkAt therefore treats air
			// as plantable and the placed block as the harvestable last stage.
			Stages = new ushort[] { global::BlockTypes.BuiltinBlocks.Indices.air, placedBlockType.ItemIndex };
			// The fertility needed below comes from the placed block's own type.
			RequiredFertility = placedBlockType.RequiredFertilityBelow;
		}

		public override IAreaJob CreateAreaJob(Colony owner, Vector3Int min, Vector3Int max)
		{
			return new BlockFarmAreaJob(this, owner, min, max);
		}

		public override IAreaJob LoadAreaJob(Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID, JObject miscData)
		{
			// Saved misc data is ignored; only the NPC id is restored.
			return new BlockFarmAreaJob(this, owner, min, max, npcID);
		}
	}
}
