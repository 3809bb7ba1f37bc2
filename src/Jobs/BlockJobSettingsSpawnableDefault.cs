/*
 * Default settings base for block jobs whose instance type is T. Each block gets a new T, the job
 * location is the block itself, and shop hours run from SleepTimeEnd to SleepTimeStart.
 */
using NPC;

namespace Jobs
{
	public abstract class BlockJobSettingsSpawnableDefault<T> : IBlockJobSettings where T : BlockJobInstance, new()
	{
		public ItemTypes.ItemType[] BlockTypes { get; set; }

		public NPCType NPCType { get; set; }

		public virtual float NPCShopGameHourMinimum => TimeCycle.Settings.SleepTimeEnd;

		public virtual float NPCShopGameHourMaximum => TimeCycle.Settings.SleepTimeStart;

		public virtual BlockJobInstance CreateInstance()
		{
			return new T();
		}

		public virtual JobLocation GetJobLocation(BlockJobInstance instance)
		{
			return new JobLocation(instance.Position, true);
		}

		public abstract void OnNPCAtJob(BlockJobInstance instance, ref NPCBase.NPCState state);

		public virtual void OnNPCAtStockpile(BlockJobInstance instance, ref NPCBase.NPCState state)
		{
			// The whole inventory is dumped into the colony and ShouldTakeItems is cleared, so the
			// next step returns the NPC to the job.
			instance.ShouldTakeItems = false;
			state.Inventory.Dump(instance.Owner);
			state.SetCooldown(0.2, 0.4);
			state.JobIsDone = true;
		}

		public virtual void OnGoalChanged(BlockJobInstance instance, INPCGoal oldGoal, INPCGoal newGoal)
		{
		}
	}
}
