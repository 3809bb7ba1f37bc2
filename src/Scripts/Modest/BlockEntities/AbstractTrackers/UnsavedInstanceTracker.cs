using System.Collections.Generic;
using BlockEntities.Helpers;
using static ModLoader;
using Welremex;
using ModLoaderInterfaces;

namespace BlockEntities.AbstractTrackers
{
    /// <summary>
    /// Contains class instances for interfaces <see cref="ILoadedByPositionType"/>,<see cref="IChangedWithType"/>, <see cref="IUnloadedByPositionType"/>.
    /// 
    /// Will call the respective functions when neccesary.
    /// 
    /// Does not preserve data between restarts.
    /// </summary>
    public abstract class UnsavedInstanceTracker<T> : ILoadedByPositionType, IChangedWithType, IUnloadedByPositionType, IMultiBlockEntityMapping, IEntityManager
    {
        /// <summary>
        /// Never assigned in this class. A subclass must fill it, because TypesToRegister returns
        /// it as is.
        /// </summary>
        protected ItemTypes.ItemType[] Types;
        /// <summary>
        /// Holds in-memory instances only. Nothing here writes them out, so they are rebuilt from
        /// load callbacks after a restart.
        /// </summary>
        public InstanceTracker<T> Positions { get; protected set; }

        /// <summary>
        /// Mods using BlockEntities DLL will automatically register any types defined in this collection.
        /// 
        /// <para>By default, it returns all the Types passed in the constructor.</para>
        /// 
        /// <para>
        /// If you manually register, you can ignore using this method, but should not create a 
        /// duplicate listing that will simply cause double count with the automatic calls.
        /// </para>
        /// </summary>
        public virtual IEnumerable<ItemTypes.ItemType> TypesToRegister => Types;

        /// <summary>
        /// regionSizePow is passed unchanged to the InstanceTracker.
        /// </summary>
        protected UnsavedInstanceTracker(int regionSizePow = 7)
        {
            Positions = new InstanceTracker<T>(regionSizePow);
        }

        /// <summary>
        /// Subclasses decide how instances enter and leave Positions on load, change and unload.
        /// </summary>
        public abstract void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin origin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew);
        public abstract void OnLoadedPositionType(Chunk chunk, Vector3Int blockPosition, ushort type);
        public abstract void OnUnloadedPositionType(Chunk chunk, Vector3Int blockPosition, ushort type);
    }
}
