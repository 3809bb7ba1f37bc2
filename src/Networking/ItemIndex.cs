/*
 * Tool slot indexes numbered directly after the last regular inventory slot.
 */
namespace Networking
{
	public enum ItemIndex
	{
		CommandTool = Inventory.INVENTORY_SIZE,
		BannerTool
	}
}
