// Stand-in for Steamworks.NET's SteamNetworkingIdentity: who a Steam networking peer is (a Steam ID or an IP address).
namespace Steamworks
{
	public struct SteamNetworkingIdentity
	{
		public ESteamNetworkingIdentityType m_eType;
		private ulong m_steamID64;
		private SteamNetworkingIPAddr m_ip;

		public ulong GetSteamID64()
		{
			return m_eType == ESteamNetworkingIdentityType.k_ESteamNetworkingIdentityType_SteamID ? m_steamID64 : 0;
		}

		public CSteamID GetSteamID()
		{
			return new CSteamID(GetSteamID64());
		}

		public SteamNetworkingIPAddr GetIPAddr()
		{
			return m_eType == ESteamNetworkingIdentityType.k_ESteamNetworkingIdentityType_IPAddress ? m_ip : default;
		}
	}
}
