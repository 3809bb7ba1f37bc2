/*
 * Adapters that turn simple per-block callbacks into the delegate shapes that chunk data iteration
 * and data-carrying loading expect. The iteration wrappers call the callback once for each entry
 * in the iteration's range, with its world position. The load wrappers drop the arguments the
 * callback does not take.
 */
using System;
using Recipes;
using Welremex;

namespace BlockEntities
{
    public static class Delegates
    {
        public delegate void OnBlockChangeDelegate(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int position, ItemTypes.ItemType oldType, ItemTypes.ItemType newType);

        public delegate void DataIterationDelegate(ref Chunk.DataIteration iteration);

        public delegate void OnUpdateAdjacentDelegate(AdjacentUpdateData data);

        public static DataIterationDelegate WrapToDataIteration(Action<Chunk, Vector3Int> position)
        {
            return delegate(ref Chunk.DataIteration iteration)
            {
                // Covers DataCount entries from DataOffset; for example, offset 4 with count 3
                // visits 4, 5 and 6, each converted to a world position.
                for (int dataOffset = iteration.DataOffset + iteration.DataCount, i = iteration.DataOffset; i < dataOffset; i++)
                {
                    position(iteration.Chunk, iteration.OffsetToWorldPosition(i));
                }
            };
        }

        public static DataIterationDelegate WrapToDataIteration(Action<Chunk, Vector3Int, ushort> positionType)
        {
            return delegate (ref Chunk.DataIteration iteration)
            {
                for (int dataOffset = iteration.DataOffset + iteration.DataCount, i = iteration.DataOffset; i < dataOffset; i++)
                {
                    // Every position in one iteration shares the same block type.
                    positionType(iteration.Chunk, iteration.OffsetToWorldPosition(i), iteration.DataType);
                }
            };
        }

        public delegate void OnLoadWithDataDelegate(Chunk chunk, Vector3Int blockPosition, ushort blockType, ByteReader data);
        /// <summary>
        /// Discards the block type and passes the reader through.
        /// </summary>
        public static OnLoadWithDataDelegate WrapToLoadWithData(Action<Chunk, Vector3Int, ByteReader> act)
        {
            return delegate (Chunk chunk, Vector3Int position, ushort type, ByteReader data)
            {
                act(chunk, position, data);
            };
        }

        /// <summary>
        /// Discards both the block type and the data reader.
        /// </summary>
        public static OnLoadWithDataDelegate WrapToLoadWithData(Action<Chunk, Vector3Int> act)
        {
            return delegate (Chunk chunk, Vector3Int position, ushort type, ByteReader data)
            {
                act(chunk, position);
            };
        }
        public static OnLoadWithDataDelegate WrapToLoadWithData(Action<Chunk, Vector3Int, ushort> act)
        {
            return delegate (Chunk chunk, Vector3Int position, ushort type, ByteReader data)
            {
                act(chunk, position, type);
            };
        }
    }
}
