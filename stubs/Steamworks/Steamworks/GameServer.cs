// Stand-in for Steamworks.NET's GameServer: starts a local game server that advertises nothing (no Steam here).
namespace Steamworks
{
	public static class GameServer
	{
		public static bool Init(uint unIP, ushort usGamePort, ushort usQueryPort, EServerMode eServerMode, string pchVersionString)
		{
			return eServerMode != EServerMode.eServerModeInvalid;
		}

		public static void RunCallbacks()
		{
		}

		public static void Shutdown()
		{
		}
	}
}
