// Stand-in for Steamworks.NET's SteamNetworkingUtils: the client's Steam networking settings; no connection exists to set.
using System;

namespace Steamworks
{
	public static class SteamNetworkingUtils
	{
		private static FSteamNetworkingSocketsDebugOutput debugOutput;

		public static void SetDebugOutputFunction(ESteamNetworkingSocketsDebugOutputType eDetailLevel, FSteamNetworkingSocketsDebugOutput pfnFunc)
		{
			debugOutput = pfnFunc;
		}

		public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj, ESteamNetworkingConfigDataType eDataType, IntPtr pArg)
		{
			return false;
		}
	}
}
