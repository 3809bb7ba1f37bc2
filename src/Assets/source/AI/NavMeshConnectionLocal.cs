#region Using

using Welremex;
using Unity.Mathematics;

#endregion

namespace AI
{
    /// <summary>
    /// Valid, as it is entirely contained within the chunk region.
    /// DOES NOT contain the bool that can be calculated at runtime. These guys are only valid within chunks.
    /// </summary>
    public struct NavMeshConnectionLocal
    {
        /// <summary>
        /// -1 means this connection is not assigned to a portal. Otherwise it is an index into the
        /// owning NavMesh's Neighbours.
        /// </summary>
        public short CachedNeighbourIndex;

        public Vector3Byte start;

        public Vector3Byte end;

        public NavMeshConnectionLocal(Vector3Byte startNode, Vector3Byte endNode)
        {
            CachedNeighbourIndex = -1;
            start = startNode;
            end = endNode;
        }

        public NavMeshConnectionWorld ToWorld(int3 chunkPosition)
        {
            return new NavMeshConnectionWorld(start.ToWorld(chunkPosition), end.ToWorld(chunkPosition));
        }

        /// <summary>
        /// The cost depends only on whether y changes: 1 on the same level, 1.42 otherwise.
        /// </summary>
        public float InternalDistance
        {
            get
            {
                if (start.y == end.y)
                {
                    return 1f;
                }
                return 1.42f;
            }
        }
    }
}
