// Stand-in for Steamworks.NET's EServerMode: how a game server checks its players with Steam.
namespace Steamworks
{
	public enum EServerMode
	{
		eServerModeInvalid = 0,
		eServerModeNoAuthentication = 1,
		eServerModeAuthentication = 2,
		eServerModeAuthenticationAndSecure = 3
	}
}
