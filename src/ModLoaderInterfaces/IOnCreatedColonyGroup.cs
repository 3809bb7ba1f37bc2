/*
 * Callback run when a new colony group is created.
 */
namespace ModLoaderInterfaces;

public interface IOnCreatedColonyGroup : IModCallbackConsumer
{
	void OnCreatedColonyGroup(ColonyGroup colony);
}
