/*
 * Callback run when an inventory selection changes.
 */
using static Inventory;
namespace ModLoaderInterfaces;

public interface IOnInventorySelectionChanged : IModCallbackConsumer
{
	void OnInventorySelectionChanged(InventorySelectionContext context);
}
