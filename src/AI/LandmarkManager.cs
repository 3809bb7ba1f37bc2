/*
 * Registers landmark kinds by name and hands out LandmarkType values whose index is the one-based
 * position in the registered list, so index 0 stays free for the default, invalid type.
 * Registering an existing name replaces its settings but keeps its index, then stamps the new type
 * onto each item type the settings name. GetItemTypedata serves a cached per-item-type array of
 * pathing impact and landmark. The array is rebuilt when missing, too short, or when the item type
 * count has changed. Registration clears the cache because stamped landmark types would otherwise
 * be stale.
 */
using System.Collections.Generic;

namespace AI
{
	public class LandmarkManager
	{
		public static LandmarkType NPCShopType { get; set; }

		private readonly List<ILandmarkSettings> registered = new List<ILandmarkSettings>();

		private readonly Dictionary<string, int> indexByName = new Dictionary<string, int>();

		private AIItemTypeData[] itemTypeData;

		private int itemTypeDataCount = -1;

		public LandmarkType RegisterLandmark(ILandmarkSettings settings)
		{
			int index;
			if (indexByName.TryGetValue(settings.Name, out index))
			{
				registered[index - 1] = settings;
			}
			else
			{
				registered.Add(settings);
				index = registered.Count;
				indexByName[settings.Name] = index;
			}
			LandmarkType type = new LandmarkType((ushort)index, settings.AllowSelfAccess, settings.AllowNeighbourAccess, settings.AllowLowNeighbourAccess, settings.AllowTopAccess);
			IEnumerable<ItemTypes.ItemType> bindTo = settings.GetItemTypesToBindTo();
			if (bindTo != null)
			{
				foreach (ItemTypes.ItemType itemType in bindTo)
				{
					if (itemType != null)
					{
						itemType.LandmarkType = type;
					}
				}
			}
			itemTypeData = null;
			return type;
		}

		public bool TryGetLandmarkType(string name, out LandmarkType type)
		{
			if (name != null && indexByName.TryGetValue(name, out int index))
			{
				ILandmarkSettings settings = registered[index - 1];
				type = new LandmarkType((ushort)index, settings.AllowSelfAccess, settings.AllowNeighbourAccess, settings.AllowLowNeighbourAccess, settings.AllowTopAccess);
				return true;
			}
			type = default(LandmarkType);
			return false;
		}

		public bool TryGetLandmarkType<T>(string name, out T settings) where T : ILandmarkSettings
		{
			if (name != null && indexByName.TryGetValue(name, out int index) && registered[index - 1] is T found)
			{
				settings = found;
				return true;
			}
			settings = default(T);
			return false;
		}

		public AIItemTypeData GetItemTypedata(ushort type)
		{
			AIItemTypeData[] data = itemTypeData;
			if (data == null || type >= data.Length || itemTypeDataCount != ItemTypes._TypeByUShort.Count)
			{
				data = RebuildItemTypeData(type);
			}
			return data[type];
		}

		private AIItemTypeData[] RebuildItemTypeData(ushort atLeast)
		{
			// The array covers both the requested index and the highest known item type; e.g. a
			// request for 5 with types up to 40 gives length 41.
			int length = atLeast + 1;
			foreach (ushort index in ItemTypes._TypeByUShort.Keys)
			{
				if (index >= length)
				{
					length = index + 1;
				}
			}
			AIItemTypeData[] data = new AIItemTypeData[length];
			for (int i = 0; i < length; i++)
			{
				// Indices with no item type read as solid with no landmark.
				data[i] = new AIItemTypeData(ItemTypes.EPathingImpact.AsSolid, default(LandmarkType));
			}
			foreach (KeyValuePair<ushort, ItemTypes.ItemType> pair in ItemTypes._TypeByUShort)
			{
				data[pair.Key] = new AIItemTypeData(pair.Value.PathingImpact, pair.Value.LandmarkType);
			}
			itemTypeDataCount = ItemTypes._TypeByUShort.Count;
			itemTypeData = data;
			return data;
		}
	}
}
