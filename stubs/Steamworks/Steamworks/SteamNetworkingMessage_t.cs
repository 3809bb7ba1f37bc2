// Stand-in for Steamworks.NET's SteamNetworkingMessage_t: a received message; this stand-in never receives any.
using System;

namespace Steamworks
{
	public struct SteamNetworkingMessage_t
	{
		public IntPtr m_pData;
		public int m_cbSize;

		public static void Release(IntPtr pointer)
		{
		}
	}
}
