// Stand-in for Steamworks.NET's SteamGameServerNetworkingUtils: the game server's Steam networking settings; no connection exists to set.
using System;

namespace Steamworks
{
	public static class SteamGameServerNetworkingUtils
	{
		private static FSteamNetworkingSocketsDebugOutput debugOutput;

		public static void SetDebugOutputFunction(ESteamNetworkingSocketsDebugOutputType eDetailLevel, FSteamNetworkingSocketsDebugOutput pfnFunc)
		{
			debugOutput = pfnFunc;
		}

		public static void InitRelayNetworkAccess()
		{
		}

		public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj, ESteamNetworkingConfigDataType eDataType, IntPtr pArg)
		{
			return false;
		}
	}
}
