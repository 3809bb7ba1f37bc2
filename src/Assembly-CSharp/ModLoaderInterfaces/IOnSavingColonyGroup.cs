/*
 * Mod callback contract receiving a ColonyGroup and then its JObject, the same order as
 * IOnSavingColony.
 */
using Newtonsoft.Json.Linq;
namespace ModLoaderInterfaces;

public interface IOnSavingColonyGroup : IModCallbackConsumer
{
	void OnSavingColonyGroup(ColonyGroup colony, JObject json);
}
