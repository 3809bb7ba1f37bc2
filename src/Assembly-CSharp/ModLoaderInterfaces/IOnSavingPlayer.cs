using Newtonsoft.Json.Linq;
using Players;
namespace ModLoaderInterfaces;

public interface IOnSavingPlayer : IModCallbackConsumer
{
	void OnSavingPlayer(JObject playerNode, Player player);
}
