/*
 * Byte condition message kinds; None is zero and Skip is four.
 */
namespace Shared;

public enum EConditionMessageType : byte
{
	None,
	ItemRequirement,
	ColonistThreshold,
	ColonyPointRequirement,
	Skip
}
