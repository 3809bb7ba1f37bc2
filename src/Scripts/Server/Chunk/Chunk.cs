/*
 * Holds one 16x16x16 block region of the server world: its lifecycle state, its dirty flag for
 * saving, its lazily created block entity container and its block contents. Block contents live in
 * Data as an IChunkData, which is either a shared ChunkDataSimplest (all 4096 blocks share one
 * type) or a ChunkDataFull (a run-length list of count/type pairs). Edits go through
 * TryChangeBlock, then TryChangeBlockLocal, then Data.ChangeBlock. ChangeBlock may return a
 * different IChunkData, which replaces Data before dirty marking and entity, pathing and neighbour
 * callbacks run. Reads and network packets only succeed once DataState reaches
 * ReadDataReadyNeedsBytes. TryUnload turns a dirty Ready chunk into a compressed save job and then
 * marks the chunk Destroyed.
 */
using System;
using BlockEntities;
using Welremex;
using Welremex.Collections;
using static ModLoader;
using Science;
using Shared;
using Shared.Networking;
using Unity.Burst;
using Unity.Mathematics;
using Stopwatch = System.Diagnostics.Stopwatch;
using Welremex.Threading;
using System.Threading;
using BlockEntities.Implementations;
using Recipes;
using Saving;

public class Chunk
{
	/// <summary>
	/// World position of the chunk's minimum corner; local Vector3Byte positions are converted to
	/// world positions with ToWorld(chunkPosition).
	/// </summary>
	private Vector3Int chunkPosition;
	/// <summary>
	/// Null until GetOrAllocateEntities creates it; TryUnload unloads it and sets it back to null.
	/// </summary>
	private BlockEntityTracker.EntityChunk entities;

	/// <summary>
	/// Set by SetDirty in the same call that enqueues the chunk with SaveManager, and cleared by
	/// ClearDirty once a save copy has been taken, so the chunk is enqueued at most once per dirty
	/// period.
	/// </summary>
	private bool _IsDirty = false;

	/// <summary>
	/// The values are ordered so that DataState &gt;= ReadDataReadyNeedsBytes means block data is
	/// readable; Destroyed is -1, so it sorts below every loading state.
	/// </summary>
	public enum ChunkDataState : sbyte
	{
		Destroyed = -1,
		QueuedSaveManager = 1,
		QueuedTerrainManager = 2,
		ReadDataReadyNeedsBytes = 3,
		ReadDataReadyCanFinalize = 4,
		ReadDataReadyFinalizeQueued = 5,
		Ready = 6
	}

	/// <summary>
	/// A new chunk starts waiting on the save manager, and Data stays null until one of the SetData
	/// overloads runs.
	/// </summary>
	public Chunk(Vector3Int v)
	{
		dataState = ChunkDataState.QueuedSaveManager;
		chunkPosition = v;
	}

	#region Data State and Management

	//state of chunk lifetime, as opposeed to chunk block content
	public ChunkDataState DataState
	{
		get => dataState;
		// Each case lists the transitions expected from the current state, and anything else is
		// logged. The new value is assigned in every branch, so the setter never rejects a change.
		// Expected moves: QueuedSaveManager to QueuedTerrainManager or any ReadDataReady state;
		// QueuedTerrainManager to any ReadDataReady state; NeedsBytes to Destroyed; CanFinalize to
		// FinalizeQueued or Destroyed; FinalizeQueued to Ready; Ready to Destroyed.
		set
		{
			// The switch works on int values so that several cases can jump with goto case into
			// the shared warn-and-assign branch under Destroyed.
			switch ((int)dataState)
			{
				case (int)ChunkDataState.Destroyed:
					Log.WriteWarning($"Unexpected datastate change: {dataState} to {value}");//should be impossible
					dataState = value;
					break;
				case (int)ChunkDataState.Ready:
					if (value == ChunkDataState.Destroyed)
					{
						dataState = value;
						break;
					}
					//no break, warning
					goto case (int)ChunkDataState.Destroyed;
				case (int)ChunkDataState.QueuedSaveManager:
					if (value == ChunkDataState.QueuedTerrainManager || value == ChunkDataState.ReadDataReadyNeedsBytes ||
						value == ChunkDataState.ReadDataReadyCanFinalize || value == ChunkDataState.ReadDataReadyFinalizeQueued)
					{
						dataState = value;
					}
					else
					{
						Log.WriteWarning($"Unexpected datastate change: {dataState} to {value}");//should be impossible
						dataState = value;
					}
					break;
				case (int)ChunkDataState.QueuedTerrainManager:
					if (value == ChunkDataState.ReadDataReadyNeedsBytes || value == ChunkDataState.ReadDataReadyCanFinalize ||
						value == ChunkDataState.ReadDataReadyFinalizeQueued)
					{
						dataState = value;
					}
					else
					{
						Log.WriteWarning($"Unexpected datastate change: {dataState} to {value}");//should be impossible
						dataState = value;
					}
					break;
				case (int)ChunkDataState.ReadDataReadyNeedsBytes:
					if (value == ChunkDataState.Destroyed)
					{
						dataState = value;
						break;
					}
					goto case (int)ChunkDataState.Destroyed;
				case (int)ChunkDataState.ReadDataReadyCanFinalize:
					if (value == ChunkDataState.Destroyed || value == ChunkDataState.ReadDataReadyFinalizeQueued)
					{
						dataState = value;
						break;
					}
					goto case (int)ChunkDataState.Destroyed;
				case (int)ChunkDataState.ReadDataReadyFinalizeQueued:
					if (value == ChunkDataState.Ready)
					{
						dataState = value;
						break;
					}
					goto case (int)ChunkDataState.Destroyed;
				// Reached only for numeric values that match no named state.
				default:
					Log.WriteWarning($"Unhandled datastate change: {dataState} to {value}");
					dataState = value;
					break;
			}
		}
	}

	private ChunkDataState dataState;

	// reading/writing to disk
	public bool IsDirty => _IsDirty;

	// derived on request

	public BoundsInt Bounds { get { return new BoundsInt(chunkPosition, chunkPosition + new Vector3Int(15, 15, 15)); } }

	public Vector3Int Position { get { return chunkPosition; } }

	// dirty the chunk and make sure it's scheduled to be saved
	// should be called whenever a chunk changes data that would otherwise be out of sync with the disk data
	public void SetDirty()
	{
		if (_IsDirty)
			return;
		if (dataState == ChunkDataState.Destroyed)
			return;
		ServerManager.SaveManager.EnqueueDirtyChunk(this);
		_IsDirty = true;
	}

	// clears the save flag. does NOT unschedule a save; make sure to only call this immediately before a save *copy* of the chunk exists in a form that can be saved
	public void ClearDirty()
	{
		if (!_IsDirty)
			return;
		_IsDirty = false;
	}

	/// <summary>
	/// Lock-free lazy creation. CompareExchange installs alloc only if entities is still null. If
	/// another thread installed one first, the loop condition fails and that thread's instance is
	/// returned, and the local alloc is discarded.
	/// </summary>
	public BlockEntityTracker.EntityChunk GetOrAllocateEntities()
	{
		while (entities == null)
		{
			BlockEntityTracker.EntityChunk alloc = new BlockEntityTracker.EntityChunk(this);
			if (System.Threading.Interlocked.CompareExchange(ref entities, alloc, null) == null)
			{
				//allocated and set
				return alloc;
			}
		}
		return entities;
	}

	public BlockEntityTracker.EntityChunk GetEntities()
	{
		return entities;
	}

	public bool TryGetEntities(out BlockEntityTracker.EntityChunk outEntities)
	{
		outEntities = entities;
		return outEntities != null;
	}
	#endregion
	#region Networking

	/// <summary>
	/// A counter rather than a flag; the chunk counts as queued while it is above zero, and
	/// TryUnload refuses to unload in that case.
	/// </summary>
	private int IsQueuedForSend = 0;
	public bool GetIsQueuedForSend() { return IsQueuedForSend > 0; }
	public void IncrementIsQueuedForSend() { IsQueuedForSend++; }
	public void DecrementIsQueuedForSend() { IsQueuedForSend--; }
	//true if got packet, false if not (pre-generation)
	public bool TryGetNetworkPacket(ByteBuilder b)
	{
		// Packets are only built once block data is readable; before that the caller gets false
		// and nothing is written to b.
		if (DataState >= ChunkDataState.ReadDataReadyNeedsBytes)
		{
			Data.GetNetworkPacket(this, b);
			return true;
		}
		return false;
	}
	#endregion
	/// <summary>
	/// Returns false while the chunk is still loading or still queued for send, and true otherwise,
	/// after setting Destroyed. Only Ready chunks run unload callbacks, save if dirty, release
	/// entities and leave the pathing manager. Chunks in the ReadDataReady states are simply marked
	/// Destroyed.
	/// </summary>
	public bool TryUnload()
	{
		switch (dataState)
		{
			case ChunkDataState.Destroyed:
				Log.WriteWarning("Unloading already destroyed chunk?");
				//this shouldn't happen
				return false;
			case ChunkDataState.QueuedSaveManager:
			case ChunkDataState.QueuedTerrainManager:
				return false;//this chunk is loading, wait till it's ready to unload
			case ChunkDataState.ReadDataReadyNeedsBytes:
			case ChunkDataState.ReadDataReadyCanFinalize:
			case ChunkDataState.ReadDataReadyFinalizeQueued:
			case ChunkDataState.Ready:
				break;//all good
			default:
				Log.WriteWarning($"Unhandled datastate {dataState}");
				break;
		}

		if(GetIsQueuedForSend())
		{
			// the network manager turns on the stay loaded when it resends a chunk, but it can waste one cycle without it, check that here.
			Log.WriteWarning("Unexpected; unloading IsQueuedForSend - should've been marked to stay loaded");
			return false;
		}
		// At this point the counter is zero or below; this resets it to exactly zero.
		IsQueuedForSend = 0;

		if (DataState == ChunkDataState.Ready)
		{
			ServerManager.BlockEntityCallbacks.TriggerOnChunkUnload(this);
			if (IsDirty)
			{
				SaveManager.SaveJob job;
				// The save layout is the block runs from GetCompressedDisk followed by the entity
				// data, all written into builderStart. The whole buffer is then compressed into
				// builderCompressed and copied out with ToArray before both pooled builders are
				// disposed.
				using (ByteBuilder builderCompressed = ByteBuilder.Get())
				{
					using (ByteBuilder builderStart = ByteBuilder.Get())
					{
						GetCompressedDisk(builderStart);
						ESerializeEntityResult entityRes;
						if (entities != null)
						{
							entityRes = entities.SaveEntities(builderStart);
							entities.Unload(); //entities are only added one-way, don't unload before saveentities is finished
							entities = null;
						}
						else
						{
							entityRes = ESerializeEntityResult.None;
						}
						builderCompressed.WriteCompressed(builderStart);
						byte[] compressedBytes = builderCompressed.ToArray();
						job = SaveManager.SaveJob.NewSave(this.Position, compressedBytes, entityRes);
					}
				}
				// The dirty flag is cleared only after compressedBytes holds a full copy, as
				// ClearDirty requires. The saved callback runs before the job is handed to
				// SaveManager.
				ClearDirty();
				ModLoader.Callbacks.OnSavedChunk.Invoke(this);
				ServerManager.SaveManager.EnqueueJob(job);
			}
			else if (entities != null)
			{
				entities.Unload();//entities are only added one-way, don't unload before saveentities is finished
				entities = null;
			}

			ServerManager.PathingManager.RemoveChunk(chunkPosition);
		}

		DataState = ChunkDataState.Destroyed;

		return true;
	}

	#region Chunk Data

	/// <summary>
	/// Writes one variable-length count and one variable-length type per run. A ChunkDataSimplest
	/// writes the single pair (4096, type). SetData(ByteReader) reads back this same layout.
	/// </summary>
	public void GetCompressedDisk(ByteBuilder builderStart)
	{
		Data.ForeachData(this, Internal_GetCompressedDisk, ref builderStart);
	}

	public void ForeachData<T>(DataIterationDelegate<T> action, ref T data)
	{
		Data.ForeachData(this, action, ref data);
	}

	public void ForeachDataReplace<T>(DataIterationReplacementDelegate<T> action, ref T data)
	{
		// Data is reassigned because a ChunkDataSimplest answers with another shared instance when
		// the replacement type differs.
		Data = Data.ForeachDataReplacement(this, action, ref data);
	}
	
	/// <summary>
	/// The mutating members return the IChunkData the caller must keep, because an edit can switch
	/// between the single-type and run-length forms. Indices are the linear 0..4095 block index
	/// given by Vector3Byte.Index.
	/// </summary>
	public interface IChunkData
	{
		ushort this[int i] { get; }
		void GetMultiPreSorted(System.Collections.Generic.List<(Vector3Byte, ItemTypes.ItemType)> items);
		void GetMultiPreSorted(StructList<ChunkMultiSampleData> items);
		void GetMultiPreSortedWorld(StructList<World.WorldMultiSampleData> list, int iStart, int iMax);
		IChunkData Set(Vector3Byte pos, ushort type);
		IChunkData ChangeBlock(Vector3Byte pos, ref ItemTypes.ItemType oldType, ushort newType, out EChangeBlockResult result);
		void ForeachData<T>(Chunk chunk, DataIterationDelegate<T> action, ref T data);
		IChunkData ForeachDataReplacement<T>(Chunk chunk, DataIterationReplacementDelegate<T> action, ref T data);
		void GetNetworkPacket(Chunk chunk, ByteBuilder b);
	}

	/// <summary>
	/// storage alternates count and type, with runs in ascending index order and counts summing to
	/// 4096. For example, [4000, 0, 96, 5] means indices 0..3999 hold type 0 and 4000..4095 hold
	/// type 5.
	/// </summary>
	public class ChunkDataFull : IChunkData
	{
		private StructList<ushort> storage;

		[BurstCompile]
		private static class Bursted
		{
			[BurstCompile]
			public static unsafe int Compress(ushort* raw, ushort* compressed)
			{
				ushort prev = raw[0];
				ushort currentlyFound = 1;
				int compIndex = 0;

				for (int i = 1; i < 4096; i++)
				{
					ushort current = raw[i];
					if (current != prev)
					{
						compressed[compIndex++] = currentlyFound;
						compressed[compIndex++] = prev;
						prev = current;
						currentlyFound = 0;
					}
					currentlyFound++;
				}

				compressed[compIndex++] = currentlyFound;
				compressed[compIndex++] = prev;
				return compIndex;
			}
		}

		public unsafe ChunkDataFull(ushort* ptr)
		{
			// The stack buffer lives only for this call, so storage has to own its own copy of the
			// first count entries.
			ushort* compressed = stackalloc ushort[4096 * 2];
			int count = Bursted.Compress(ptr, compressed);
			storage = StructList<ushort>.Create(compressed, count);
		}

		public unsafe ChunkDataFull(ushort[] array)
		{
			fixed (ushort* ptr = array)
			{
				ushort* compressed = stackalloc ushort[4096 * 2];
				int count = Bursted.Compress(ptr, compressed);
				storage = StructList<ushort>.Create(compressed, count);
			}
		}

		/// <summary>
		/// SetData has already read the first pair and passes it in. Pairs are read until the
		/// counts reach 4096, and a total that overshoots 4096 throws. A stream that ends early
		/// fails inside the reader.
		/// </summary>
		public unsafe ChunkDataFull(ByteReader reader, ushort count0, ushort type0)
		{
			ushort* raw = stackalloc ushort[4096 * 2];
			// first is count, second is type
			raw[0] = count0;
			raw[1] = type0;
			int i = 2;
			int total = count0;
			while (total < 4096)
			{
				ushort count = reader.ReadVariableUShort();
				total += count;
				raw[i++] = count;
				raw[i++] = reader.ReadVariableUShort();
			}
			if (total != 4096)
			{
				throw new System.DataMisalignedException("Chunk data not totaling to 4096 blocks!");
			}
			storage = StructList<ushort>.Create(raw, i); // copies the stackalloc memory into it's own data location, freeing up the stackalloc memory for other usage before the eventual garbage collection.
		}

		/// <summary>
		/// Produces the single run (4096, type), used as the starting point before one block of a
		/// uniform chunk is changed.
		/// </summary>
		public ChunkDataFull(ChunkDataSimplest simplest)
		{
			storage = new StructList<ushort>(2);
			int simplestType = simplest.GetRawType();
			if (simplestType < 0)
			{
				Log.WriteWarning($"Trying to convert a fully-same-type-chunk to compressed data that isn't loaded yet");
			}
			else
			{
				storage.Add(4096, (ushort)simplestType);
			}
		}

		/// <summary>
		/// Walks the runs, adding counts until the running total passes index, so the cost grows
		/// with the number of runs. With [4000, 0, 96, 5] and index 4000: after the first run span
		/// is 4000, which is not greater; after the second it is 4096, so type 5 is returned.
		/// </summary>
		public ushort this[int index]
		{
			get
			{
				int span = 0;
				for (int a = 0; a < storage.Count; a += 2)
				{
					span += storage[a];
					if (span > index)
						return storage[a + 1];
				}
				throw new System.ApplicationException($"Unreachable code reached, index:{index}");
			}
			// spanBefore is the first index of the run that contains index. There are four cases:
			// the run already has the value, the index is at the run's start, the index is at its
			// end, or it is in the middle and the run is split.
			set
			{
				int spanBefore = 0;
				int span = 0;
				for (int a = 0; a < storage.Count; a += 2)
				{
					int count = storage[a];
					span += count;
					if (span > index)
					{
						ushort curType = storage[a + 1];
						if (curType == value)
							return;//already at value
						else if (index == spanBefore)
						{
							// The run has length 1, so it is retyped in place and then merged with
							// neighbours of the same type. After merging with the previous run, a
							// moves back by 2 so that the next-run check looks at the merged pair.
							if (count == 1)
							{
								// set this type and potentially merge the before and/or after spans
								storage[a + 1] = value;
								if (a != 0 && storage[a - 1] == value)
								{
									// merge this and the previous one
									storage[a] += storage[a - 2];
									storage.RemoveAt(a - 2, 2);
									a -= 2;

								}
								if (a + 2 < storage.Count && storage[a + 3] == value)
								{
									// merge this and the next one
									storage[a] += storage[a + 2];
									storage.RemoveAt(a + 2, 2);
								}
							}
							else
							{
								// remove a spot at the front of the run
								storage[a] -= 1;
								if (a > 0 && storage[a - 1] == value)
								{
									// just add one to the previous run
									storage[a - 2] += 1;
								}
								else
								{
									// insert run of size 1 with this type
									storage.Insert(a, 1, value);
								}
							}
						}
						else if (index == span - 1)
						{
							//remove a spot at the end of the run
							storage[a] -= 1;
							if (a + 2 < storage.Count && storage[a + 3] == value)
							{
								//just add one the the next run
								storage[a + 2] += 1;
							}
							else
							{
								//insert a run of size 1 with this type
								storage.Insert(a + 2, 1, value);
							}
						}
						else
						{
							//we're stuck in the middle of a run. Chop down the original, add the changed in between, and add the "rest"
							storage[a] = (ushort)(index - spanBefore);
							storage.Insert(a + 2, 1, value);
							storage.Insert(a + 4, (ushort)(span - index - 1), curType);
						}
						return;
					}
					spanBefore = span;
				}
				throw new System.ApplicationException($"Unreachable code reached, index:{index}");
			}
		}

		/// <summary>
		/// Because the counts sum to 4096, storage[0] == 4096 means one run covers the chunk. Data
		/// then switches to the shared single-type instance for that type.
		/// </summary>
		public IChunkData Set(Vector3Byte pos, ushort type)
		{
			this[pos.Index] = type;
			if (storage[0] == 4096)
			{
				//we promote this to the simplest here (instead of on index set) because otherwise it'd be a lot of unnecessary comparing
				return ChunkDataDeduplicator.Get(type);
			}
			return this;
		}

		/// <summary>
		/// The type at pos is read first. A supplied oldType must match it, otherwise nothing is
		/// written. A null oldType is filled in through ref so callers learn the previous type. An
		/// unchanged type returns AlreadyIsNewType without a write.
		/// </summary>
		public IChunkData ChangeBlock(Vector3Byte pos, ref ItemTypes.ItemType oldType, ushort newType, out EChangeBlockResult result)
		{
			ushort curType = this[pos.Index];
			if (oldType != null)
			{
				// if passed old type, confirm it
				if (oldType.ItemIndex != curType)
				{
					// unexpected block
					result = EChangeBlockResult.UnexpectedOldType;
					return this;
				}
			}
			else
			{
				// not passed old type, fill in pointer for caller
				oldType = ItemTypes.GetType(curType);
			}

			if (curType == newType)
			{
				// no change
				result = EChangeBlockResult.AlreadyIsNewType;
				return this;
			}

			this[pos.Index] = newType;
			result = EChangeBlockResult.Success;
			//we promote this to the simplest here (instead of on index set) because otherwise it'd be a lot of unnecessary comparing
			if (storage[0] == 4096) //block count is 4096
			{
				return ChunkDataDeduplicator.Get(newType);
			}
			return this;
		}

		/// <summary>
		/// One callback per run; DataOffset is the run's first linear index and advances by
		/// DataCount, ending at 4096.
		/// </summary>
		public void ForeachData<T>(Chunk chunk, DataIterationDelegate<T> action, ref T data)
		{
			DataIteration iteration;
			iteration.DataOffset = 0;
			iteration.Chunk = chunk;
			for (int i = 0; i < storage.Count; i += 2)
			{
				iteration.DataCount = storage[i];
				iteration.DataType = storage[i + 1];
				action(ref iteration, ref data);
				iteration.DataOffset += iteration.DataCount;
			}
		}

		/// <summary>
		/// Only each run's type is replaced with the delegate's result. Counts and the run layout
		/// stay as they are, and this same instance is returned.
		/// </summary>
		public IChunkData ForeachDataReplacement<T>(Chunk chunk, DataIterationReplacementDelegate<T> action, ref T data)
		{
			DataIteration iteration;
			iteration.DataOffset = 0;
			iteration.Chunk = chunk;
			for (int i = 0; i < storage.Count; i += 2)
			{
				iteration.DataCount = storage[i];
				iteration.DataType = storage[i + 1];
				storage[i + 1] = action(ref iteration, ref data);
				iteration.DataOffset += iteration.DataCount;
			}
			return this;
		}

		/// <summary>
		/// Message layout: Chunk message type, chunk position, then every count/type pair in
		/// variable encoding. Space for 3 bytes per storage element is reserved first, so each
		/// WriteVariableKnownFit call lands in reserved space.
		/// </summary>
		public void GetNetworkPacket(Chunk chunk, ByteBuilder b)
		{
			b.Write(ClientMessageType.Chunk);
			b.WriteChunkPosition(chunk.chunkPosition);
			b.EnsureSpaceLeft(storage.Count * 3);//max chunk size is about 3 per element in the list
			for (int i = 0; i < storage.Count; i += 2)
			{
				b.WriteVariableKnownFit(storage[i]);
				b.WriteVariableKnownFit(storage[i + 1]);
			}
		}

		/// <summary>
		/// items must be sorted ascending by Index. Runs and items are walked together in one pass,
		/// and the inner while loop lets several items fall inside the same run. An index past 4095
		/// runs out of runs and throws.
		/// </summary>
		public void GetMultiPreSorted(System.Collections.Generic.List<(Vector3Byte, ItemTypes.ItemType)> items)
		{
			if (items.Count <= 0)
				return;
			int iItem = 0;
			var (pos, prevType) = items[iItem];
			int posIndex = pos.Index;
			int span = 0;
			for (int i = 0; i < storage.Count; i += 2)
			{
				span += storage[i];
				while (span > posIndex)
				{
					//and it's in the range of the current item, so let's do our magic
					items[iItem] = (items[iItem].Item1, ItemTypes.GetType(storage[i + 1]));

					//next item
					iItem++;
					if (iItem == items.Count)
						return;
					(pos, prevType) = items[iItem];
					posIndex = pos.Index;
				}
			}
			throw new System.ApplicationException($"Unreachable code reached, index:{posIndex} (GetMultiPreSorted)");
		}

		/// <summary>
		/// Same single sorted pass as the list overload, writing the run type into each item's
		/// TypeFound in place through GetAt.
		/// </summary>
		public void GetMultiPreSorted(StructList<ChunkMultiSampleData> items)
		{
			if (items.Count <= 0)
				return;
			int iItem = 0;
			int posIndex = items[iItem].Index;
			int span = 0;
			for (int i = 0; i < storage.Count; i += 2)
			{
				span += storage[i];
				while (span > posIndex)
				{
					//and it's in the range of the current item, so let's do our magic
					items.GetAt(iItem).TypeFound = storage[i + 1];

					//next item
					iItem++;
					if (iItem == items.Count)
						return;
					posIndex = items[iItem].Index;
				}
			}
			throw new System.ApplicationException($"Unreachable code reached, index:{posIndex} (GetMultiPreSorted)");
		}

		/// <summary>
		/// Handles only items[iStart..iMax). Those entries must lie in this chunk and be sorted by
		/// chunk-local index. Each one gets its type and Success.
		/// </summary>
		public void GetMultiPreSortedWorld(StructList<World.WorldMultiSampleData> items, int iStart, int iMax)
		{
			if (items.Count < 1)
				return;

			int iItem = iStart;
			int posIndex = items.GetAt(iItem).Position.ToChunkLocal().Index;
			int span = 0;

			for (int i = 0; i < storage.Count; i += 2)
			{
				span += storage[i];
				while (span > posIndex)
				{
					//and it's in the range of the current item, so let's do our magic
					items.GetAt(iItem).TypeFound = storage[i + 1];
					items.GetAt(iItem).Result = World.WorldMultiSampleData.EResult.Success;

					//next item
					iItem++;
					if (iItem == iMax)
						return;
					posIndex = items.GetAt(iItem).Position.ToChunkLocal().Index;
				}
			}
			throw new System.ApplicationException($"Unreachable code reached, index:{posIndex} (GetMultiPreSortedWorld)");
		}
	}

	/// <summary>
	/// Describes one run during iteration: DataOffset is its first linear index, DataCount its
	/// length and DataType its block type.
	/// </summary>
	public struct DataIteration
	{
		public Chunk Chunk;
		public ushort DataType;
		public ushort DataOffset;
		public ushort DataCount;

		/// <summary>
		/// Converts a linear index inside this chunk into a world position.
		/// </summary>
		public Vector3Int OffsetToWorldPosition(int offset)
		{
			return new Vector3Byte(offset).ToWorld(this.Chunk.chunkPosition);
		}
	}

	public delegate void DataIterationDelegate<T>(ref DataIteration iteration, ref T data);
	/// <summary>
	/// Returns the type the current run should hold afterwards.
	/// </summary>
	public delegate ushort DataIterationReplacementDelegate<T>(ref DataIteration iteration, ref T data);

	/// <summary>
	/// All 4096 blocks share one type. Instances are shared through ChunkDataDeduplicator and never
	/// mutated, so any change returns a new ChunkDataFull instead.
	/// </summary>
	public class ChunkDataSimplest : IChunkData
	{
		private readonly ushort type;

		public ChunkDataSimplest(ushort type)
		{
			this.type = type;
		}

		public ushort this[int i] => type;

		public ushort GetRawType() => type;

		/// <summary>
		/// A different type produces a run-length copy with one block changed, which is at most
		/// three runs.
		/// </summary>
		public IChunkData Set(Vector3Byte pos, ushort type)
		{
			if (this.type == type)
				return this;
			var converted = new ChunkDataFull(this);
			converted[pos.Index] = type;
			return converted;
		}

		/// <summary>
		/// Same checks and results as ChunkDataFull.ChangeBlock, but a real change always returns a
		/// new ChunkDataFull, leaving the shared instance untouched.
		/// </summary>
		public IChunkData ChangeBlock(Vector3Byte pos, ref ItemTypes.ItemType oldType, ushort newType, out EChangeBlockResult result)
		{
			if (oldType != null)
			{
				// if passed old type, confirm it
				if (oldType.ItemIndex != type)
				{
					// unexpected block
					result = EChangeBlockResult.UnexpectedOldType;
					return this;
				}
			}
			else
			{
				// not passed old type, fill in pointer for caller
				oldType = ItemTypes.GetType(type);
			}

			if (type == newType)
			{
				// no change
				result = EChangeBlockResult.AlreadyIsNewType;
				return this;
			}

			var converted = new ChunkDataFull(this);
			converted[pos.Index] = newType;
			result = EChangeBlockResult.Success;
			return converted;
		}

		public void ForeachData<T>(Chunk chunk, DataIterationDelegate<T> action, ref T data)
		{
			DataIteration iteration;
			iteration.Chunk = chunk;
			iteration.DataOffset = 0;
			iteration.DataCount = 16 * 16 * 16;
			iteration.DataType = type;
			action(ref iteration, ref data);
		}

		/// <summary>
		/// A single callback covers the whole chunk. A different result swaps in the shared
		/// instance for that type, never a run-length form.
		/// </summary>
		public IChunkData ForeachDataReplacement<T>(Chunk chunk, DataIterationReplacementDelegate<T> action, ref T data)
		{
			DataIteration iteration;
			iteration.Chunk = chunk;
			iteration.DataOffset = 0;
			iteration.DataCount = 16 * 16 * 16;
			iteration.DataType = type;
			var replaced = action(ref iteration, ref data);
			if (replaced == type)
				return this;

			return ChunkDataDeduplicator.Get(replaced);
		}

		public void GetNetworkPacket(Chunk chunk, ByteBuilder b)
		{
			// Type 0 is sent as a ChunkAir message with no type field; any other type is sent as
			// ChunkHomogenous followed by the type.
			if (type == 0)
			{
				b.Write(ClientMessageType.ChunkAir);
				b.WriteChunkPosition(chunk.chunkPosition);
			}
			else
			{
				b.Write(ClientMessageType.ChunkHomogenous);
				b.WriteChunkPosition(chunk.chunkPosition);
				b.WriteVariable(type);
			}
		}

		public void GetMultiPreSorted(System.Collections.Generic.List<(Vector3Byte, ItemTypes.ItemType)> items)
		{
			var itemType = ItemTypes.GetType(type);
			for (int i = 0; i < items.Count; i++)
				items[i] = (items[i].Item1, itemType);
		}

		public void GetMultiPreSorted(StructList<ChunkMultiSampleData> items)
		{
			for (int i = 0; i < items.Count; i++)
			{
				items.GetAt(i).TypeFound = type;
			}
		}

		public void GetMultiPreSortedWorld(StructList<World.WorldMultiSampleData> list, int iStart, int iMax)
		{
			for (int i = iStart; i < iMax; i++)
			{
				ref var sampleData = ref list.GetAt(i);
				sampleData.TypeFound = type;
				sampleData.Result = World.WorldMultiSampleData.EResult.Success;
			}
		}
	}

	/// <summary>
	/// Writes each run as variable count then variable type; GetCompressedDisk drives it through
	/// ForeachData.
	/// </summary>
	private static readonly Chunk.DataIterationDelegate<ByteBuilder> Internal_GetCompressedDisk = (ref DataIteration iteration, ref ByteBuilder bytes) =>
	{
		bytes.WriteVariable(iteration.DataCount);
		bytes.WriteVariable(iteration.DataType);
	};

	/// <summary>
	/// Builds one ChunkDataSimplest per registered item type once item types are defined. Get
	/// indexes the table directly, so type must be below MaxRegistered, and Get cannot work before
	/// Initialize has run.
	/// </summary>
	[ModManager]
	public static class ChunkDataDeduplicator
	{
		private static ChunkDataSimplest[] LookupTable;

		[ModCallback(EModCallbackType.AfterItemTypesDefined, "chunk_dedupe_initializer")]
		static void Initialize()
		{
			LookupTable = new ChunkDataSimplest[ItemTypes.IndexLookup.MaxRegistered];
			for (int i = 0; i < LookupTable.Length; i++)
			{
				LookupTable[i] = new ChunkDataSimplest((ushort)i);
			}
		}

		public static ChunkDataSimplest Get(ushort type)
		{
			return LookupTable[type];
		}
	}

	/// <summary>
	/// Lists for neighbour lookups are created with capacity 10 and cleared by the return callback,
	/// so a list taken from Get starts empty.
	/// </summary>
	private static Welremex.ObjectPool<System.Collections.Generic.List<(Vector3Byte, ItemTypes.ItemType)>> MultiSamplePool = new Welremex.ObjectPool<System.Collections.Generic.List<(Vector3Byte, ItemTypes.ItemType)>>(
		() => new System.Collections.Generic.List<(Vector3Byte, ItemTypes.ItemType)>(10),
		10,
		list => list.Clear());

	/// <summary>
	/// Index is the chunk-local linear index to look up; TypeFound is filled in by
	/// GetMultiPreSorted.
	/// </summary>
	public struct ChunkMultiSampleData
	{
		public ushort Index;
		public ushort TypeFound;
	}

	#endregion

	public enum EChangeBlockResult
	{
		Success,
		AlreadyIsNewType,
		UnexpectedOldType
	}

	public bool TryGetTypeAt(Vector3Byte pos, out ItemTypes.ItemType type)
	{
		if (TryGetTypeAt(pos, out ushort index))
		{
			type = ItemTypes.GetType(index);
			return true;
		}
		type = null;
		return false;
	}

	/// <summary>
	/// Positions outside 0..15 on any axis are converted to world coordinates and resolved by
	/// World, so reads can cross chunk borders.
	/// </summary>
	public bool TryGetTypeAt(Vector3Byte pos, out ushort type)
	{
		if (pos.IsInBounds)
		{
			return TryGetTypeAtLocal(pos, out type);
		}
		return World.TryGetTypeAt(pos.ToWorld(chunkPosition), out type);
	}

	public bool TryGetTypeAtLocal(Vector3Byte pos, out ItemTypes.ItemType type)
	{
		if (TryGetTypeAtLocal(pos, out ushort index))
		{
			type = ItemTypes.GetType(index);
			return true;
		}
		type = null;
		return false;
	}

	/// <summary>
	/// Before data is readable this reports false with type 0.
	/// </summary>
	public bool TryGetTypeAtLocal(Vector3Byte pos, out ushort type)
	{
		if (DataState >= ChunkDataState.ReadDataReadyNeedsBytes)
		{
			type = Data[pos.Index];
			return true;
		}
		type = 0;
		return false;
	}

	#region editing API, things that change chunks

	//turns an air into a stone
	public bool TryChangeBlock(Vector3Byte pos, ushort newType, BlockChangeRequestOrigin requestOrigin = default, ESetBlockFlags flags = ESetBlockFlags.Default)
	{
		return TryChangeBlock(pos, null, ItemTypes.GetType(newType), requestOrigin, flags) == ESetBlockResult.Success;
	}

	public bool TryChangeBlock(Vector3Byte pos, ItemTypes.ItemType newType, BlockChangeRequestOrigin requestOrigin = default, ESetBlockFlags flags = ESetBlockFlags.Default)
	{
		return TryChangeBlock(pos, null, newType, requestOrigin, flags) == ESetBlockResult.Success;
	}

	// turns a stone into an air block in a position which you want to only change if it's what you expected to change
	public ESetBlockResult TryChangeBlock(Vector3Byte pos, ushort oldType, ushort newType, BlockChangeRequestOrigin requestOrigin = default, ESetBlockFlags flags = ESetBlockFlags.Default)
	{
		return TryChangeBlock(pos, ItemTypes.GetType(oldType), ItemTypes.GetType(newType), requestOrigin, flags);
	}

	public ESetBlockResult TryChangeBlock(Vector3Byte pos, ItemTypes.ItemType oldType, ItemTypes.ItemType newType, BlockChangeRequestOrigin requestOrigin = default, ESetBlockFlags flags = ESetBlockFlags.Default)
	{
		if (pos.IsInBounds)
		{
			return TryChangeBlockLocal(pos, oldType, newType, requestOrigin, flags);
		}
		return World.TryChangeBlock(pos.ToWorld(chunkPosition), oldType, newType, requestOrigin, flags);
	}

	/// <summary>
	/// Reference-equal old and new types return Success at once, even for a chunk that is not
	/// ready. When oldType is null, ChangeBlock fills it in through ref, so the callbacks below
	/// receive the real previous type. An AlreadyIsNewType result takes no branch in the switch, so
	/// it reaches the neighbour callbacks and returns Success.
	/// </summary>
	public ESetBlockResult TryChangeBlockLocal(Vector3Byte pos, ItemTypes.ItemType oldType, ItemTypes.ItemType newType, BlockChangeRequestOrigin requestOrigin = default, ESetBlockFlags flags = ESetBlockFlags.Default)
	{
		if (newType == null)
			throw new System.ArgumentNullException(nameof(newType));
		if (oldType == newType)
			return ESetBlockResult.Success;
		if (dataState != ChunkDataState.Ready)
			return ESetBlockResult.ChunkNotReady;

		try
		{
			if (dataState != ChunkDataState.Ready)
				return ESetBlockResult.ChunkNotReady;

			var result = EChangeBlockResult.UnexpectedOldType;
			// Data is reassigned because ChangeBlock may hand back a different representation.
			Data = Data.ChangeBlock(pos, ref oldType, newType.ItemIndex, out result);

			switch (result)
			{
				case EChangeBlockResult.Success:
					SetDirty();

					if ((flags & ESetBlockFlags.TriggerEntityCallbacks) != 0)
						ServerManager.BlockEntityCallbacks.TriggerOnChanged(this, requestOrigin, pos.ToWorld(chunkPosition), oldType, newType);

					if ((flags & ESetBlockFlags.CheckAIChanges) != 0)
					{
						// oldType is non-null here, because ChangeBlock either confirmed it or
						// filled it in.
						if (oldType.PathingImpact != newType.PathingImpact)
							ServerManager.PathingManager.RegisterBlockEdit(pos.ToWorld(chunkPosition), oldType.PathingImpact, newType.PathingImpact);
						if (oldType.LandmarkType != newType.LandmarkType)
							ServerManager.PathingManager.RegisterLandmarkChange(pos.ToWorld(chunkPosition), oldType.LandmarkType, newType.LandmarkType);
					}
					break;
				case EChangeBlockResult.UnexpectedOldType:
					return ESetBlockResult.UnexpectedOldType;
			}
		}
		finally
		{
		}

		if ((flags & ESetBlockFlags.TriggerNeighbourCallbacks) != 0)
			TriggerNeighbourCallbacks(pos, oldType, newType, requestOrigin);

		return ESetBlockResult.Success;
	}
	#endregion
	#region multi-get-singlelock access

	public void TryGetMultiPreSortedWorld(StructList<World.WorldMultiSampleData> list, int iStart, int iMax)
	{
		Data.GetMultiPreSortedWorld(list, iStart, iMax);
	}
	#endregion
	/// <summary>
	/// Covers the six face neighbours. Neighbours inside the chunk go into a pooled list and are
	/// read in one TryGetMultiPreSorted pass; neighbours across the border are resolved one at a
	/// time through World. That pass needs ascending Index. The adds follow -x, -y, -z, +z, +y, +x,
	/// which is ascending only if Index weights x most and z least.
	/// </summary>
	private void TriggerNeighbourCallbacks(Vector3Byte position, ItemTypes.ItemType oldType, ItemTypes.ItemType newType, BlockChangeRequestOrigin requestOrigin)
	{
		var data = new AdjacentUpdateData()
		{
			ChangePosition = position.ToWorld(chunkPosition),
			NewType = newType,
			OldType = oldType,
			RequestOrigin = requestOrigin
		};

		var list = MultiSamplePool.Get();
		try
		{
			if (position.x > 0) list.Add((position.Add(-1, +0, +0), null)); else TriggerNeighbourCallbacksSub(position, -1, +0, +0, data);
			if (position.y > 0) list.Add((position.Add(+0, -1, +0), null)); else TriggerNeighbourCallbacksSub(position, +0, -1, +0, data);
			if (position.z > 0) list.Add((position.Add(+0, +0, -1), null)); else TriggerNeighbourCallbacksSub(position, +0, +0, -1, data);
			if (position.z < 15) list.Add((position.Add(+0, +0, +1), null)); else TriggerNeighbourCallbacksSub(position, +0, +0, +1, data);
			if (position.y < 15) list.Add((position.Add(+0, +1, +0), null)); else TriggerNeighbourCallbacksSub(position, +0, +1, +0, data);
			if (position.x < 15) list.Add((position.Add(+1, +0, +0), null)); else TriggerNeighbourCallbacksSub(position, +1, +0, +0, data);

			if (list.Count > 0 && TryGetMultiPreSorted(list))
			{
				for (int i = 0; i < list.Count; i++)
				{
					var (pos, type) = list[i];
					if (type != null)
					{
						data.UpdatePositionOffset = (pos - position).Vector3Int;
						data.UpdatePositionType = type;
						ServerManager.BlockEntityCallbacks.TriggerOnUpdateAdjacent(data);
					}
				}
			}
		}
		finally
		{
			// The list goes back to the pool even if a callback throws.
			MultiSamplePool.Return(list);
		}
	}

	private void TriggerNeighbourCallbacksSub(Vector3Byte position, int x, int y, int z, AdjacentUpdateData data)
	{
		// A neighbour whose type cannot be read, for example in a chunk that is not loaded, gets
		// no callback.
		if (this.TryGetTypeAt(position.Add(x, y, z), out data.UpdatePositionType))
		{
			data.UpdatePositionOffset = new Vector3Int(x, y, z);
			ServerManager.BlockEntityCallbacks.TriggerOnUpdateAdjacent(data);
		}
	}

	/// <summary>
	/// If data is not readable, every entry's type is set to null so that earlier values in the
	/// list cannot be mistaken for results.
	/// </summary>
	public bool TryGetMultiPreSorted(System.Collections.Generic.List<(Vector3Byte, ItemTypes.ItemType)> items)
	{
		if (DataState >= ChunkDataState.ReadDataReadyNeedsBytes)
		{
			Data.GetMultiPreSorted(items);
			return true;
		}
		for (int i = 0; i < items.Count; i++)
			items[i] = (items[i].Item1, null);
		return false;
	}

	public bool TryGetMultiPreSorted(StructList<ChunkMultiSampleData> items)
	{
		if (DataState >= ChunkDataState.ReadDataReadyNeedsBytes)
		{
			Data.GetMultiPreSorted(items);
			return true;
		}
		else
		{
			return false;
		}
	}

	#region Set Data API

	// warning: use only to setup chunk from save/deserialization!
	public void SetData(ByteReader data)
	{
		ushort count0 = data.ReadVariableUShort();
		ushort type0 = data.ReadVariableUShort();
		if (count0 == 4096)
		{
			// chunk is whole homogenous
			Data = ChunkDataDeduplicator.Get(type0);
			return;
		}

		Data = new ChunkDataFull(data, count0, type0);
	}

	/// <summary>
	/// ptr must hold 4096 values. The scan stops at the first value that differs from ptr[0] and
	/// builds the run-length form; if none differs, Data is the shared single-type instance.
	/// </summary>
	public unsafe void SetData(ushort* ptr)
	{
		ushort spottedAt0 = ptr[0];
		for (int i = 1; i < 16 * 16 * 16; i++)
		{
			if (ptr[i] != spottedAt0)
			{
				Data = new ChunkDataFull(ptr);
				return;
			}
		}

		Data = ChunkDataDeduplicator.Get(spottedAt0);
	}

	#endregion

	#region Data

	/// <summary>
	/// Null until SetData runs; edits replace it with whatever ChangeBlock or
	/// ForeachDataReplacement returns.
	/// </summary>
	public IChunkData Data;

	#endregion
}
