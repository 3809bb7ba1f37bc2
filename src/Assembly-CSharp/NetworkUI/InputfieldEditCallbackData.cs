/*
 * Plain struct taken by IOnPlayerEditedNetworkInputfield; unlike SliderIntEditCallbackData, it has
 * no separate value field.
 */
using Newtonsoft.Json.Linq;
using static Players;
namespace NetworkUI;

public struct InputfieldEditCallbackData
{
	public Player Player;

	public string InputfieldIdentifier;

	public JObject Storage;
}
