/*
 * Kinds of statistics graph; Misc is fixed at 10, leaving a gap after ToolUse.
 */
namespace Shared.Stats
{
	public enum EGraphType
	{
		NPCCount,
		NPCIdling,
		BedCount,
		UnemployedCount,
		Produced,
		Consumed,
		ToolUse,
		Misc = 10
	}
}
