// Stand-in for Steamworks.NET's SteamIPAddress_t: an IPv4 or IPv6 address as Steam reports it.
using System.Net;

namespace Steamworks
{
	public struct SteamIPAddress_t
	{
		private byte[] m_rgubIP;

		public SteamIPAddress_t(IPAddress iPAddress)
		{
			m_rgubIP = iPAddress.GetAddressBytes();
		}

		public IPAddress ToIPAddress()
		{
			return new IPAddress(m_rgubIP ?? new byte[4]);
		}

		public override string ToString()
		{
			return ToIPAddress().ToString();
		}
	}
}
