/*
 * Byte update kinds for meshed objects, including attaching and detaching a player.
 */
namespace Shared;

public enum EMeshedUpdateType : byte
{
	MoveToInterpolated,
	Done,
	Delete,
	AttachPlayer,
	DetachPlayer
}
