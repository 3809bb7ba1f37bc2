/*
 * Mod callback contract receiving one JObject through OnSaveWorldMisc.
 */
using Newtonsoft.Json.Linq;
namespace ModLoaderInterfaces;

public interface IOnSaveWorldMisc : IModCallbackConsumer
{
	void OnSaveWorldMisc(JObject data);
}
