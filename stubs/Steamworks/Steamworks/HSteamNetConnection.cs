// Stand-in for Steamworks.NET's HSteamNetConnection: the handle of a Steam networking connection.
using System;

namespace Steamworks
{
	public struct HSteamNetConnection : IEquatable<HSteamNetConnection>
	{
		public static readonly HSteamNetConnection Invalid = new HSteamNetConnection(0);

		public uint m_HSteamNetConnection;

		public HSteamNetConnection(uint value)
		{
			m_HSteamNetConnection = value;
		}

		public bool Equals(HSteamNetConnection other)
		{
			return m_HSteamNetConnection == other.m_HSteamNetConnection;
		}

		public override bool Equals(object other)
		{
			return other is HSteamNetConnection handle && Equals(handle);
		}

		public override int GetHashCode()
		{
			return m_HSteamNetConnection.GetHashCode();
		}

		public override string ToString()
		{
			return m_HSteamNetConnection.ToString();
		}

		public static bool operator ==(HSteamNetConnection x, HSteamNetConnection y)
		{
			return x.m_HSteamNetConnection == y.m_HSteamNetConnection;
		}

		public static bool operator !=(HSteamNetConnection x, HSteamNetConnection y)
		{
			return x.m_HSteamNetConnection != y.m_HSteamNetConnection;
		}
	}
}
