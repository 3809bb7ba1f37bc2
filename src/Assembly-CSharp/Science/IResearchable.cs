/*
 * Research item contract: an assigned ScienceKey, a string key and icon, a completion callback
 * that gets a reason, client unlocks, condition checks against ColonyScienceState, condition
 * triggering on a ColonyGroup, and ByteBuilder serialization.
 */
using System.Collections.Generic;
using static FileTable;
using Shared;
namespace Science;

public interface IResearchable
{
	ScienceKey AssignedKey { get; set; }

	string GetKey();

	FileID GetIcon();

	void OnResearchComplete(ColonyScienceState manager, EResearchCompletionReason reason);

	IList<ScienceUnlockClient> GetClientUnlocks();

	bool AreConditionsMet(ColonyScienceState manager);

	bool TryTriggerConditions(ColonyGroup colony);

	bool TryGetCondition<T>(out T val) where T : IResearchableCondition;

	void WriteTo(Welremex.ByteBuilder b);
}
