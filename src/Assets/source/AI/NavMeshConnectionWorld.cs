/*
 * A connection between two integer world cells. It offers a validity check on height, a step cost
 * of 1 for level moves and 1.42 otherwise, conversion back to chunk-local form, and a Manhattan
 * distance between connection midpoints.
 */
using Welremex;
using Unity.Mathematics;

namespace AI
{
    public struct NavMeshConnectionWorld
    {
        public int3 start;

        public int3 end;

        public bool IsValid
        {
            get
            {
                // Only heights are checked; a negative y at either end makes the connection
                // invalid.
                return start.y >= 0 && end.y >= 0;
            }
        }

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

        public NavMeshConnectionWorld(int3 startNode, int3 endNode)
        {
            start = startNode;
            end = endNode;
        }

        public NavMeshConnectionLocal ToChunk(Vector3Int chunkPosition)
        {
            return new NavMeshConnectionLocal(((Vector3Int)start).ToChunkLocal(chunkPosition), ((Vector3Int)end).ToChunkLocal(chunkPosition));
        }

        /// <summary>
        /// Manhattan distance between the midpoints of both connections.
        /// </summary>
        /// <param name="portal">The other connection.</param>
        public float FloatDistanceTo(NavMeshConnectionWorld portal)
        {
            // end - start is converted to float before halving, so odd spans keep their .5.
            // Example: (0,0,0)-(2,0,0) has midpoint (1,0,0); against (4,0,3)-(4,0,5), with
            // midpoint (4,0,4), the distance is 3+0+4 = 7.
            float3 one = start + math.float3(end - start) / 2f;
            float3 two = portal.start + math.float3(portal.end - portal.start) / 2f;
            return math.csum(math.abs(one - two));
        }
    }
}
