// Stand-in for Steamworks.NET's ESteamNetworkingIdentityType: what kind of identity a Steam networking peer has.
namespace Steamworks
{
	public enum ESteamNetworkingIdentityType
	{
		k_ESteamNetworkingIdentityType_Invalid = 0,
		k_ESteamNetworkingIdentityType_IPAddress = 1,
		k_ESteamNetworkingIdentityType_SteamID = 16
	}
}
