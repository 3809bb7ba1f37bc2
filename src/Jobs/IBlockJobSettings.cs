/*
 * Shared settings for block jobs: the block types and NPC type, the shop hours, and callbacks. The
 * callbacks receive the specific BlockJobInstance when its NPC reaches the job or stockpile, or
 * changes goal.
 */
using NPC;

namespace Jobs
{
	public interface IBlockJobSettings
	{
		ItemTypes.ItemType[] BlockTypes { get; }

		NPCType NPCType { get; }

		float NPCShopGameHourMinimum { get; }

		float NPCShopGameHourMaximum { get; }

		BlockJobInstance CreateInstance();

		JobLocation GetJobLocation(BlockJobInstance instance);

		void OnNPCAtJob(BlockJobInstance instance, ref NPCBase.NPCState state);

		void OnNPCAtStockpile(BlockJobInstance instance, ref NPCBase.NPCState state);

		void OnGoalChanged(BlockJobInstance instance, INPCGoal oldGoal, INPCGoal newGoal);
	}
}
