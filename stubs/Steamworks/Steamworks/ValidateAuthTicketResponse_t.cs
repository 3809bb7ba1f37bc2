// Stand-in for Steamworks.NET's ValidateAuthTicketResponse_t: the Steam callback with Steam's verdict on a player's ticket.
namespace Steamworks
{
	public struct ValidateAuthTicketResponse_t
	{
		public CSteamID m_SteamID;
		public EAuthSessionResponse m_eAuthSessionResponse;
	}
}
