/*
 * Plain struct taken by IOnPlayerPushedNetworkUIButton, holding the player, button identifier,
 * storage and payload.
 */
using Newtonsoft.Json.Linq;
using static Players;
namespace NetworkUI;

public struct ButtonPressCallbackData
{
	public Player Player;

	public string ButtonIdentifier;

	public JObject Storage;

	public JToken ButtonPayload;
}
