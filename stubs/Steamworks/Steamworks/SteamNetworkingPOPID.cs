// Stand-in for Steamworks.NET's SteamNetworkingPOPID: the ID of a Steam relay point of presence (0 for none).
namespace Steamworks
{
	public struct SteamNetworkingPOPID
	{
		public uint m_SteamNetworkingPOPID;

		public SteamNetworkingPOPID(uint value)
		{
			m_SteamNetworkingPOPID = value;
		}

		public override string ToString()
		{
			return m_SteamNetworkingPOPID.ToString();
		}
	}
}
