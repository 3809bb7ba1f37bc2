/*
 * Stores the loaded navigation graph and answers movement and nearest-position queries against it.
 * One persistently allocated NavGraph maps each chunk origin, a position with the low four bits of
 * every component cleared, to a NavMeshChunk holding one or more meshes. Each mesh has Nodes keyed
 * by a packed chunk-local index and a list of explicit Connections. Lookups turn a world position
 * into its chunk origin and packed index, find the mesh whose nodes contain it, then read that
 * node's connection flags.
 */
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Native;
using System;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;

using static Unity.Mathematics.math;

namespace AI
{
    [BurstCompileAttribute]
    public struct NavWorld : IDisposable
    {
        /// <summary>
        /// Chooses whether the nearest-position search looks only at the goal's chunk or also at
        /// the six chunks sharing a face with it.
        /// </summary>
        public enum EAIClosestPositionSearchType
        {
            ChunkSelf,
            ChunkAndDirectNeighbours
        };
        public static NavWorld New()
        {
            return new NavWorld()
            {
                navGraphStorage = new UnsafeReference<NavGraph, UnsafePersistentAllocator>(NavGraph.New())
            };
        }
        /// <summary>
        /// Holds the graph through a persistently allocated reference; GetRef gives direct access,
        /// so every method reads and writes the same dictionary.
        /// </summary>
        public UnsafeReference<NavGraph, UnsafePersistentAllocator> navGraphStorage;

        public struct NavGraph : IDisposable
        {
            public static NavGraph New()
            {
                return new NavGraph()
                {
                    navGraph = new UnsafeNativeDictionary<int3, NavMeshChunk, UnsafeInt3Hasher, UnsafePersistentAllocator>(1000)
                };
            }
            public UnsafeNativeDictionary<int3, NavMeshChunk, UnsafeInt3Hasher, UnsafePersistentAllocator> navGraph;

            /// <summary>
            /// Each chunk's data is disposed before the dictionary itself, because the values can
            /// only be reached through the dictionary.
            /// </summary>
            public void Dispose()
            {
                var enumerator = navGraph.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    enumerator.Current.value.Dispose();
                }
                navGraph.Dispose();
            }
        }
        public void Dispose()
        {
            // The graph contents are freed through the reference before the reference's own memory
            // is released, since GetRef needs that memory.
            navGraphStorage.GetRef().Dispose();
            navGraphStorage.Dispose();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetAssociatedList(int3 worldPosition, out NavMeshPointer mesh)
        {
            ref var graph = ref navGraphStorage.GetRef().navGraph;

            int internalEntryIndex;
            // Masking with -16 clears the low four bits to get the chunk origin: (35, -3, 17)
            // becomes (32, -16, 16), so negative values round down, not toward zero.
            if (graph.TryFindInternalEntryIndex(worldPosition & -16, out internalEntryIndex))
            {
                ref var navMeshData = ref graph.GetInternalValueRef(internalEntryIndex).Data;
                // Packs the chunk-local coordinates, each 0 to 15, as x*256 + y*16 + z. The local
                // part (3, 13, 1) of (35, -3, 17) gives 768 + 208 + 1 = 977, and the largest
                // value, 4095, fits in a ushort.
                ushort chunkLocalIndex = (ushort)dot((worldPosition & 15), int3(1 << 8, 1 << 4, 1));
                // The first mesh in the chunk that contains the node wins. A position in no mesh,
                // or in an unloaded chunk, yields false with a default pointer.
                for (int i = 0; i < navMeshData.Length; i++)
                {
                    if (navMeshData.GetRef(i).ContainsChunkLocal(chunkLocalIndex))
                    {
                        mesh = new NavMeshPointer(ref navMeshData.GetRef(i));
                        return true;
                    }
                }
            }
            mesh = default;
            return false;
        }

        /// <summary>
        /// NotAdjacent means the step is not one of the twelve offsets the flags can describe; No
        /// covers an adjacent step that is blocked or starts outside the loaded graph.
        /// </summary>
        public enum ECanMoveResult
        {
            No,
            Yes,
            NotAdjacent
        }
        public ECanMoveResult CanMove(int3 currentPosition, int3 nextPosition)
        {
            return StaticCanMove(ref navGraphStorage.GetRef().navGraph, ref currentPosition, ref nextPosition);
        }

        /// <summary>
        /// Maps a one-step offset to its flag. An x of -1 or 1 with z of 0 gives Left or Right, and
        /// an x of 0 with z of -1 or 1 gives Back or Forward; y of -1, 0 or 1 then picks Down,
        /// Forward or Up. Every other offset gives None, including (0, y, 0), steps in both x and
        /// z, and vertical steps larger than one. No path here returns null.
        /// </summary>
        public static ENavMeshNodeConnection? TryTranslateToEnum(int3 offset)
        {
            ENavMeshNodeConnection ERet;

            switch (offset.x)
            {
                case -1:
                    if (offset.z == 0)
                    {
                        switch (offset.y)
                        {
                            case -1:
                                ERet = ENavMeshNodeConnection.LeftDown;
                                break;
                            case 0:
                                ERet = ENavMeshNodeConnection.LeftForward;
                                break;
                            case 1:
                                ERet = ENavMeshNodeConnection.LeftUp;
                                break;
                            default:
                                ERet = ENavMeshNodeConnection.None;
                                break;
                        }
                        return ERet;
                    }
                    break;
                case 1:
                    if (offset.z == 0)
                    {
                        switch (offset.y)
                        {
                            case -1:
                                ERet = ENavMeshNodeConnection.RightDown;
                                break;
                            case 0:
                                ERet = ENavMeshNodeConnection.RightForward;
                                break;
                            case 1:
                                ERet = ENavMeshNodeConnection.RightUp;
                                break;
                            default:
                                ERet = ENavMeshNodeConnection.None;
                                break;
                        }
                        return ERet;
                    }
                    break;
                case 0:
                    if (offset.z == -1)
                    {
                        switch (offset.y)
                        {
                            case -1:
                                ERet = ENavMeshNodeConnection.BackDown;
                                break;
                            case 0:
                                ERet = ENavMeshNodeConnection.BackForward;
                                break;
                            case 1:
                                ERet = ENavMeshNodeConnection.BackUp;
                                break;
                            default:
                                ERet = ENavMeshNodeConnection.None;
                                break;
                        }
                        return ERet;
                    }
                    if (offset.z == 1)
                    {
                        switch (offset.y)
                        {
                            case -1:
                                ERet = ENavMeshNodeConnection.ForwardDown;
                                break;
                            case 0:
                                ERet = ENavMeshNodeConnection.ForwardForward;
                                break;
                            case 1:
                                ERet = ENavMeshNodeConnection.ForwardUp;
                                break;
                            default:
                                ERet = ENavMeshNodeConnection.None;
                                break;
                        }
                        return ERet;
                    }
                    break;
            }

            return ENavMeshNodeConnection.None;
        }

        [BurstCompile]
        public static ECanMoveResult StaticCanMove(ref UnsafeNativeDictionary<int3, NavMeshChunk, UnsafeInt3Hasher, UnsafePersistentAllocator> graph, ref int3 currentPosition, ref int3 nextPosition)
        {
            // For example, moving from (5, 2, 7) to (6, 3, 7) gives the offset (1, 1, 0), which
            // translates to RightUp.
            int3 attemptedMovement = nextPosition - currentPosition;
            var connectionChange = TryTranslateToEnum(attemptedMovement);
            if (connectionChange == null || connectionChange.Value == ENavMeshNodeConnection.None)
                return ECanMoveResult.NotAdjacent;

            ENavMeshNodeConnection connectionChangeValue = connectionChange.Value;

            int internalEntryIndex;
            // Only the current position's chunk is searched; a move that leaves the chunk is
            // answered from that chunk's own Connections list.
            if (graph.TryFindInternalEntryIndex(currentPosition & -16, out internalEntryIndex))
            {
                ref var navMeshDataValue = ref graph.GetInternalValueRef(internalEntryIndex).Data;
                var currentLocalPos = currentPosition & 15;
                ushort chunkLocalIndex = (ushort)dot(currentLocalPos, int3(1 << 8, 1 << 4, 1));
                for (int i = 0; i < navMeshDataValue.Length; i++)
                {
                    ref var navMesh = ref navMeshDataValue.GetRef(i);
                    ref var nodes = ref navMesh.Nodes;
                    if (nodes.Contains(ref chunkLocalIndex, out int mainNodeArrayIndex))
                    {
                        ENavMeshNodeConnection nodeConnections = nodes.GetValueAtIndex(mainNodeArrayIndex);
                        // Setting y to 1 turns the horizontal part of the move into that side's Up
                        // flag, the same mask AddOffsets uses, which isolates the node's flags for
                        // that side. The move is allowed when the masked flags equal exactly its
                        // variant, for example RightUp for the move (1, 1, 0).
                        ENavMeshNodeConnection directionMask = TryTranslateToEnum(int3(attemptedMovement.x, 1, attemptedMovement.z)).Value;
                        if (((nodeConnections & directionMask) == connectionChangeValue))
                        {
                            return ECanMoveResult.Yes;
                        }

                        ref var connections = ref navMeshDataValue.GetRef(i).Connections;

                        // Falls back to explicit connections stored as chunk-local start and end
                        // points, where the end is the start plus the move. For local start (5, 2,
                        // 7) and move (1, 1, 0), a match needs end (6, 3, 7).
                        Vector3Byte startConnection = new Vector3Byte(currentLocalPos);
                        Vector3Byte endConnection = startConnection + new Vector3Byte(attemptedMovement);
                        for (int j = 0; j < connections.Length; j++)
                        {
                            ref var connection = ref connections.GetRef(j);
                            if (connection.start == startConnection && connection.end == endConnection)
                            {
                                return ECanMoveResult.Yes;
                            }
                        }

                        //the found chunk wasn't it, but it was the valid chunk to be found and at this point,
                        //we know all connections between chunks that are currently loaded, so we don't need to look any further.
                        return ECanMoveResult.No;
                    }
                }
            }
            // Reached when the chunk is not loaded or no mesh in it holds the current node.
            return ECanMoveResult.No;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool HasLoaded(int3 chunkPosition)
        {
            return navGraphStorage.GetRef().navGraph.TryFindInternalEntryIndex(chunkPosition, out _);
        }

        public bool TryGetClosestAIPosition(Vector3Int goal, EAIClosestPositionSearchType searchType, out Vector3Int result)
        {
            var chunk = goal.ToChunk();
            result = Vector3Int.invalidPos;
            // int.MaxValue marks that nothing has been found yet. Each chunk search lowers it on a
            // nearer node, and the final check tells whether any node was seen.
            int distanceSqr = int.MaxValue;
            switch (searchType)
            {
                case EAIClosestPositionSearchType.ChunkSelf:
                    break;
                case EAIClosestPositionSearchType.ChunkAndDirectNeighbours:
                {
                    // Neighbours are searched before the goal's own chunk, and the comparison is
                    // strict, so on equal distances the earliest candidate wins: +x, -x, +y, -y,
                    // +z, -z, then the chunk itself.
                    TryGetClosestAIPositionChunk(chunk.Add(16, 0, 0), goal, ref result, ref distanceSqr);
                    TryGetClosestAIPositionChunk(chunk.Add(-16, 0, 0), goal, ref result, ref distanceSqr);
                    TryGetClosestAIPositionChunk(chunk.Add(0, 16, 0), goal, ref result, ref distanceSqr);
                    TryGetClosestAIPositionChunk(chunk.Add(0, -16, 0), goal, ref result, ref distanceSqr);
                    TryGetClosestAIPositionChunk(chunk.Add(0, 0, 16), goal, ref result, ref distanceSqr);
                    TryGetClosestAIPositionChunk(chunk.Add(0, 0, -16), goal, ref result, ref distanceSqr);
                }
                break;
                default:
                    throw new ArgumentException("Unexpected search type: " + searchType.ToString(), nameof(searchType));
            }
            TryGetClosestAIPositionChunk(chunk, goal, ref result, ref distanceSqr);

            return distanceSqr != int.MaxValue;
        }

        /// <summary>
        /// Returns false only when the chunk is not loaded; a loaded chunk with no closer node
        /// still returns true and leaves result and distanceSqr unchanged.
        /// </summary>
        public bool TryGetClosestAIPositionChunk(Vector3Int chunk, Vector3Int goal, ref Vector3Int result, ref int distanceSqr)
        {
            if (!navGraphStorage.GetRef().navGraph.TryGetValue((int3)chunk, out NavMeshChunk data))
            {
                return false;
            }
            Vector3Byte goalChunkLocal = goal.ToChunkLocal(chunk);
            ref var array = ref data.Data;
            for (int i = 0; i < array.Length; i++)
            {
                ref var mesh = ref array.GetRef(i);
                for (int j = 0; j < mesh.Nodes.Count; j++)
                {
                    var nodeChunkLocalGoal = new Vector3Byte(mesh.Nodes.GetKeyAtIndex(ref j));
                    Vector3Byte difference = nodeChunkLocalGoal - goalChunkLocal;
                    // Squared distance avoids a square root: goal-local (3, 4, 5) and node (4, 4,
                    // 7) differ by (1, 0, 2), giving 1 + 0 + 4 = 5.
                    int distanceSquared = difference.x * difference.x + difference.y * difference.y + difference.z * difference.z;
                    if (distanceSquared < distanceSqr)
                    {
                        distanceSqr = distanceSquared;
                        result = nodeChunkLocalGoal.ToWorld(chunk);
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Returns the stored graph by reference, so edits through it change what every later query
        /// sees.
        /// </summary>
        public ref NavGraph GetGraph()
        {
            return ref navGraphStorage.GetRef();
        }
    }
}
