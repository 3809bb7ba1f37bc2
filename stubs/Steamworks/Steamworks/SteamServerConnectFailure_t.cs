// Stand-in for Steamworks.NET's SteamServerConnectFailure_t: the Steam callback that logging on to Steam failed.
namespace Steamworks
{
	public struct SteamServerConnectFailure_t
	{
		public EResult m_eResult;
	}
}
