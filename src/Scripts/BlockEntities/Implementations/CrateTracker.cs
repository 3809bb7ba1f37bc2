/*
 * Tracks crate blocks by position and ties each one to the colony that owns it. The constructor
 * collects every item type with the "crate" behaviour. Crates get a Crate entity in two ways:
 * OnLoadedWithDataPosition rebuilds one from saved chunk data, and OnChangedWithType creates one
 * when a crate block is placed. Each entity is added to the chunk's entity map first, and to
 * Positions only when that add succeeds, so the two stay in step. Crate.SerializeToBytes writes
 * the colony ID that OnLoadedWithDataPosition later reads back.
 */
using System.Collections.Generic;
using System.Linq;
using AI;
using Welremex;
using Welremex.Collections.Native;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class CrateTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping,
        IEntityManager
    {
        /// <summary>
        /// Item types whose behaviours include "crate". OnChangedWithType tests membership by
        /// reference, so a type only counts if it is one of these exact instances.
        /// </summary>
        public ItemTypes.ItemType[] Types { get; }

        public Helpers.InstanceTracker<Crate> Positions { get; protected set; }

        /// <summary>
        ///     CrateTracker is constructed late in the cycle as this requires ItemTypes to be loaded.
        /// </summary>
        public CrateTracker()
        {
            Positions = new Helpers.InstanceTracker<Crate>(7);

            // The array is built once here, so any item type registered after construction is not
            // treated as a crate.
            Types = ItemTypes._TypeByUShort.Where(pair => pair.Value.HasBehaviour("crate")).Select(pair => pair.Value).ToArray();
        }

        public IEnumerable<ItemTypes.ItemType> TypesToRegister => Types;

        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            // With no saved data there is no colony ID to read, so the owner is looked up by
            // position instead.
            if (reader == null)
            {
                //This is a recovery hack that attempts to put the chunk back with the colony.
                //but is likely to claim the wrong colony if two colonies are close together.

                if (ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out var colony,
                    out int dist))
                {
                    Log.WriteWarning(
                        $"Loading crate with no colony attached at {blockPosition}, recovering colony {colony.Name}");
                    var crate = new Crate(colony);
                    // If the chunk already has an entity at this position, Add fails and the crate
                    // is not tracked.
                    if (chunk.GetOrAllocateEntities().Add(blockPosition, crate))
                    {
                        Positions.TryAdd(blockPosition, crate);
                    }
                }

                // When no colony is found nearby, the block stays in the world without a crate
                // entity.
                return;
            }

            // Reads the single variable-length int written by Crate.SerializeToBytes, so the two
            // formats must change together.
            var colonyIDValue = reader.ReadVariableInt();
            var c = new Crate(ServerManager.ColonyTracker.Get(new ColonyID(colonyIDValue)));
            if (chunk.GetOrAllocateEntities().Add(blockPosition, c))
            {
                Positions.TryAdd(blockPosition, c);
            }
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin origin, Vector3Int blockPosition,
            ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // The entity is removed from the chunk only when the tracker actually held this
            // position.
            if (Extensions.ContainsByReference(Types, typeOld, out _) && Positions.TryRemove(blockPosition, out _))
            {
                chunk.GetEntities()?.Remove(blockPosition);
            }

            if (!Extensions.ContainsByReference(Types, typeNew, out _))
            {
                return;
            }

            // Origin types other than player and colony leave this null, so no crate entity is
            // created for them.
            Colony colony = null;
            switch (origin.Type)
            {
                case BlockChangeRequestOrigin.EType.Player:
                    colony = origin.AsPlayer.ActiveColony;
                    break;
                case BlockChangeRequestOrigin.EType.Colony:
                    colony = origin.AsColony;
                    break;
            }

            if (colony == null)
            {
                return;
            }

            var crate = new Crate(colony);
            if (chunk.GetOrAllocateEntities().Add(blockPosition, crate))
            {
                Positions.TryAdd(blockPosition, crate);
            }
        }

        public void FilterLandmarks(Vector3Int chunk, Colony colony,
            ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator>
                plausibleLandmarks)
        {
            Positions.FilterLandmarks(chunk, colony, ref plausibleLandmarks, FilterLandmarkToColony);
        }

        public static bool FilterLandmarkToColony(Colony colony, Crate crate)
        {
            // The property pattern rejects a null crate before the colonies are compared by
            // reference.
            return crate is { Colony: var crateColony } && ReferenceEquals(crateColony, colony);
        }

        public class Crate : IBlockEntityKeepLoaded
        {
            public Colony Colony { get; }

            public Crate(Colony colony)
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
                // Asks for the chunk to be loaded at startup, so saved crates are restored with
                // it.
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }
        }
    }
}
