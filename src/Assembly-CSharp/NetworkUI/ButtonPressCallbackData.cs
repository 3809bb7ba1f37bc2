using Newtonsoft.Json.Linq;
using Players;
namespace NetworkUI;

public struct ButtonPressCallbackData
{
	public Player Player;

	public string ButtonIdentifier;

	public JObject Storage;

	public JToken ButtonPayload;
}
