/*
 * Callback that reads miscellaneous world data while it loads.
 */
using Newtonsoft.Json.Linq;
namespace ModLoaderInterfaces;

public interface IOnLoadWorldMisc : IModCallbackConsumer
{
	void OnLoadWorldMisc(JObject data);
}
