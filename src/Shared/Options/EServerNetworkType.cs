/*
 * Ways a server can be hosted; Invalid, with value 0, is the enum default.
 */
namespace Shared.Options;

public enum EServerNetworkType
{
	Invalid,
	Singleplayer,
	LocalHost,
	SteamOnline,
	SteamNonPublic,
	SteamListen
}
