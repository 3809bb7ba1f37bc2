/*
 * Struct taken by IOnPlayerEditedNetworkSliderInt, holding the player, slider identifier, integer
 * Value and JToken payload.
 */
using Newtonsoft.Json.Linq;
using static Players;
namespace NetworkUI;

public struct SliderIntEditCallbackData
{
	public Player Player;

	public string SliderIdentifier;

	public int Value;

	public JToken Payload;
}
