// Stand-in for Steamworks.NET's SteamNetConnectionStatusChangedCallback_t: the Steam callback that a connection changed state.
namespace Steamworks
{
	public struct SteamNetConnectionStatusChangedCallback_t
	{
		public HSteamNetConnection m_hConn;
		public SteamNetConnectionInfo_t m_info;
	}
}
