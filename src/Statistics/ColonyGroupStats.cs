/*
 * Keeps time-series statistics for a colony group at several sampling resolutions. OnUpdate is
 * throttled by nextRecord to one pass per ColonyStatsTracker.MaxTimeResolutionMS. Each pass
 * records every colony's own statistics and then the group's Tracker. Tracker.Record advances a
 * frame counter in each TimePeriod, and a period takes a new sample only when its counter reaches
 * FrameInterval. Trades recorded between samples are added onto the current sample of each period.
 * The disk format is a period count followed by each period's tagged sections.
 */
using Shared.Stats;
using Welremex;
using Welremex.Collections;

namespace Statistics
{
	public class ColonyGroupStats
	{
		/// <summary>
		/// One TimePeriod per entry of ColonyStatsTracker.PeriodsFrameIntervals, in that order, so
		/// index i always matches interval i; New is what fills this list.
		/// </summary>
		public Tracker statistics;

		/// <summary>
		/// Moved MaxTimeResolutionMS ahead on each recording pass, so OnUpdate records at most once
		/// per that interval.
		/// </summary>
		private ServerTimeStamp nextRecord;

		public static ColonyGroupStats New()
		{
			ColonyGroupStats result = new ColonyGroupStats();
			result.statistics.TimePeriods = new StructList<TimePeriod>(ColonyStatsTracker.PeriodsFrameIntervals.Length);
			for (int i = 0; i < ColonyStatsTracker.PeriodsFrameIntervals.Length; i++)
			{
				result.statistics.TimePeriods.Add(TimePeriod.New(ColonyStatsTracker.PeriodsFrameIntervals[i]));
			}
			return result;
		}

		public void OnUpdate(ColonyGroup group)
		{
			if (!nextRecord.IsPassed)
			{
				return;
			}
			// The next deadline is set before recording, so the spacing between passes does not
			// depend on how long recording takes.
			nextRecord = ServerTimeStamp.Now.Add(ColonyStatsTracker.MaxTimeResolutionMS);
			for (int i = 0; i < group.Colonies.Count; i++)
			{
				Colony colony = group.Colonies.GetAt(i);
				// Every colony records its own statistics before the group-level tracker runs.
				colony.Statistics.Record(colony);
			}
			statistics.Record(group);
		}

		/// <summary>
		/// Adds item.Amount to the latest sample of that item's trade graph in every period, or
		/// starts a new graph tagged with the period's LastVersion. Trades therefore build up in
		/// the current sample until the next InsertAndFlush appends a fresh zero sample.
		/// </summary>
		public void RecordOutboundTrade(InventoryItem item)
		{
			for (int i = 0; i < statistics.TimePeriods.Count; i++)
			{
				// GetAt returns a reference, so a graph list that AddTo creates lazily is stored
				// back into the period itself.
				TimePeriod.AddTo(ref statistics.TimePeriods.GetAt(i).OutboundTradesGraphs, item, statistics.TimePeriods.GetAt(i).LastVersion);
			}
		}

		public void RecordInboundTrade(InventoryItem item)
		{
			for (int i = 0; i < statistics.TimePeriods.Count; i++)
			{
				TimePeriod.AddTo(ref statistics.TimePeriods.GetAt(i).InboundTradesGraphs, item, statistics.TimePeriods.GetAt(i).LastVersion);
			}
		}

		public void SerializeDisk(ByteBuilder b)
		{
			// The count comes first so DeserializeDisk knows how many periods follow.
			b.WriteVariable(statistics.TimePeriods.Count);
			for (int i = 0; i < statistics.TimePeriods.Count; i++)
			{
				statistics.TimePeriods.GetAt(i).SerializeDisk(b);
			}
		}

		/// <summary>
		/// The stored count can differ from the current interval table. Extra stored periods are
		/// read into a throwaway value only to move the reader past them. Periods missing on disk
		/// keep the state New gave them. Loaded periods take SkippedFrames, FrameInterval and
		/// LastVersion from disk.
		/// </summary>
		public void DeserializeDisk(ByteReader r)
		{
			int count = r.ReadVariableInt();
			for (int i = 0; i < count; i++)
			{
				if (i < statistics.TimePeriods.Count)
				{
					statistics.TimePeriods.GetAt(i).DeserializeDisk(r);
				}
				else
				{
					TimePeriod skipped = default;
					skipped.DeserializeDisk(r);
				}
			}
		}

		public struct Tracker
		{
			public StructList<TimePeriod> TimePeriods;

			/// <summary>
			/// For FrameInterval 5, SkippedFrames counts 1 to 5 over five recording passes. On the
			/// fifth pass it resets and takes a sample, so one sample covers 5 *
			/// MaxTimeResolutionMS milliseconds. That product is the value passed to the callback.
			/// </summary>
			public void Record(ColonyGroup group)
			{
				for (int i = 0; i < TimePeriods.Count; i++)
				{
					// Taken by reference so counter and graph changes persist inside the list.
					ref TimePeriod timePeriod = ref TimePeriods.GetAt(i);
					if (++timePeriod.SkippedFrames >= timePeriod.FrameInterval)
					{
						timePeriod.SkippedFrames = 0;
						// The version is bumped and zero samples are appended before RecordGroup,
						// so the new samples all carry the new version.
						timePeriod.InsertAndFlush();
						timePeriod.RecordGroup(group);
						// Mod callbacks receive the period index and that period's length in
						// milliseconds.
						ModLoader.Callbacks.OnGatherGroupStatisticsData.Invoke(group, i, timePeriod.FrameInterval * ColonyStatsTracker.MaxTimeResolutionMS);
					}
				}
			}
		}

		public struct TimePeriod
		{
			/// <summary>
			/// Tags written before each section on disk. Their numeric values are part of the file
			/// format, and End marks the three-byte trailer.
			/// </summary>
			private enum EEntry
			{
				Time,
				Items,
				OutboundTrades,
				InboundTrades,
				ColonyPoints,
				TotalMeals,
				SanctifiedPoints,
				End
			}

			public GraphItem GraphTime;
			/// <summary>
			/// Keyed by item type. Each of the three lists stays null until its first item arrives.
			/// </summary>
			public SortedList<ushort, GraphItem> GraphItems;
			public SortedList<ushort, GraphItem> OutboundTradesGraphs;
			public SortedList<ushort, GraphItem> InboundTradesGraphs;
			public GraphItem GraphColonyPoint;
			public GraphItem GraphTotalMeals;
			public GraphItem GraphSanctifiedPoint;
			/// <summary>
			/// Number of recording passes since this period last took a sample; it resets to 0 at
			/// FrameInterval.
			/// </summary>
			public byte SkippedFrames;
			public byte FrameInterval;
			/// <summary>
			/// Incremented once per sample and wraps after 255, because it is a byte.
			/// </summary>
			public byte LastVersion;

			public static TimePeriod New(byte frameInterval)
			{
				return new TimePeriod
				{
					FrameInterval = frameInterval
				};
			}

			/// <summary>
			/// Appends a zero sample to every existing item and trade graph. Item types absent from
			/// the stockpile this period then show 0. Trades and stockpile amounts are added onto
			/// that zero sample.
			/// </summary>
			public void InsertAndFlush()
			{
				LastVersion += 1;
				Flush(GraphItems, LastVersion);
				Flush(OutboundTradesGraphs, LastVersion);
				Flush(InboundTradesGraphs, LastVersion);
			}

			public void RecordGroup(ColonyGroup group)
			{
				// Game time is stored in whole seconds.
				GraphTime.RecordSample((int)TimeCycle.TotalTime.SecondsFloored, LastVersion);
				SortedList<ushort, int> items = group.Stockpile.Items;
				for (int i = 0; i < items.Count; i++)
				{
					// For a type already graphed, the amount is added onto the zero sample Flush
					// just appended; a stockpile of 40 yields a sample of 40. New types start a
					// graph at this version.
					AddTo(ref GraphItems, new InventoryItem(items.GetKeyAtIndex(i), items.GetValueAtIndex(i)), LastVersion);
				}
				// The long values are saturated to int range before recording.
				GraphColonyPoint.RecordSample(ClampToInt(group.ColonyPoints), LastVersion);
				GraphTotalMeals.RecordSample(ClampToInt(group.Stockpile.TotalMeals), LastVersion);
				GraphSanctifiedPoint.RecordSample(group.SanctifiedPoints, LastVersion);
			}

			/// <summary>
			/// Creates the list with capacity 3 on first use. An existing graph for the type has
			/// the amount added to its last sample. Otherwise the index returned by Contains is
			/// passed to Add as the position for the new key.
			/// </summary>
			public static void AddTo(ref SortedList<ushort, GraphItem> graphs, InventoryItem item, byte version)
			{
				if (graphs == null)
				{
					graphs = new SortedList<ushort, GraphItem>(3);
				}
				if (graphs.Contains(item.Type, out int index))
				{
					graphs.GetValueAtIndexRef(index).AddToLastSample(item.Amount);
				}
				else
				{
					graphs.Add(item.Type, new GraphItem(item.Amount, version), index);
				}
			}

			private static void Flush(SortedList<ushort, GraphItem> graphs, byte version)
			{
				// A null list means no graphs of that kind exist yet, so there is nothing to
				// append to.
				if (graphs == null)
				{
					return;
				}
				for (int i = 0; i < graphs.Count; i++)
				{
					graphs.GetValueAtIndexRef(i).RecordSample(0, version);
				}
			}

			/// <summary>
			/// Saturates instead of wrapping: 3,000,000,000 becomes 2,147,483,647, and values below
			/// int.MinValue become int.MinValue.
			/// </summary>
			private static int ClampToInt(long value)
			{
				return value > int.MaxValue ? int.MaxValue : (value < int.MinValue ? int.MinValue : (int)value);
			}

			/// <summary>
			/// Every section is written as a tag followed by its data, and End is followed by three
			/// raw bytes. DeserializeDisk dispatches on the tags rather than on their position.
			/// </summary>
			public void SerializeDisk(ByteBuilder b)
			{
				b.WriteVariable((int)EEntry.Time);
				GraphTime.Serialize(b);
				SerializeGraphs(EEntry.Items, b, GraphItems);
				SerializeGraphs(EEntry.OutboundTrades, b, OutboundTradesGraphs);
				SerializeGraphs(EEntry.InboundTrades, b, InboundTradesGraphs);
				b.WriteVariable((int)EEntry.ColonyPoints);
				GraphColonyPoint.Serialize(b);
				b.WriteVariable((int)EEntry.TotalMeals);
				GraphTotalMeals.Serialize(b);
				b.WriteVariable((int)EEntry.SanctifiedPoints);
				GraphSanctifiedPoint.Serialize(b);
				b.WriteVariable((int)EEntry.End);
				b.Write(SkippedFrames);
				b.Write(FrameInterval);
				b.Write(LastVersion);
			}

			/// <summary>
			/// Reads tagged sections until End, which supplies the trailer bytes and returns. On an
			/// unknown tag it logs a warning and returns, keeping whatever sections were already
			/// read.
			/// </summary>
			public void DeserializeDisk(ByteReader r)
			{
				while (true)
				{
					EEntry entry = (EEntry)r.ReadVariableInt();
					switch (entry)
					{
						case EEntry.Time:
							GraphTime.Deserialize(r);
							break;
						case EEntry.Items:
							DeserializeGraphs(r, ref GraphItems);
							break;
						case EEntry.OutboundTrades:
							DeserializeGraphs(r, ref OutboundTradesGraphs);
							break;
						case EEntry.InboundTrades:
							DeserializeGraphs(r, ref InboundTradesGraphs);
							break;
						case EEntry.ColonyPoints:
							GraphColonyPoint.Deserialize(r);
							break;
						case EEntry.TotalMeals:
							GraphTotalMeals.Deserialize(r);
							break;
						case EEntry.SanctifiedPoints:
							GraphSanctifiedPoint.Deserialize(r);
							break;
						case EEntry.End:
							SkippedFrames = r.ReadU8();
							FrameInterval = r.ReadU8();
							LastVersion = r.ReadU8();
							return;
						default:
							Log.WriteWarning($"Unexpected entry {entry} in colony group statistics, resetting them");
							return;
					}
				}
			}

			/// <summary>
			/// A null list is written as count 0. Each entry is written as its key followed by its
			/// graph, in the list's index order.
			/// </summary>
			private static void SerializeGraphs(EEntry entry, ByteBuilder b, SortedList<ushort, GraphItem> graphs)
			{
				b.WriteVariable((int)entry);
				int count = graphs == null ? 0 : graphs.Count;
				b.WriteVariable(count);
				for (int i = 0; i < count; i++)
				{
					b.WriteVariable(graphs.GetKeyAtIndex(i));
					graphs.GetValueAtIndex(i).Serialize(b);
				}
			}

			private static void DeserializeGraphs(ByteReader r, ref SortedList<ushort, GraphItem> graphs)
			{
				int count = r.ReadVariableInt();
				// Count 0 restores the lazily created null state. Entries are appended in the
				// order they were written.
				graphs = count == 0 ? null : new SortedList<ushort, GraphItem>(count);
				for (int i = 0; i < count; i++)
				{
					ushort type = r.ReadVariableUShort();
					GraphItem graph = default;
					graph.Deserialize(r);
					graphs.Append(type, graph);
				}
			}
		}
	}
}
