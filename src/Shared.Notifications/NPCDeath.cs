/*
 * Record of one NPC death: the game time it happened, the NPC type and a one-byte reason code.
 */
using NPC;

namespace Shared.Notifications
{
	public struct NPCDeath
	{
		public TimeCycle.GameTimeSpan TimeOfDeath;
		public NPCType NPCType;
		public EReason Reason;

		public enum EReason : byte
		{
			Misc,
			Starving,
			NPC,
			Monster,
			Player,
			Trap,
			Fired,
			Killed,
			ShotInternal
		}
	}
}
