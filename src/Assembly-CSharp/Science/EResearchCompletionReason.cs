/*
 * Reason passed to IResearchable.OnResearchComplete; ProgressCompleted is zero and is the default.
 */
namespace Science;

public enum EResearchCompletionReason
{
	ProgressCompleted,
	Loaded,
	Trade,
	Cheat
}
