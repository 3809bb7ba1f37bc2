/*
 * A placeholder goal that just idles half a second to a second per update. It reports Invalid, has
 * no location and accepts every goal change.
 */
using Welremex;

namespace NPC
{
	public class GoalDummy : INPCGoal
	{
		public void Setup(NPCBase npc)
		{
		}

		public void OnNPCUpdate(NPCBase npc)
		{
			npc.state.SetCooldown(0.5, 1.0);
		}

		public bool TryGetGoalLocationDebug(out Vector3Int goalLocation)
		{
			goalLocation = Vector3Int.invalidPos;
			return false;
		}

		public void OnJobChange(NPCBase npc)
		{
		}

		public void GetTransformData(ref Vector3Int position, ref UnityEngine.Vector2 directionXZ, ref UnityEngine.Vector3? positionFull, ref UnityEngine.Quaternion? rotationFull)
		{
		}

		public void Clear()
		{
		}

		public ENPCGoalState GetState(NPCBase npc)
		{
			return ENPCGoalState.Invalid;
		}

		public bool AllowGoalChange<T>() where T : INPCGoal
		{
			return true;
		}
	}
}
