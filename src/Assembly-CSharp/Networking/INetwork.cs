/*
 * Transport contract: an update call, disconnecting one player or closing everything, sending the
 * first dataLength bytes of an array to a player, polling messages through EMessageResult, and
 * reading Steam connection status.
 */
using Welremex;
using static Players;
using Steamworks;
namespace Networking;

public interface INetwork
{
	void OnUpdate();

	void Disconnect(PlayerID id);

	void Close();

	void Send(byte[] data, int dataLength, Player goal, bool bypassMeta);

	EMessageResult TryGetMessage(out Player player, out ByteBuilder buffer);

	bool TryGetConnectionRealTimeStatus(Player player, out SteamNetConnectionRealTimeStatus_t stat);
}
