// Stand-in for Steamworks.NET's SteamNetworkingMicroseconds: a time in microseconds.
namespace Steamworks
{
	public struct SteamNetworkingMicroseconds
	{
		public long m_SteamNetworkingMicroseconds;

		public SteamNetworkingMicroseconds(long value)
		{
			m_SteamNetworkingMicroseconds = value;
		}

		public override string ToString()
		{
			return m_SteamNetworkingMicroseconds.ToString();
		}
	}
}
