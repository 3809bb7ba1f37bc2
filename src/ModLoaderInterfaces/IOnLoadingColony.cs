/*
 * Callback that reads a colony's JSON data while it loads.
 */
using Newtonsoft.Json.Linq;
namespace ModLoaderInterfaces;

public interface IOnLoadingColony : IModCallbackConsumer
{
	void OnLoadingColony(Colony colony, JObject json);
}
