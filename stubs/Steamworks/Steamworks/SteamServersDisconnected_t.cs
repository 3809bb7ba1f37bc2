// Stand-in for Steamworks.NET's SteamServersDisconnected_t: the Steam callback that the game server lost Steam.
namespace Steamworks
{
	public struct SteamServersDisconnected_t
	{
		public EResult m_eResult;
	}
}
