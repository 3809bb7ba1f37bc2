/*
 * A job that keeps its NPC idling around a colony banner instead of producing anything. Every
 * update sets the idle-around-banner goal. Reaching the job location ends the step with a 5 to 15
 * cooldown, and a stockpile visit dumps whatever the NPC carries into the colony.
 */
using BlockEntities.Implementations;
using NPC;
using Welremex;

namespace Jobs.Implementations
{
	public class LaborerJob : IJob
	{
		public LaborerJob(Colony owner)
		{
			Owner = owner;
		}

		public NPCBase NPC { get; private set; }

		public NPCType NPCType => NPCType.LaborerType;

		public Colony Owner { get; }

		public bool IsValid => Owner != null;

		public bool ShouldTakeItems => false;

		public float NPCShopGameHourMinimum => TimeCycle.Settings.SleepTimeEnd;

		public float NPCShopGameHourMaximum => TimeCycle.Settings.SleepTimeStart;

		public void SetNPC(NPCBase npc)
		{
			NPC = npc;
		}

		public void OnNPCUpdate(NPCBase npc)
		{
			npc.SetGoal<GoalIdleAroundBanner>();
		}

		public JobLocation GetJobLocation()
		{
			// With no NPC assigned there is no position to measure from, so a random banner is
			// used. A missing owner or banner gives invalidPos.
			BannerTracker.Banner banner = NPC == null ? Owner?.GetRandomBanner() : Owner?.GetClosestBanner(NPC.Position);
			return new JobLocation(banner?.Position ?? Vector3Int.invalidPos, true);
		}

		public void OnNPCAtJob(ref NPCBase.NPCState state)
		{
			state.JobIsDone = true;
			state.SetCooldown(5.0, 15.0);
		}

		public void OnNPCAtStockpile(ref NPCBase.NPCState state)
		{
			if (!state.Inventory.IsEmpty)
			{
				state.Inventory.Dump(Owner);
			}
			state.JobIsDone = true;
			state.SetCooldown(0.2, 0.4);
		}

		public void OnGoalChanged(INPCGoal oldGoal, INPCGoal newGoal)
		{
		}

		public ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem)
		{
			return ENPCJobPathingProblemResult.ShowPathError;
		}
	}
}
