/*
 * Callback run as each item type is registered.
 */
namespace ModLoaderInterfaces;

public interface IOnItemTypeRegistered : IModCallbackConsumer
{
	void OnItemTypeRegistered(ItemTypes.ItemType type);
}
