/*
 * Drives blocks that grow through an ordered list of stage types. When a block changes to, or
 * loads as, a non-final stage type, a GrowableBlock entity is attached at that position. The
 * entity's timed updates call back into OnGrowthUpdate, which adds growth in game hours, marks the
 * chunk dirty, and, once the stage time is reached, swaps the block to the next stage's type
 * through TryChangeBlock. A stage type set from elsewhere also reaches OnChangedWithType, which
 * resets or removes the entity. Progress is saved as one float, and the stage is recovered from
 * the block type on load.
 */
using System.Collections.Generic;
using System.Linq;
using BlockEntities;
using Welremex;

namespace GrowableBlocks
{
	public abstract class BaseGrowableBlockDefinition : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
	{
		public enum EGrowthType
		{
			Always
		}

		/// <summary>
		/// GrowthTime is in game hours, since OnGrowthUpdate compares it with progress converted
		/// from seconds; TypesToRegister skips any stage whose ItemType is null.
		/// </summary>
		public struct GrowableStage
		{
			public ItemTypes.ItemType ItemType;
			public float GrowthTime;

			public GrowableStage(string type, float growthTime)
			{
				ItemType = ItemTypes.GetType(type);
				GrowthTime = growthTime;
			}
		}

		/// <summary>
		/// Per-position entity holding the stage index and progress in game hours; only progress is
		/// serialized, because the loader derives the stage from the block's type.
		/// </summary>
		public class GrowableBlock : IBlockEntityUpdatable, IBlockEntity, IBlockEntitySerializable, IBlockEntityKeepLoaded
		{
			public BaseGrowableBlockDefinition Definition;
			public int StageIndex;
			public float GrowthProgress;

			public GrowableBlock(BaseGrowableBlockDefinition definition, int stageIndex, float growthProgress)
			{
				Definition = definition;
				StageIndex = stageIndex;
				GrowthProgress = growthProgress;
			}

			/// <summary>
			/// The random delay spreads first updates, so blocks created together do not all update
			/// at once.
			/// </summary>
			public ServerTimeStamp GetFirstUpdate()
			{
				return ServerTimeStamp.Now.Add(Definition.GetRandomUpdateDelay());
			}

			public EUpdatableBlockEntityResult OnEntityUpdate(Chunk chunk, Vector3Int blockPosition, ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate)
			{
				return Definition.OnGrowthUpdate(this, chunk, blockPosition, timeUpdate, out nextUpdate);
			}

			public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
			{
				return EKeepChunkLoadedResult.YesLong;
			}

			/// <summary>
			/// Writes only the progress float; OnLoadedWithDataPosition reads back exactly one
			/// float, so the two must stay in step.
			/// </summary>
			public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
			{
				builder.Write(GrowthProgress);
				return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
			}
		}

		public EGrowthType GrowthType { get; protected set; }

		public float RandomStartGrowthMax { get; protected set; }

		public GrowableStage[] Stages { get; protected set; }

		public IEnumerable<ItemTypes.ItemType> TypesToRegister => Stages.Where(stage => stage.ItemType != null).Select(stage => stage.ItemType);

		protected void SetStages(IEnumerable<GrowableStage> stages)
		{
			Stages = stages.ToArray();
		}

		/// <summary>
		/// Linear search comparing the ItemType references; the first match wins, so a type
		/// repeated in Stages resolves to the lower index, and a null type gives -1.
		/// </summary>
		public bool TryGetStageIndex(ItemTypes.ItemType type, out int index)
		{
			if (type != null)
			{
				for (index = 0; index < Stages.Length; index++)
				{
					if (Stages[index].ItemType == type)
					{
						return true;
					}
				}
			}
			index = -1;
			return false;
		}

		/// <summary>
		/// With 3 stages the indices are 0 to 2 and only 2 is last; with no stages, -1 also counts
		/// as last. No entity is kept for a last stage, because it has nothing left to grow into.
		/// </summary>
		public bool IsLastStage(int index)
		{
			return index >= Stages.Length - 1;
		}

		public ServerTimeSpan GetRandomUpdateDelay()
		{
			return ServerTimeSpan.FromRandom(14000, 24000);
		}

		/// <summary>
		/// Random head start as a fraction of the stage's growth time: a max of 0.5 with GrowthTime
		/// 10 gives between 0 and 5 hours. A max of zero or below gives no head start.
		/// </summary>
		public float GetRandomStartGrowth(int index)
		{
			if (RandomStartGrowthMax <= 0f)
			{
				return 0f;
			}
			return Random.NextFloat(0f, RandomStartGrowthMax) * Stages[index].GrowthTime;
		}

		public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
		{
			bool isStage = TryGetStageIndex(typeNew, out int newIndex);
			bool hasBlock = TryGetGrowableBlock(chunk, blockPosition, out GrowableBlock block);

			// A type that is not a stage, or is the final stage, needs no growth tracking, so any
			// entity of this definition at the position is dropped.
			if (!isStage || IsLastStage(newIndex))
			{
				if (hasBlock)
				{
					chunk.GetEntities().Remove(blockPosition);
				}
				return;
			}

			// An existing entity is kept; progress restarts only when the stage really changed, so
			// a change to the same type loses no growth.
			if (hasBlock)
			{
				if (block.StageIndex != newIndex)
				{
					block.StageIndex = newIndex;
					block.GrowthProgress = 0f;
				}
				return;
			}

			chunk.GetOrAllocateEntities().Add(blockPosition, new GrowableBlock(this, newIndex, GetRandomStartGrowth(newIndex)));
		}

		/// <summary>
		/// Last-stage and foreign types get no entity. Without saved data the block gets a random
		/// head start, as a fresh placement does; otherwise the float from SerializeToBytes is
		/// restored.
		/// </summary>
		public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
		{
			if (!TryGetStageIndex(ItemTypes.GetType(type), out int index) || IsLastStage(index))
			{
				return;
			}
			float growth = reader == null ? GetRandomStartGrowth(index) : reader.ReadF32();
			chunk.GetOrAllocateEntities().Add(blockPosition, new GrowableBlock(this, index, growth));
		}

		public virtual EUpdatableBlockEntityResult OnGrowthUpdate(GrowableBlock block, Chunk chunk, Vector3Int blockPosition, ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate)
		{
			nextUpdate = default(ServerTimeStamp);
			if (IsLastStage(block.StageIndex))
			{
				return EUpdatableBlockEntityResult.StopTracking;
			}

			// Real seconds per game hour: with GameTimeScale 60, one game hour is 3600 / 60 = 60
			// seconds.
			float secondsPerHour = 3600f / ServerManager.ServerSettings.Time.GameTimeScale;
			float hoursLeft = Stages[block.StageIndex].GrowthTime - block.GrowthProgress;
			// Growth is credited in steps of at most one random update delay, and never past the
			// stage end. The progress for the coming interval is added now, and the next update is
			// set that many seconds after timeUpdate. Example: 60 s per hour and 0.1 hours left
			// give 6 s; below the delay, progress gains exactly 0.1, and the next update lands
			// when the stage is due. The 0.001 tolerance stops rounding error from scheduling
			// endless tiny steps.
			if (hoursLeft > 0.001f)
			{
				float seconds = Math.Min(hoursLeft * secondsPerHour, GetRandomUpdateDelay().Seconds);
				block.GrowthProgress += seconds / secondsPerHour;
				chunk.SetDirty();
				nextUpdate = timeUpdate.Add(ServerTimeSpan.FromSeconds(seconds));
				return EUpdatableBlockEntityResult.KeepUpdating;
			}

			// The stage time is reached, so the type swap is tried; on KeepUpdating the next try
			// comes after a random delay.
			EUpdatableBlockEntityResult result = TryAdvanceStage(block, chunk, blockPosition);
			if (result == EUpdatableBlockEntityResult.KeepUpdating)
			{
				nextUpdate = timeUpdate.Add(GetRandomUpdateDelay());
			}
			return result;
		}

		public virtual EUpdatableBlockEntityResult TryAdvanceStage(GrowableBlock block, Chunk chunk, Vector3Int blockPosition)
		{
			int next = block.StageIndex + 1;
			if (next >= Stages.Length)
			{
				return EUpdatableBlockEntityResult.StopTracking;
			}

			// The current stage type is passed as the expected old type. Success advances the
			// stage; ChunkNotReady keeps the entity so the swap is tried again; any other result,
			// UnexpectedOldType included, stops tracking.
			EServerChangeBlockResult result = ServerManager.TryChangeBlock(blockPosition, Stages[block.StageIndex].ItemType, Stages[next].ItemType, default(BlockChangeRequestOrigin), ESetBlockFlags.Default);
			switch (result)
			{
				case EServerChangeBlockResult.Success:
					block.StageIndex = next;
					block.GrowthProgress = 0f;
					chunk.SetDirty();
					// Reaching the last stage ends updates, matching OnChangedWithType's refusal
					// to track final stages.
					return IsLastStage(next) ? EUpdatableBlockEntityResult.StopTracking : EUpdatableBlockEntityResult.KeepUpdating;
				case EServerChangeBlockResult.ChunkNotReady:
					return EUpdatableBlockEntityResult.KeepUpdating;
				default:
					return EUpdatableBlockEntityResult.StopTracking;
			}
		}

		/// <summary>
		/// Only a GrowableBlock belonging to this definition counts, so entities of other
		/// definitions at the position are not reset here.
		/// </summary>
		bool TryGetGrowableBlock(Chunk chunk, Vector3Int blockPosition, out GrowableBlock block)
		{
			if (chunk.TryGetEntities(out BlockEntityTracker.EntityChunk entities) && entities.TryGet(blockPosition.ToChunkLocal(), out block) && block.Definition == this)
			{
				return true;
			}
			block = null;
			return false;
		}
	}
}
