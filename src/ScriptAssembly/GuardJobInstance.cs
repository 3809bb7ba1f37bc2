/*
 * On every NPC update, sends the guard to its job during its shift and to bed at all other times.
 */
using Jobs;
using NPC;

namespace ScriptAssembly
{
	public class GuardJobInstance : BlockJobInstance
	{
		public override void OnNPCUpdate(NPCBase npc)
		{
			if (((GuardJobSettings)Settings).IsOnShift)
			{
				npc.SetGoal<GoalJob>();
			}
			else
			{
				npc.SetGoal<GoalBed>();
			}
		}
	}
}
