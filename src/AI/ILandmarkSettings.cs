/*
 * Describes one landmark kind: its unique name, access flags, and the item types that carry it.
 */
using System.Collections.Generic;

namespace AI
{
	public interface ILandmarkSettings
	{
		string Name { get; }

		bool AllowSelfAccess { get; }

		bool AllowNeighbourAccess { get; }

		bool AllowLowNeighbourAccess { get; }

		bool AllowTopAccess { get; }

		IEnumerable<ItemTypes.ItemType> GetItemTypesToBindTo();
	}
}
