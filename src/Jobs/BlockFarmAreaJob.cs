/*
 * A farm area job that places one configured block on free fertile spots and harvests it once it
 * is there. Placing may take an item from the colony stockpile; that item goes back if the block
 * change fails. Harvesting goes through the base Gather.
 */
using NPC;
using Shared;
using Welremex;

namespace Jobs
{
	public class BlockFarmAreaJob : FarmAreaJob
	{
		public BlockFarmAreaJob(BlockFarmAreaJobDefinition definition, Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID = null) : base(definition, owner, min, max, npcID)
		{
			BlockFarmDefinition = definition;
		}

		public BlockFarmAreaJobDefinition BlockFarmDefinition { get; }

		protected override bool AllowGoalOffset => BlockFarmDefinition.AllowGoalOffset;

		protected override bool IsCandidatePosition(Vector3Int position)
		{
			// With goal offset on, only cells whose x and z offsets from Minimum are both even
			// qualify. For example, Minimum.x = 4 admits x = 4, 6 and 8. With offset off, every
			// cell qualifies.
			return !AllowGoalOffset || (((position.x - Minimum.x) | (position.z - Minimum.z)) & 1) == 0;
		}

		protected override void WorkAt(ref NPCBase.NPCState state, Vector3Int position, ushort type)
		{
			ItemTypes.ItemType placedType = BlockFarmDefinition.PlacedBlockType;
			if (type == placedType.ItemIndex)
			{
				Gather(ref state, position, placedType);
				return;
			}
			InventoryItem requirement = BlockFarmDefinition.PlacedBlockRequirement;
			// A requirement with type 0 or amount 0 makes placing free.
			bool needsItem = requirement.Type != 0 && requirement.Amount > 0;
			Stockpile stockpile = Owner.ColonyGroup.Stockpile;
			if (needsItem && !stockpile.TryRemove(requirement))
			{
				float idle = Random.NextFloat(8f, 16f);
				state.SetIndicator(IndicatorState.NewMissingItemIndicator(idle, requirement.Type));
				Owner.Statistics.RecordNPCIdleTime(NPCType, idle);
				return;
			}
			if (ServerManager.TryChangeBlock(position, type, placedType.ItemIndex, Owner, ESetBlockFlags.DefaultAudio) != EServerChangeBlockResult.Success)
			{
				// Refund the item taken above so that a failed placement consumes nothing.
				if (needsItem)
				{
					stockpile.Add(requirement);
				}
				state.SetCooldown(1.0, 2.0);
				return;
			}
			if (needsItem)
			{
				Owner.Statistics.RecordConsumed(requirement);
			}
			state.SetIndicator(IndicatorState.NewItemIndicator(Random.NextFloat(1.5f, 2.5f), placedType.ItemIndex));
		}
	}
}
