// Stand-in for Steamworks.NET's EBeginAuthSessionResult: the answers to starting a check of a player's ticket.
namespace Steamworks
{
	public enum EBeginAuthSessionResult
	{
		k_EBeginAuthSessionResultOK = 0,
		k_EBeginAuthSessionResultInvalidTicket = 1
	}
}
