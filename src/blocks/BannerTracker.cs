/*
 * Tracks banner blocks, each tying a position to a colony, and answers spatial questions about
 * them: the nearest banner, whether a position lies in a colony's safe zone, and which chunks stay
 * loaded. Banners enter the Positions tracker when a player places them or when they are loaded
 * from saved data. On load, the colony is looked up by ID or, when no data exists, recovered from
 * a nearby colony. Each banner is also registered with its colony, and removal undoes both steps.
 * Saved data is the colony ID alone. A static mod callback reads this tracker through
 * ServerManager to keep chunks near active banners loaded.
 */
using AI;
using BlockEntities.Helpers;
using BlockTypes;
using static ChunkUpdating;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using static BlockEntities.Implementations.BannerTracker;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    [ModLoader.ModManagerAttribute]
    public class BannerTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {
        /// <summary>
        /// Block entity for one banner. Its Colony is null when loaded with an unknown ID, and the
        /// loader then discards the banner.
        /// </summary>
        public class Banner : IBlockEntitySerializable, IBlockEntity, IBlockEntityKeepLoaded
        {
            public Welremex.Vector3Int Position { get; private set; }
            public Colony Colony { get; private set; }
            public int SafeRadius
            {
                get
                {
                    // The radius belongs to the colony group, so every banner in one group shares
                    // it.
                    return Colony.ColonyGroup.BannerSafeRadius;
                }
            }

            public Banner(Welremex.Vector3Int pos, ByteReader reader)
            {
                Position = pos;

                // Reads the same variable-length uint that SerializeToBytes writes.
                ColonyID colonyID = new ColonyID((int)reader.ReadVariableUInt());
                Colony = ServerManager.ColonyTracker.Get(colonyID);

                if (Colony == null)
                {
                    Log.WriteWarning($"Tried to load banner with colonyID: {colonyID} but that did not exist");
                }
            }

            public Banner(Welremex.Vector3Int pos, Colony colony)
            {
                Position = pos;
                Colony = colony;
            }

            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                builder.WriteVariable((uint)Colony.ColonyID.Value);
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }

            public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
            {
                // Each banner asks for its own chunk to stay loaded.
                return EKeepChunkLoadedResult.YesLong;
            }
        }

        /// <summary>
        /// Factor applied to the recheck interval of a chunk that a banner keeps loaded; with 5, a
        /// 1000 ms interval becomes 5000 ms.
        /// </summary>
        public static int BannerChunksCheckDelayMultiplier = 5;

        public ItemTypes.ItemType[] Types { get; }
        public InstanceTracker<Banner> Positions { get; private set; }
        public IEnumerable<ItemTypes.ItemType> TypesToRegister
        {
            get
            {
                return Types;
            }
        }

        public BannerTracker()
        {
            Positions = new InstanceTracker<Banner>(10);
            // Every item type with a "banner" behaviour counts as a banner block.
            Types = ItemTypes._TypeByUShort.Where(x => x.Value.HasBehaviour("banner")).Select(x => x.Value).ToArray();
        }

        public bool TryGetClosest(Vector3Int position, out Banner banner, int maxBoxRadius = 200)
        {
            return Positions.TryGetClosest(position, out Vector3Int _, out banner, maxBoxRadius);
        }

        public void Foreach<TData>(InstanceTracker<Banner>.ForeachInstance<TData> foreachBanner, ref TData data)
        {
            Positions.Foreach(foreachBanner, ref data);
        }

        private static bool InitializedShouldKeepChunkData = false;
        private static InstanceTracker<Banner> CachedInstanceTracker;
        private static int CachedLoadedChunkRadius;
        private static InstanceTracker<Banner>.WhereConditionWithData<Vector3Int> CachedCondition;

        [ModLoader.ModCallbackAttribute(ModLoader.EModCallbackType.OnShouldKeepChunkLoaded, "bannercheck")]
        [ModLoader.ModDocumentationAttribute("Checks to keep chunks near banners loaded")]
        static void CheckKeepChunkLoaded(KeepChunkLoadedData data)
        {
            // The first call caches the tracker, the radius setting and the condition delegate, so
            // later calls allocate no delegate. Setting changes made after this first call are not
            // picked up here.
            if (!InitializedShouldKeepChunkData)
            {
                CachedInstanceTracker = ServerManager.BlockEntityTracker.BannerTracker.Positions;
                CachedLoadedChunkRadius = ServerManager.ServerSettings.Banner.LoadedChunksRadius;
                CachedCondition = KeepChunk;
                InitializedShouldKeepChunkData = true;
            }
            Vector3Int source = data.CheckedChunk.Position;
            // The chunk position is passed as source, so KeepChunk measures distance from the
            // checked chunk.
            if (CachedInstanceTracker.TryGetClosestWhere(source, CachedCondition, ref source, out _, out _, CachedLoadedChunkRadius))
            {
                data.Result = true;
                data.MillisecondsTillNextCheck *= BannerChunksCheckDelayMultiplier;
            }
        }

        /// <summary>
        /// Condition used by IsSafeZone. It returns false beyond the server's maximum safe radius
        /// or for a colony that is missing or has no followers. Otherwise it returns true when the
        /// position is within the colony group's own safe radius.
        /// </summary>
        private static bool SafeZone(Vector3Int position, Banner banner, ref Vector3Int source)
        {
            int localDistance = (position - source).MaxPartAbs;
            if (localDistance > ServerManager.ServerSettings.Banner.SafeRadiusMaximum)
            {
                return false;
            }
            Colony colony = banner.Colony;
            if (colony == null || colony.FollowerCount < 1)
            {
                return false;
            }
            return localDistance <= colony.ColonyGroup.BannerSafeRadius;
        }

        public bool TryGetAt(Vector3Int position, out Banner banner)
        {
            return Positions.TryGetValue(position, out banner);
        }

        public bool IsBanner(Vector3Int position)
        {
            return Positions.TryGetValue(position, out _);
        }

        public bool IsSafeZone(Vector3Int position)
        {
            // Passing the query position as source makes SafeZone measure distance to it; the
            // search radius matches SafeZone's own upper bound.
            return Positions.TryGetClosestWhere(position, SafeZone, ref position, out _, out _, ServerManager.ServerSettings.Banner.SafeRadiusMaximum);
        }

        public bool IsSafeZone(Vector3Int position, out Vector3Int foundBannerPosition)
        {
            return Positions.TryGetClosestWhere(position, SafeZone, ref position, out foundBannerPosition, out _, ServerManager.ServerSettings.Banner.SafeRadiusMaximum);
        }

        /// <summary>
        /// Condition for the keep-loaded check: the banner is within the loaded-chunks radius and
        /// belongs to a colony with followers.
        /// </summary>
        private static bool KeepChunk(Welremex.Vector3Int position, Banner banner, ref Vector3Int source)
        {
            if ((position - source).MaxPartAbs > ServerManager.ServerSettings.Banner.LoadedChunksRadius)
            {
                return false;
            }
            return banner.Colony.FollowerCount > 0;
        }

        void IChangedWithType.OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Welremex.Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // An old banner is untracked and removed from its colony before a new one is placed,
            // so replacing one banner with another leaves only the new one.
            if (Types.ContainsByReference(typeOld))
            {
                if (Positions.TryRemove(blockPosition, out var banner))
                {
                    banner.Colony.RemoveBanner(banner);
                }
                chunk.GetEntities()?.Remove(blockPosition);
            }
            if (Types.ContainsByReference(typeNew))
            {
                OnPlaced(requestOrigin, blockPosition);
            }
        }

        void ILoadedWithDataByPositionType.OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            if (reader is null)
            {
                // A banner with no saved data is attached to a recoverable colony within 200 of
                // the block; if none is found, it stays untracked.
                if (ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out var colony, out _))
                {
                    Log.WriteWarning($"Loading banner with no colony attached at {blockPosition}, recovering colony {colony.Name}");
                    var banner = new Banner(blockPosition, colony);
                    if (chunk.GetOrAllocateEntities().Add(blockPosition, banner))
                    {
                        Positions.TryAdd(blockPosition, banner);
                        banner.Colony.AddBanner(banner);
                        // The colony just gained a banner, so each owner recomputes their active
                        // colony.
                        for (int i = 0; i < banner.Colony.ColonyGroup.Owners.Count; i++)
                            banner.Colony.ColonyGroup.Owners[i].RecalculateActiveColony();
                    }
                }
                return;
            }
            var banner2 = new Banner(blockPosition, reader);
            // Banners whose colony no longer exists are not tracked.
            if (banner2.Colony != null && chunk.GetOrAllocateEntities().Add(blockPosition, banner2))
            {
                Positions.TryAdd(blockPosition, banner2);
                banner2.Colony.AddBanner(banner2);
                for (int i = 0; i < banner2.Colony.ColonyGroup.Owners.Count; i++)
                    banner2.Colony.ColonyGroup.Owners[i].RecalculateActiveColony();
            }
        }

        public void OnPlaced(BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition)
        {
            // Only player placements create a banner; other origins just log a warning.
            if (requestOrigin.Type != BlockChangeRequestOrigin.EType.Player)
            {
                Log.WriteWarning($"Placed banner by request type {requestOrigin.Type} - unsupported");
            }
            else
            {
                Colony colony;
                // The payload picks the colony: an existing one by ID, a new one for the player
                // with a starter pack, or a new one in an existing group. A blank name becomes
                // "Missing Name".
                switch (requestOrigin.Payload)
                {
                    case ColonyID colonyID:
                        colony = ServerManager.ColonyTracker.Get(colonyID);
                        if (colony == null)
                        {
                            Log.WriteWarning($"Placed banner with colonyID: {colonyID} but that did not exist");
                            return;
                        }
                        break;
                    case ValueTuple<string, StarterPacks.StarterPack> tuple:
                        colony = ServerManager.ColonyTracker.CreateNew(requestOrigin.AsPlayer, string.IsNullOrWhiteSpace(tuple.Item1) ? "Missing Name" : tuple.Item1, tuple.Item2);
                        break;
                    case ValueTuple<string, ColonyGroup> tuple:
                        colony = ServerManager.ColonyTracker.CreateNew(string.IsNullOrWhiteSpace(tuple.Item1) ? "Missing Name" : tuple.Item1, tuple.Item2);
                        break;
                    default:
                        Log.WriteWarning("Placed banner without payload or non-int payload in requestorigin - unsupported");
                        return;
                }
                var banner = new Banner(blockPosition, colony);
                // Tracking and colony registration happen only if the entity was added, but the
                // player is resent their colonies either way.
                if (ServerManager.BlockEntityTracker.OnAddedEntity(blockPosition, banner))
                {
                    Positions.TryAdd(blockPosition, banner);
                    colony.AddBanner(banner);
                }
                requestOrigin.AsPlayer.SendColonies();
                requestOrigin.AsPlayer.RecalculateActiveColony();
            }
        }

        public void FilterLandmarks(Vector3Int chunk, Colony colony, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks)
        {
            Positions.FilterLandmarks(chunk, colony, ref plausibleLandmarks, FilterLandmarkToColony);
        }

        public static bool FilterLandmarkToColony(Colony colony, Banner banner)
        {
            // A null banner never matches.
            return banner != null && banner.Colony == colony;
        }
    }
}
