/*
 * Statistics payload made of a request interval, the time axis of the active period, the
 * definition of each statistic type, and the graph entries to draw. Serialize writes these parts
 * in that order, puts a count before each list, and lets definitions and entries write their own
 * fields. Clear empties everything so the object can be reused; ActiveTimePeriod returns to
 * default, whose Times graph has no samples.
 */
using System.Collections.Generic;
using Welremex;

namespace Shared.Stats
{
	public class SharedStatisticsData
	{
		public int RequestUpdateIntervalMS;

		public TimePeriodData ActiveTimePeriod;

		public readonly List<DataDefinition> StatisticTypes = new List<DataDefinition>();

		public readonly List<DataEntry> Entries = new List<DataEntry>();

		public void Clear()
		{
			RequestUpdateIntervalMS = 0;
			ActiveTimePeriod = default;
			StatisticTypes.Clear();
			Entries.Clear();
		}

		public void Serialize(ByteBuilder b)
		{
			b.WriteVariable(RequestUpdateIntervalMS);
			// Times is a GraphItem, so the time axis uses the same count-then-samples layout as
			// the entry graphs; a default period writes a count of zero.
			ActiveTimePeriod.Times.Serialize(b);
			b.WriteVariable(StatisticTypes.Count);
			for (int i = 0; i < StatisticTypes.Count; i++)
			{
				StatisticTypes[i].Serialize(b);
			}
			b.WriteVariable(Entries.Count);
			for (int i = 0; i < Entries.Count; i++)
			{
				Entries[i].Serialize(b);
			}
		}

		public struct TimePeriodData
		{
			public GraphItem Times;
		}

		public struct DataKey
		{
			public string Key;

			public DataKey(string key)
			{
				Key = key;
			}
		}

		public struct DataDefinition
		{
			public DataKey Key;
			public string LocalizationKey;
			public EShownIntegerType ShownIntegerType;
			public EGraphSortType GraphSortType;
			public EScaleType ScaleType;
			public bool HasItemFilter;

			public DataDefinition(DataKey key, string localizationKey, EShownIntegerType shownIntegerType, EGraphSortType graphSortType, EScaleType scaleType, bool hasItemFilter)
			{
				Key = key;
				LocalizationKey = localizationKey;
				ShownIntegerType = shownIntegerType;
				GraphSortType = graphSortType;
				ScaleType = scaleType;
				HasItemFilter = hasItemFilter;
			}

			public void Serialize(ByteBuilder b)
			{
				// Fixed field order: key, localization key, then the three enums as single bytes
				// and the filter flag.
				b.Write(Key.Key);
				b.Write(LocalizationKey);
				b.Write((byte)ShownIntegerType);
				b.Write((byte)GraphSortType);
				b.Write((byte)ScaleType);
				b.Write(HasItemFilter);
			}

			public enum EShownIntegerType : byte
			{
				LastSample,
				DeltasSum
			}

			public enum EGraphSortType : byte
			{
				Maximum,
				DeltasSum
			}

			public enum EScaleType : byte
			{
				Linear
			}
		}

		public struct DataEntry
		{
			public GraphItem GraphItem;
			public string LocalizationKey;
			public ushort IconType;
			public ushort UniqueHighlightData;
			public ushort FilterItemType;

			public void Serialize(ByteBuilder b)
			{
				GraphItem.Serialize(b);
				// Unlike DataDefinition, which uses plain Write for its localization key, an entry
				// writes its key through WriteOptionalString.
				b.WriteOptionalString(LocalizationKey);
				b.WriteVariable(IconType);
				b.WriteVariable(UniqueHighlightData);
				b.WriteVariable(FilterItemType);
			}
		}
	}
}
