using Newtonsoft.Json.Linq;
using Players;
namespace NetworkUI;

public struct SliderIntEditCallbackData
{
	public Player Player;

	public string SliderIdentifier;

	public int Value;

	public JToken Payload;
}
