/*
 * Supplies all item types a tracker should be registered for.
 */
using System.Collections.Generic;

namespace BlockEntities
{
	public interface IMultiBlockEntityMapping
	{
		IEnumerable<ItemTypes.ItemType> TypesToRegister { get; }
	}
}
