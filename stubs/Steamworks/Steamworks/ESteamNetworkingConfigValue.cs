// Stand-in for Steamworks.NET's ESteamNetworkingConfigValue: the names of Steam networking settings.
namespace Steamworks
{
	public enum ESteamNetworkingConfigValue
	{
		k_ESteamNetworkingConfig_Invalid = 0,
		k_ESteamNetworkingConfig_FakePacketLoss_Send = 2,
		k_ESteamNetworkingConfig_FakePacketLoss_Recv = 3,
		k_ESteamNetworkingConfig_FakePacketLag_Send = 4,
		k_ESteamNetworkingConfig_FakePacketLag_Recv = 5,
		k_ESteamNetworkingConfig_FakePacketReorder_Send = 6,
		k_ESteamNetworkingConfig_FakePacketReorder_Recv = 7,
		k_ESteamNetworkingConfig_FakePacketReorder_Time = 8,
		k_ESteamNetworkingConfig_SendBufferSize = 9,
		k_ESteamNetworkingConfig_SendRateMin = 10,
		k_ESteamNetworkingConfig_SendRateMax = 11,
		k_ESteamNetworkingConfig_FakePacketDup_Send = 26,
		k_ESteamNetworkingConfig_FakePacketDup_Recv = 27,
		k_ESteamNetworkingConfig_FakePacketDup_TimeMax = 28
	}
}
