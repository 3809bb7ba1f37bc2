/*
 * Mod callback contract receiving a Colony first, then its JObject.
 */
using Newtonsoft.Json.Linq;
namespace ModLoaderInterfaces;

public interface IOnSavingColony : IModCallbackConsumer
{
	void OnSavingColony(Colony colony, JObject json);
}
