// Stand-in for Steamworks.NET's SteamNetworkingIPAddr: an IPv6 address (IPv4 as IPv4-mapped IPv6) with a port.
using System;
using System.Net;

namespace Steamworks
{
	public struct SteamNetworkingIPAddr
	{
		public byte[] m_ipv6;
		public ushort m_port;

		public void SetIPv6(byte[] ipv6, ushort nPort)
		{
			m_ipv6 = new byte[16];
			Array.Copy(ipv6, m_ipv6, 16);
			m_port = nPort;
		}

		public void SetIPv6LocalHost(ushort nPort = 0)
		{
			m_ipv6 = new byte[16];
			m_ipv6[15] = 1;
			m_port = nPort;
		}

		public bool IsIPv4()
		{
			if (m_ipv6 == null)
			{
				return false;
			}
			for (int i = 0; i < 10; i++)
			{
				if (m_ipv6[i] != 0)
				{
					return false;
				}
			}
			return m_ipv6[10] == 0xFF && m_ipv6[11] == 0xFF;
		}

		public uint GetIPv4()
		{
			if (!IsIPv4())
			{
				return 0;
			}
			return ((uint)m_ipv6[12] << 24) | ((uint)m_ipv6[13] << 16) | ((uint)m_ipv6[14] << 8) | m_ipv6[15];
		}

		public override string ToString()
		{
			IPAddress address = new IPAddress(m_ipv6 ?? new byte[16]);
			if (IsIPv4())
			{
				return $"{address.MapToIPv4()}:{m_port}";
			}
			return $"[{address}]:{m_port}";
		}
	}
}
