// Stand-in for Steamworks.NET's SteamNetworkingSockets: the client's Steam networking sockets; no relay or UDP socket opens and no connection exists (no Steam here).
using System;

namespace Steamworks
{
	public static class SteamNetworkingSockets
	{
		public static HSteamNetConnection ConnectByIPAddress(ref SteamNetworkingIPAddr address, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
		{
			// Always the invalid handle here; Steamworks returns a new handle and connects in the
			// background.
			return HSteamNetConnection.Invalid;
		}

		public static bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger)
		{
			return false;
		}

		public static EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, int nSendFlags, out long pOutMessageNumber)
		{
			pOutMessageNumber = 0;
			return EResult.k_EResultInvalidParam;
		}

		public static int ReceiveMessagesOnConnection(HSteamNetConnection hConn, IntPtr[] ppOutMessages, int nMaxMessages)
		{
			return -1;
		}

		public static EResult FlushMessagesOnConnection(HSteamNetConnection hConn)
		{
			return EResult.k_EResultInvalidParam;
		}

		public static bool GetConnectionInfo(HSteamNetConnection hConn, out SteamNetConnectionInfo_t pInfo)
		{
			pInfo = default;
			return false;
		}

		public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus, int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes)
		{
			return EResult.k_EResultNoConnection;
		}
	}
}
