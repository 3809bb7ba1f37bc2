// Stand-in for Steamworks.NET's SteamGameServer: a game server never logged on to Steam; it refuses every player's ticket.
using System.Net;

namespace Steamworks
{
	public static class SteamGameServer
	{
		public static bool BUpdateUserData(CSteamID steamIDUser, string pchPlayerName, uint uScore)
		{
			return true;
		}

		public static void SetProduct(string pszProduct)
		{
		}

		public static void SetGameDescription(string pszGameDescription)
		{
		}

		public static void SetGameData(string pchGameData)
		{
		}

		public static void SetMapName(string pszMapName)
		{
		}

		public static void SetServerName(string pszServerName)
		{
		}

		public static void SetMaxPlayerCount(int cPlayersMax)
		{
		}

		public static void SetPasswordProtected(bool bPasswordProtected)
		{
		}

		public static void SetModDir(string pszModDir)
		{
		}

		public static void SetDedicatedServer(bool bDedicated)
		{
		}

		public static void SetAdvertiseServerActive(bool bActive)
		{
		}

		public static void SetKeyValue(string pKey, string pValue)
		{
		}

		public static void SetGameTags(string pchGameTags)
		{
		}

		public static void LogOnAnonymous()
		{
		}

		public static CSteamID GetSteamID()
		{
			return new CSteamID(0);
		}

		public static SteamIPAddress_t GetPublicIP()
		{
			return new SteamIPAddress_t(IPAddress.Any);
		}

		public static EBeginAuthSessionResult BeginAuthSession(byte[] pAuthTicket, int cbAuthTicket, CSteamID steamID)
		{
			// Every ticket is refused here, unlike Steamworks, where a well-formed ticket gives
			// k_EBeginAuthSessionResultOK.
			return EBeginAuthSessionResult.k_EBeginAuthSessionResultInvalidTicket;
		}

		public static void EndAuthSession(CSteamID steamID)
		{
		}
	}
}
