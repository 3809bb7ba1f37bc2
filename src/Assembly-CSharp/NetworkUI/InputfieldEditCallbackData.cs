using Newtonsoft.Json.Linq;
using Players;
namespace NetworkUI;

public struct InputfieldEditCallbackData
{
	public Player Player;

	public string InputfieldIdentifier;

	public JObject Storage;
}
