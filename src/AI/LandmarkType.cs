/*
 * Identifies a landmark kind by an index plus four access flags packed into one byte as bits 1, 2,
 * 4 and 8. Index 0, the default value, is invalid. Equality and hashing use both index and flags,
 * so two values with the same index but different flags compare unequal.
 */
using System;

namespace AI
{
	public struct LandmarkType : IEquatable<LandmarkType>
	{
		private const byte SelfAccess = 1;
		private const byte NeighbourAccess = 2;
		private const byte LowNeighbourAccess = 4;
		private const byte TopAccess = 8;

		public readonly ushort Index;

		private readonly byte access;

		public LandmarkType(ushort index, bool allowsSelfAccess, bool allowsNeighbourAccess, bool allowsLowNeighbourAccess, bool allowsTopAccess)
		{
			Index = index;
			access = 0;
			if (allowsSelfAccess)
			{
				access |= SelfAccess;
			}
			if (allowsNeighbourAccess)
			{
				access |= NeighbourAccess;
			}
			if (allowsLowNeighbourAccess)
			{
				access |= LowNeighbourAccess;
			}
			if (allowsTopAccess)
			{
				access |= TopAccess;
			}
		}

		public bool IsValid => Index != 0;

		public bool AllowsSelfAccess => (access & SelfAccess) != 0;

		public bool AllowsNeighbourAccess => (access & NeighbourAccess) != 0;

		public bool AllowsLowNeighbourAccess => (access & LowNeighbourAccess) != 0;

		public bool AllowsTopAccess => (access & TopAccess) != 0;

		public bool Equals(LandmarkType other)
		{
			return Index == other.Index && access == other.access;
		}

		public override bool Equals(object obj)
		{
			return obj is LandmarkType other && Equals(other);
		}

		public override int GetHashCode()
		{
			// Index fills the low 16 bits and the flags the next 8, so distinct pairs never
			// collide; e.g. index 3 with self and top access gives 3 | (9 << 16) = 589827.
			return Index | (access << 16);
		}

		public override string ToString()
		{
			// Only the index is printed; the access flags are left out.
			return Index.ToString();
		}

		public static bool operator ==(LandmarkType a, LandmarkType b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(LandmarkType a, LandmarkType b)
		{
			return !a.Equals(b);
		}
	}
}
