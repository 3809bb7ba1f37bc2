/*
 * Raw pointer and byte size of a native networking message's payload.
 */
namespace Assets.colonyshared.SteamWrapped
{
	public unsafe struct NativeSteamNetworkingMessage_t
	{
		public void* m_pData;
		public int m_cbSize;
	}
}
