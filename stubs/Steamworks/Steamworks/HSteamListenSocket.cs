// Stand-in for Steamworks.NET's HSteamListenSocket: the handle of a Steam networking listen socket.
using System;

namespace Steamworks
{
	public struct HSteamListenSocket : IEquatable<HSteamListenSocket>
	{
		public static readonly HSteamListenSocket Invalid = new HSteamListenSocket(0);

		public uint m_HSteamListenSocket;

		public HSteamListenSocket(uint value)
		{
			m_HSteamListenSocket = value;
		}

		public bool Equals(HSteamListenSocket other)
		{
			return m_HSteamListenSocket == other.m_HSteamListenSocket;
		}

		public override bool Equals(object other)
		{
			return other is HSteamListenSocket handle && Equals(handle);
		}

		public override int GetHashCode()
		{
			return m_HSteamListenSocket.GetHashCode();
		}

		public override string ToString()
		{
			return m_HSteamListenSocket.ToString();
		}

		public static bool operator ==(HSteamListenSocket x, HSteamListenSocket y)
		{
			return x.m_HSteamListenSocket == y.m_HSteamListenSocket;
		}

		public static bool operator !=(HSteamListenSocket x, HSteamListenSocket y)
		{
			return x.m_HSteamListenSocket != y.m_HSteamListenSocket;
		}
	}
}
