/*
 * Spreads water on a timed budget and lets sponge blocks hold it back. Water keeps a sorted set of
 * positions still to examine, fed by block changes, adjacent updates, sponge removal and saved
 * world data. Once the tick time has passed, each update lets water spread into air on four sides
 * and below, up to the configured count. A position leaves the set once all its neighbours are
 * settled. WaterSpongeTracker indexes sponge positions, clears water around a new sponge and
 * queues the water just outside its reach when it is removed.
 */
using BlockEntities.Helpers;
using static ModLoader;
using Welremex;
using Welremex.Collections;
using System.Collections.Generic;
using System.Linq;


namespace BlockEntities.Implementations
{
    /// <summary>
    /// The queue is only fed while the per-tick budget from settings is positive, so a budget of
    /// zero turns spreading off.
    /// </summary>
    [ModManager]
    [BlockEntityAutoLoader]
    public class Water: ISingleBlockEntityMapping, IEntityManager, IUpdatedAdjacentType, IChangedWithType
    {
        /// <summary>
        /// Water positions that may still spread, ordered by Vector3Int comparison; saved on
        /// autosave and restored on load.
        /// </summary>
        private static Welremex.Collections.SortedSet<Vector3Int> locationsToCheck = new Welremex.Collections.SortedSet<Vector3Int>(10, (a, b) => a.CompareTo(b));
        /// <summary>
        /// Scratch snapshot of the queue for one tick, reused between ticks.
        /// </summary>
        private static Welremex.Collections.SortedSet<Vector3Int> tempList = new Welremex.Collections.SortedSet<Vector3Int>(10, (a, b) => a.CompareTo(b));

        private static ServerTimeStamp NextTick;
        private static int UpdatesPerTick;
        private static long MillisecondsPerTick;

        /// <summary>
        /// Filled in by CheckSpreadabilitySpot from the auto-loaded instance while still null.
        /// </summary>
        public static WaterSpongeTracker SpongeTracker;

        ItemTypes.ItemType ISingleBlockEntityMapping.TypeToRegister => BlockTypes.BuiltinBlocks.Types.water;

        /// <summary>
        /// If the reported position is no longer water, the next tick simply drops it.
        /// </summary>
        void IUpdatedAdjacentType.OnUpdateAdjacent(AdjacentUpdateData data)
        {
            if (UpdatesPerTick > 0)
            {
                locationsToCheck.AddIfUnique(data.UpdatePosition);
            }
        }

        /// <summary>
        /// Water placed by spreading comes back through here too, which is how the flow continues
        /// on later ticks.
        /// </summary>
        void IChangedWithType.OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            if (typeNew == BlockTypes.BuiltinBlocks.Types.water && UpdatesPerTick > 0)
            {
                locationsToCheck.AddIfUnique(blockPosition);
            }
        }

        /// <summary>
        /// Called by WaterSpongeTracker.AwakeWater; uses plain Add, unlike the callbacks'
        /// AddIfUnique.
        /// </summary>
        public static void AddLocation(Vector3Int location)
        {
            locationsToCheck.Add(location);
        }

        [ModCallback(EModCallbackType.OnUpdate, "update_water")]
        private static void Tick()
        {
            if (UpdatesPerTick > 0 && NextTick.IsPassed)
            {
                // The stamp grows from its own previous value, not from now, so after a stall
                // ticks run on consecutive updates until it catches up: with 100 ms per tick and
                // an update 350 ms past the stamp, four ticks run in a row.
                NextTick = NextTick.Add(MillisecondsPerTick);
                ProcessTick();
            }
        }

        /// <summary>
        /// Runs once item types exist; the first tick falls one period after loading, and saved
        /// positions are restored only when spreading is enabled.
        /// </summary>
        [ModCallback(EModCallbackType.AfterItemTypesDefined, "welremex.server.endloadwater")]
        private static void Load()
        {
            UpdatesPerTick = ServerManager.ServerSettings.Water.MaxUpdatesPerTick;
            MillisecondsPerTick = ServerManager.ServerSettings.Water.TickTimeMilliSeconds;

            NextTick = ServerTimeStamp.Now.Add(MillisecondsPerTick);

            if (UpdatesPerTick > 0)
            {
                foreach (Vector3Int position in ServerManager.SaveManager.WorldDataBase.ExtractWaterSpread())
                {
                    locationsToCheck.Add(position);
                }
            }
        }

        [ModCallback(EModCallbackType.OnAutoSaveWorld, "welremex.server.autosavewater"), ModDocumentation("Saves water data")]
        private static void Save()
        {
            var worldDB = ServerManager.SaveManager.WorldDataBase;

            if (worldDB == null)
                return;
            
            // Only the first Count entries of the set's raw storage are handed over; an empty
            // queue stores null with zero.
            if (locationsToCheck.Count > 0)
            {
                worldDB.SetWaterSpread(locationsToCheck.EntriesRaw, locationsToCheck.Count);
            }
            else
            {
                worldDB.SetWaterSpread(null, 0);
            }
        }

        /// <summary>
        /// Works on a snapshot so that removals and additions to the live set during the tick leave
        /// the visited entries in place; entries run from the end of the sorted order until the
        /// budget is spent, and the rest wait.
        /// </summary>
        private static void ProcessTick()
        {
            int process = UpdatesPerTick;

            if (locationsToCheck.Count > 0)
            {
                // A zero budget drops every pending position.
                if (process == 0)
                {
                    locationsToCheck.Clear();
                    return;
                }

                locationsToCheck.CopyTo(tempList);

                for (int index = tempList.Count - 1; index >= 0 && process > 0; index--)
                {
                    CheckSpreadabilityToNeighbours(tempList[index], ref process);
                }
            }
        }

        private static void CheckSpreadabilityToNeighbours(Vector3Int position, ref int spreadMax)
        {
            ItemTypes.ItemType currentBlockType;

            // The budget is checked once here, before any neighbour is tried; an unreadable
            // position stays queued.
            if (spreadMax <= 0 || !World.TryGetTypeAt(position, out currentBlockType))
                return;

            if (currentBlockType == BlockTypes.BuiltinBlocks.Types.water)
            {
                // Neighbours are tried at -x, +x, -z, +z, then below; nothing spreads upward. &&
                // stops at the first false (chunk not ready), leaving the position queued for a
                // later tick, and only all five being settled removes it.
                if (CheckSpreadabilitySpot(position.Add(-1, 0, 0), ref spreadMax) && CheckSpreadabilitySpot(position.Add(1, 0, 0), ref spreadMax) &&
                    CheckSpreadabilitySpot(position.Add(0, 0, -1), ref spreadMax) && CheckSpreadabilitySpot(position.Add(0, 0, 1), ref spreadMax) &&
                    CheckSpreadabilitySpot(position.Add(0, -1, 0), ref spreadMax))
                {
                    locationsToCheck.Remove(position);
                }
            }
            else
            {
                // A queued position that is no longer water has nothing to spread.
                locationsToCheck.Remove(position);
            }
        }

        /// <summary>
        /// True means the spot needs no more attention: not air, held back by a sponge, filled, or
        /// refused for a reason other than an unready chunk. False only means retry later. Only a
        /// successful fill spends budget.
        /// </summary>
        private static bool CheckSpreadabilitySpot(Vector3Int spot, ref int spreadMax)
        {
            if (!World.TryGetTypeAt(spot, out ushort currentBlockType))
                return false; // Chunk not loaded, might be fine to check again later

            if (currentBlockType != BlockTypes.BuiltinBlocks.Indices.air)
                return true;
            
            if (SpongeTracker == null)
                ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out SpongeTracker);

            if (SpongeTracker != null && SpongeTracker.IsSpongeNear(spot, out _))
                return true;
            
            // Asks the server to turn the air spot into water.
            var changeResult = ServerManager.TryChangeBlock(
                spot,
                BlockTypes.BuiltinBlocks.Types.air,
                BlockTypes.BuiltinBlocks.Types.water);

            switch (changeResult)
            {
                case EServerChangeBlockResult.Success:
                    spreadMax--;
                    return true;
                case EServerChangeBlockResult.ChunkNotReady:
                    return false;
                default:
                    return true; // Something went wrong, spreading should not continue / been postponed
            }
        }
    }

    /// <summary>
    /// Indexes blocks whose type has the watersponge behaviour so Water can ask whether a sponge is
    /// near before filling air.
    /// </summary>
    [BlockEntityAutoLoader]
    public class WaterSpongeTracker : ILoadedByPosition, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {
        public PositionTracker Tracker { get; }

        public IEnumerable<ItemTypes.ItemType> TypesToRegister => GetTypes();

        /// <summary>
        /// One stateless entity object shared by every sponge position.
        /// </summary>
        static readonly SpongeInstance StaticInstance = new SpongeInstance();

        /// <summary>
        /// Scanned afresh on each read of TypesToRegister; the constructor copies the indices into
        /// Types once.
        /// </summary>
        IEnumerable<ItemTypes.ItemType> GetTypes()
        {
            return ItemTypes._TypeByUShort
                .Where(pair => pair.Value.HasBehaviour("watersponge"))
                .Select(pair => pair.Value);
        }

        StructList<ushort> Types;

        public int SpongeRadius;

        public WaterSpongeTracker()
        {
            Tracker = new PositionTracker(6);
            Types = new StructList<ushort>(10);
            
            foreach (var type in GetTypes())
            {
                Types.Add(type.ItemIndex);
            }

            SpongeRadius = ServerManager.ServerSettings.SpongeRadius;
        }

        public bool IsSpongeType(ushort index) => Types.Contains(index);
        
        /// <summary>
        /// Asks the tracker for the closest sponge within SpongeRadius, returned through sponge.
        /// </summary>
        public bool IsSpongeNear(Vector3Int position, out Vector3Int sponge) => 
            Tracker.TryGetClosest(position, out sponge, SpongeRadius);

        /// <summary>
        /// Swapping one sponge type for another changes nothing; otherwise removal runs before
        /// addition.
        /// </summary>
        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition,
            ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            var isOldSponge = IsSpongeType(typeOld.ItemIndex);
            var isNewSponge = IsSpongeType(typeNew.ItemIndex);

            if (isOldSponge && isNewSponge)
                return;
            
            if (isOldSponge)
            {
                Tracker.TryRemove(blockPosition);
                
                if (chunk.TryGetEntities(out var entities))
                    entities.Remove(blockPosition);
                
                // The tracker entry is already gone, so this sponge no longer holds back the water
                // it wakes.
                AwakeWater(blockPosition);
            }
                

            if (isNewSponge)
            {
                // Tracked before ClearWater so that IsSpongeNear already sees this sponge when
                // water queued by the clearing tries to refill the air.
                Tracker.TryAdd(blockPosition);
                ClearWater(blockPosition, requestOrigin);
                chunk.GetOrAllocateEntities().Add(blockPosition, StaticInstance);
            }
        }

        /// <summary>
        /// Queues water on the hollow shell one block beyond the cleared cube, where flow back into
        /// the emptied area starts.
        /// </summary>
        public void AwakeWater(Vector3Int position)
        {
            var radius = SpongeRadius + 1;

            for (var x = -radius; x <= radius; x++)
            {
                for (var y = -radius; y <= radius; y++)
                {
                    for (var z = -radius; z <= radius; z++)
                    {
                        // The larger of the biggest coordinate and the biggest negated coordinate
                        // is the largest absolute offset: (3, -1, 0) gives 3.
                        var spaceOutside = Math.Max(Math.Max(x, y, z), Math.Max(-x, -y, -z));

                        // Interior cells are skipped; with SpongeRadius 2 the radius is 3, so 7³ −
                        // 5³ = 218 of 343 cells are checked.
                        if (spaceOutside < radius) 
                            continue;
                        
                        var tryPosition = position.Add(x, y, z);

                        if (World.TryGetTypeAt(tryPosition, out ushort type) &&
                            type == BlockTypes.BuiltinBlocks.Indices.water)
                        {
                            Water.AddLocation(tryPosition);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns each water block in the cube of side 2×SpongeRadius+1 into air, 125 cells for
        /// radius 2, passing on the placement's origin.
        /// </summary>
        public void ClearWater(Vector3Int position, BlockChangeRequestOrigin requestOrigin)
        {
            var radius = SpongeRadius;

            for (var x = -radius; x <= radius; x++)
            {
                for (var y = -radius; y <= radius; y++)
                {
                    for (var z = -radius; z <= radius; z++)
                    {
                        var tryPosition = position.Add(x, y, z);

                        if (World.TryGetTypeAt(tryPosition, out ushort type) &&
                            type == BlockTypes.BuiltinBlocks.Indices.water)
                        {
                            ServerManager.TryChangeBlock(
                                tryPosition,
                                BlockTypes.BuiltinBlocks.Types.water,
                                BlockTypes.BuiltinBlocks.Types.air,
                                requestOrigin);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Keeps its chunk loaded long; serializing writes nothing and only asks for the chunk to
        /// load on startup.
        /// </summary>
        public class SpongeInstance : IBlockEntityKeepLoaded, IBlockEntity, IBlockEntitySerializable
        {
            public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition) 
                => EKeepChunkLoadedResult.YesLong;

            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
                => ESerializeEntityResult.LoadChunkOnStartup;
        }
        
        /// <summary>
        /// Re-registers a sponge found in a loaded chunk, as OnChangedWithType does for a placed
        /// one but without clearing water.
        /// </summary>
        public void OnLoadedPosition(Chunk chunk, Vector3Int blockPosition)
        {
            Tracker.TryAdd(blockPosition);
            chunk.GetOrAllocateEntities().Add(blockPosition, StaticInstance);
        }
    }
}
