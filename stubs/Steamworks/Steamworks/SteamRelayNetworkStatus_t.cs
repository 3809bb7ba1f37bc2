// Stand-in for Steamworks.NET's SteamRelayNetworkStatus_t: the Steam callback that the relay network's reachability changed.
namespace Steamworks
{
	public struct SteamRelayNetworkStatus_t
	{
		public ESteamNetworkingAvailability m_eAvail;
	}
}
