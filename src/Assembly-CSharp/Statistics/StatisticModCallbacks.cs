/*
 * Builds the statistics popup data for one request. OnSendingStatisticsData first pads every
 * colony's statistics periods to the colony group's sample counts. It then lists the available
 * statistic types in gatherer.DataPacket.StatisticTypes, and finally looks up
 * gatherer.RequestedStatisticType.Key in GatherStatisticsLookup and runs the matching Insert
 * method, which appends rows to gatherer.DataPacket.Entries. The base keys mostly report the whole
 * group: production, consumption, idle and tool use merge each colony's graphs by key, while
 * stockpile, points, meals and trade read group-level lists. The ".out" keys and
 * "welremex.outpost" read only gatherer.Colony's own lists. Every method shares the gatherer's
 * Colony, RequestedTimePeriodIndex and DataPacket.
 */
namespace Statistics
{
	/// <summary>
	/// Implements the mod loader's statistics callback. The dispatch table is an instance field, so
	/// lookups go through whichever instance the loader calls.
	/// </summary>
	public class StatisticModCallbacks : ModLoaderInterfaces.IOnSendingStatisticsData, ModLoaderInterfaces.IModCallbackConsumer
	{
		[ModLoader.ModCallback("base", -1f)]
		public void OnSendingStatisticsData(StatisticsManager gatherer)
		{
			// Padding runs before any Insert method, so per-colony graphs already match the
			// group's sample counts when they are read or summed below.
			PadOutposts(gatherer);
			// Type definitions are added on every request, whatever key was asked for, so the
			// packet always carries the current list of types next to the requested entries.
			AddStatisticsTypes(gatherer);
			System.Action<StatisticsManager> action;
			// A key with no table entry leaves Entries as it is; only the type list is filled for
			// such a request.
			if (this.GatherStatisticsLookup.TryGetValue(gatherer.RequestedStatisticType.Key, out action))
			{
				action(gatherer);
			}
		}

		private static void AddStatisticsTypes(StatisticsManager gatherer)
		{
			// Stockpile and colony show the last sample and sort by maximum, because they are
			// levels. The flow types below use DeltasSum for both the shown value and the sort.
			gatherer.DataPacket.StatisticTypes.Add(new Shared.Stats.SharedStatisticsData.DataDefinition(new Shared.Stats.SharedStatisticsData.DataKey("welremex.stockpile"), "popup.inventory.stats.type-stockpile", Shared.Stats.SharedStatisticsData.DataDefinition.EShownIntegerType.LastSample, Shared.Stats.SharedStatisticsData.DataDefinition.EGraphSortType.Maximum, Shared.Stats.SharedStatisticsData.DataDefinition.EScaleType.Linear, true));
			gatherer.DataPacket.StatisticTypes.Add(new Shared.Stats.SharedStatisticsData.DataDefinition(new Shared.Stats.SharedStatisticsData.DataKey("welremex.colony"), "popup.inventory.stats.type-colony", Shared.Stats.SharedStatisticsData.DataDefinition.EShownIntegerType.LastSample, Shared.Stats.SharedStatisticsData.DataDefinition.EGraphSortType.Maximum, Shared.Stats.SharedStatisticsData.DataDefinition.EScaleType.Linear, false));
			// With more than one colony in the group, the group-wide labels switch to their "-col"
			// variants and five ".out" types are added. For example, a single colony gets six
			// types, and three colonies get eleven, before the trade types.
			int count = gatherer.Colony.ColonyGroup.Colonies.Count;
			gatherer.DataPacket.StatisticTypes.Add(new Shared.Stats.SharedStatisticsData.DataDefinition(new Shared.Stats.SharedStatisticsData.DataKey("welremex.consumption"), (count > 1) ? "popup.inventory.stats.type-consumption-col" : "popup.inventory.stats.type-consumption", Shared.Stats.SharedStatisticsData.DataDefinition.EShownIntegerType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EGraphSortType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EScaleType.Linear, true));
			gatherer.DataPacket.StatisticTypes.Add(new Shared.Stats.SharedStatisticsData.DataDefinition(new Shared.Stats.SharedStatisticsData.DataKey("welremex.production"), (count > 1) ? "popup.inventory.stats.type-production-col" : "popup.inventory.stats.type-production", Shared.Stats.SharedStatisticsData.DataDefinition.EShownIntegerType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EGraphSortType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EScaleType.Linear, true));
			gatherer.DataPacket.StatisticTypes.Add(new Shared.Stats.SharedStatisticsData.DataDefinition(new Shared.Stats.SharedStatisticsData.DataKey("welremex.npcidle"), (count > 1) ? "popup.inventory.stats.type-idle-jobs-col" : "popup.inventory.stats.type-idle-jobs", Shared.Stats.SharedStatisticsData.DataDefinition.EShownIntegerType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EGraphSortType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EScaleType.Linear, true));
			gatherer.DataPacket.StatisticTypes.Add(new Shared.Stats.SharedStatisticsData.DataDefinition(new Shared.Stats.SharedStatisticsData.DataKey("welremex.tooluse"), (count > 1) ? "popup.inventory.stats.type-tooluse-col" : "popup.inventory.stats.type-tooluse", Shared.Stats.SharedStatisticsData.DataDefinition.EShownIntegerType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EGraphSortType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EScaleType.Linear, true));
			if (count > 1)
			{
				// These ".out" keys dispatch to the Outpost variants, which read only
				// gatherer.Colony, while the matching base keys above merge the whole group.
				gatherer.DataPacket.StatisticTypes.Add(new Shared.Stats.SharedStatisticsData.DataDefinition(new Shared.Stats.SharedStatisticsData.DataKey("welremex.outpost"), "popup.inventory.stats.type-outpost", Shared.Stats.SharedStatisticsData.DataDefinition.EShownIntegerType.LastSample, Shared.Stats.SharedStatisticsData.DataDefinition.EGraphSortType.Maximum, Shared.Stats.SharedStatisticsData.DataDefinition.EScaleType.Linear, false));
				gatherer.DataPacket.StatisticTypes.Add(new Shared.Stats.SharedStatisticsData.DataDefinition(new Shared.Stats.SharedStatisticsData.DataKey("welremex.consumption.out"), "popup.inventory.stats.type-consumption-out", Shared.Stats.SharedStatisticsData.DataDefinition.EShownIntegerType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EGraphSortType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EScaleType.Linear, true));
				gatherer.DataPacket.StatisticTypes.Add(new Shared.Stats.SharedStatisticsData.DataDefinition(new Shared.Stats.SharedStatisticsData.DataKey("welremex.production.out"), "popup.inventory.stats.type-production-out", Shared.Stats.SharedStatisticsData.DataDefinition.EShownIntegerType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EGraphSortType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EScaleType.Linear, true));
				gatherer.DataPacket.StatisticTypes.Add(new Shared.Stats.SharedStatisticsData.DataDefinition(new Shared.Stats.SharedStatisticsData.DataKey("welremex.npcidle.out"), "popup.inventory.stats.type-idle-jobs-out", Shared.Stats.SharedStatisticsData.DataDefinition.EShownIntegerType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EGraphSortType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EScaleType.Linear, true));
				gatherer.DataPacket.StatisticTypes.Add(new Shared.Stats.SharedStatisticsData.DataDefinition(new Shared.Stats.SharedStatisticsData.DataKey("welremex.tooluse.out"), "popup.inventory.stats.type-tooluse-out", Shared.Stats.SharedStatisticsData.DataDefinition.EShownIntegerType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EGraphSortType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EScaleType.Linear, true));
			}
			// RequestedTimePeriodIndex indexes the group's period list directly, so it must be a
			// valid index there.
			Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> outboundTradesGraphs = gatherer.Colony.ColonyGroup.Statistics.statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].OutboundTradesGraphs;
			// The trade-out type is listed only when the group has at least one outbound trade
			// graph for the requested period.
			if (outboundTradesGraphs != null && outboundTradesGraphs.Count > 0)
			{
				gatherer.DataPacket.StatisticTypes.Add(new Shared.Stats.SharedStatisticsData.DataDefinition(new Shared.Stats.SharedStatisticsData.DataKey("welremex.trade-out"), "popup.inventory.stats.type-trade-out", Shared.Stats.SharedStatisticsData.DataDefinition.EShownIntegerType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EGraphSortType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EScaleType.Linear, true));
			}
			Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> inboundTradesGraphs = gatherer.Colony.ColonyGroup.Statistics.statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].InboundTradesGraphs;
			// Inbound trades follow the same rule as outbound ones: the type is listed only when
			// the list is non-null and non-empty.
			if (inboundTradesGraphs != null && inboundTradesGraphs.Count > 0)
			{
				gatherer.DataPacket.StatisticTypes.Add(new Shared.Stats.SharedStatisticsData.DataDefinition(new Shared.Stats.SharedStatisticsData.DataKey("welremex.trade-in"), "popup.inventory.stats.type-trade-in", Shared.Stats.SharedStatisticsData.DataDefinition.EShownIntegerType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EGraphSortType.DeltasSum, Shared.Stats.SharedStatisticsData.DataDefinition.EScaleType.Linear, true));
			}
		}

		/// <summary>
		/// For each colony and each of its periods j, brings the colony's period j up to the
		/// SampleCount of the group's period j. For example, if the group's period 0 has 120
		/// samples and a colony's period 0 has 100, that colony's period is padded to 120. Index j
		/// is used on both lists, so the group needs at least as many periods as each colony.
		/// </summary>
		public static void PadOutposts(StatisticsManager gatherer)
		{
			ColonyGroup colonyGroup = gatherer.Colony.ColonyGroup;
			ref var statistics = ref colonyGroup.Statistics.statistics;
			for (int i = 0; i < colonyGroup.Colonies.Count; i++)
			{
				ref var statistics2 = ref colonyGroup.Colonies.GetAt(i).Statistics;
				for (int j = 0; j < statistics2.TimePeriods.Count; j++)
				{
					// All periods are padded, not only the requested one.
					statistics2.TimePeriods.GetAt(j).PadToSampleCount(statistics.TimePeriods.GetAt(j).GraphTime.SampleCount);
				}
			}
		}

		/// <summary>
		/// Reads the group-level stockpile graphs for the requested period and adds one row per
		/// item key. That key serves as icon, highlight id and filter. A null list adds nothing.
		/// </summary>
		public static void InsertStockpileStats(StatisticsManager gatherer)
		{
			Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> graphItems = gatherer.Colony.ColonyGroup.Statistics.statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].GraphItems;
			if (graphItems != null)
			{
				for (int i = 0; i < graphItems.Count; i++)
				{
					var (itemKey, graphItem) = graphItems.GetAtIndex(i);
					gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
					{
						GraphItem = graphItem,
						IconType = itemKey,
						UniqueHighlightData = itemKey,
						FilterItemType = itemKey
					});
				}
			}
		}

		/// <summary>
		/// Outpost tool use reads only the requesting colony's own list, one row per item key. The
		/// graphs were already padded by PadOutposts.
		/// </summary>
		public static void InsertToolUseStatsOutpost(StatisticsManager gatherer)
		{
			Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> toolUse = gatherer.Colony.Statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].ToolUse;
			if (toolUse != null)
			{
				for (int i = 0; i < toolUse.Count; i++)
				{
					var (itemKey, graphItem) = toolUse.GetAtIndex(i);
					gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
					{
						GraphItem = graphItem,
						IconType = itemKey,
						UniqueHighlightData = itemKey,
						FilterItemType = itemKey
					});
				}
			}
		}

		/// <summary>
		/// Merges tool use across all colonies of the group by item key. For example, if colony A
		/// and colony B both have key 5 and only B has key 7, then key 5 is A's clone with B's
		/// graph added, and key 7 is B's clone. The merged list is sorted by key, so rows come out
		/// in key order.
		/// </summary>
		public static void InsertToolUseStatsColony(StatisticsManager gatherer)
		{
			Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> sortedList = new Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem>();
			ColonyGroup colonyGroup = gatherer.Colony.ColonyGroup;
			// The target sample count is taken from the group's period at the requested index.
			// Each source graph is padded to it before merging.
			int sampleCount = colonyGroup.Statistics.statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].GraphTime.SampleCount;
			for (int i = 0; i < colonyGroup.Colonies.Count; i++)
			{
				Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> toolUse = colonyGroup.Colonies.GetAt(i).Statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].ToolUse;
				if (toolUse == null)
				{
					// A colony with no tool-use list for this period adds nothing to the merge.
					continue;
				}
				for (int j = 0; j < toolUse.Count; j++)
				{
					var (itemKey, valueAtIndex) = toolUse.GetAtIndex(j);
					valueAtIndex.PadToSampleCount(sampleCount);
					// The first colony that has a key stores a Clone. Later colonies are added
					// into that stored value through the slot index that Contains returns.
					if (sortedList.Contains(itemKey, out var index))
					{
						sortedList.GetValueAtIndexRef(index).AddSum(valueAtIndex);
					}
					else
					{
						sortedList[itemKey] = valueAtIndex.Clone();
					}
				}
			}
			// No colony had tool-use data, so no rows are added.
			if (sortedList.Count <= 0)
			{
				return;
			}
			for (int k = 0; k < sortedList.Count; k++)
			{
				var (itemKey2, graphItem) = sortedList.GetAtIndex(k);
				gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
				{
					GraphItem = graphItem,
					IconType = itemKey2,
					UniqueHighlightData = itemKey2,
					FilterItemType = itemKey2
				});
			}
		}

		/// <summary>
		/// This is the outpost view of production. It reads only gatherer.Colony's Produced list,
		/// with no merging.
		/// </summary>
		public static void InsertProductionStatsOutpost(StatisticsManager gatherer)
		{
			Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> produced = gatherer.Colony.Statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].Produced;
			if (produced != null)
			{
				for (int i = 0; i < produced.Count; i++)
				{
					var (itemKey, graphItem) = produced.GetAtIndex(i);
					gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
					{
						GraphItem = graphItem,
						IconType = itemKey,
						UniqueHighlightData = itemKey,
						FilterItemType = itemKey
					});
				}
			}
		}

		/// <summary>
		/// Merges production across the group the same way InsertToolUseStatsColony merges tool
		/// use, but over each colony's Produced list.
		/// </summary>
		public static void InsertProductionStatsColony(StatisticsManager gatherer)
		{
			Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> sortedList = new Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem>();
			ColonyGroup colonyGroup = gatherer.Colony.ColonyGroup;
			int sampleCount = colonyGroup.Statistics.statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].GraphTime.SampleCount;
			for (int i = 0; i < colonyGroup.Colonies.Count; i++)
			{
				Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> produced = colonyGroup.Colonies.GetAt(i).Statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].Produced;
				if (produced == null)
				{
					continue;
				}
				for (int j = 0; j < produced.Count; j++)
				{
					var (itemKey, valueAtIndex) = produced.GetAtIndex(j);
					// Padding happens before Clone or AddSum so both operands share the group's
					// sample count.
					valueAtIndex.PadToSampleCount(sampleCount);
					if (sortedList.Contains(itemKey, out var index))
					{
						sortedList.GetValueAtIndexRef(index).AddSum(valueAtIndex);
					}
					else
					{
						sortedList[itemKey] = valueAtIndex.Clone();
					}
				}
			}
			if (sortedList.Count <= 0)
			{
				return;
			}
			for (int k = 0; k < sortedList.Count; k++)
			{
				var (itemKey2, graphItem) = sortedList.GetAtIndex(k);
				gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
				{
					GraphItem = graphItem,
					IconType = itemKey2,
					UniqueHighlightData = itemKey2,
					FilterItemType = itemKey2
				});
			}
		}

		/// <summary>
		/// This is the outpost view of consumption. It reads only gatherer.Colony's Consumed list.
		/// </summary>
		public static void InsertConsumptionStatsOutpost(StatisticsManager gatherer)
		{
			Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> consumed = gatherer.Colony.Statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].Consumed;
			if (consumed != null)
			{
				for (int i = 0; i < consumed.Count; i++)
				{
					var (itemKey, graphItem) = consumed.GetAtIndex(i);
					gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
					{
						GraphItem = graphItem,
						IconType = itemKey,
						UniqueHighlightData = itemKey,
						FilterItemType = itemKey
					});
				}
			}
		}

		/// <summary>
		/// Merges consumption across the group the same way, but over each colony's Consumed list.
		/// </summary>
		public static void InsertConsumptionStatsColony(StatisticsManager gatherer)
		{
			Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> sortedList = new Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem>();
			ColonyGroup colonyGroup = gatherer.Colony.ColonyGroup;
			int sampleCount = colonyGroup.Statistics.statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].GraphTime.SampleCount;
			for (int i = 0; i < colonyGroup.Colonies.Count; i++)
			{
				Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> consumed = colonyGroup.Colonies.GetAt(i).Statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].Consumed;
				if (consumed == null)
				{
					continue;
				}
				for (int j = 0; j < consumed.Count; j++)
				{
					var (itemKey, valueAtIndex) = consumed.GetAtIndex(j);
					valueAtIndex.PadToSampleCount(sampleCount);
					if (sortedList.Contains(itemKey, out var index))
					{
						sortedList.GetValueAtIndexRef(index).AddSum(valueAtIndex);
					}
					else
					{
						sortedList[itemKey] = valueAtIndex.Clone();
					}
				}
			}
			if (sortedList.Count <= 0)
			{
				return;
			}
			for (int k = 0; k < sortedList.Count; k++)
			{
				var (itemKey2, graphItem) = sortedList.GetAtIndex(k);
				gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
				{
					GraphItem = graphItem,
					IconType = itemKey2,
					UniqueHighlightData = itemKey2,
					FilterItemType = itemKey2
				});
			}
		}

		/// <summary>
		/// Merges NPC idle-time graphs across the group by NPC type index, then turns each key into
		/// an NPCType. Only types that have NPCTypeStandardSettings get a row. The row is labelled
		/// "npcs." plus the type's KeyName and uses the shared npcicon, so it sets no
		/// FilterItemType.
		/// </summary>
		public static void InsertIdleStatsColony(StatisticsManager gatherer)
		{
			Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> sortedList = new Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem>();
			ColonyGroup colonyGroup = gatherer.Colony.ColonyGroup;
			int sampleCount = colonyGroup.Statistics.statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].GraphTime.SampleCount;
			for (int i = 0; i < colonyGroup.Colonies.Count; i++)
			{
				Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> nPCIdleMS = colonyGroup.Colonies.GetAt(i).Statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].NPCIdleMS;
				if (nPCIdleMS == null)
				{
					continue;
				}
				for (int j = 0; j < nPCIdleMS.Count; j++)
				{
					var (itemKey, valueAtIndex) = nPCIdleMS.GetAtIndex(j);
					valueAtIndex.PadToSampleCount(sampleCount);
					if (sortedList.Contains(itemKey, out var index))
					{
						sortedList.GetValueAtIndexRef(index).AddSum(valueAtIndex);
					}
					else
					{
						sortedList[itemKey] = valueAtIndex.Clone();
					}
				}
			}
			// This has no empty check; an empty merge simply adds no rows.
			for (int k = 0; k < sortedList.Count; k++)
			{
				var (itemKey2, graphItem) = sortedList.GetAtIndex(k);
				NPC.NPCType nPCType = new NPC.NPCType(itemKey2);
				// A key whose type has no standard settings is dropped, even though its graph was
				// merged above.
				if (nPCType.TryGetSettings<NPC.NPCTypeStandardSettings>(out var settings))
				{
					gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
					{
						GraphItem = graphItem,
						LocalizationKey = "npcs." + settings.KeyName,
						IconType = BlockTypes.BuiltinBlocks.Indices.npcicon,
						UniqueHighlightData = itemKey2
					});
				}
			}
		}

		/// <summary>
		/// Outpost idle time uses the requesting colony's own NPCIdleMS list with the same settings
		/// filter. It pads only the graphs that pass that filter, and pads them to the group's
		/// sample count.
		/// </summary>
		public static void InsertIdleStatsOutpost(StatisticsManager gatherer)
		{
			int sampleCount = gatherer.Colony.ColonyGroup.Statistics.statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].GraphTime.SampleCount;
			Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> nPCIdleMS = gatherer.Colony.Statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].NPCIdleMS;
			if (nPCIdleMS == null)
			{
				return;
			}
			for (int i = 0; i < nPCIdleMS.Count; i++)
			{
				var (itemKey, graphItem) = nPCIdleMS.GetAtIndex(i);
				NPC.NPCType nPCType = new NPC.NPCType(itemKey);
				if (nPCType.TryGetSettings<NPC.NPCTypeStandardSettings>(out var settings))
				{
					// Padding happens only here, after the settings check, so skipped types are
					// left as they are.
					graphItem.PadToSampleCount(sampleCount);
					gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
					{
						GraphItem = graphItem,
						LocalizationKey = "npcs." + settings.KeyName,
						IconType = BlockTypes.BuiltinBlocks.Indices.npcicon,
						UniqueHighlightData = itemKey
					});
				}
			}
		}

		/// <summary>
		/// Builds the group summary rows. NPC count, beds and unemployed are summed over all
		/// colonies, while points, meals and sanctified come straight from the group-level period.
		/// </summary>
		public static void InsertColonyStats(StatisticsManager gatherer)
		{
			ref var timePeriod = ref gatherer.Colony.Statistics.TimePeriods.GetAt(gatherer.RequestedTimePeriodIndex);
			ref ColonyGroup colonyGroup = ref gatherer.Colony.ColonyGroup;
			ref var timePeriod2 = ref colonyGroup.Statistics.statistics.TimePeriods.GetAt(gatherer.RequestedTimePeriodIndex);
			// A group with no colonies yields no rows. This check comes after the group period
			// lookup, so the requested index must be valid even then.
			if (colonyGroup.Colonies.Count < 1)
			{
				return;
			}
			// Colony 0's graphs are cloned as the starting totals. The loop below adds colonies 1
			// to Count-1, so each colony is counted once.
			ref var timePeriod3 = ref colonyGroup.Colonies.GetAt(0).Statistics.TimePeriods.GetAt(gatherer.RequestedTimePeriodIndex);
			Shared.Stats.GraphItem graphItem = timePeriod3.GraphNPCCount.Clone();
			Shared.Stats.GraphItem graphItem2 = timePeriod3.GraphBedCount.Clone();
			Shared.Stats.GraphItem graphItem3 = timePeriod3.GraphUnemployed.Clone();
			for (int i = 1; i < colonyGroup.Colonies.Count; i++)
			{
				ref var timePeriod4 = ref colonyGroup.Colonies.GetAt(i).Statistics.TimePeriods.GetAt(gatherer.RequestedTimePeriodIndex);
				graphItem.AddSum(timePeriod4.GraphNPCCount);
				graphItem2.AddSum(timePeriod4.GraphBedCount);
				graphItem3.AddSum(timePeriod4.GraphUnemployed);
			}
			// The fixed highlight ids count down from ushort.MaxValue (65535 to 65530), which
			// keeps these non-item rows distinct from one another. The NPC, unemployed and beds
			// ids match InsertOutpostStats.
			gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
			{
				GraphItem = graphItem,
				LocalizationKey = "popup.inventory.stats.entry-npccount",
				IconType = BlockTypes.BuiltinBlocks.Indices.npcicon,
				UniqueHighlightData = ushort.MaxValue
			});
			gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
			{
				GraphItem = graphItem3,
				LocalizationKey = "popup.inventory.stats.entry-unemployed",
				IconType = BlockTypes.BuiltinBlocks.Indices.npcicon,
				UniqueHighlightData = 65534
			});
			gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
			{
				GraphItem = graphItem2,
				LocalizationKey = "popup.inventory.stats.entry-beds",
				IconType = BlockTypes.BuiltinBlocks.Indices.bed,
				UniqueHighlightData = 65533
			});
			// These three rows use the group period's graphs directly, without cloning or summing.
			gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
			{
				GraphItem = timePeriod2.GraphColonyPoint,
				LocalizationKey = "popup.inventory.stats.entry-points",
				IconType = BlockTypes.BuiltinBlocks.Indices.points,
				UniqueHighlightData = 65532
			});
			gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
			{
				GraphItem = timePeriod2.GraphTotalMeals,
				LocalizationKey = "popup.inventory.stats.entry-meals",
				IconType = BlockTypes.BuiltinBlocks.Indices.bread,
				UniqueHighlightData = 65531
			});
			gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
			{
				GraphItem = timePeriod2.GraphSanctifiedPoint,
				LocalizationKey = "popup.inventory.stats.entry-sanctified",
				IconType = BlockTypes.BuiltinBlocks.Indices.sanctifiertable,
				UniqueHighlightData = 65530
			});
		}

		/// <summary>
		/// Outpost view of the colony rows. It shows only the requesting colony's own NPC,
		/// unemployed and bed graphs, uncloned, with the same highlight ids as the group view.
		/// </summary>
		public static void InsertOutpostStats(StatisticsManager gatherer)
		{
			ref var timePeriod = ref gatherer.Colony.Statistics.TimePeriods.GetAt(gatherer.RequestedTimePeriodIndex);
			gatherer.Colony.ColonyGroup.Statistics.statistics.TimePeriods.GetAt(gatherer.RequestedTimePeriodIndex);
			gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
			{
				GraphItem = timePeriod.GraphNPCCount,
				LocalizationKey = "popup.inventory.stats.entry-npccount",
				IconType = BlockTypes.BuiltinBlocks.Indices.npcicon,
				UniqueHighlightData = ushort.MaxValue
			});
			gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
			{
				GraphItem = timePeriod.GraphUnemployed,
				LocalizationKey = "popup.inventory.stats.entry-unemployed",
				IconType = BlockTypes.BuiltinBlocks.Indices.npcicon,
				UniqueHighlightData = 65534
			});
			gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
			{
				GraphItem = timePeriod.GraphBedCount,
				LocalizationKey = "popup.inventory.stats.entry-beds",
				IconType = BlockTypes.BuiltinBlocks.Indices.bed,
				UniqueHighlightData = 65533
			});
		}

		/// <summary>
		/// Adds one row per item in the group's outbound trade graphs for the requested period.
		/// AddStatisticsTypes lists this key only when that list is non-null and non-empty.
		/// </summary>
		public static void InsertTradeOutStats(StatisticsManager gatherer)
		{
			Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> outboundTradesGraphs = gatherer.Colony.ColonyGroup.Statistics.statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].OutboundTradesGraphs;
			for (int i = 0; i < outboundTradesGraphs.Count; i++)
			{
				var (itemKey, graphItem) = outboundTradesGraphs.GetAtIndex(i);
				gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
				{
					GraphItem = graphItem,
					IconType = itemKey,
					UniqueHighlightData = itemKey,
					FilterItemType = itemKey
				});
			}
		}

		/// <summary>
		/// Adds one row per item in the group's inbound trade graphs, mirroring
		/// InsertTradeOutStats.
		/// </summary>
		public static void InsertTradeInStats(StatisticsManager gatherer)
		{
			Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> inboundTradesGraphs = gatherer.Colony.ColonyGroup.Statistics.statistics.TimePeriods[gatherer.RequestedTimePeriodIndex].InboundTradesGraphs;
			for (int i = 0; i < inboundTradesGraphs.Count; i++)
			{
				var (itemKey, graphItem) = inboundTradesGraphs.GetAtIndex(i);
				gatherer.DataPacket.Entries.Add(new Shared.Stats.SharedStatisticsData.DataEntry
				{
					GraphItem = graphItem,
					IconType = itemKey,
					UniqueHighlightData = itemKey,
					FilterItemType = itemKey
				});
			}
		}

		/// <summary>
		/// These strings must match the literals in AddStatisticsTypes and the
		/// GatherStatisticsLookup keys, or a request will find no handler. The ".out" keys have no
		/// constant and appear only as literals.
		/// </summary>
		public const string STOCKPILE_KEY = "welremex.stockpile";

		public const string IDLE_KEY = "welremex.npcidle";

		public const string COLONY_KEY = "welremex.colony";

		public const string OUTPOST_KEY = "welremex.outpost";

		public const string TRADE_OUT_KEY = "welremex.trade-out";

		public const string TRADE_IN_KEY = "welremex.trade-in";

		public const string PRODUCTION_KEY = "welremex.production";

		public const string CONSUMPTION_KEY = "welremex.consumption";

		public const string TOOL_USE_KEY = "welremex.tooluse";

		/// <summary>
		/// Maps each requested type key to the method that fills Entries. It holds thirteen keys:
		/// each base key for production, consumption, idle and tool use goes to a Colony variant
		/// that merges the group, and each ".out" key goes to an Outpost variant.
		/// </summary>
		public System.Collections.Generic.Dictionary<string, System.Action<StatisticsManager>> GatherStatisticsLookup = new System.Collections.Generic.Dictionary<string, System.Action<StatisticsManager>>
		{
			{
				"welremex.stockpile",
				InsertStockpileStats
			},
			{
				"welremex.npcidle",
				InsertIdleStatsColony
			},
			{
				"welremex.npcidle.out",
				InsertIdleStatsOutpost
			},
			{
				"welremex.colony",
				InsertColonyStats
			},
			{
				"welremex.outpost",
				InsertOutpostStats
			},
			{
				"welremex.trade-out",
				InsertTradeOutStats
			},
			{
				"welremex.trade-in",
				InsertTradeInStats
			},
			{
				"welremex.production",
				InsertProductionStatsColony
			},
			{
				"welremex.production.out",
				InsertProductionStatsOutpost
			},
			{
				"welremex.consumption",
				InsertConsumptionStatsColony
			},
			{
				"welremex.consumption.out",
				InsertConsumptionStatsOutpost
			},
			{
				"welremex.tooluse",
				InsertToolUseStatsColony
			},
			{
				"welremex.tooluse.out",
				InsertToolUseStatsOutpost
			}
		};
	}
}
