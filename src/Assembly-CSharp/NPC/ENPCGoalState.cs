/*
 * Byte-sized goal state; Invalid is zero, so a default value reads as Invalid.
 */
namespace NPC;

public enum ENPCGoalState : byte
{
	Invalid,
	Okay
}
