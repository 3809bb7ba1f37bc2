// Stand-in for Steamworks.NET's ESteamNetworkingConfigScope: what a Steam networking setting applies to.
namespace Steamworks
{
	public enum ESteamNetworkingConfigScope
	{
		k_ESteamNetworkingConfig_Global = 1,
		k_ESteamNetworkingConfig_SocketsInterface = 2,
		k_ESteamNetworkingConfig_ListenSocket = 3,
		k_ESteamNetworkingConfig_Connection = 4
	}
}
