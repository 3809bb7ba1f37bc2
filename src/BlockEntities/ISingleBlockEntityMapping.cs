/*
 * Supplies the single item type a tracker should be registered for.
 */
namespace BlockEntities
{
	public interface ISingleBlockEntityMapping
	{
		ItemTypes.ItemType TypeToRegister { get; }
	}
}
