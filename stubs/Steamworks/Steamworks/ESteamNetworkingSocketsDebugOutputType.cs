// Stand-in for Steamworks.NET's ESteamNetworkingSocketsDebugOutputType: the detail levels of Steam networking's log.
namespace Steamworks
{
	public enum ESteamNetworkingSocketsDebugOutputType
	{
		k_ESteamNetworkingSocketsDebugOutputType_None = 0,
		k_ESteamNetworkingSocketsDebugOutputType_Bug = 1,
		k_ESteamNetworkingSocketsDebugOutputType_Error = 2,
		k_ESteamNetworkingSocketsDebugOutputType_Important = 3,
		k_ESteamNetworkingSocketsDebugOutputType_Warning = 4,
		k_ESteamNetworkingSocketsDebugOutputType_Msg = 5,
		k_ESteamNetworkingSocketsDebugOutputType_Verbose = 6,
		k_ESteamNetworkingSocketsDebugOutputType_Debug = 7,
		k_ESteamNetworkingSocketsDebugOutputType_Everything = 8
	}
}
