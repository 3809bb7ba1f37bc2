// Stand-in for Steamworks.NET's SteamNetConnectionRealTimeStatus_t: the live statistics of a connection.
namespace Steamworks
{
	public struct SteamNetConnectionRealTimeStatus_t
	{
		public int m_nPing;
		public float m_flConnectionQualityLocal;
		public float m_flConnectionQualityRemote;
		public float m_flOutBytesPerSec;
		public float m_flInBytesPerSec;
		public int m_nSendRateBytesPerSecond;
		public int m_cbPendingUnreliable;
		public int m_cbPendingReliable;
		public int m_cbSentUnackedReliable;
		public SteamNetworkingMicroseconds m_usecQueueTime;
	}
}
