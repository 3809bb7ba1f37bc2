// Stand-in for Steamworks.NET's SteamNetConnectionInfo_t: who is at the other end of a connection, its state and its relay.
namespace Steamworks
{
	public struct SteamNetConnectionInfo_t
	{
		public SteamNetworkingIdentity m_identityRemote;
		public ESteamNetworkingConnectionState m_eState;
		public SteamNetworkingPOPID m_idPOPRelay;
	}
}
