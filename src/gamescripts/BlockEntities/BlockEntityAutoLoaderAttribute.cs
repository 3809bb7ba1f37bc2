using System;

namespace BlockEntities
{
    /// <summary>
    /// Decorates a type that implements any of the IUnloadedBlockEntity interfaces. Will be loaded on server boot.
    ///
    /// Note: Only the first attribute will be used.
    ///
    /// Note: Intended for ILoadedBlockEntity, but works on all.
    ///
    /// The <see cref="CallbackSortIndex"/> defines when the callback will be executed (ascending)
    /// relative to other mod registrations;
    ///
    /// <example>
    /// new float[]{ -10, 0, 10, 20, 30 };
    ///
    /// Execute order:
    ///
    /// -10f;
    /// 0f;
    /// 10f;
    /// vanilla.stockpiles(15)
    /// 20f;
    /// vanilla.history(25);
    /// 30f
    /// </example>
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class BlockEntityAutoLoaderAttribute : Attribute
    {
        /// <summary>
        /// Callbacks run in ascending order. A value of 14f runs before vanilla stockpiles at 15f,
        /// and 16f runs after them.
        /// </summary>
        public float CallbackSortIndex { get; }

        /// <summary>
        /// Register mod load at sortIndex 0f.
        /// </summary>
        public BlockEntityAutoLoaderAttribute()
        {
            // A default of 0f places the loader before vanilla stockpiles.
            CallbackSortIndex = 0f;
        }

        /// <summary>
        /// Register mod load at <see cref="CallbackSortIndex"/> (ascending). Vanilla stockpiles load at 15f.
        /// </summary>
        public BlockEntityAutoLoaderAttribute(float callbackSortIndex)
        {
            CallbackSortIndex = callbackSortIndex;
        }
    }
}
