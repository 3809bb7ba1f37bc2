/*
 * Contract for an NPC goal: setup and per-NPC update, a state query, job-change handling,
 * transform output through ref parameters, clearing, and a generic check for switching to another
 * goal type.
 */
using Welremex;
using UnityEngine;
namespace NPC;

public interface INPCGoal
{
	void OnNPCUpdate(NPCBase npc);

	bool TryGetGoalLocationDebug(out Vector3Int goalLocation);

	void OnJobChange(NPCBase npc);

	void GetTransformData(ref Vector3Int position, ref Vector2 directionXZ, ref Vector3? positionFull, ref Quaternion? rotationFull);

	void Clear();

	ENPCGoalState GetState(NPCBase npc);

	void Setup(NPCBase npc);

	bool AllowGoalChange<T>() where T : INPCGoal;
}
