/*
 * Turns a node's connection flags into a list of up to four small step offsets, one for each
 * horizontal side that has a connection. AddOffsets rebuilds the list on every call. It resets
 * nodeCount, then checks left, right, forward and back in that fixed order and appends each match
 * through SetAt. So nodeCount ends between 0 and 4, and entries are packed from index 0.
 */
using static Unity.Mathematics.math;
using Unity.Mathematics;
using System.Runtime.CompilerServices;

namespace AI
{
    public unsafe partial struct NodeOffsets
    {
        public void AddOffsets(ENavMeshNodeConnection nodeConnections)
        {
            nodeCount = 0;

            // Masking with a side's Up value keeps only that side's flags. The masked value must
            // equal exactly one of the three variants to add an offset; otherwise the side adds
            // nothing. For example, when the masked left part equals LeftDown, the offset (-1, -1,
            // 0) is added: one step left and one step down.
            switch (nodeConnections & ENavMeshNodeConnection.LeftUp)
            {
                case ENavMeshNodeConnection.LeftForward:
                    SetAt(nodeCount++, new Welremex.Vector3Byte(-1, 0, 0));
                    break;
                case ENavMeshNodeConnection.LeftUp:
                    SetAt(nodeCount++, new Welremex.Vector3Byte(-1, 1, 0));
                    break;
                case ENavMeshNodeConnection.LeftDown:
                    SetAt(nodeCount++, new Welremex.Vector3Byte(-1, -1, 0));
                    break;
                default:
                    break;
            }
            switch (nodeConnections & ENavMeshNodeConnection.RightUp)
            {
                case ENavMeshNodeConnection.RightForward:
                    SetAt(nodeCount++, new Welremex.Vector3Byte(1, 0, 0));
                    break;
                case ENavMeshNodeConnection.RightUp:
                    SetAt(nodeCount++, new Welremex.Vector3Byte(1, 1, 0));
                    break;
                case ENavMeshNodeConnection.RightDown:
                    SetAt(nodeCount++, new Welremex.Vector3Byte(1, -1, 0));
                    break;
                default:
                    break;
            }
            switch (nodeConnections & ENavMeshNodeConnection.ForwardUp)
            {
                case ENavMeshNodeConnection.ForwardForward:
                    SetAt(nodeCount++, new Welremex.Vector3Byte(0, 0, 1));
                    break;
                case ENavMeshNodeConnection.ForwardUp:
                    SetAt(nodeCount++, new Welremex.Vector3Byte(0, 1, 1));
                    break;
                case ENavMeshNodeConnection.ForwardDown:
                    SetAt(nodeCount++, new Welremex.Vector3Byte(0, -1, 1));
                    break;
                default:
                    break;
            }
            switch (nodeConnections & ENavMeshNodeConnection.BackUp)
            {
                case ENavMeshNodeConnection.BackForward:
                    SetAt(nodeCount++, new Welremex.Vector3Byte(0, 0, -1));
                    break;
                case ENavMeshNodeConnection.BackUp:
                    SetAt(nodeCount++, new Welremex.Vector3Byte(0, 1, -1));
                    break;
                case ENavMeshNodeConnection.BackDown:
                    SetAt(nodeCount++, new Welremex.Vector3Byte(0, -1, -1));
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Number of valid entries written by the last AddOffsets call; slots past it still hold
        /// values from earlier calls.
        /// </summary>
        public int nodeCount;

        /// <summary>
        /// Raw storage of 12 signed bytes, room for four offsets of three components each: x for
        /// left/right, y for the vertical step and z for forward/back.
        /// </summary>
        public fixed sbyte array[12];
    }
}
