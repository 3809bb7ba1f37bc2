/*
 * Mod callback contract taking one tuple: the player, the new JObject storage and the UI name
 * string.
 */
using Newtonsoft.Json.Linq;
using static Players;
namespace ModLoaderInterfaces;

public interface IOnPlayerChangedNetworkUIStorage : IModCallbackConsumer
{
	void OnPlayerChangedNetworkUIStorage((Player player, JObject newStorage, string uiName) tuple);
}
