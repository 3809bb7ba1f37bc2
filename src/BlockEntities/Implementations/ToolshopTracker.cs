/*
 * Tracks toolshop blocks, meaning all item types carrying the "toolshop" behaviour, collected once
 * when the tracker is constructed. Each placed or loaded toolshop gets a Toolshop entity owned by
 * a colony. That entity is stored both in the chunk's entity collection and in the Positions
 * instance tracker. FilterLandmarks narrows candidate landmarks to the colony's own shops. A
 * Toolshop keeps its chunk loaded and saves only its colony ID, which the load path reads back,
 * falling back to the nearest colony within 200 when no data exists.
 */
using System.Collections.Generic;
using System.Linq;
using AI;
using BlockEntities.Helpers;
using Welremex;
using Welremex.Collections.Native;

namespace BlockEntities.Implementations
{
	[BlockEntityAutoLoader]
	public class ToolshopTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
	{
		/// <summary>
		/// Block entity whose whole saved state is its owning colony's ID.
		/// </summary>
		public class Toolshop : IBlockEntityKeepLoaded, IBlockEntity, IBlockEntitySerializable
		{
			public Colony Colony { get; }

			public Toolshop(Colony colony)
			{
				Colony = colony;
			}

			public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
			{
				return EKeepChunkLoadedResult.YesLong;
			}

			public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
			{
				builder.WriteVariable(Colony.ColonyID.Value);
				// Reports the ID as written and asks for the chunk to be loaded on startup.
				return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
			}
		}

		public ItemTypes.ItemType[] Types { get; }

		public InstanceTracker<Toolshop> Positions { get; protected set; }

		public IEnumerable<ItemTypes.ItemType> TypesToRegister => Types;

		public ToolshopTracker()
		{
			Positions = new InstanceTracker<Toolshop>(7);
			Types = ItemTypes._TypeByUShort.Where(pair => pair.Value.HasBehaviour("toolshop")).Select(pair => pair.Value).ToArray();
		}

		public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
		{
			Colony colony;
			if (reader == null)
			{
				if (!ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out colony, out _))
				{
					return;
				}
				Log.WriteWarning($"Loading toolshop with no colony attached at {blockPosition}, recovering colony {colony.Name}");
			}
			else
			{
				colony = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));
			}
			if (colony == null)
			{
				return;
			}
			Toolshop shop = new Toolshop(colony);
			// The shop enters Positions only if the chunk accepted it, keeping the two collections
			// in step.
			if (chunk.GetOrAllocateEntities().Add(blockPosition, shop))
			{
				Positions.TryAdd(blockPosition, shop);
			}
		}

		public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
		{
			// The chunk entity is removed only when Positions actually held this position.
			if (Types.ContainsByReference(typeOld, out _) && Positions.TryRemove(blockPosition, out _))
			{
				chunk.GetEntities()?.Remove(blockPosition);
			}
			// A new toolshop needs a non-null colony resolved from the change origin; otherwise no
			// entity is created.
			if (!Types.ContainsByReference(typeNew, out _) || !requestOrigin.TryResolveToColony(out Colony colony) || colony == null)
			{
				return;
			}
			Toolshop shop = new Toolshop(colony);
			if (chunk.GetOrAllocateEntities().Add(blockPosition, shop))
			{
				Positions.TryAdd(blockPosition, shop);
			}
		}

		public void FilterLandmarks(Vector3Int chunk, Colony colony, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks)
		{
			Positions.FilterLandmarks(chunk, colony, ref plausibleLandmarks, FilterLandmarkToColony);
		}

		/// <summary>
		/// Matches by reference to the colony object, not by ID.
		/// </summary>
		public static bool FilterLandmarkToColony(Colony colony, Toolshop shop)
		{
			return shop != null && ReferenceEquals(shop.Colony, colony);
		}
	}
}
