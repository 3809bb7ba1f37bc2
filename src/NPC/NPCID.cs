/*
 * Integer NPC identifier with value equality and ordering, plus a process-wide counter that hands
 * out new IDs across threads.
 */
using System;
using System.Threading;

namespace NPC
{
	public struct NPCID : IEquatable<NPCID>, IComparable<NPCID>
	{
		private static int nextID = 1;

		public int id;

		public NPCID(int id)
		{
			this.id = id;
		}

		/// <summary>
		/// Zero and negative ids, including default(NPCID), are invalid; the counter starts at 1.
		/// </summary>
		public bool IsValid => id > 0;

		public static NPCID GenerateID()
		{
			// Interlocked.Increment returns the new counter value, so subtracting one gives the
			// value before the increment: with nextID at 1 the caller gets 1 and the counter moves
			// to 2.
			return new NPCID(Interlocked.Increment(ref nextID) - 1);
		}

		public static NPCID GetCurrentNextID()
		{
			return new NPCID(Volatile.Read(ref nextID));
		}

		/// <summary>
		/// The next GenerateID call returns exactly this id.
		/// </summary>
		public static void SetCurrentNextID(NPCID next)
		{
			Volatile.Write(ref nextID, next.id);
		}

		public bool Equals(NPCID other)
		{
			return id == other.id;
		}

		public override bool Equals(object obj)
		{
			return obj is NPCID other && id == other.id;
		}

		public override int GetHashCode()
		{
			return id;
		}

		public int CompareTo(NPCID other)
		{
			return id.CompareTo(other.id);
		}

		public override string ToString()
		{
			return id.ToString();
		}

		public static bool operator ==(NPCID a, NPCID b)
		{
			return a.id == b.id;
		}

		public static bool operator !=(NPCID a, NPCID b)
		{
			return a.id != b.id;
		}
	}
}
