// Stand-in for Steamworks.NET's Constants: the Steam constants this server uses.
namespace Steamworks
{
	public static class Constants
	{
		public const int k_nSteamNetworkingSend_Reliable = 8;
	}
}
