/*
 * Byte action tags for limit and job group messages, starting with SetLimit at zero.
 */
namespace Shared.Networking;

public enum ELimitsActionType : byte
{
	SetLimit,
	SetPriority,
	DeleteGroup,
	RequestJobGroup,
	SetJobGroup
}
