// Stand-in for Steamworks.NET's SteamNetConnectionRealTimeLaneStatus_t: the live statistics of one lane of a connection.
namespace Steamworks
{
	public struct SteamNetConnectionRealTimeLaneStatus_t
	{
	}
}
