/*
 * Builds walkable navigation meshes for one 16x16x16 chunk of pathing-impact data and links them
 * into a graph keyed by chunk position. SetupNavMesh calls InternalBakeMesh, which unpacks the
 * main chunk into free and untouchable bitsets, plus the chunks directly below and above when the
 * bottom or top rows need them. From these it builds two bit tables, "player fits" and "player can
 * stand", and flood-fills standable cells into separate meshes. Moves that leave a mesh or cross a
 * chunk face are stored as connections, and landmark links are added afterwards. All scratch
 * buffers, the tables and the result list live in the NativeContext, so its state carries from one
 * step to the next and is reset at fixed points.
 */
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Native;
using System;
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace AI
{
    /// <summary>
    /// Helpers for BurstFunctions below. In-chunk cells are answered from the precomputed bit
    /// tables, and cells outside the chunk are sampled one at a time from the world through
    /// NativeContext.
    /// </summary>
    public static class NavMeshBaker
    {
        /// <summary>
        /// Maps a chunk-local cell to its bit in the canFitPlayer and canStandPlayer tables. The x
        /// stride is 288 bits (18 y rows of 16 z bits), and y is shifted by one so rows run from y
        /// = -1 to y = 16. For example, (2, -1, 5) gives 576 + 0 + 5 = 581, and (15, 16, 15) gives
        /// 4320 + 272 + 15 = 4607, the last of 4608 bits.
        /// </summary>
        private static int GetFitsPlayerIndex(int x, int y, int z)
        {
            return x * 16 * 18 + (y + 1) * 16 + z;
        }
        /// <summary>
        /// Coordinates are relative to the chunk origin MainPosition, so -1 and 16 reach into the
        /// neighbouring chunks.
        /// </summary>
        private static void GetPathingImpact(int x, int y, int z, out ItemTypes.EPathingImpact result, ref NativeContext context)
        {
            context.TrySamplePathingImpactWorld(context.MainPosition + new int3(x, y, z), out result);
        }
        /// <summary>
        /// Tells whether a player could stand at a cell that may lie outside the chunk. The
        /// precomputed table answers when x and z are in range, and three world samples answer
        /// otherwise.
        /// </summary>
        private static void SampleCanStandAtNeighbourPosition(int x, int y, int z, out bool result, ref NativeContext context)
        {
            // True only when x and z both lie in 0..15. For x = -1 every high bit is set, and for
            // x = 16 the 16 bit survives the mask, so both go to the world path. The fast path
            // does not check y, so the caller must keep y in -1..16 or the index leaves the
            // table's row range.
            if (((x | z) & -16) == 0)
            {
                result = context.canStandPlayer[GetFitsPlayerIndex(x, y, z)];
                return;
            }
            // The world test requires an exact AsSolid floor (untouchable solid fails), the enum's
            // zero value at foot level, and AsAir at head level.
            GetPathingImpact(x, y - 1, z, out var below, ref context);
            if (below != ItemTypes.EPathingImpact.AsSolid)
            {
                result = false;
                return;
            }
            GetPathingImpact(x, y, z, out var at, ref context);
            if (at != 0)
            {
                result = false;
                return;
            }
            GetPathingImpact(x, y + 1, z, out var above, ref context);
            result = above == ItemTypes.EPathingImpact.AsAir;
        }
        /// <summary>
        /// Tries a horizontal move from an in-chunk node to goalNode, which lies one step outside
        /// the chunk in x or z. Depending on the cells there, it adds a flat move, a one-step climb
        /// onto a block, a one-step drop, or nothing. canGoUp says whether the node's own column
        /// has room one level higher.
        /// </summary>
        private static void TryMoveSideways(bool canGoUp, Vector3Byte localNode, Vector3Byte goalNode, ref NativeContext context)
        {
            // The goal's head cell (y + 1) must hold the zero value in every case. Otherwise no
            // move of any kind is added.
            GetPathingImpact(goalNode.x, goalNode.y + 1, goalNode.z, out var above, ref context);
            if (above != 0)
            {
                return;
            }
            GetPathingImpact(goalNode.x, goalNode.y, goalNode.z, out var atGoal, ref context);
            // An untouchable block at foot level blocks the move entirely, including climbing onto
            // it.
            if (atGoal == ItemTypes.EPathingImpact.AsUntouchableSolid)
            {
                return;
            }
            // A solid block at foot level can only be climbed. That needs headroom in the node's
            // own column (canGoUp) and air two above the goal, and the connection then ends one
            // cell higher, on top of the block.
            if (atGoal == ItemTypes.EPathingImpact.AsSolid)
            {
                if (canGoUp)
                {
                    GetPathingImpact(goalNode.x, goalNode.y + 2, goalNode.z, out var twoAbove, ref context);
                    if (twoAbove == ItemTypes.EPathingImpact.AsAir)
                    {
                        context.navConnections.Add(new NavMeshConnectionLocal(localNode, goalNode.Add(0, 1, 0)));
                    }
                }
                return;
            }
            // Foot level is open. A solid floor gives a flat move to the goal, an untouchable
            // floor gives nothing, and any other floor lets the walker drop one level if the cell
            // two below is solid.
            GetPathingImpact(goalNode.x, goalNode.y - 1, goalNode.z, out var below, ref context);
            if (below == ItemTypes.EPathingImpact.AsSolid)
            {
                context.navConnections.Add(new NavMeshConnectionLocal(localNode, goalNode));
            }
            else
            {
                if (below == ItemTypes.EPathingImpact.AsUntouchableSolid)
                {
                    return;
                }
                // Here the cell below the goal is neither solid nor untouchable, so the walker
                // falls into it. The connection ends at goal y - 1, standing on the block at y -
                // 2.
                GetPathingImpact(goalNode.x, goalNode.y - 2, goalNode.z, out var twoBelow, ref context);
                if (twoBelow == ItemTypes.EPathingImpact.AsSolid)
                {
                    context.navConnections.Add(new NavMeshConnectionLocal(localNode, goalNode.Add(0, -1, 0)));
                }
            }
        }
        /// <summary>
        /// Used for diagonal moves up to y = 16. The caller has already checked headroom in the
        /// node's own column through canGoUp, so only the stand test at the goal remains.
        /// </summary>
        private static void TryMoveUp(Vector3Byte localNode, Vector3Byte goalNode, ref NativeContext context)
        {
            SampleCanStandAtNeighbourPosition(goalNode.x, goalNode.y, goalNode.z, out var result, ref context);
            if (result)
            {
                context.navConnections.Add(new NavMeshConnectionLocal(localNode, goalNode));
            }
        }
        /// <summary>
        /// Used for diagonal drops to y = -1. The goal column must be AsAir two cells above the
        /// goal, which is the node's own head height, so the walker can pass over before the stand
        /// test at the goal.
        /// </summary>
        private static void TryMoveDown(Vector3Byte localNode, Vector3Byte goalNode, ref NativeContext context)
        {
            GetPathingImpact(goalNode.x, goalNode.y + 2, goalNode.z, out var twoAbove, ref context);
            if (twoAbove == ItemTypes.EPathingImpact.AsAir)
            {
                SampleCanStandAtNeighbourPosition(goalNode.x, goalNode.y, goalNode.z, out var result, ref context);
                if (result)
                {
                    context.navConnections.Add(new NavMeshConnectionLocal(localNode, goalNode));
                }
            }
        }
        /// <summary>
        /// Outcome of InternalBakeMesh. Only Success leads to meshes being inserted into the graph,
        /// and any other value makes SetupNavMesh call ClearResult.
        /// </summary>
        public enum ENavMeshBakeResult
        {
            /// <summary>
            /// Main chunk is one uniform value other than AsAir, including uniform untouchable
            /// data.
            /// </summary>
            AllSolid,
            /// <summary>
            /// Main chunk is uniform air and the chunk below is uniform non-solid, so the bake
            /// stops before building the tables.
            /// </summary>
            AllAir,
            /// <summary>
            /// A chunk below or above that the bottom or top rows depend on could not be found in
            /// the pathing-impact world.
            /// </summary>
            NotLoaded,
            /// <summary>
            /// Meshes were built. The result list may still be empty.
            /// </summary>
            Success
        }
        /// <summary>
        /// Burst-compiled entry points. SetupNavMesh is the only public member, and the other
        /// methods run inside it.
        /// </summary>
        [BurstCompile]
        public static class BurstFunctions
        {
            /// <summary>
            /// Bakes the chunk at context.MainPosition and, on Success with at least one mesh,
            /// moves the meshes into a NavMeshChunk, links them to each other and to loaded
            /// neighbouring chunks, then inserts the chunk into the graph. A Success with no meshes
            /// inserts nothing.
            /// </summary>
            [BurstCompile]
            public static void SetupNavMesh(ref NativeContext context, ref PathingImpactChunk mainChunk, ref NavWorld.NavGraph navGraph)
            {
                InternalBakeMesh(ref context, ref mainChunk);
                if (context.Result == ENavMeshBakeResult.Success)
                {
                    if (context.resultNavMeshes.Count > 0)
                    {
                        NavMeshChunk chunk = default(NavMeshChunk);
                        // ToArray copies the list into the chunk's own storage. Clearing the list
                        // right after lets the context be reused for the next bake.
                        chunk.Data = context.resultNavMeshes.ToArray();
                        context.resultNavMeshes.Clear();
                        // Linking runs before Insert, so lookups in the graph only find other
                        // chunks. Links between meshes of this chunk are resolved from chunk.Data
                        // directly.
                        LinkNeighboursNewList(ref navGraph, context.MainPosition, ref chunk.Data, ref context.matrixContext);
                        navGraph.navGraph.Insert(context.MainPosition, chunk);
                    }
                }
                else
                {
                    context.ClearResult();
                }
            }
            /// <summary>
            /// Fills context.resultNavMeshes and sets context.Result. The steps are: early uniform
            /// checks, unpacking neighbouring chunks only if the main chunk's bottom or top rows
            /// are free, building the fit and stand tables, growing one mesh per flood from each
            /// unclaimed standable cell, wiring outward connections, and attaching landmarks.
            /// </summary>
            private unsafe static void InternalBakeMesh(ref NativeContext context, ref PathingImpactChunk mainChunk)
            {
                // A uniform chunk that is not air has no free cells, so nothing can stand in it
                // and nothing needs unpacking.
                if (mainChunk.IsAllSameValue && mainChunk.SameValue != ItemTypes.EPathingImpact.AsAir)
                {
                    context.Result = ENavMeshBakeResult.AllSolid;
                    return;
                }
                mainChunk.Decompress(ref context.isFreeMain, ref context.isUntouchableMain);
                bool needsAbove = false;
                bool needsBelow = false;
                UnsafeNativeArray<ushort, UnsafeDummyAllocator> isFreeMain = context.isFreeMain.Data.BorrowInterpretedAs<ushort>();
                // Scans each x column once, using the ushort view for the bottom (y = 0) row and
                // the raw data for the top of the column. It stops as soon as both flags are set,
                // since only those two flags are needed.
                for (int i = 0; i < 16; i++)
                {
                    if (!needsAbove && context.isFreeMain.Data[i * 8 + 7] != 0)
                    {
                        needsAbove = true;
                        if (needsBelow)
                        {
                            break;
                        }
                    }
                    if (!needsBelow && isFreeMain[i * 16] != 0)
                    {
                        needsBelow = true;
                        if (needsAbove)
                        {
                            break;
                        }
                    }
                }
                // A free bottom row means fit and stand tests at y = -1 and y = 0 need the two top
                // rows of the chunk below.
                if (needsBelow)
                {
                    if (context.MainPosition.y == 0)
                    {
                        // At the world bottom the space below counts as all free. The stand rule
                        // for y = 0 requires a non-free cell at y = -1, so nothing on the lowest
                        // layer becomes standable.
                        context.isFreeYN.SetAll(state: true);
                    }
                    else
                    {
                        if (!context.PathingImpactWorld.TryFindInternalEntryIndex(context.MainPosition + new int3(0, -16, 0), out var belowIndex))
                        {
                            context.Result = ENavMeshBakeResult.NotLoaded;
                            return;
                        }
                        ref PathingImpactChunk belowChunk = ref context.PathingImpactWorld.GetInternalValueRef(belowIndex);
                        // Reaching this point, a uniform main chunk must be air because of the
                        // first check, so the test amounts to all air above a uniform non-solid
                        // chunk, and the bake ends with AllAir.
                        if (belowChunk.IsAllSameValue && belowChunk.SameValue != ItemTypes.EPathingImpact.AsSolid && mainChunk.IsAllSameValue && mainChunk.SameValue != ItemTypes.EPathingImpact.AsSolid)
                        {
                            context.Result = ENavMeshBakeResult.AllAir;
                            return;
                        }
                        belowChunk.Decompress(ref context.isFreeYN, ref context.isUntouchableYN);
                    }
                }
                // A free top row needs the chunk above for the y = 16 and y = 17 cells. There is
                // no world-top fallback, so a missing chunk above fails the whole bake with
                // NotLoaded.
                if (needsAbove)
                {
                    if (context.PathingImpactWorld.TryFindInternalEntryIndex(context.MainPosition + new int3(0, 16, 0), out var aboveIndex))
                    {
                        context.PathingImpactWorld.GetInternalValueRef(aboveIndex).Decompress(ref context.isFreeYP);
                    }
                    else
                    {
                        context.Result = ENavMeshBakeResult.NotLoaded;
                        return;
                    }
                }
                // Each ushort is one z row of 16 cells, bit z, for a fixed (x, y). The main, below
                // and above bitsets index x * 16 + y, while the fit and stand tables index x * 18
                // + y + 1.
                UnsafeNativeArray<ushort, UnsafeDummyAllocator> isFreeYP = context.isFreeYP.Data.BorrowInterpretedAs<ushort>();
                UnsafeNativeArray<ushort, UnsafeDummyAllocator> isFreeYN = context.isFreeYN.Data.BorrowInterpretedAs<ushort>();
                UnsafeNativeArray<ushort, UnsafeDummyAllocator> isUntouchableMain = context.isUntouchableMain.Data.BorrowInterpretedAs<ushort>();
                UnsafeNativeArray<ushort, UnsafeDummyAllocator> isUntouchableYN = context.isUntouchableYN.Data.BorrowInterpretedAs<ushort>();
                UnsafeNativeArray<ushort, UnsafeDummyAllocator> canFitPlayer = context.canFitPlayer.Data.BorrowInterpretedAs<ushort>();
                UnsafeNativeArray<ushort, UnsafeDummyAllocator> canStandPlayer = context.canStandPlayer.Data.BorrowInterpretedAs<ushort>();
                // Chunk-wide claim bitset shared by every mesh of this bake. A set bit means the
                // cell already belongs to a mesh or is waiting in the current flood.
                context.processedNodes.SetAll(state: false);
                // Unrolled over 18 rows per column. A row fits when the cell and the one above are
                // free, and it stands when it fits and the cell below is neither free nor
                // untouchable. Rows 0 and 1 (y = -1 and 0) read the chunk below, and rows 16 and
                // 17 (y = 15 and 16) read the chunk above.
                for (int x = 0; x < 16; x++)
                {
                    int mainRow = x * 16;
                    int fitsRow = x * 18;
                    // Row 0 is y = -1: free at the top row of the chunk below and at main y = 0,
                    // standing on the below chunk's row 14 (y = -2).
                    ushort fits0 = (ushort)(isFreeYN[mainRow + 15] & isFreeMain[mainRow]);
                    canFitPlayer[fitsRow] = fits0;
                    canStandPlayer[fitsRow] = (ushort)((uint)fits0 & (uint)~isFreeYN[mainRow + 14] & (uint)~isUntouchableYN[mainRow + 14]);
                    // Row 1 is y = 0, with its floor at y = -1. At the world bottom isFreeYN is
                    // all set, so this row's stand bits are always zero.
                    ushort fits1 = (ushort)(isFreeMain[mainRow] & isFreeMain[mainRow + 1]);
                    canFitPlayer[fitsRow + 1] = fits1;
                    canStandPlayer[fitsRow + 1] = (ushort)((uint)fits1 & (uint)~isFreeYN[mainRow + 15] & (uint)~isUntouchableYN[mainRow + 15]);
                    ushort fits2 = (ushort)(isFreeMain[mainRow + 1] & isFreeMain[mainRow + 2]);
                    canFitPlayer[fitsRow + 2] = fits2;
                    canStandPlayer[fitsRow + 2] = (ushort)((uint)fits2 & (uint)~isFreeMain[mainRow] & (uint)~isUntouchableMain[mainRow]);
                    ushort fits3 = (ushort)(isFreeMain[mainRow + 2] & isFreeMain[mainRow + 3]);
                    canFitPlayer[fitsRow + 3] = fits3;
                    canStandPlayer[fitsRow + 3] = (ushort)((uint)fits3 & (uint)~isFreeMain[mainRow + 1] & (uint)~isUntouchableMain[mainRow + 1]);
                    ushort fits4 = (ushort)(isFreeMain[mainRow + 3] & isFreeMain[mainRow + 4]);
                    canFitPlayer[fitsRow + 4] = fits4;
                    canStandPlayer[fitsRow + 4] = (ushort)((uint)fits4 & (uint)~isFreeMain[mainRow + 2] & (uint)~isUntouchableMain[mainRow + 2]);
                    ushort fits5 = (ushort)(isFreeMain[mainRow + 4] & isFreeMain[mainRow + 5]);
                    canFitPlayer[fitsRow + 5] = fits5;
                    canStandPlayer[fitsRow + 5] = (ushort)((uint)fits5 & (uint)~isFreeMain[mainRow + 3] & (uint)~isUntouchableMain[mainRow + 3]);
                    ushort fits6 = (ushort)(isFreeMain[mainRow + 5] & isFreeMain[mainRow + 6]);
                    canFitPlayer[fitsRow + 6] = fits6;
                    canStandPlayer[fitsRow + 6] = (ushort)((uint)fits6 & (uint)~isFreeMain[mainRow + 4] & (uint)~isUntouchableMain[mainRow + 4]);
                    ushort fits7 = (ushort)(isFreeMain[mainRow + 6] & isFreeMain[mainRow + 7]);
                    canFitPlayer[fitsRow + 7] = fits7;
                    canStandPlayer[fitsRow + 7] = (ushort)((uint)fits7 & (uint)~isFreeMain[mainRow + 5] & (uint)~isUntouchableMain[mainRow + 5]);
                    ushort fits8 = (ushort)(isFreeMain[mainRow + 7] & isFreeMain[mainRow + 8]);
                    canFitPlayer[fitsRow + 8] = fits8;
                    canStandPlayer[fitsRow + 8] = (ushort)((uint)fits8 & (uint)~isFreeMain[mainRow + 6] & (uint)~isUntouchableMain[mainRow + 6]);
                    ushort fits9 = (ushort)(isFreeMain[mainRow + 8] & isFreeMain[mainRow + 9]);
                    canFitPlayer[fitsRow + 9] = fits9;
                    canStandPlayer[fitsRow + 9] = (ushort)((uint)fits9 & (uint)~isFreeMain[mainRow + 7] & (uint)~isUntouchableMain[mainRow + 7]);
                    ushort fits10 = (ushort)(isFreeMain[mainRow + 9] & isFreeMain[mainRow + 10]);
                    canFitPlayer[fitsRow + 10] = fits10;
                    canStandPlayer[fitsRow + 10] = (ushort)((uint)fits10 & (uint)~isFreeMain[mainRow + 8] & (uint)~isUntouchableMain[mainRow + 8]);
                    ushort fits11 = (ushort)(isFreeMain[mainRow + 10] & isFreeMain[mainRow + 11]);
                    canFitPlayer[fitsRow + 11] = fits11;
                    canStandPlayer[fitsRow + 11] = (ushort)((uint)fits11 & (uint)~isFreeMain[mainRow + 9] & (uint)~isUntouchableMain[mainRow + 9]);
                    ushort fits12 = (ushort)(isFreeMain[mainRow + 11] & isFreeMain[mainRow + 12]);
                    canFitPlayer[fitsRow + 12] = fits12;
                    canStandPlayer[fitsRow + 12] = (ushort)((uint)fits12 & (uint)~isFreeMain[mainRow + 10] & (uint)~isUntouchableMain[mainRow + 10]);
                    ushort fits13 = (ushort)(isFreeMain[mainRow + 12] & isFreeMain[mainRow + 13]);
                    canFitPlayer[fitsRow + 13] = fits13;
                    canStandPlayer[fitsRow + 13] = (ushort)((uint)fits13 & (uint)~isFreeMain[mainRow + 11] & (uint)~isUntouchableMain[mainRow + 11]);
                    ushort fits14 = (ushort)(isFreeMain[mainRow + 13] & isFreeMain[mainRow + 14]);
                    canFitPlayer[fitsRow + 14] = fits14;
                    canStandPlayer[fitsRow + 14] = (ushort)((uint)fits14 & (uint)~isFreeMain[mainRow + 12] & (uint)~isUntouchableMain[mainRow + 12]);
                    ushort fits15 = (ushort)(isFreeMain[mainRow + 14] & isFreeMain[mainRow + 15]);
                    canFitPlayer[fitsRow + 15] = fits15;
                    canStandPlayer[fitsRow + 15] = (ushort)((uint)fits15 & (uint)~isFreeMain[mainRow + 13] & (uint)~isUntouchableMain[mainRow + 13]);
                    // Row 16 is y = 15, whose head cell at y = 16 is the bottom row of the chunk
                    // above.
                    ushort fits16 = (ushort)(isFreeMain[mainRow + 15] & isFreeYP[mainRow]);
                    canFitPlayer[fitsRow + 16] = fits16;
                    canStandPlayer[fitsRow + 16] = (ushort)((uint)fits16 & (uint)~isFreeMain[mainRow + 14] & (uint)~isUntouchableMain[mainRow + 14]);
                    // Row 17 is y = 16, entirely in the chunk above, standing on main y = 15. It
                    // is only read for moves that climb out of the chunk.
                    ushort fits17 = (ushort)(isFreeYP[mainRow] & isFreeYP[mainRow + 1]);
                    canFitPlayer[fitsRow + 17] = fits17;
                    canStandPlayer[fitsRow + 17] = (ushort)((uint)fits17 & (uint)~isFreeMain[mainRow + 15] & (uint)~isUntouchableMain[mainRow + 15]);
                }
                context.resultNavMeshes.Clear();
                UnsafeNativeArray<ushort, UnsafeDummyAllocator> processed = context.processedNodes.Data.BorrowInterpretedAs<ushort>();
                // Seeds come only from table rows 1..16 (y = 0..15), so every mesh starts inside
                // the chunk. When the loop leaves a row, every standable cell in it has been
                // claimed by some mesh.
                for (int x = 0; x < 16; x++)
                {
                    int standRow = x * 18;
                    int processedRow = x * 16;
                    for (int y = 0; y < 16; y++)
                    {
                        // Each pass builds one mesh from the lowest unclaimed standable z in this
                        // row. It repeats until the row has no standable cells left unclaimed.
                        while (true)
                        {
                            ushort standBits = canStandPlayer[standRow + y + 1];
                            if (standBits == 0)
                            {
                                break;
                            }
                            ushort openBits = (ushort)(standBits & ~processed[processedRow + y]);
                            if (openBits == 0)
                            {
                                break;
                            }
                            // Lowest set bit. For example, openBits 0b1010_0000 gives z = 5, and
                            // the next pass would find bit 7 if that cell is still unclaimed.
                            int z = math.tzcnt(openBits);
                            // The seed is claimed before growth starts, so its neighbours cannot
                            // queue it a second time.
                            context.processedNodes.TrySetBitTrue(x * 256 + y * 16 + z);
                            // Per-mesh scratch is reset here. navNodes index 0 is always the seed,
                            // and the position map lets neighbour lookups find list indices.
                            context.navNodeIndexByPosition.Clear();
                            context.navNodes.Clear();
                            context.navNodesToCheck.Clear();
                            context.navConnections.Clear();
                            Vector3Byte start = new Vector3Byte(x, y, z);
                            context.navNodes.Add(new NativeContext.ListNode(start));
                            context.navNodeIndexByPosition.Insert(start, 0);
                            context.navNodesToCheck.Enqueue(0);
                            // Tag for the distance pass of the current candidate. A node whose
                            // LastBFSVisitID differs was not reached in this pass, so old
                            // distances need no clearing.
                            short bfsVisitId = 1;
                            // Growth queue of navNodes indices. Each dequeued node is either
                            // accepted into the mesh (Processed) or rejected (Denied).
                            while (context.navNodesToCheck.TryDequeue(out var nodeIndex))
                            {
                                NativeContext.ListNode node = context.navNodes.GetRef(nodeIndex);
                                if (node.State != 0)
                                {
                                    continue;
                                }
                                Vector3Byte position = node.Position;
                                int fitsIndex = GetFitsPlayerIndex(position.x, position.y, position.z);
                                bool canStepUp;
                                // Headroom for climbing is the fit test one row higher in the
                                // node's own column. At y = 15 a climb would leave the chunk, so
                                // it is left to the edge pass further down.
                                if (position.y < 15)
                                {
                                    canStepUp = context.canFitPlayer[fitsIndex + 16];
                                }
                                else
                                {
                                    canStepUp = false;
                                }
                                ENavMeshNodeConnection connections = ENavMeshNodeConnection.None;
                                int negativeIndex;
                                // For each of the four horizontal directions at most one move is
                                // kept, tried in order: same level, one down, one up. Offsets
                                // ±288, ±16 and ±1 step x, y and z in the table. A drop needs the
                                // neighbour to fit at the node's own level (room to walk over) and
                                // to stand one lower. Neighbours outside the chunk are skipped
                                // here.
                                if (position.x > 0)
                                {
                                    negativeIndex = fitsIndex + -288;
                                    if (context.canStandPlayer[negativeIndex])
                                    {
                                        connections |= ENavMeshNodeConnection.LeftForward;
                                    }
                                    else if (position.y > 0 && context.canFitPlayer[negativeIndex] && context.canStandPlayer[negativeIndex - 16])
                                    {
                                        connections |= ENavMeshNodeConnection.LeftDown;
                                    }
                                    else if (canStepUp && context.canStandPlayer[negativeIndex + 16])
                                    {
                                        connections |= ENavMeshNodeConnection.LeftUp;
                                    }
                                }
                                int positiveIndex;
                                if (position.x < 15)
                                {
                                    positiveIndex = fitsIndex + 288;
                                    if (context.canStandPlayer[positiveIndex])
                                    {
                                        connections |= ENavMeshNodeConnection.RightForward;
                                    }
                                    else if (position.y > 0 && context.canFitPlayer[positiveIndex] && context.canStandPlayer[positiveIndex - 16])
                                    {
                                        connections |= ENavMeshNodeConnection.RightDown;
                                    }
                                    else if (canStepUp && context.canStandPlayer[positiveIndex + 16])
                                    {
                                        connections |= ENavMeshNodeConnection.RightUp;
                                    }
                                }
                                if (position.z > 0)
                                {
                                    negativeIndex = fitsIndex + -1;
                                    if (context.canStandPlayer[negativeIndex])
                                    {
                                        connections |= ENavMeshNodeConnection.BackForward;
                                    }
                                    else if (position.y > 0 && context.canFitPlayer[negativeIndex] && context.canStandPlayer[negativeIndex - 16])
                                    {
                                        connections |= ENavMeshNodeConnection.BackDown;
                                    }
                                    else if (canStepUp && context.canStandPlayer[negativeIndex + 16])
                                    {
                                        connections |= ENavMeshNodeConnection.BackUp;
                                    }
                                }
                                if (position.z < 15)
                                {
                                    positiveIndex = fitsIndex + 1;
                                    if (context.canStandPlayer[positiveIndex])
                                    {
                                        connections |= ENavMeshNodeConnection.ForwardForward;
                                    }
                                    else if (position.y > 0 && context.canFitPlayer[positiveIndex] && context.canStandPlayer[positiveIndex - 16])
                                    {
                                        connections |= ENavMeshNodeConnection.ForwardDown;
                                    }
                                    else if (canStepUp && context.canStandPlayer[positiveIndex + 16])
                                    {
                                        connections |= ENavMeshNodeConnection.ForwardUp;
                                    }
                                }
                                // The candidate keeps its physical connections and gets distance 0
                                // under the new tag. node is a copy, so it is written back.
                                bfsVisitId = (short)(bfsVisitId + 1);
                                node.PhysicalConnections = connections;
                                node.LastBFSVisitDistance = 0;
                                node.LastBFSVisitID = bfsVisitId;
                                context.navNodes.GetRef(nodeIndex) = node;
                                // Only neighbours already accepted into this mesh seed the pass,
                                // each at the offset's SumAbs: 1 for a level step, 2 for a step up
                                // or down. The candidate itself is never walked through, since its
                                // state is not Processed.
                                context.navNodesBFS.Clear();
                                NodeOffsets offsets = default(NodeOffsets);
                                offsets.AddOffsets(connections);
                                for (int i = 0; i < offsets.nodeCount; i++)
                                {
                                    Vector3Byte offset = offsets.GetAt(i);
                                    Vector3Byte neighbourPosition = position + offset;
                                    if (context.navNodeIndexByPosition.TryGetValue(neighbourPosition, out var neighbourIndex))
                                    {
                                        ref NativeContext.ListNode neighbour = ref context.navNodes.GetRef(neighbourIndex);
                                        if (neighbour.State == NativeContext.ListNode.EState.Processed)
                                        {
                                            neighbour.LastBFSVisitDistance = (short)offset.SumAbs;
                                            neighbour.LastBFSVisitID = bfsVisitId;
                                            context.navNodesBFS.Enqueue(neighbourIndex);
                                        }
                                    }
                                }
                                // Spreads distances through accepted nodes along their physical
                                // connections. A node seen for the first time under this tag is
                                // queued, and a later shorter distance only lowers its stored
                                // value without queueing it again.
                                while (context.navNodesBFS.TryDequeue(out var bfsIndex))
                                {
                                    NativeContext.ListNode bfsNode = context.navNodes.GetRef(bfsIndex);
                                    offsets.AddOffsets(bfsNode.PhysicalConnections);
                                    for (int i = 0; i < offsets.nodeCount; i++)
                                    {
                                        Vector3Byte offset = offsets.GetAt(i);
                                        Vector3Byte neighbourPosition = bfsNode.Position + offset;
                                        if (context.navNodeIndexByPosition.TryGetValue(neighbourPosition, out var neighbourIndex))
                                        {
                                            ref NativeContext.ListNode neighbour = ref context.navNodes.GetRef(neighbourIndex);
                                            if (neighbour.State == NativeContext.ListNode.EState.Processed)
                                            {
                                                short distance = (short)(bfsNode.LastBFSVisitDistance + offset.SumAbs);
                                                if (neighbour.LastBFSVisitID == bfsVisitId)
                                                {
                                                    if (distance < neighbour.LastBFSVisitDistance)
                                                    {
                                                        neighbour.LastBFSVisitDistance = distance;
                                                    }
                                                }
                                                else
                                                {
                                                    neighbour.LastBFSVisitDistance = distance;
                                                    neighbour.LastBFSVisitID = bfsVisitId;
                                                    context.navNodesBFS.Enqueue(neighbourIndex);
                                                }
                                            }
                                        }
                                    }
                                }
                                // The candidate joins only if every accepted node is reachable
                                // from it with a path sum no greater than their Manhattan
                                // distance, which every step's SumAbs can only meet, never beat.
                                // Example: candidate (3,0,3) and member (3,0,5) joined only
                                // through (4,0,3), (4,0,4) and (4,0,5) gives 4 > 2, so the
                                // candidate is rejected. The seed has no accepted members to test,
                                // so it is always accepted.
                                bool accepted = true;
                                for (int i = 0; i < context.navNodes.Count; i++)
                                {
                                    NativeContext.ListNode other = context.navNodes.GetRef(i);
                                    if (other.State != NativeContext.ListNode.EState.Processed)
                                    {
                                        continue;
                                    }
                                    if (other.LastBFSVisitID != bfsVisitId)
                                    {
                                        accepted = false;
                                        break;
                                    }
                                    Vector3Byte delta = other.Position - position;
                                    int manhattan = math.abs((int)delta.x) + math.abs((int)delta.y) + math.abs((int)delta.z);
                                    if (other.LastBFSVisitDistance > manhattan)
                                    {
                                        accepted = false;
                                        break;
                                    }
                                }
                                // Each move target not yet claimed anywhere in the chunk is
                                // claimed, queued and indexed. Cells already in this or an earlier
                                // mesh are left alone.
                                if (accepted)
                                {
                                    context.navNodes.GetRef(nodeIndex).State = NativeContext.ListNode.EState.Processed;
                                    offsets = default(NodeOffsets);
                                    offsets.AddOffsets(connections);
                                    for (int i = 0; i < offsets.nodeCount; i++)
                                    {
                                        Vector3Byte neighbourPosition = position + offsets.GetAt(i);
                                        int neighbourIndex = neighbourPosition.Index;
                                        if (!context.processedNodes[neighbourIndex])
                                        {
                                            context.processedNodes[neighbourIndex] = true;
                                            int newIndex = context.navNodes.Count;
                                            context.navNodesToCheck.Enqueue(newIndex);
                                            context.navNodes.Add(new NativeContext.ListNode(neighbourPosition));
                                            context.navNodeIndexByPosition.InsertNewInline(neighbourPosition, newIndex);
                                        }
                                    }
                                }
                                else
                                {
                                    // A rejected node stays in the list as Denied, so indices stay
                                    // valid. It leaves the position map, so later lookups treat it
                                    // as outside the mesh. Its claim bit is cleared, so another
                                    // accepted node can queue it again or the row scan can seed a
                                    // new mesh from it.
                                    context.navNodes.GetRef(nodeIndex).State = NativeContext.ListNode.EState.Denied;
                                    context.navNodeIndexByPosition.RemoveNoReturn(position);
                                    context.processedNodes[position.Index] = false;
                                }
                            }
                            // One slot per horizontal direction, so four are enough.
                            Vector3Byte* offsetsBuffer = stackalloc Vector3Byte[4];
                            ENavMeshNodeConnection* connectionBuffer = stackalloc ENavMeshNodeConnection[4];
                            // Splits each accepted node's moves into those ending at another
                            // accepted node of this mesh (internal) and those ending elsewhere
                            // (external).
                            for (int i = 0; i < context.navNodes.Count; i++)
                            {
                                ref NativeContext.ListNode node = ref context.navNodes.GetRef(i);
                                if (node.State != NativeContext.ListNode.EState.Processed)
                                {
                                    continue;
                                }
                                ENavMeshNodeConnection physicalConnections = node.PhysicalConnections;
                                int count = 0;
                                if (physicalConnections != ENavMeshNodeConnection.None)
                                {
                                    // The Up value of each direction also serves as that
                                    // direction's mask, so Down, Forward and Up share one field.
                                    // Because the growth step sets at most one of them per
                                    // direction, each switch yields at most one entry.
                                    switch (physicalConnections & ENavMeshNodeConnection.LeftUp)
                                    {
                                        case ENavMeshNodeConnection.LeftDown:
                                            connectionBuffer[count] = physicalConnections & ENavMeshNodeConnection.LeftUp;
                                            offsetsBuffer[count++] = new Vector3Byte(-1, -1, 0);
                                            break;
                                        case ENavMeshNodeConnection.LeftForward:
                                            connectionBuffer[count] = physicalConnections & ENavMeshNodeConnection.LeftUp;
                                            offsetsBuffer[count++] = new Vector3Byte(-1, 0, 0);
                                            break;
                                        case ENavMeshNodeConnection.LeftUp:
                                            connectionBuffer[count] = physicalConnections & ENavMeshNodeConnection.LeftUp;
                                            offsetsBuffer[count++] = new Vector3Byte(-1, 1, 0);
                                            break;
                                    }
                                    switch (physicalConnections & ENavMeshNodeConnection.RightUp)
                                    {
                                        case ENavMeshNodeConnection.RightDown:
                                            connectionBuffer[count] = physicalConnections & ENavMeshNodeConnection.RightUp;
                                            offsetsBuffer[count++] = new Vector3Byte(1, -1, 0);
                                            break;
                                        case ENavMeshNodeConnection.RightForward:
                                            connectionBuffer[count] = physicalConnections & ENavMeshNodeConnection.RightUp;
                                            offsetsBuffer[count++] = new Vector3Byte(1, 0, 0);
                                            break;
                                        case ENavMeshNodeConnection.RightUp:
                                            connectionBuffer[count] = physicalConnections & ENavMeshNodeConnection.RightUp;
                                            offsetsBuffer[count++] = new Vector3Byte(1, 1, 0);
                                            break;
                                    }
                                    switch (physicalConnections & ENavMeshNodeConnection.ForwardUp)
                                    {
                                        case ENavMeshNodeConnection.ForwardDown:
                                            connectionBuffer[count] = physicalConnections & ENavMeshNodeConnection.ForwardUp;
                                            offsetsBuffer[count++] = new Vector3Byte(0, -1, 1);
                                            break;
                                        case ENavMeshNodeConnection.ForwardForward:
                                            connectionBuffer[count] = physicalConnections & ENavMeshNodeConnection.ForwardUp;
                                            offsetsBuffer[count++] = new Vector3Byte(0, 0, 1);
                                            break;
                                        case ENavMeshNodeConnection.ForwardUp:
                                            connectionBuffer[count] = physicalConnections & ENavMeshNodeConnection.ForwardUp;
                                            offsetsBuffer[count++] = new Vector3Byte(0, 1, 1);
                                            break;
                                    }
                                    switch (physicalConnections & ENavMeshNodeConnection.BackUp)
                                    {
                                        case ENavMeshNodeConnection.BackDown:
                                            connectionBuffer[count] = physicalConnections & ENavMeshNodeConnection.BackUp;
                                            offsetsBuffer[count++] = new Vector3Byte(0, -1, -1);
                                            break;
                                        case ENavMeshNodeConnection.BackForward:
                                            connectionBuffer[count] = physicalConnections & ENavMeshNodeConnection.BackUp;
                                            offsetsBuffer[count++] = new Vector3Byte(0, 0, -1);
                                            break;
                                        case ENavMeshNodeConnection.BackUp:
                                            connectionBuffer[count] = physicalConnections & ENavMeshNodeConnection.BackUp;
                                            offsetsBuffer[count++] = new Vector3Byte(0, 1, -1);
                                            break;
                                    }
                                    ENavMeshNodeConnection internalConnections = ENavMeshNodeConnection.None;
                                    ENavMeshNodeConnection externalConnections = ENavMeshNodeConnection.None;
                                    // The position map now holds exactly the accepted nodes: the
                                    // queue is empty and every Denied node was removed.
                                    for (int k = 0; k < count; k++)
                                    {
                                        if (context.navNodeIndexByPosition.HasKey(node.Position + offsetsBuffer[k]))
                                        {
                                            internalConnections |= connectionBuffer[k];
                                        }
                                        else
                                        {
                                            externalConnections |= connectionBuffer[k];
                                        }
                                    }
                                    node.InternalConnections = internalConnections;
                                    node.ExternalConnections = externalConnections;
                                }
                            }
                            // Builds this mesh's outgoing connections: cross-chunk moves found by
                            // world sampling, and in-chunk moves into other meshes.
                            Vector3Byte* targets = stackalloc Vector3Byte[4];
                            for (int i = 0; i < context.navNodes.Count; i++)
                            {
                                ref NativeContext.ListNode node = ref context.navNodes.GetRef(i);
                                if (node.State != NativeContext.ListNode.EState.Processed)
                                {
                                    continue;
                                }
                                Vector3Byte position = node.Position;
                                // Edge nodes test moves leaving the chunk. canGoUp reads the fit
                                // table one row higher, which stays in range because y is at most
                                // 15 and table rows reach y = 16.
                                if (position.IsEdge)
                                {
                                    bool canGoUp = context.canFitPlayer[GetFitsPlayerIndex(position.x, position.y + 1, position.z)];
                                    int targetCount = 0;
                                    // Nodes on x = 0 or 15 step to x = -1 or 16, and nodes on z =
                                    // 0 or 15 to z = -1 or 16. A corner gets both targets.
                                    if (position.x == 0 || position.x == 15)
                                    {
                                        targets[targetCount++] = position.Add((position.x != 0) ? 1 : (-1), 0, 0);
                                    }
                                    if (position.z == 0 || position.z == 15)
                                    {
                                        targets[targetCount++] = position.Add(0, 0, (position.z != 0) ? 1 : (-1));
                                    }
                                    for (int k = 0; k < targetCount; k++)
                                    {
                                        TryMoveSideways(canGoUp, position, targets[k], ref context);
                                    }
                                    // On the bottom layer, the four diagonal drops to y = -1 are
                                    // tried, and on the top layer, when there is headroom, the
                                    // four diagonal climbs to y = 16. Targets still inside the
                                    // chunk in x and z read table rows 0 or 17, and the rest
                                    // sample the world.
                                    if (position.y == 0)
                                    {
                                        targets[0] = position.Add(-1, -1, 0);
                                        targets[1] = position.Add(1, -1, 0);
                                        targets[2] = position.Add(0, -1, -1);
                                        targets[3] = position.Add(0, -1, 1);
                                        for (int k = 0; k < 4; k++)
                                        {
                                            TryMoveDown(position, targets[k], ref context);
                                        }
                                    }
                                    else if (position.y == 15 && canGoUp)
                                    {
                                        targets[0] = position.Add(-1, 1, 0);
                                        targets[1] = position.Add(1, 1, 0);
                                        targets[2] = position.Add(0, 1, -1);
                                        targets[3] = position.Add(0, 1, 1);
                                        for (int k = 0; k < 4; k++)
                                        {
                                            TryMoveUp(position, targets[k], ref context);
                                        }
                                    }
                                }
                                // External moves stay inside the chunk, since the growth step kept
                                // targets in bounds, and end at a node of a different mesh or at a
                                // cell rejected from this one.
                                ENavMeshNodeConnection externalConnections = node.ExternalConnections;
                                if (externalConnections == ENavMeshNodeConnection.None)
                                {
                                    continue;
                                }
                                // Each direction field is decoded back into its offset, matching
                                // the encoding used in the classification pass above.
                                if ((externalConnections & ENavMeshNodeConnection.LeftUp) != 0)
                                {
                                    Vector3Byte offset;
                                    switch (externalConnections & ENavMeshNodeConnection.LeftUp)
                                    {
                                        case ENavMeshNodeConnection.LeftDown:
                                            offset = new Vector3Byte(-1, -1, 0);
                                            break;
                                        case ENavMeshNodeConnection.LeftForward:
                                            offset = new Vector3Byte(-1, 0, 0);
                                            break;
                                        case ENavMeshNodeConnection.LeftUp:
                                            offset = new Vector3Byte(-1, 1, 0);
                                            break;
                                        default:
                                            offset = default(Vector3Byte);
                                            break;
                                    }
                                    Vector3Byte target = position + offset;
                                    context.navConnections.Add(new NavMeshConnectionLocal(position, target));
                                }
                                if ((externalConnections & ENavMeshNodeConnection.RightUp) != 0)
                                {
                                    Vector3Byte offset;
                                    switch (externalConnections & ENavMeshNodeConnection.RightUp)
                                    {
                                        case ENavMeshNodeConnection.RightDown:
                                            offset = new Vector3Byte(1, -1, 0);
                                            break;
                                        case ENavMeshNodeConnection.RightForward:
                                            offset = new Vector3Byte(1, 0, 0);
                                            break;
                                        case ENavMeshNodeConnection.RightUp:
                                            offset = new Vector3Byte(1, 1, 0);
                                            break;
                                        default:
                                            offset = default(Vector3Byte);
                                            break;
                                    }
                                    Vector3Byte target = position + offset;
                                    context.navConnections.Add(new NavMeshConnectionLocal(position, target));
                                }
                                if ((externalConnections & ENavMeshNodeConnection.ForwardUp) != 0)
                                {
                                    Vector3Byte offset;
                                    switch (externalConnections & ENavMeshNodeConnection.ForwardUp)
                                    {
                                        case ENavMeshNodeConnection.ForwardDown:
                                            offset = new Vector3Byte(0, -1, 1);
                                            break;
                                        case ENavMeshNodeConnection.ForwardForward:
                                            offset = new Vector3Byte(0, 0, 1);
                                            break;
                                        case ENavMeshNodeConnection.ForwardUp:
                                            offset = new Vector3Byte(0, 1, 1);
                                            break;
                                        default:
                                            offset = default(Vector3Byte);
                                            break;
                                    }
                                    Vector3Byte target = position + offset;
                                    context.navConnections.Add(new NavMeshConnectionLocal(position, target));
                                }
                                if ((externalConnections & ENavMeshNodeConnection.BackUp) != 0)
                                {
                                    Vector3Byte offset;
                                    switch (externalConnections & ENavMeshNodeConnection.BackUp)
                                    {
                                        case ENavMeshNodeConnection.BackDown:
                                            offset = new Vector3Byte(0, -1, -1);
                                            break;
                                        case ENavMeshNodeConnection.BackForward:
                                            offset = new Vector3Byte(0, 0, -1);
                                            break;
                                        case ENavMeshNodeConnection.BackUp:
                                            offset = new Vector3Byte(0, 1, -1);
                                            break;
                                        default:
                                            offset = default(Vector3Byte);
                                            break;
                                    }
                                    Vector3Byte target = position + offset;
                                    context.navConnections.Add(new NavMeshConnectionLocal(position, target));
                                }
                            }
                            // The new mesh receives the whole node list, Denied entries included,
                            // and the collected connections. The next seed resets those lists
                            // before reuse.
                            context.resultNavMeshes.PrepareAdd() = new NavMesh(context.MainPosition, ref context.navNodes, ref context.navConnections);
                        }
                    }
                }
                // Landmarks are attached only when meshes exist. Success is reported even when no
                // standable cell was found.
                if (context.resultNavMeshes.Count > 0)
                {
                    if (mainChunk.Landmarks.Count > 0)
                    {
                        AddMainLandmarks(ref context, ref mainChunk);
                    }
                    AddSideLandmarks(ref context);
                }
                context.Result = ENavMeshBakeResult.Success;
            }
            /// <summary>
            /// For each new mesh, resolves every connection not yet cached to the meshes that
            /// contain its end cell, either in this chunk's new array or in an already loaded chunk
            /// of the graph, and registers each as a neighbour. The newly added neighbours then
            /// register this mesh back, so links run both ways.
            /// </summary>
            [BurstCompile]
            private static void LinkNeighboursNewList(ref NavWorld.NavGraph navGraph, int3 chunk, ref UnsafeNativeArray<NavMesh, UnsafePersistentAllocator> meshes, ref NavMesh.NavMeshNeighbourMatrixContext context)
            {
                for (int i = 0; i < meshes.Length; i++)
                {
                    ref NavMesh mesh = ref meshes.GetRef(i);
                    // The count before linking marks where this mesh's new neighbours start for
                    // the back-link loop at the end.
                    int neighbourCount = mesh.Neighbours.Count;
                    ref UnsafeNativeArray<NavMeshConnectionLocal, UnsafePersistentAllocator> connections = ref mesh.Connections;
                    if (!connections.IsAllocated)
                    {
                        continue;
                    }
                    for (int j = 0; j < connections.Length; j++)
                    {
                        ref NavMeshConnectionLocal connection = ref connections.GetRef(j);
                        // A non-negative cached index means the neighbour was already resolved, so
                        // the connection is skipped.
                        if (connection.CachedNeighbourIndex >= 0)
                        {
                            continue;
                        }
                        // An end inside the chunk can only belong to one of the meshes baked
                        // together, so those are searched by chunk-local index.
                        if (connection.end.IsInBounds)
                        {
                            ushort localIndex = (ushort)connection.end.Index;
                            for (int k = 0; k < meshes.Length; k++)
                            {
                                ref NavMesh other = ref meshes.GetRef(k);
                                if (other.ContainsChunkLocal(localIndex))
                                {
                                    mesh.AddCachedNeighbour(ref other, ref context);
                                }
                            }
                            continue;
                        }
                        // Ends outside the chunk are converted to world space and looked up in
                        // their own chunk. If that chunk is not in the graph or has no mesh data,
                        // the connection stays unresolved.
                        int3 worldPosition = connection.end.ToWorld(chunk);
                        if (navGraph.navGraph.TryGetValue(Vector3Int.ToChunk(worldPosition), out var neighbourChunk) && neighbourChunk.Data.IsAllocated)
                        {
                            ushort nodeIndex = (ushort)Vector3Int.GetChunkLocalIndex(worldPosition);
                            for (int k = 0; k < neighbourChunk.Data.Length; k++)
                            {
                                ref NavMesh other = ref neighbourChunk.Data.GetRef(k);
                                if (other.ContainsChunkLocal(nodeIndex))
                                {
                                    mesh.AddCachedNeighbour(ref other, ref context);
                                }
                            }
                        }
                    }
                    // Only neighbours added in this call are linked back, so existing links are
                    // not registered again.
                    for (int k = neighbourCount; k < mesh.Neighbours.Count; k++)
                    {
                        mesh.Neighbours.GetRef(k).Pointer.GetRef().AddCachedNeighbour(ref mesh, ref context);
                    }
                }
            }
            /// <summary>
            /// Attaches landmarks from cells just outside the chunk to nodes on the chunk faces. It
            /// checks the side columns at the node's level and one above, the four horizontal
            /// neighbours one level above the top layer, and the cell directly below the bottom
            /// layer.
            /// </summary>
            private static void AddSideLandmarks(ref NativeContext context)
            {
                for (int i = 0; i < context.resultNavMeshes.Count; i++)
                {
                    ref NavMesh mesh = ref context.resultNavMeshes.GetRef(i);
                    for (int j = 0; j < mesh.Nodes.Count; j++)
                    {
                        // j is passed by reference, so GetKeyAtIndex can move the loop position.
                        // The key is the node's chunk-local index, turned back into a position.
                        Vector3Byte localPos = new Vector3Byte(mesh.Nodes.GetKeyAtIndex(ref j));
                        if (localPos.x == 0)
                        {
                            TrySideOffset(ref context, ref mesh, -1, localPos.y, localPos.z, localPos);
                            TrySideOffset(ref context, ref mesh, -1, localPos.y + 1, localPos.z, localPos);
                        }
                        else if (localPos.x == 15)
                        {
                            TrySideOffset(ref context, ref mesh, 16, localPos.y, localPos.z, localPos);
                            TrySideOffset(ref context, ref mesh, 16, localPos.y + 1, localPos.z, localPos);
                        }
                        if (localPos.z == 0)
                        {
                            TrySideOffset(ref context, ref mesh, localPos.x, localPos.y, -1, localPos);
                            TrySideOffset(ref context, ref mesh, localPos.x, localPos.y + 1, -1, localPos);
                        }
                        else if (localPos.z == 15)
                        {
                            TrySideOffset(ref context, ref mesh, localPos.x, localPos.y, 16, localPos);
                            TrySideOffset(ref context, ref mesh, localPos.x, localPos.y + 1, 16, localPos);
                        }
                        // From the top layer, only the horizontal neighbours still inside the
                        // chunk in x and z are checked at y = 16. Cells that are outside in x or z
                        // as well are not sampled here.
                        if (localPos.y == 15)
                        {
                            if (localPos.x != 0)
                            {
                                TryUpOffset(ref context, ref mesh, localPos.x - 1, 16, localPos.z, localPos);
                            }
                            if (localPos.x != 15)
                            {
                                TryUpOffset(ref context, ref mesh, localPos.x + 1, 16, localPos.z, localPos);
                            }
                            if (localPos.z != 15)
                            {
                                TryUpOffset(ref context, ref mesh, localPos.x, 16, localPos.z + 1, localPos);
                            }
                            if (localPos.z != 0)
                            {
                                TryUpOffset(ref context, ref mesh, localPos.x, 16, localPos.z - 1, localPos);
                            }
                        }
                        else if (localPos.y == 0)
                        {
                            TryDownOffset(ref context, ref mesh, localPos.x, -1, localPos.z, localPos);
                        }
                    }
                }
            }
            /// <summary>
            /// Adds a landmark in a side column when the landmark allows neighbour access at the
            /// node's own level, or low-neighbour access one level above it. The y parameter tells
            /// which of the two offsets is being tested.
            /// </summary>
            private static void TrySideOffset(ref NativeContext context, ref NavMesh mesh, int x, int y, int z, Vector3Byte localPos)
            {
                int3 worldPosition = context.MainPosition + new int3(x, y, z);
                if (context.TrySampleIsLandmarkWorld(worldPosition, out var landmark) && ((landmark.AllowsNeighbourAccess && y == localPos.y) || (landmark.AllowsLowNeighbourAccess && y == localPos.y + 1)))
                {
                    if (!mesh.Landmarks.IsAllocated)
                    {
                        // The landmark list is created lazily with room for four entries, so
                        // meshes without landmarks never allocate it.
                        mesh.Landmarks = new UnsafeNativeList<LandmarkConnection, UnsafePersistentAllocator>(4);
                    }
                    // The landmark's position is stored relative to the chunk origin, so
                    // components of -1 or 16 mark cells in neighbouring chunks.
                    mesh.Landmarks.Add(new LandmarkConnection(localPos, new Vector3Byte(worldPosition - context.MainPosition), landmark));
                }
            }
            /// <summary>
            /// A landmark directly under a bottom-layer node counts only if it allows top access,
            /// meaning the node stands on it.
            /// </summary>
            private static void TryDownOffset(ref NativeContext context, ref NavMesh mesh, int x, int y, int z, Vector3Byte localPos)
            {
                int3 worldPosition = context.MainPosition + new int3(x, y, z);
                if (context.TrySampleIsLandmarkWorld(worldPosition, out var landmark) && landmark.AllowsTopAccess)
                {
                    if (!mesh.Landmarks.IsAllocated)
                    {
                        mesh.Landmarks = new UnsafeNativeList<LandmarkConnection, UnsafePersistentAllocator>(4);
                    }
                    mesh.Landmarks.Add(new LandmarkConnection(localPos, new Vector3Byte(worldPosition - context.MainPosition), landmark));
                }
            }
            /// <summary>
            /// A landmark one level above the top layer, in a horizontally adjacent column, counts
            /// when it allows low-neighbour access. This is the same relation TrySideOffset tests
            /// at y + 1.
            /// </summary>
            private static void TryUpOffset(ref NativeContext context, ref NavMesh mesh, int x, int y, int z, Vector3Byte localPos)
            {
                int3 worldPosition = context.MainPosition + new int3(x, y, z);
                if (context.TrySampleIsLandmarkWorld(worldPosition, out var landmark) && landmark.AllowsLowNeighbourAccess)
                {
                    if (!mesh.Landmarks.IsAllocated)
                    {
                        mesh.Landmarks = new UnsafeNativeList<LandmarkConnection, UnsafePersistentAllocator>(4);
                    }
                    mesh.Landmarks.Add(new LandmarkConnection(localPos, new Vector3Byte(worldPosition - context.MainPosition), landmark));
                }
            }
            /// <summary>
            /// Links each landmark of the main chunk to the meshes holding a cell it can be reached
            /// from: its own cell for self access, the cell above for top access, the four
            /// horizontal neighbours for neighbour access, and those neighbours one level lower for
            /// low-neighbour access.
            /// </summary>
            private unsafe static void AddMainLandmarks(ref NativeContext context, ref PathingImpactChunk mainChunk)
            {
                // At most 1 + 4 + 4 = 9 candidate cells: one above, four level neighbours and four
                // lower neighbours.
                ushort* candidates = stackalloc ushort[9];
                for (int i = 0; i < mainChunk.Landmarks.Count; i++)
                {
                    ref LandmarkLocation landmark = ref mainChunk.Landmarks.GetRef(i);
                    ref LandmarkType type = ref landmark.Type;
                    // With self access only the first mesh containing the landmark's own cell gets
                    // the link, and none of the other access kinds are checked.
                    if (type.AllowsSelfAccess)
                    {
                        for (int j = 0; j < context.resultNavMeshes.Count; j++)
                        {
                            ref NavMesh mesh = ref context.resultNavMeshes.GetRef(j);
                            if (mesh.ContainsChunkLocal(landmark.ChunkLocalIndex))
                            {
                                if (!mesh.Landmarks.IsAllocated)
                                {
                                    mesh.Landmarks = new UnsafeNativeList<LandmarkConnection, UnsafePersistentAllocator>(4);
                                }
                                LandmarkConnection connection = new LandmarkConnection(landmark);
                                mesh.Landmarks.Add(ref connection);
                                break;
                            }
                        }
                        continue;
                    }
                    int count = 0;
                    Vector3Byte local = new Vector3Byte(landmark.ChunkLocalIndex);
                    // Each candidate is added only when it stays inside the chunk, so near a face
                    // fewer than nine may be gathered.
                    if (type.AllowsTopAccess && local.y < 15)
                    {
                        candidates[count++] = (ushort)local.Add(0, 1, 0).Index;
                    }
                    if (type.AllowsNeighbourAccess)
                    {
                        if (local.x > 0)
                        {
                            candidates[count++] = (ushort)local.Add(-1, 0, 0).Index;
                        }
                        if (local.x < 15)
                        {
                            candidates[count++] = (ushort)local.Add(1, 0, 0).Index;
                        }
                        if (local.z > 0)
                        {
                            candidates[count++] = (ushort)local.Add(0, 0, -1).Index;
                        }
                        if (local.z < 15)
                        {
                            candidates[count++] = (ushort)local.Add(0, 0, 1).Index;
                        }
                    }
                    if (type.AllowsLowNeighbourAccess && local.y > 0)
                    {
                        if (local.x > 0)
                        {
                            candidates[count++] = (ushort)local.Add(-1, -1, 0).Index;
                        }
                        if (local.x < 15)
                        {
                            candidates[count++] = (ushort)local.Add(1, -1, 0).Index;
                        }
                        if (local.z > 0)
                        {
                            candidates[count++] = (ushort)local.Add(0, -1, -1).Index;
                        }
                        if (local.z < 15)
                        {
                            candidates[count++] = (ushort)local.Add(0, -1, 1).Index;
                        }
                    }
                    // No reachable cell in the chunk means this landmark gets no link here.
                    if (count == 0)
                    {
                        continue;
                    }
                    // Unlike self access, every mesh gets one link per candidate cell it contains,
                    // so a landmark can be linked from several meshes and several times to one
                    // mesh.
                    for (int k = 0; k < context.resultNavMeshes.Count; k++)
                    {
                        ref NavMesh mesh = ref context.resultNavMeshes.GetRef(k);
                        for (int c = 0; c < count; c++)
                        {
                            ushort localIndex = candidates[c];
                            if (mesh.ContainsChunkLocal(localIndex))
                            {
                                if (!mesh.Landmarks.IsAllocated)
                                {
                                    mesh.Landmarks = new UnsafeNativeList<LandmarkConnection, UnsafePersistentAllocator>(4);
                                }
                                LandmarkConnection connection = new LandmarkConnection(landmark, new Vector3Byte(localIndex));
                                mesh.Landmarks.Add(ref connection);
                            }
                        }
                    }
                }
            }
        }
    }
}
