/*
 * Connects block changes and chunk loads to job instances for one settings object. When a block
 * changes, an existing instance of these settings at that spot is kept if it still matches;
 * otherwise it is removed. A new instance is created when the new type is a job type and the
 * change resolves to a colony. Loaded block data builds its instance through SetupLoad. Both paths
 * add only valid instances to the chunk.
 */
using System.Collections.Generic;
using BlockEntities;
using Welremex;

namespace Jobs
{
	public abstract class BlockJobManagerBase : IEntityManager, IMultiBlockEntityMapping, IChangedWithType, ILoadedWithDataByPositionType
	{
		protected BlockJobManagerBase(IBlockJobSettings settings)
		{
			BaseSettings = settings;
		}

		public IBlockJobSettings BaseSettings { get; }

		public IEnumerable<ItemTypes.ItemType> TypesToRegister => BaseSettings.BlockTypes;

		private bool IsJobType(ItemTypes.ItemType type)
		{
			ItemTypes.ItemType[] types = BaseSettings.BlockTypes;
			if (type == null || types == null)
			{
				return false;
			}
			for (int i = 0; i < types.Length; i++)
			{
				// Reference comparison: the type must be the exact ItemType object listed in the
				// settings.
				if (ReferenceEquals(types[i], type))
				{
					return true;
				}
			}
			return false;
		}

		public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
		{
			bool isJobNew = IsJobType(typeNew);
			if (chunk.TryGetEntities(out BlockEntityTracker.EntityChunk entities) && entities.TryGet(blockPosition.ToChunkLocal(), out BlockJobInstance existing) && existing.Settings == BaseSettings)
			{
				// The same job block was set again on a valid instance, so the existing instance
				// is kept rather than rebuilt.
				if (isJobNew && existing.IsValid && ReferenceEquals(existing.BlockType, typeNew))
				{
					return;
				}
				entities.Remove(blockPosition);
			}
			// Non-job types, and changes that do not come from a colony, get no instance.
			if (!isJobNew || !requestOrigin.TryResolveToColony(out Colony colony) || colony == null)
			{
				return;
			}
			BlockJobInstance instance = CreateInstance();
			if (instance == null)
			{
				return;
			}
			instance.SetupCreate(BaseSettings, chunk, blockPosition, typeNew, colony);
			AddInstance(chunk, blockPosition, instance);
		}

		public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
		{
			BlockJobInstance instance = CreateInstance();
			if (instance == null)
			{
				return;
			}
			instance.SetupLoad(BaseSettings, chunk, blockPosition, ItemTypes.GetType(type), reader);
			AddInstance(chunk, blockPosition, instance);
		}

		protected virtual BlockJobInstance CreateInstance()
		{
			return BaseSettings.CreateInstance();
		}

		private static void AddInstance(Chunk chunk, Vector3Int blockPosition, BlockJobInstance instance)
		{
			if (!instance.IsValid)
			{
				return;
			}
			// If the chunk refuses the entity, OnRemove undoes the colony registration made during
			// setup.
			if (!chunk.GetOrAllocateEntities().Add(blockPosition, instance))
			{
				instance.OnRemove(blockPosition);
			}
		}
	}
}
