// Stand-in for Steamworks.NET's SteamServersConnected_t: the Steam callback that the game server logged on to Steam.
namespace Steamworks
{
	public struct SteamServersConnected_t
	{
	}
}
