/*
 * Contract for an NPC job. It reports its NPC, type, owner and validity and whether items should
 * be taken. It receives update, arrival and goal-change callbacks, and returns how a pathing
 * problem is handled; SetNPC assigns the worker.
 */
using NPC;

namespace Jobs
{
	public interface IJob
	{
		NPCBase NPC { get; }

		NPCType NPCType { get; }

		Colony Owner { get; }

		bool IsValid { get; }

		bool ShouldTakeItems { get; }

		float NPCShopGameHourMinimum { get; }

		float NPCShopGameHourMaximum { get; }

		void SetNPC(NPCBase npc);

		void OnNPCUpdate(NPCBase npc);

		JobLocation GetJobLocation();

		void OnNPCAtJob(ref NPCBase.NPCState state);

		void OnNPCAtStockpile(ref NPCBase.NPCState state);

		void OnGoalChanged(INPCGoal oldGoal, INPCGoal newGoal);

		ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem);
	}
}
