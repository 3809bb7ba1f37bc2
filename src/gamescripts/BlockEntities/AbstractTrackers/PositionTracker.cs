/*
 * Keeps a set of block positions whose type is in Types, filling it on chunk load and type changes
 * and emptying it on unload and type changes. OnChangedWithType compares the old and new types
 * against Types and calls OnAdded or OnRemoved only when membership flips. TryGetClosestInColony
 * searches the tracked positions for the nearest one that lies within the colony's exclusive
 * radius of a banner and passes a standing check.
 */
using System.Collections.Generic;
using BlockEntities.Helpers;
using BlockEntities.Implementations;
using static ModLoader;
using Welremex;
using ModLoaderInterfaces;
using Welremex.Collections;

namespace BlockEntities.AbstractTrackers
{
    public abstract class BasicPositionTracker : ILoadedByPosition, IChangedWithType, IUnloadedByPosition, IMultiBlockEntityMapping, IEntityManager
    {
        protected ItemTypes.ItemType[] Types;
        public PositionTracker Positions { get; protected set; }

        protected BasicPositionTracker(int regionSizePow = 7)
        {
            Positions = new PositionTracker(regionSizePow);
        }

        public virtual IEnumerable<ItemTypes.ItemType> TypesToRegister => Types;

        public virtual void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin origin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // Membership is tested by reference identity of the ItemType objects.
            bool oldType = Types.ContainsByReference(typeOld);
            bool newType = Types.ContainsByReference(typeNew);
            // Both tracked or both untracked, e.g. a swap between two tracked types, leaves the
            // set unchanged.
            if (oldType == newType)
            {
                return;
            }

            if (oldType)
            {
                OnRemoved(chunk, blockPosition);
            }
            else
            {
                OnAdded(chunk, blockPosition);
            }
        }

        public virtual void OnAdded(Chunk chunk, Vector3Int blockPosition)
        {
            Positions.TryAdd(blockPosition);
        }

        public virtual void OnRemoved(Chunk chunk, Vector3Int blockPosition)
        {
            Positions.TryRemove(blockPosition);
        }

        /// <summary>
        /// Adds without checking the type, unlike OnChangedWithType.
        /// </summary>
        public virtual void OnLoadedPosition(Chunk chunk, Vector3Int blockPosition)
        {
            Positions.TryAdd(blockPosition);
        }
        public virtual void OnUnloadedPosition(Chunk chunk, Vector3Int blockPosition)
        {
            Positions.TryRemove(blockPosition);
        }

        public virtual bool TryGetClosestInColony(Colony colony, Vector3Int source, out Vector3Int found)
        {
            // The same radius bounds both the banner distance test and the search.
            int exclusiveRadius = ServerManager.ServerSettings.Colony.ExclusiveRadius;
            var data = (colony.Banners, exclusiveRadius);
            // The banners and radius travel in a tuple passed by ref to the static predicate.
            return Positions.TryGetClosestWhere(source, CanStandNearAndNearBanner, ref data, out found, exclusiveRadius);
        }
        
        static bool CanStandNearAndNearBanner(Vector3Int pos, ref (StructList<BlockEntities.Implementations.BannerTracker.Banner> banners, int range) data)
        {
            // Passes when a banner is within range and either the standing query returns false or
            // it returns true with has set.
            return data.banners.HasWithinRange(pos, data.range) 
                && (!AI.PathingManager.TryCanStandNear(pos, out var has, out var standLocation) 
                    || has);
        }
    }
}
