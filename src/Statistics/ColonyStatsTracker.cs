/*
 * Keeps colony statistics at several time resolutions at once, with one TimePeriod for each entry
 * of PeriodsFrameIntervals. Each Record call counts one frame for every period. When a period
 * reaches its interval, it closes its current sample by appending zeros to each per-type graph,
 * then samples the NPC, unemployed and bed counts and raises the mod callback. Between those
 * points, the other Record* calls add produced, consumed, idle and tool-use amounts into the open
 * last sample of every period. SerializeDisk writes the periods in list order, and DeserializeDisk
 * reads them back into the same positions.
 */
using System;
using System.Runtime.CompilerServices;
using NPC;
using Welremex;
using Welremex.Collections;
using Shared.Stats;

namespace Statistics
{
	public struct ColonyStatsTracker
	{
		/// <summary>
		/// Length in milliseconds of one frame; a period's sample spans FrameInterval of these,
		/// e.g. 4 × 10000 = 40000 ms, which is also the span passed to OnGatherStatisticsData.
		/// </summary>
		public static readonly int MaxTimeResolutionMS = 10000;
		/// <summary>
		/// Frames per sample for each period, in order; New builds one TimePeriod per entry, and
		/// the index i used in Record and in serialization follows this order.
		/// </summary>
		public static readonly byte[] PeriodsFrameIntervals = new byte[] {1, 4, 24};

		public StructList<TimePeriod> TimePeriods;


		public static ColonyStatsTracker New()
		{
			var res = new ColonyStatsTracker
			          {
				          TimePeriods = new StructList<TimePeriod>(PeriodsFrameIntervals.Length),
			          };
			for (int i = 0; i < PeriodsFrameIntervals.Length; i++)
				res.TimePeriods.Add(TimePeriod.New(PeriodsFrameIntervals[i]));

			return res;
		}

		/// <summary>
		/// Empties the list, so Record and the Record* methods do nothing until periods are added
		/// again.
		/// </summary>
		public void Clear()
		{
			TimePeriods.Clear();
			TimePeriods.SetCapacity(1);
		}


		public void RecordNPCIdleTime(ushort type, int idleMS)
		{
			for (int i = 0; i < TimePeriods.Count; i++)
			{
				ref var timePeriod = ref TimePeriods.GetAt(i);
				// Scales milliseconds by the divisor FrameInterval × 10 with integer division:
				// 5000 ms idle adds 500 to the 1-frame period, 125 to the 4-frame one and 20 to
				// the 24-frame one.
				timePeriod.RegisterNPCIdleTime(type, idleMS / (timePeriod.FrameInterval * MaxTimeResolutionMS / 1000));
			}
		}

		public void RecordNPCIdleTime(NPCType npcType, float seconds)
		{
			// Seconds become whole milliseconds by truncation, e.g. 1.2345 s gives 1234 ms.
			RecordNPCIdleTime(npcType.Type, (int)(seconds * 1000));
		}
		
		public void RecordProduced(InventoryItem item)
		{
			for (int i = 0; i < TimePeriods.Count; i++)
				TimePeriods.GetAt(i).RecordProduced(item);
		}

		public void RecordProduced(ushort item)
		{
			// Counts one unit of the given item type.
			RecordProduced(new InventoryItem(item, 1));
		}

		public void RecordConsumed(InventoryItem item)
		{
			for (int i = 0; i < TimePeriods.Count; i++)
				TimePeriods.GetAt(i).RecordConsumed(item);
		}

		/// <summary>
		/// Records each array entry in turn, so every period receives every item.
		/// </summary>
		public void RecordConsumed(InventoryItem[] items)
		{
			for (int i = 0; i < items.Length; i++)
				RecordConsumed(items[i]);
		}

		public void RecordConsumed(ushort item)
		{
			RecordConsumed(new InventoryItem(item, 1));
		}

		public void RecordToolUse(ushort type, int ms)
		{
			for (int i = 0; i < TimePeriods.Count; i++)
			{
				ref var timePeriod = ref TimePeriods.GetAt(i);
				// Uses the same scaling as idle time: 240 ms of use adds 24, 6 and 1 to the three
				// periods.
				timePeriod.RecordToolUse(type, ms / (timePeriod.FrameInterval * MaxTimeResolutionMS / 1000));
			}
		}

		public void SerializeDisk(ByteBuilder b)
		{
			for (int i = 0; i < TimePeriods.Count; i++)
				TimePeriods.GetAt(i).SerializeDisk(b);
		}

		public void DeserializeDisk(ByteReader r)
		{
			// Loops over the configured intervals, so the list must already hold one period per
			// interval, as New provides; each period's read stops at its Misc record, leaving r
			// positioned at the next period.
			for (int i = 0; i < PeriodsFrameIntervals.Length; i++)
				TimePeriods.GetAt(i).DeserializeDisk(r);
		}

		public void Record(Colony owner)
		{
			for (int i = 0; i < TimePeriods.Count; i++)
			{
				ref var timePeriod = ref TimePeriods.GetAt(i);
				// The pre-increment counts this call: with FrameInterval 4 the block runs on every
				// fourth call and resets SkippedFrames to 0.
				if (++timePeriod.SkippedFrames >= timePeriod.FrameInterval)
				{
					timePeriod.SkippedFrames = 0;
					// Closing the sample first makes the counts below and later Record* calls land
					// in the new version.
					timePeriod.InsertAndFlush();
					timePeriod.RecordNPCCount(owner.FollowerCount);
					// The laborer shortage is stored negated, so a shortage of 3 records -3.
					timePeriod.RecordUnemployed(-owner.JobFinder.LaborerShortageCount);
					timePeriod.RecordBedCount(owner.GetBedCount());
					// Mods receive the period index and its span in milliseconds, e.g. 24 × 10000
					// = 240000 for the last period.
					ModLoader.Callbacks.OnGatherStatisticsData.Invoke(owner, i, timePeriod.FrameInterval * MaxTimeResolutionMS);
				}
			}
		}


		/// <summary>
		/// Graphs for one resolution: per-type sorted graphs created on first use, three
		/// single-value graphs, the frame counter, and lastVersion, which new samples are tagged
		/// with.
		/// </summary>
		public struct TimePeriod
		{
			public SortedList<ushort, GraphItem> NPCIdleMS;
			public SortedList<ushort, GraphItem> Produced;
			public SortedList<ushort, GraphItem> Consumed;
			public SortedList<ushort, GraphItem> ToolUse;

			public GraphItem GraphNPCCount;
			public GraphItem GraphBedCount;
			public GraphItem GraphUnemployed;
			public byte SkippedFrames;

			public byte FrameInterval;

			/// <summary>
			/// Incremented by InsertAndFlush and passed to every RecordSample and new GraphItem, so
			/// new graphs and samples carry the current version.
			/// </summary>
			byte lastVersion;



			public static TimePeriod New(byte frameInterval)
			{
				var res = new TimePeriod
				{
					GraphNPCCount = default,
					GraphBedCount = default,
					GraphUnemployed = default,
					FrameInterval = frameInterval,
				};
				return res;
			}



			/// <summary>
			/// Uses GraphNPCCount's sample count as the gauge for the whole period; if it already
			/// has sampleCount samples, no graph is padded.
			/// </summary>
			public void PadToSampleCount(int sampleCount)
			{
				if (GraphNPCCount.SampleCount >= sampleCount)
					return;

				if (NPCIdleMS != null)
					for (int i = 0; i < NPCIdleMS.Count; i++)
						NPCIdleMS.GetValueAtIndexRef(i).PadToSampleCount(sampleCount);

				if (Produced != null)
					for (int i = 0; i < Produced.Count; i++)
						Produced.GetValueAtIndexRef(i).PadToSampleCount(sampleCount);

				if (Consumed != null)
					for (int i = 0; i < Consumed.Count; i++)
						Consumed.GetValueAtIndexRef(i).PadToSampleCount(sampleCount);

				if (ToolUse != null)
					for (int i = 0; i < ToolUse.Count; i++)
						ToolUse.GetValueAtIndexRef(i).PadToSampleCount(sampleCount);

				GraphNPCCount.PadToSampleCount(sampleCount);
				GraphBedCount.PadToSampleCount(sampleCount);
				GraphUnemployed.PadToSampleCount(sampleCount);
			}



			public void RecordNPCCount(int npcs)
			{
				GraphNPCCount.RecordSample(npcs, lastVersion);
			}

			public void RecordBedCount(int beds)
			{
				GraphBedCount.RecordSample(beds, lastVersion);
			}

			public void RecordUnemployed(int npcs)
			{
				GraphUnemployed.RecordSample(npcs, lastVersion);
			}



			/// <summary>
			/// If the type is known, the amount is added into its open last sample; otherwise
			/// Contains yields the index where Add inserts a new graph started with this amount,
			/// keeping keys sorted.
			/// </summary>
			public void RecordProduced(InventoryItem item)
			{
				// The list is created lazily with room for three types; while null, it serializes
				// as empty.
				if (Produced == null)
					Produced = new SortedList<ushort, GraphItem>(3);

				int index;
				if (Produced.Contains(item.Type, out index))
				{
					Produced.GetValueAtIndexRef(index).AddToLastSample(item.Amount);
				}
				else
				{
					var graphItem = new GraphItem(item.Amount, lastVersion);
					Produced.Add(item.Type, graphItem, index);
				}
			}

			public void RecordConsumed(InventoryItem item)
			{
				if (Consumed == null)
					Consumed = new SortedList<ushort, GraphItem>(3);

				int index;
				if (Consumed.Contains(item.Type, out index))
				{
					Consumed.GetValueAtIndexRef(index).AddToLastSample(item.Amount);
				}
				else
				{
					var graphItem = new GraphItem(item.Amount, lastVersion);
					Consumed.Add(item.Type, graphItem, index);
				}
			}

			public void RecordToolUse(ushort type, int v)
			{
				if (ToolUse == null)
					ToolUse = new SortedList<ushort, GraphItem>(3);

				int index;
				if (ToolUse.Contains(type, out index))
				{
					ToolUse.GetValueAtIndexRef(index).AddToLastSample(v);
				}
				else
				{
					var graphItem = new GraphItem(v, lastVersion);
					ToolUse.Add(type, graphItem, index);
				}
			}

			/// <summary>
			/// Follows the same pattern as RecordProduced, keyed by NPC type and taking
			/// milliseconds already scaled by the caller.
			/// </summary>
			public void RegisterNPCIdleTime(ushort npcType, int idleMS)
			{
				if (NPCIdleMS == null)
					NPCIdleMS = new SortedList<ushort, GraphItem>(3);

				int index;
				if (NPCIdleMS.Contains(npcType, out index))
				{
					NPCIdleMS.GetValueAtIndexRef(index).AddToLastSample(idleMS);
				}
				else
				{
					var item = new GraphItem(idleMS, lastVersion);
					NPCIdleMS.Add(npcType, item, index);
				}
			}
			
			
			
			/// <summary>
			/// Writes the four keyed lists, then the three single graphs, then a trailer whose two
			/// bytes are read by the Misc case of DeserializeDisk before it returns.
			/// </summary>
			public void SerializeDisk(ByteBuilder b)
			{
				SerializeSortedGraphs(EGraphType.NPCIdling,      b, NPCIdleMS);
				SerializeSortedGraphs(EGraphType.Produced,       b, Produced);
				SerializeSortedGraphs(EGraphType.Consumed,       b, Consumed);
				SerializeSortedGraphs(EGraphType.ToolUse,        b, ToolUse);

				GraphNPCCount   .Serialize(EGraphType.NPCCount,       b);
				GraphBedCount   .Serialize(EGraphType.BedCount,       b);
				GraphUnemployed .Serialize(EGraphType.UnemployedCount, b);

				b.WriteVariable(10);
				b.Write(SkippedFrames);
				b.Write(FrameInterval);
			}

			/// <summary>
			/// Reads tagged records in any order until the Misc record or the end of r. An unknown
			/// tag logs a warning and stops, leaving fields not yet read with their earlier
			/// contents.
			/// </summary>
			public void DeserializeDisk(ByteReader r)
			{
				while (!r.AtEnd)
				{
					var graphType = (EGraphType) r.ReadVariableInt();
					switch (graphType)
					{
						case EGraphType.NPCCount:
						{
							GraphNPCCount.Deserialize(r);
							break;
						}

						case EGraphType.NPCIdling:
						{
							DeserializeGraphItems(r, ref NPCIdleMS);
							break;
						}

						case EGraphType.BedCount:
						{
							GraphBedCount.Deserialize(r);
							break;
						}

						case EGraphType.UnemployedCount:
						{
							GraphUnemployed.Deserialize(r);
							break;
						}

						case EGraphType.Produced:
						{
							DeserializeGraphItems(r, ref Produced);
							break;
						}

						case EGraphType.Consumed:
						{
							DeserializeGraphItems(r, ref Consumed);
							break;
						}

						case EGraphType.ToolUse:
						{
							DeserializeGraphItems(r, ref ToolUse);
							break;
						}

						case EGraphType.Misc:
						{
							SkippedFrames = r.ReadU8();
							FrameInterval = r.ReadU8();
							return;
						}

						default:
						{
							Log.WriteWarning($"Unexpected graph type: {graphType} in colony-stats, resetting statistics");
							return;
						}
					}
				}
			}



			/// <summary>
			/// Starts a new sample by bumping lastVersion and appending a zero sample to every
			/// keyed graph, which later Record* calls add into. The three single graphs get their
			/// samples from RecordNPCCount, RecordUnemployed and RecordBedCount instead.
			/// </summary>
			public void InsertAndFlush()
			{
				lastVersion += 1;

				if (NPCIdleMS != null)
					for (int i = 0; i < NPCIdleMS.Count; i++)
						NPCIdleMS.GetValueAtIndexRef(i).RecordSample(0, lastVersion);

				if (Produced != null)
					for (int i = 0; i < Produced.Count; i++)
						Produced.GetValueAtIndexRef(i).RecordSample(0, lastVersion);

				if (Consumed != null)
					for (int i = 0; i < Consumed.Count; i++)
						Consumed.GetValueAtIndexRef(i).RecordSample(0, lastVersion);

				if (ToolUse != null)
					for (int i = 0; i < ToolUse.Count; i++)
						ToolUse.GetValueAtIndexRef(i).RecordSample(0, lastVersion);
			}



			/// <summary>
			/// Layout is tag, count, then key and graph for each entry in index order; a null list
			/// writes count 0 so it reads back as empty.
			/// </summary>
			public static void SerializeSortedGraphs(EGraphType graphType, ByteBuilder b, SortedList<ushort, GraphItem> items)
			{
				b.WriteVariable((int) graphType);
				if (items == null)
				{
					b.WriteVariable(0);
					return;
				}

				b.WriteVariable(items.Count);
				for (int i = 0; i < items.Count; i++)
				{
					b.WriteVariable(items.GetKeyAtIndex(i));
					items.GetValueAtIndex(i).Serialize(b);
				}
			}

			/// <summary>
			/// Reuses existing entries: the list is trimmed to len, the first entries are
			/// overwritten in place with keys in written order, and the rest are appended, e.g. 5
			/// stored and 3 read removes 2 then overwrites 3. A count of 0 clears the list or
			/// leaves it null; ref is needed because the list may be created here.
			/// </summary>
			public static void DeserializeGraphItems(ByteReader r, ref SortedList<ushort, GraphItem> items)
			{
				var len = r.ReadVariableInt();
				if (len == 0)
				{
					items?.Clear();
					return;
				}

				if (items == null)
					items = new SortedList<ushort, GraphItem>(len);

				if (items.Count > len)
					items.RemoveAt(len, items.Count - len);

				for (int i = 0; i < len; i++)
				{
					if (i < items.Count)
					{
						items.GetKeyAtIndexRef(i) = r.ReadVariableUShort();
						items.GetValueAtIndexRef(i).Deserialize(r);
					}
					else
					{
						var type = r.ReadVariableUShort();
						GraphItem val = default;
						val.Deserialize(r);
						items.Append(type, val);
					}
				}
			}
		}
	}
}
