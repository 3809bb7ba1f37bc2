// Stand-in for Steamworks.NET's CSteamID: a 64-bit Steam ID, its validity test and value equality.
using System;

namespace Steamworks
{
	public struct CSteamID : IEquatable<CSteamID>, IComparable<CSteamID>
	{
		public ulong m_SteamID;

		public CSteamID(ulong ulSteamID)
		{
			m_SteamID = ulSteamID;
		}

		private uint AccountID => (uint)(m_SteamID & 0xFFFFFFFFul);

		private uint AccountInstance => (uint)((m_SteamID >> 32) & 0xFFFFFul);

		private int AccountType => (int)((m_SteamID >> 52) & 0xFul);

		private int Universe => (int)((m_SteamID >> 56) & 0xFFul);

		public bool IsValid()
		{
			if (AccountType <= 0 || AccountType >= 11)
			{
				return false;
			}
			if (Universe <= 0 || Universe >= 5)
			{
				return false;
			}
			if (AccountType == 1)
			{
				if (AccountID == 0 || AccountInstance > 4)
				{
					return false;
				}
			}
			if (AccountType == 7)
			{
				if (AccountID == 0 || AccountInstance != 0)
				{
					return false;
				}
			}
			if (AccountType == 3)
			{
				if (AccountID == 0)
				{
					return false;
				}
			}
			return true;
		}

		public bool Equals(CSteamID other)
		{
			return m_SteamID == other.m_SteamID;
		}

		public override bool Equals(object other)
		{
			return other is CSteamID id && Equals(id);
		}

		public override int GetHashCode()
		{
			return m_SteamID.GetHashCode();
		}

		public int CompareTo(CSteamID other)
		{
			return m_SteamID.CompareTo(other.m_SteamID);
		}

		public override string ToString()
		{
			return m_SteamID.ToString();
		}

		public static bool operator ==(CSteamID x, CSteamID y)
		{
			return x.m_SteamID == y.m_SteamID;
		}

		public static bool operator !=(CSteamID x, CSteamID y)
		{
			return x.m_SteamID != y.m_SteamID;
		}
	}
}
