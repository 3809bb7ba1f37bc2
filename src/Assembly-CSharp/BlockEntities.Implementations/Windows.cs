/*
 * Reshapes blocks of configured window types so that neighbouring ones in one vertical plane join
 * into rectangles, each block swapped for the variant that fits which of its four sides continue
 * inside the same rectangle. The constructor turns every item type with a "window_smart" behaviour
 * into four orientation configs and merges them into one WindowSmartConfig per group and Right
 * direction, whose parallel arrays hold one type per merged item per shape. OnChangedWithType
 * finds the config that a placed or removed type belongs to and calls MergeWindowsAround or
 * CheckRemoval. MergeWindowsAround searches the largest allowed rectangle with Area, rewrites its
 * blocks through GetWindowType and ServerManager.TryChangeBlock, then recurses into window blocks
 * touching changed cells. A usedBlocks set shared down one call chain keeps each block in at most
 * one rectangle, and a shared worldCache holds block reads and successful writes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BlockEntities.Implementations
{
    /// <summary>
    /// Block entity handler whose TypesToRegister lists every type from every config and whose
    /// OnChangedWithType reacts to a block change given the old and new type.
    /// </summary>
    [BlockEntityAutoLoader]
    public class Windows : IMultiBlockEntityMapping, IEntityManager, IChangedWithType
    {
        /// <summary>
        /// Holds one entry per distinct Group and Right pair, filled by the constructor through
        /// MergeAddConfig; OnChangedWithType scans it by index.
        /// </summary>
        public StructList<WindowSmartConfig> Configs;
        public IEnumerable<ItemTypes.ItemType> TypesToRegister
        {
            get
            {
                // Only the first Count slots of the backing array hold configs, so Take trims
                // spare capacity before flattening; Distinct drops a type that shows up in several
                // shapes or several configs.
                return Configs.GetArrayUnsafe().Take(Configs.Count).SelectMany(config => config.ConcatTypes).Distinct();
            }
        }

        /// <summary>
        /// Scans every registered item type once and builds Configs from those whose behaviour list
        /// has a "window_smart" entry.
        /// </summary>
        public Windows()
        {
            Configs = new StructList<WindowSmartConfig>(1);
            foreach (var itemType in ItemTypes._TypeByUShort.Values)
            {
                if (itemType.HasBehaviour("window_smart", out JObject behaviour))
                {
                    // ToConfig yields four orientations for one item type, and each is merged on
                    // its own, so one item type adds a variant to four different configs.
                    foreach (var cfgParsed in behaviour.ToObject<WindowSmartConfigJSON>().ToConfig())
                    {
                        MergeAddConfig(cfgParsed);
                    }
                }
            }
        }
        /// <summary>
        /// Appends cfg as a new variant to the config with the same Group and Right, or starts a
        /// new config when none exists. Example: two item types sharing one group give four configs
        /// (one per Right), each holding arrays of length 2. The variant index a block gets later
        /// is its position in this merge order.
        /// </summary>
        public void MergeAddConfig(WindowSmartConfigParsed cfg)
        {
            for (int i = 0; i < Configs.Count; i++)
            {
                ref var reference = ref Configs.GetAt(i);
                // Group strings compare by value; the same group with a different Right stays
                // separate, so each orientation keeps its own arrays.
                if (reference.Group == cfg.Group && reference.Right == cfg.Right)
                {
                    reference.Add(cfg);
                    return;
                }
            }
            Configs.Add(new WindowSmartConfig(cfg));
        }
        /// <summary>
        /// Finds the largest allowed rectangle of entry's window blocks that contains
        /// updatePosition, rewrites each of its blocks to the shape matching its place in the
        /// rectangle, then re-merges around window blocks bordering the rectangle next to a changed
        /// cell. All offsets are counted along entry.Right and world up from updatePosition.
        /// usedBlocks and worldCache are shared with recursive calls and with the caller, so blocks
        /// placed in one rectangle are never claimed by another in the same chain.
        /// </summary>
        public static void MergeWindowsAround(WindowSmartConfig entry, Vector3Int updatePosition, BlockChangeRequestOrigin origin, HashSet<Vector3Int> usedBlocks, Dictionary<Vector3Int, ItemTypes.ItemType> worldCache)
        {
            // Relative (right, up) offsets of blocks whose type actually changed; changesAt uses
            // them to decide which neighbours to re-merge.
            var changes = new HashSet<Vector2Int>();
            // Depth-first search over rectangles grown one row or column at a time from the start
            // block, keeping the largest one within the size limits.
            Area maxArea(Vector3Int pos)
            {
                var queue = new StructList<Area>(10);
                // Starts as the 1x1 area of the start block itself; expansion checks only the
                // added rows and columns, never this cell.
                var result = new Area
                {
                    RightStartInclusive = 0,
                    RightEndExclusive = 1,
                    UpStartInclusive = 0,
                    UpEndExclusive = 1
                };
                int maxSize = result.Size;
                if (result.TryExpandDown(entry, pos, usedBlocks, worldCache, out var newArea))
                    queue.Add(newArea);
                if (result.TryExpandLeft(entry, pos, usedBlocks, worldCache, out newArea))
                    queue.Add(newArea);
                if (result.TryExpandRight(entry, pos, usedBlocks, worldCache, out newArea))
                    queue.Add(newArea);
                if (result.TryExpandUp(entry, pos, usedBlocks, worldCache, out newArea))
                    queue.Add(newArea);
                // RemoveLast makes the list a stack; the same rectangle can be reached through
                // different growth orders, and the size limits below are what bound the search.
                while (queue.Count > 0)
                {
                    var current = queue.RemoveLast();
                    int currentSize = current.Size;
                    // A candidate over 30 blocks, or longer than 10 along either axis, is neither
                    // recorded nor grown. Example: 10x3 is 30 and passes, 11x1 fails on length,
                    // 6x6 is 36 and fails on size.
                    if (currentSize <= 30 && current.MaxDimensionSize <= 10)
                    {
                        // Only a strictly larger area replaces the result, so among equal sizes
                        // the first one popped wins.
                        if (currentSize > maxSize)
                        {
                            maxSize = currentSize;
                            result = current;
                        }
                        if (current.TryExpandDown(entry, pos, usedBlocks, worldCache, out newArea))
                            queue.Add(newArea);
                        if (current.TryExpandLeft(entry, pos, usedBlocks, worldCache, out newArea))
                            queue.Add(newArea);
                        if (current.TryExpandRight(entry, pos, usedBlocks, worldCache, out newArea))
                            queue.Add(newArea);
                        if (current.TryExpandUp(entry, pos, usedBlocks, worldCache, out newArea))
                            queue.Add(newArea);
                    }
                }
                return result;
            }
            var bestArea = maxArea(updatePosition);
            // Reports whether the block at the relative offset is one of entry's window types,
            // with its shape code and variant index; a position World.TryGetTypeAt cannot read
            // yields false with both outputs -1. Reads are stored in worldCache for later calls.
            bool changed(int offsetRight, int offsetUp, out int windowShapeIndex, out int windowTypeIndex)
            {
                // Example: Right (1,0,0), offsets (2,1) from (5,10,5) give (7,11,5).
                var pos = updatePosition + entry.Right * offsetRight + new Vector3Int(0, offsetUp, 0);
                if (!worldCache.TryGetValue(pos, out var typeOld))
                {
                    if (World.TryGetTypeAt(pos, out typeOld))
                        worldCache[pos] = typeOld;
                    else
                    {
                        windowShapeIndex = -1;
                        windowTypeIndex = -1;
                        return false;
                    }
                }
                return entry.MatchesType(typeOld, out windowShapeIndex, out windowTypeIndex);
            }
            // Sets the block at the relative offset to typeNew and reports whether the world
            // changed; an unreadable position or an identical type reports false without sending a
            // request.
            void changeTypeAt(int offsetRight, int offsetUp, ItemTypes.ItemType typeNew, out bool changed)
            {
                var pos = updatePosition + entry.Right * offsetRight + new Vector3Int(0, offsetUp, 0);
                if (!worldCache.TryGetValue(pos, out var typeOld))
                {
                    if (World.TryGetTypeAt(pos, out typeOld))
                        worldCache[pos] = typeOld;
                    else
                    {
                        changed = false;
                        return;
                    }
                }
                if (typeOld == typeNew)
                {
                    changed = false;
                    return;
                }
                // The expected old type is passed along; worldCache is updated only on Success, so
                // a failed change leaves the cached old type for later reads.
                if (ServerManager.TryChangeBlock(pos, typeOld, typeNew, origin, ESetBlockFlags.Default) == EServerChangeBlockResult.Success)
                {
                    changed = true;
                    worldCache[pos] = typeNew;
                }
                else
                {
                    changed = false;
                }
            }

            // Rewrites every cell of the chosen rectangle, including cells that already have the
            // right shape (those are skipped by changeTypeAt).
            for (int i = bestArea.RightStartInclusive; i < bestArea.RightEndExclusive; i++)
            {
                for (int j = bestArea.UpStartInclusive; j < bestArea.UpEndExclusive; j++)
                {
                    var pos = updatePosition + entry.Right * i + new Vector3Int(0, j, 0);
                    // Marked first so that expansions in later recursive calls cannot pull this
                    // block into another rectangle.
                    usedBlocks.Add(pos);
                    // Each flag is true when the rectangle continues on that side. Example: Right
                    // 0..3, Up 0..2, cell (1,0) has up, right and left true and down false, which
                    // GetWindowType maps to typewindowthreegapup.
                    bool gapUp = j + 1 < bestArea.UpEndExclusive;
                    bool gapRight = i + 1 < bestArea.RightEndExclusive;
                    bool gapLeft = i > bestArea.RightStartInclusive;
                    bool gapDown = j > bestArea.UpStartInclusive;
                    // Only the variant index of the current block is used, so a block keeps its
                    // variant and only its shape changes.
                    changed(i, j, out _, out int besttype);


                    var newType = GetWindowType(entry, besttype, gapUp, gapRight, gapLeft, gapDown);
                    changeTypeAt(i, j, newType, out var didChange);
                    if (didChange)
                        changes.Add(new Vector2Int(i, j));
                }
            }
            // Relative offsets just outside the rectangle that hold window blocks of this config.
            var queue = new HashSet<Vector2Int>(10);
            // The rows below and above run one past each side, so the four diagonal corners are
            // included; the column loop below covers only the rows inside the rectangle.
            for (int i = bestArea.RightStartInclusive - 1; i <= bestArea.RightEndExclusive; i++)
            {
                if (changed(i, bestArea.UpStartInclusive - 1, out _, out _))
                    queue.Add(new Vector2Int(i, bestArea.UpStartInclusive - 1));
                if (changed(i, bestArea.UpEndExclusive, out _, out _))
                    queue.Add(new Vector2Int(i, bestArea.UpEndExclusive));
            }
            for (int j = bestArea.UpStartInclusive; j < bestArea.UpEndExclusive; j++)
            {
                if (changed(bestArea.RightStartInclusive - 1, j, out _, out _))
                    queue.Add(new Vector2Int(bestArea.RightStartInclusive - 1, j));
                if (changed(bestArea.RightEndExclusive, j, out _, out _))
                    queue.Add(new Vector2Int(bestArea.RightEndExclusive, j));
            }
            // True when pos or any of its eight surrounding cells had its type changed in this
            // call.
            bool changesAt(Vector2Int pos)
            {
                return changes.Contains(pos) ||
                    changes.Contains(pos.Add(0, 1)) || changes.Contains(pos.Add(0, -1)) || changes.Contains(pos.Add(1, 0)) || changes.Contains(pos.Add(-1, 0)) ||
                    changes.Contains(pos.Add(-1, -1)) || changes.Contains(pos.Add(1, 1)) || changes.Contains(pos.Add(-1, 1)) || changes.Contains(pos.Add(1, -1));
            }
            // A neighbour with no changed cell around it is left as is; one touching a changed
            // cell, even diagonally, and not yet placed in a rectangle starts a new merge with
            // itself as origin, sharing usedBlocks and worldCache.
            foreach (var uWindow in queue)
            {
                if (changesAt(uWindow))
                {
                    // Converts back to a world position; the recursive call measures its own
                    // offsets from here.
                    var pos = updatePosition + entry.Right * uWindow.x + new Vector3Int(0, uWindow.y, 0);
                    if (!usedBlocks.Contains(pos))
                        MergeWindowsAround(entry, pos, origin, usedBlocks, worldCache);
                }
            }
        }
        /// <summary>
        /// Maps the four side flags to one of sixteen shape arrays and picks the entry at
        /// windowTypeIndex, which must be a valid variant index; all arrays of one config have the
        /// same length. A flag set means the rectangle continues on that side: all four give
        /// typewindowfourgap for an inner cell, none gives typefull for a lone block, only up and
        /// down give typewindowtwogap180, only left and right give typewindowtwogap180horizontal.
        /// </summary>
        public static ItemTypes.ItemType GetWindowType(WindowSmartConfig entry, int windowTypeIndex, bool gapUp, bool gapRight, bool gapLeft, bool gapDown)
        {
            if (gapUp)
            {
                if (gapRight)
                {
                    if (gapLeft)
                    {
                        return gapDown ? entry.typewindowfourgap[windowTypeIndex] : entry.typewindowthreegapup[windowTypeIndex];
                    }
                    else
                    {
                        return gapDown ? entry.typewindowthreegapright[windowTypeIndex] : entry.typewindowtwogap90upright[windowTypeIndex];
                    }
                }
                else
                {
                    if (gapLeft)
                    {
                        return gapDown ? entry.typewindowthreegapleft[windowTypeIndex] : entry.typewindowtwogap90upleft[windowTypeIndex];
                    }
                    else
                    {
                        return gapDown ? entry.typewindowtwogap180[windowTypeIndex] : entry.typewindowonegapup[windowTypeIndex];
                    }
                }
            }
            else
            {
                if (gapRight)
                {
                    if (gapLeft)
                    {
                        return gapDown ? entry.typewindowthreegapdown[windowTypeIndex] : entry.typewindowtwogap180horizontal[windowTypeIndex];
                    }
                    else
                    {
                        return gapDown ? entry.typewindowtwogap90downright[windowTypeIndex] : entry.typewindowonegapright[windowTypeIndex];
                    }
                }
                else
                {
                    if (gapLeft)
                    {
                        return gapDown ? entry.typewindowtwogap90downleft[windowTypeIndex] : entry.typewindowonegapleft[windowTypeIndex];
                    }
                    else
                    {
                        return gapDown ? entry.typewindowonegapdown[windowTypeIndex] : entry.typefull[windowTypeIndex];
                    }
                }
            }
        }
        /// <summary>
        /// Rectangle in relative coordinates: half-open ranges along entry.Right and world up from
        /// the start position, so (0,1,0,1) is the start block alone and starts can go negative.
        /// </summary>
        private struct Area
        {
            public int RightStartInclusive;
            public int RightEndExclusive;
            public int UpStartInclusive;
            public int UpEndExclusive;
            /// <summary>
            /// Width times height. Example: Right -1..2 and Up 0..2 give 3 * 2 = 6.
            /// </summary>
            public int Size
            {
                get
                {
                    return (RightEndExclusive - RightStartInclusive) * (UpEndExclusive - UpStartInclusive);
                }
            }
            /// <summary>
            /// Longer side of the rectangle; maxArea caps it at 10.
            /// </summary>
            public int MaxDimensionSize { get => Math.Max(RightEndExclusive - RightStartInclusive, UpEndExclusive - UpStartInclusive); }
            /// <summary>
            /// Tests the row just above the rectangle across its full width. newArea is a copy of
            /// this struct, so this stays unchanged; the row fails on a block already used, a
            /// position that cannot be read, or a block matching none of entry's shapes and
            /// variants. Successful reads are added to worldCache.
            /// </summary>
            public bool TryExpandUp(WindowSmartConfig entry, Vector3Int updatePosition, HashSet<Vector3Int> usedBlocks, Dictionary<Vector3Int, ItemTypes.ItemType> worldCache, out Area newArea)
            {
                newArea = this;
                for (int i = RightStartInclusive; i < RightEndExclusive; i++)
                {
                    var pos = updatePosition + entry.Right * i + new Vector3Int(0, UpEndExclusive, 0);
                    if (usedBlocks.Contains(pos))
                        return false;
                    if (!worldCache.TryGetValue(pos, out var typeNew))
                    {
                        if (World.TryGetTypeAt(pos, out typeNew))
                            worldCache[pos] = typeNew;
                        else
                            return false;
                    }
                    if (!entry.MatchesType(typeNew, out _, out _))
                        return false;
                }
                newArea.UpEndExclusive++;
                return true;
            }
            /// <summary>
            /// Same test as TryExpandUp for the row at UpStartInclusive - 1, lowering the start by
            /// one on success.
            /// </summary>
            public bool TryExpandDown(WindowSmartConfig entry, Vector3Int updatePosition, HashSet<Vector3Int> usedBlocks, Dictionary<Vector3Int, ItemTypes.ItemType> worldCache, out Area newArea)
            {
                newArea = this;
                for (int i = RightStartInclusive; i < RightEndExclusive; i++)
                {
                    var pos = updatePosition + entry.Right * i + new Vector3Int(0, UpStartInclusive - 1, 0);
                    if (usedBlocks.Contains(pos))
                        return false;
                    if (!worldCache.TryGetValue(pos, out var typeNew))
                    {
                        if (World.TryGetTypeAt(pos, out typeNew))
                            worldCache[pos] = typeNew;
                        else
                            return false;
                    }
                    if (!entry.MatchesType(typeNew, out _, out _))
                        return false;
                }
                newArea.UpStartInclusive--;
                return true;
            }
            /// <summary>
            /// Same test for the column at RightEndExclusive, checked over every row of the
            /// rectangle; on success the right end grows by one.
            /// </summary>
            public bool TryExpandRight(WindowSmartConfig entry, Vector3Int updatePosition, HashSet<Vector3Int> usedBlocks, Dictionary<Vector3Int, ItemTypes.ItemType> worldCache, out Area newArea)
            {
                newArea = this;
                for (int i = UpStartInclusive; i < UpEndExclusive; i++)
                {
                    var pos = updatePosition + entry.Right * RightEndExclusive + new Vector3Int(0, i, 0);
                    if (usedBlocks.Contains(pos))
                        return false;
                    if (!worldCache.TryGetValue(pos, out var typeNew))
                    {
                        if (World.TryGetTypeAt(pos, out typeNew))
                            worldCache[pos] = typeNew;
                        else
                            return false;
                    }
                    if (!entry.MatchesType(typeNew, out _, out _))
                        return false;
                }
                newArea.RightEndExclusive++;
                return true;
            }
            /// <summary>
            /// Same test for the column at RightStartInclusive - 1, which makes the start negative
            /// when growing left from the origin.
            /// </summary>
            public bool TryExpandLeft(WindowSmartConfig entry, Vector3Int updatePosition, HashSet<Vector3Int> usedBlocks, Dictionary<Vector3Int, ItemTypes.ItemType> worldCache, out Area newArea)
            {
                newArea = this;
                for (int i = UpStartInclusive; i < UpEndExclusive; i++)
                {
                    var pos = updatePosition + entry.Right * (RightStartInclusive - 1) + new Vector3Int(0, i, 0);
                    if (usedBlocks.Contains(pos))
                        return false;
                    if (!worldCache.TryGetValue(pos, out var typeNew))
                    {
                        if (World.TryGetTypeAt(pos, out typeNew))
                            worldCache[pos] = typeNew;
                        else
                            return false;
                    }
                    if (!entry.MatchesType(typeNew, out _, out _))
                        return false;
                }
                newArea.RightStartInclusive--;
                return true;
            }
        }
        /// <summary>
        /// After a window block at updatePosition was replaced by something else, re-merges each of
        /// its four direct neighbours in the plane (up, down, along Right and against it) that is
        /// still a window of this config, so the remaining pieces get shapes that fit.
        /// </summary>
        public static void CheckRemoval(WindowSmartConfig entry, Vector3Int updatePosition, BlockChangeRequestOrigin origin)
        {
            // Fresh per removal but shared by all four merges, so a neighbour absorbed by an
            // earlier merge is skipped below.
            var usedBlocks = new HashSet<Vector3Int>();
            var worldCache = new Dictionary<Vector3Int, ItemTypes.ItemType>();
            // Same window test as in MergeWindowsAround, reading through the local worldCache; an
            // unreadable position counts as no window.
            bool GetWindowAt(int offsetRight, int offsetUp)
            {
                var pos = updatePosition + entry.Right * offsetRight + new Vector3Int(0, offsetUp, 0);
                if (!worldCache.TryGetValue(pos, out var windowType))
                {
                    if (World.TryGetTypeAt(pos, out windowType))
                    {
                        worldCache[pos] = windowType;
                    }
                    else
                    {
                        return false;
                    }
                }
                return entry.MatchesType(windowType, out _, out _);
            }
            // Block directly above; the Right term adds nothing.
            var newTryMergePosition = updatePosition + entry.Right * 0 + new Vector3Int(0, 1, 0);
            if (!usedBlocks.Contains(newTryMergePosition) && GetWindowAt(0, 1))
                MergeWindowsAround(entry, newTryMergePosition, origin, usedBlocks, worldCache);
            newTryMergePosition = updatePosition + entry.Right * 0 + new Vector3Int(0, -1, 0);
            if (!usedBlocks.Contains(newTryMergePosition) && GetWindowAt(0, -1))
                MergeWindowsAround(entry, newTryMergePosition, origin, usedBlocks, worldCache);
            // Neighbour one step along entry.Right; the next one is one step against it.
            newTryMergePosition = updatePosition + entry.Right * 1;
            if (!usedBlocks.Contains(newTryMergePosition) && GetWindowAt(1, 0))
                MergeWindowsAround(entry, newTryMergePosition, origin, usedBlocks, worldCache);
            newTryMergePosition = updatePosition + entry.Right * -1;
            if (!usedBlocks.Contains(newTryMergePosition) && GetWindowAt(-1, 0))
                MergeWindowsAround(entry, newTryMergePosition, origin, usedBlocks, worldCache);
        }
        /// <summary>
        /// Routes a block change to merging or removal handling. Each config is scanned and the
        /// last index whose types include the old or new type is kept for each, so a type found in
        /// several configs uses the later one.
        /// </summary>
        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            int concernsOld = -1;
            int concernsNew = -1;
            for (int i = 0; i < Configs.Count; i++)
            {
                ref var config = ref Configs.GetAt(i);
                if (config.MatchesType(typeOld, out _, out _))
                    concernsOld = i;
                if (config.MatchesType(typeNew, out _, out _))
                    concernsNew = i;
            }
            // A change from one window type to another starts no merge here, which includes the
            // shape rewrites made by MergeWindowsAround if those are reported through this
            // handler.
            if (concernsNew >= 0)
            {
                if (concernsOld >= 0)
                    return;
                // Each placement starts with empty usedBlocks and worldCache.
                MergeWindowsAround(Configs[concernsNew], blockPosition, requestOrigin, new HashSet<Vector3Int>(), new Dictionary<Vector3Int, ItemTypes.ItemType>());
                return;
            }
            // A window type replaced by a non-window one leads to re-merging its neighbours.
            if (concernsOld >= 0)
                CheckRemoval(Configs[concernsOld], blockPosition, requestOrigin);
        }
        /// <summary>
        /// Filled by Newtonsoft from the "window_smart" behaviour object, matched to these fields
        /// by name; each string names the item type used for one shape.
        /// </summary>
        public class WindowSmartConfigJSON
        {
            public string group;
            public string typefull;
            public string typewindowonegapleft;
            public string typewindowonegapright;
            public string typewindowonegapdown;
            public string typewindowonegapup;
            public string typewindowtwogap180;
            public string typewindowtwogap180horizontal;
            public string typewindowtwogap90downright;
            public string typewindowtwogap90upright;
            public string typewindowtwogap90downleft;
            public string typewindowtwogap90upleft;
            public string typewindowthreegapright;
            public string typewindowthreegapleft;
            public string typewindowthreegapup;
            public string typewindowthreegapdown;
            public string typewindowfourgap;
            /// <summary>
            /// Iterator yielding four orientations, each pairing a Right direction with one
            /// rotation of every named type; the lookups run only as the result is enumerated. Each
            /// name is resolved with ItemTypes.GetType, and the value in its rotation property is
            /// resolved again to get the rotated type.
            /// </summary>
            public IEnumerable<WindowSmartConfigParsed> ToConfig()
            {
                // Right (0,0,1) paired with RotatedXPlus for all sixteen shapes.
                yield return new WindowSmartConfigParsed
                {
                    Group = group,
                    Right = new Vector3Int(0, 0, 1),
                    typefull = ItemTypes.GetType(ItemTypes.GetType(this.typefull).RotatedXPlus),
                    typewindowonegapleft = ItemTypes.GetType(ItemTypes.GetType(this.typewindowonegapleft).RotatedXPlus),
                    typewindowonegapright = ItemTypes.GetType(ItemTypes.GetType(this.typewindowonegapright).RotatedXPlus),
                    typewindowonegapdown = ItemTypes.GetType(ItemTypes.GetType(this.typewindowonegapdown).RotatedXPlus),
                    typewindowonegapup = ItemTypes.GetType(ItemTypes.GetType(this.typewindowonegapup).RotatedXPlus),
                    typewindowtwogap180 = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap180).RotatedXPlus),
                    typewindowtwogap180horizontal = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap180horizontal).RotatedXPlus),
                    typewindowtwogap90downright = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap90downright).RotatedXPlus),
                    typewindowtwogap90upright = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap90upright).RotatedXPlus),
                    typewindowtwogap90downleft = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap90downleft).RotatedXPlus),
                    typewindowtwogap90upleft = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap90upleft).RotatedXPlus),
                    typewindowthreegapright = ItemTypes.GetType(ItemTypes.GetType(this.typewindowthreegapright).RotatedXPlus),
                    typewindowthreegapleft = ItemTypes.GetType(ItemTypes.GetType(this.typewindowthreegapleft).RotatedXPlus),
                    typewindowthreegapup = ItemTypes.GetType(ItemTypes.GetType(this.typewindowthreegapup).RotatedXPlus),
                    typewindowthreegapdown = ItemTypes.GetType(ItemTypes.GetType(this.typewindowthreegapdown).RotatedXPlus),
                    typewindowfourgap = ItemTypes.GetType(ItemTypes.GetType(this.typewindowfourgap).RotatedXPlus),
                };
                // Right (0,0,-1) paired with RotatedXMinus.
                yield return new WindowSmartConfigParsed
                {
                    Group = group,
                    Right = new Vector3Int(0, 0, -1),
                    typefull = ItemTypes.GetType(ItemTypes.GetType(this.typefull).RotatedXMinus),
                    typewindowonegapleft = ItemTypes.GetType(ItemTypes.GetType(this.typewindowonegapleft).RotatedXMinus),
                    typewindowonegapright = ItemTypes.GetType(ItemTypes.GetType(this.typewindowonegapright).RotatedXMinus),
                    typewindowonegapdown = ItemTypes.GetType(ItemTypes.GetType(this.typewindowonegapdown).RotatedXMinus),
                    typewindowonegapup = ItemTypes.GetType(ItemTypes.GetType(this.typewindowonegapup).RotatedXMinus),
                    typewindowtwogap180 = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap180).RotatedXMinus),
                    typewindowtwogap180horizontal = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap180horizontal).RotatedXMinus),
                    typewindowtwogap90downright = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap90downright).RotatedXMinus),
                    typewindowtwogap90upright = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap90upright).RotatedXMinus),
                    typewindowtwogap90downleft = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap90downleft).RotatedXMinus),
                    typewindowtwogap90upleft = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap90upleft).RotatedXMinus),
                    typewindowthreegapright = ItemTypes.GetType(ItemTypes.GetType(this.typewindowthreegapright).RotatedXMinus),
                    typewindowthreegapleft = ItemTypes.GetType(ItemTypes.GetType(this.typewindowthreegapleft).RotatedXMinus),
                    typewindowthreegapup = ItemTypes.GetType(ItemTypes.GetType(this.typewindowthreegapup).RotatedXMinus),
                    typewindowthreegapdown = ItemTypes.GetType(ItemTypes.GetType(this.typewindowthreegapdown).RotatedXMinus),
                    typewindowfourgap = ItemTypes.GetType(ItemTypes.GetType(this.typewindowfourgap).RotatedXMinus),
                };
                // Right (-1,0,0) paired with RotatedZPlus.
                yield return new WindowSmartConfigParsed
                {
                    Group = group,
                    Right = new Vector3Int(-1, 0, 0),
                    typefull = ItemTypes.GetType(ItemTypes.GetType(this.typefull).RotatedZPlus),
                    typewindowonegapleft = ItemTypes.GetType(ItemTypes.GetType(this.typewindowonegapleft).RotatedZPlus),
                    typewindowonegapright = ItemTypes.GetType(ItemTypes.GetType(this.typewindowonegapright).RotatedZPlus),
                    typewindowonegapdown = ItemTypes.GetType(ItemTypes.GetType(this.typewindowonegapdown).RotatedZPlus),
                    typewindowonegapup = ItemTypes.GetType(ItemTypes.GetType(this.typewindowonegapup).RotatedZPlus),
                    typewindowtwogap180 = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap180).RotatedZPlus),
                    typewindowtwogap180horizontal = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap180horizontal).RotatedZPlus),
                    typewindowtwogap90downright = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap90downright).RotatedZPlus),
                    typewindowtwogap90upright = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap90upright).RotatedZPlus),
                    typewindowtwogap90downleft = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap90downleft).RotatedZPlus),
                    typewindowtwogap90upleft = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap90upleft).RotatedZPlus),
                    typewindowthreegapright = ItemTypes.GetType(ItemTypes.GetType(this.typewindowthreegapright).RotatedZPlus),
                    typewindowthreegapleft = ItemTypes.GetType(ItemTypes.GetType(this.typewindowthreegapleft).RotatedZPlus),
                    typewindowthreegapup = ItemTypes.GetType(ItemTypes.GetType(this.typewindowthreegapup).RotatedZPlus),
                    typewindowthreegapdown = ItemTypes.GetType(ItemTypes.GetType(this.typewindowthreegapdown).RotatedZPlus),
                    typewindowfourgap = ItemTypes.GetType(ItemTypes.GetType(this.typewindowfourgap).RotatedZPlus),
                };
                // Right (1,0,0) paired with RotatedZMinus.
                yield return new WindowSmartConfigParsed
                {
                    Group = group,
                    Right = new Vector3Int(1, 0, 0),
                    typefull = ItemTypes.GetType(ItemTypes.GetType(this.typefull).RotatedZMinus),
                    typewindowonegapleft = ItemTypes.GetType(ItemTypes.GetType(this.typewindowonegapleft).RotatedZMinus),
                    typewindowonegapright = ItemTypes.GetType(ItemTypes.GetType(this.typewindowonegapright).RotatedZMinus),
                    typewindowonegapdown = ItemTypes.GetType(ItemTypes.GetType(this.typewindowonegapdown).RotatedZMinus),
                    typewindowonegapup = ItemTypes.GetType(ItemTypes.GetType(this.typewindowonegapup).RotatedZMinus),
                    typewindowtwogap180 = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap180).RotatedZMinus),
                    typewindowtwogap180horizontal = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap180horizontal).RotatedZMinus),
                    typewindowtwogap90downright = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap90downright).RotatedZMinus),
                    typewindowtwogap90upright = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap90upright).RotatedZMinus),
                    typewindowtwogap90downleft = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap90downleft).RotatedZMinus),
                    typewindowtwogap90upleft = ItemTypes.GetType(ItemTypes.GetType(this.typewindowtwogap90upleft).RotatedZMinus),
                    typewindowthreegapright = ItemTypes.GetType(ItemTypes.GetType(this.typewindowthreegapright).RotatedZMinus),
                    typewindowthreegapleft = ItemTypes.GetType(ItemTypes.GetType(this.typewindowthreegapleft).RotatedZMinus),
                    typewindowthreegapup = ItemTypes.GetType(ItemTypes.GetType(this.typewindowthreegapup).RotatedZMinus),
                    typewindowthreegapdown = ItemTypes.GetType(ItemTypes.GetType(this.typewindowthreegapdown).RotatedZMinus),
                    typewindowfourgap = ItemTypes.GetType(ItemTypes.GetType(this.typewindowfourgap).RotatedZMinus),
                };
            }
        }

        /// <summary>
        /// One orientation of one item type's settings: a group, the Right direction and a single
        /// resolved type per shape.
        /// </summary>
        public class WindowSmartConfigParsed
        {
            public string Group;
            public Vector3Int Right;
            public ItemTypes.ItemType typefull;
            public ItemTypes.ItemType typewindowonegapleft;
            public ItemTypes.ItemType typewindowonegapright;
            public ItemTypes.ItemType typewindowonegapdown;
            public ItemTypes.ItemType typewindowonegapup;
            public ItemTypes.ItemType typewindowtwogap180;
            public ItemTypes.ItemType typewindowtwogap180horizontal;
            public ItemTypes.ItemType typewindowtwogap90downright;
            public ItemTypes.ItemType typewindowtwogap90upright;
            public ItemTypes.ItemType typewindowtwogap90downleft;
            public ItemTypes.ItemType typewindowtwogap90upleft;
            public ItemTypes.ItemType typewindowthreegapright;
            public ItemTypes.ItemType typewindowthreegapleft;
            public ItemTypes.ItemType typewindowthreegapup;
            public ItemTypes.ItemType typewindowthreegapdown;
            public ItemTypes.ItemType typewindowfourgap;
        }
        /// <summary>
        /// All orientation configs sharing one Group and Right, with one array per shape. The
        /// arrays are kept parallel: index k in every array comes from the k-th merged item, so one
        /// variant index picks matching types across all shapes.
        /// </summary>
        public class WindowSmartConfig
        {
            public string Group;
            public Vector3Int Right;
            public ItemTypes.ItemType[] typefull;
            public ItemTypes.ItemType[] typewindowonegapleft;
            public ItemTypes.ItemType[] typewindowonegapright;
            public ItemTypes.ItemType[] typewindowonegapdown;
            public ItemTypes.ItemType[] typewindowonegapup;
            public ItemTypes.ItemType[] typewindowtwogap180;
            public ItemTypes.ItemType[] typewindowtwogap180horizontal;
            public ItemTypes.ItemType[] typewindowtwogap90downright;
            public ItemTypes.ItemType[] typewindowtwogap90upright;
            public ItemTypes.ItemType[] typewindowtwogap90downleft;
            public ItemTypes.ItemType[] typewindowtwogap90upleft;
            public ItemTypes.ItemType[] typewindowthreegapright;
            public ItemTypes.ItemType[] typewindowthreegapleft;
            public ItemTypes.ItemType[] typewindowthreegapup;
            public ItemTypes.ItemType[] typewindowthreegapdown;
            public ItemTypes.ItemType[] typewindowfourgap;
            /// <summary>
            /// Every type of every shape and variant, in shape order; TypesToRegister removes
            /// duplicates.
            /// </summary>
            public IEnumerable<ItemTypes.ItemType> ConcatTypes
            {
                get
                {
                    return typefull.
                        Concat(typewindowonegapleft).
                        Concat(typewindowonegapright).
                        Concat(typewindowonegapdown).
                        Concat(typewindowonegapup).
                        Concat(typewindowtwogap180).
                        Concat(typewindowtwogap180horizontal).
                        Concat(typewindowtwogap90downright).
                        Concat(typewindowtwogap90upright).
                        Concat(typewindowtwogap90downleft).
                        Concat(typewindowtwogap90upleft).
                        Concat(typewindowthreegapright).
                        Concat(typewindowthreegapleft).
                        Concat(typewindowthreegapup).
                        Concat(typewindowthreegapdown).
                        Concat(typewindowfourgap);
                }
            }
            /// <summary>
            /// Starts each shape array with the single type of the first merged config, so every
            /// array has length 1.
            /// </summary>
            public WindowSmartConfig(WindowSmartConfigParsed cfg)
            {
                Group = cfg.Group;
                Right = cfg.Right;
                typefull = new[] { cfg.typefull };
                typewindowonegapleft = new[] { cfg.typewindowonegapleft };
                typewindowonegapright = new[] { cfg.typewindowonegapright };
                typewindowonegapdown = new[] { cfg.typewindowonegapdown };
                typewindowonegapup = new[] { cfg.typewindowonegapup };
                typewindowtwogap180 = new[] { cfg.typewindowtwogap180 };
                typewindowtwogap180horizontal = new[] { cfg.typewindowtwogap180horizontal };
                typewindowtwogap90downright = new[] { cfg.typewindowtwogap90downright };
                typewindowtwogap90upright = new[] { cfg.typewindowtwogap90upright };
                typewindowtwogap90downleft = new[] { cfg.typewindowtwogap90downleft };
                typewindowtwogap90upleft = new[] { cfg.typewindowtwogap90upleft };
                typewindowthreegapright = new[] { cfg.typewindowthreegapright };
                typewindowthreegapleft = new[] { cfg.typewindowthreegapleft };
                typewindowthreegapup = new[] { cfg.typewindowthreegapup };
                typewindowthreegapdown = new[] { cfg.typewindowthreegapdown };
                typewindowfourgap = new[] { cfg.typewindowfourgap };
            }
            /// <summary>
            /// Extends each of the sixteen arrays by one entry from cfg; the constructor, this
            /// method, ConcatTypes and MatchesType must all cover the same fields to keep the
            /// arrays parallel.
            /// </summary>
            public void Add(WindowSmartConfigParsed cfg)
            {
                typefull = typefull.Append(cfg.typefull);
                typewindowonegapleft = typewindowonegapleft.Append(cfg.typewindowonegapleft);
                typewindowonegapright = typewindowonegapright.Append(cfg.typewindowonegapright);
                typewindowonegapdown = typewindowonegapdown.Append(cfg.typewindowonegapdown);
                typewindowonegapup = typewindowonegapup.Append(cfg.typewindowonegapup);
                typewindowtwogap180 = typewindowtwogap180.Append(cfg.typewindowtwogap180);
                typewindowtwogap180horizontal = typewindowtwogap180horizontal.Append(cfg.typewindowtwogap180horizontal);
                typewindowtwogap90downright = typewindowtwogap90downright.Append(cfg.typewindowtwogap90downright);
                typewindowtwogap90upright = typewindowtwogap90upright.Append(cfg.typewindowtwogap90upright);
                typewindowtwogap90downleft = typewindowtwogap90downleft.Append(cfg.typewindowtwogap90downleft);
                typewindowtwogap90upleft = typewindowtwogap90upleft.Append(cfg.typewindowtwogap90upleft);
                typewindowthreegapright = typewindowthreegapright.Append(cfg.typewindowthreegapright);
                typewindowthreegapleft = typewindowthreegapleft.Append(cfg.typewindowthreegapleft);
                typewindowthreegapup = typewindowthreegapup.Append(cfg.typewindowthreegapup);
                typewindowthreegapdown = typewindowthreegapdown.Append(cfg.typewindowthreegapdown);
                typewindowfourgap = typewindowfourgap.Append(cfg.typewindowfourgap);
            }
            /// <summary>
            /// Tests the shape arrays in a fixed order and stops at the first one holding the type
            /// by reference, giving shape codes 0 (typefull) to 15 (typewindowfourgap) and the
            /// variant index from ContainsByReference, which GetWindowType later uses. A type
            /// listed under two shapes takes the earlier code.
            /// </summary>
            public bool MatchesType(ItemTypes.ItemType type, out int windowShape, out int windowIndex)
            {
                if (typefull.ContainsByReference(type, out windowIndex)) { windowShape = 0; return true; }
                if (typewindowonegapleft.ContainsByReference(type, out windowIndex)) { windowShape = 1; return true; }
                if (typewindowonegapright.ContainsByReference(type, out windowIndex)) { windowShape = 2; return true; }
                if (typewindowonegapdown.ContainsByReference(type, out windowIndex)) { windowShape = 3; return true; }
                if (typewindowonegapup.ContainsByReference(type, out windowIndex)) { windowShape = 4; return true; }
                if (typewindowtwogap180.ContainsByReference(type, out windowIndex)) { windowShape = 5; return true; }
                if (typewindowtwogap180horizontal.ContainsByReference(type, out windowIndex)) { windowShape = 6; return true; }
                if (typewindowtwogap90downright.ContainsByReference(type, out windowIndex)) { windowShape = 7; return true; }
                if (typewindowtwogap90upright.ContainsByReference(type, out windowIndex)) { windowShape = 8; return true; }
                if (typewindowtwogap90downleft.ContainsByReference(type, out windowIndex)) { windowShape = 9; return true; }
                if (typewindowtwogap90upleft.ContainsByReference(type, out windowIndex)) { windowShape = 10; return true; }
                if (typewindowthreegapright.ContainsByReference(type, out windowIndex)) { windowShape = 11; return true; }
                if (typewindowthreegapleft.ContainsByReference(type, out windowIndex)) { windowShape = 12; return true; }
                if (typewindowthreegapup.ContainsByReference(type, out windowIndex)) { windowShape = 13; return true; }
                if (typewindowthreegapdown.ContainsByReference(type, out windowIndex)) { windowShape = 14; return true; }
                if (typewindowfourgap.ContainsByReference(type, out windowIndex)) { windowShape = 15; return true; }
                // No match: both outputs are -1, the values callers get on failure.
                windowShape = -1;
                windowIndex = -1;
                return false;
            }
        }
    }
}
