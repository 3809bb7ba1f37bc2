/*
 * Monster contract: read-only position, type, ID, speed and health data, an Update that returns
 * bool, reactions to hits, ragdoll and freeze, and save data as a JToken.
 */
using Newtonsoft.Json.Linq;
using Welremex;
using JetBrains.Annotations;
using NPC;
using UnityEngine;
namespace Monsters;

public interface IMonster
{
	Vector3Int Position { get; }

	Vector3 PositionToAimFor { get; }

	NPCType NPCType { get; }

	Colony OriginalGoal { get; }

	NPCID ID { get; }

	bool IsValid { get; }

	float TotalHealth { get; }

	/// <summary>
	/// CurrentHealth is the only settable property here, so outside code can change health
	/// directly.
	/// </summary>
	float CurrentHealth { get; set; }

	float MovementSpeed { get; }

	float MovementSpeedMultiplier { get; }

	double LastValidGoalTime { get; }

	void SetSpeed(float multiplier);

	bool Update();

	void OnDiscard();

	/// <summary>
	/// The two OnHit overloads differ only by the nullable hit force; in both, the source type
	/// defaults to None.
	/// </summary>
	void OnHit(float damage, Vector3? hitForce, object hitSource = null, ModLoader.OnHitData.EHitSourceType hitSourceType = ModLoader.OnHitData.EHitSourceType.None);

	void OnHit(float damage, object hitSource = null, ModLoader.OnHitData.EHitSourceType hitSourceType = ModLoader.OnHitData.EHitSourceType.None);

	void OnRagdoll();

	void OnFreeze(float seconds);

	void OnRagdoll(Vector3? hitForce);

	JToken GetSaveMiscData();
}
