/*
 * Callback that reads a colony group's JSON data while it loads.
 */
using Newtonsoft.Json.Linq;
namespace ModLoaderInterfaces;

public interface IOnLoadingColonyGroup : IModCallbackConsumer
{
	void OnLoadingColonyGroup(ColonyGroup colony, JObject json);
}
