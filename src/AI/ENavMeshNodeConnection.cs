/*
 * Bit flags for node connections, two bits per direction: Down is 1, Forward is 2, and Up sets
 * both.
 */
using System;

namespace AI
{
	[Flags]
	public enum ENavMeshNodeConnection : byte
	{
		None = 0,
		LeftDown = 1,
		LeftForward = 2,
		LeftUp = 3,
		RightDown = 4,
		RightForward = 8,
		RightUp = 12,
		ForwardDown = 16,
		ForwardForward = 32,
		ForwardUp = 48,
		BackDown = 64,
		BackForward = 128,
		BackUp = 192
	}
}
