/*
 * Removes leaves that lose their support when a log block is broken. When a log type is replaced
 * by a non-log type, Log.OnRemove walks breadth-first from the removed log through connected leaf
 * blocks. For each leaf it asks Leaves.DistanceToClosestLog whether another log can still be
 * reached through leaves, and any leaf with no reachable log is set to air. Both searches work on
 * offsets relative to their start position and keep their queue and visited map in static fields,
 * so each search locks its own map for its whole run.
 */
using System.Collections.Generic;
using System.Linq;
using BlockEntities.Helpers;
using Welremex;

namespace BlockEntities.Implementations;

[BlockEntityAutoLoader]
public class LogDestruction : IChangedWithType, IMultiBlockEntityMapping, IEntityManager
{
    private ItemTypes.ItemType[] logTypes;
    private ItemTypes.ItemType[] leavesTypes;

    public LogDestruction()
    {
        // Both arrays are filled once, at construction, from the registered item types that carry
        // the named behaviour.
        logTypes = ItemTypes._TypeByUShort.Where(pair => pair.Value.HasBehaviour("log")).Select(pair => pair.Value).ToArray();
        leavesTypes = ItemTypes._TypeByUShort.Where(pair => pair.Value.HasBehaviour("leaves")).Select(pair => pair.Value).ToArray();
    }

    /// <summary>
    /// Only log types are handed out for registration; the leaf types are used only for lookups.
    /// </summary>
    public IEnumerable<ItemTypes.ItemType> TypesToRegister => logTypes;
    public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Welremex.Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
    {
        // Runs only when a log turns into a non-log, so swapping one log type for another starts
        // no search.
        if (logTypes.ContainsByReference(typeOld) && !logTypes.ContainsByReference(typeNew))
        {
            Log.OnRemove(blockPosition, requestOrigin, logTypes, leavesTypes);
        }
    }

    public static class Log
    {
        /// <summary>
        /// Visited offsets from the removed log, mapped to their step distance; these are shared by
        /// every call, hence the lock below.
        /// </summary>
        private static Dictionary<Welremex.Vector3Byte, byte> closedPositions = new();
        private static Queue<Welremex.Vector3Byte> openPositions = new();

        public static void OnRemove(Welremex.Vector3Int startPosition, BlockChangeRequestOrigin requestOrigin, ItemTypes.ItemType[] logTypes, ItemTypes.ItemType[] leavesTypes)
        {
            lock (closedPositions)
            {
                // Clearing at the start resets whatever the previous search left behind.
                openPositions.Clear();
                closedPositions.Clear();
                // Seeds the six face neighbours at distance 1. The origin (0,0,0) can still be
                // reached again from a neighbour, which is why the origin check below is needed.
                TryAddPosition(new Welremex.Vector3Byte(-1, 0, 0), 1);
                TryAddPosition(new Welremex.Vector3Byte(1, 0, 0), 1);
                TryAddPosition(new Welremex.Vector3Byte(0, -1, 0), 1);
                TryAddPosition(new Welremex.Vector3Byte(0, 1, 0), 1);
                TryAddPosition(new Welremex.Vector3Byte(0, 0, -1), 1);
                TryAddPosition(new Welremex.Vector3Byte(0, 0, 1), 1);
                while (openPositions.Count > 0)
                {
                    Welremex.Vector3Byte offset = openPositions.Dequeue();
                    Welremex.Vector3Int position = startPosition + offset.Vector3Int;
                    if (position == startPosition) continue;
                    if (!World.TryGetTypeAt(position, out ItemTypes.ItemType type)) continue;
                    // Only leaves are examined and expanded, so the walk spreads through leaf
                    // blocks and stops at logs, air and anything else.
                    if (!leavesTypes.ContainsByReference(type)) continue;
                    // The removed log is passed as excluded so it cannot count as support.
                    int dist = Leaves.DistanceToClosestLog(position, startPosition, logTypes, leavesTypes);
                    // A leaf stored at offset (1,0,0) with distance 1 gives its neighbours
                    // distance 2, and they are queued only while 2 <= MaxDistanceToLogCheck.
                    byte distance = (byte)(closedPositions[offset] + 1);
                    if (dist < 0)
                    {
                        // The orphaned leaf is still expanded afterwards, so leaves lying beyond
                        // it get checked as well.
                        ServerManager.TryChangeBlock(position, type, BlockTypes.BuiltinBlocks.Types.air, requestOrigin, ESetBlockFlags.Default);
                    }
                    if (distance <= ServerManager.ServerSettings.Leaves.MaxDistanceToLogCheck)
                    {
                        TryAddPosition(offset.Add(-1, 0, 0), distance);
                        TryAddPosition(offset.Add(1, 0, 0), distance);
                        TryAddPosition(offset.Add(0, -1, 0), distance);
                        TryAddPosition(offset.Add(0, 1, 0), distance);
                        TryAddPosition(offset.Add(0, 0, -1), distance);
                        TryAddPosition(offset.Add(0, 0, 1), distance);
                    }
                }
            }
        }
        private static void TryAddPosition(Welremex.Vector3Byte offset, byte newDistance)
        {
            if (!closedPositions.ContainsKey(offset))
            {
                closedPositions[offset] = newDistance;
                openPositions.Enqueue(offset);
            }
        }
    }

    public static class Leaves
    {
        private static Dictionary<Welremex.Vector3Byte, byte> closedPositions = new();
        private static Queue<Welremex.Vector3Byte> openPositions = new();

        /// <summary>
        /// Returns the number of face steps through leaves from startPosition to the nearest log,
        /// or -1 when none lies within MaxDistanceToLog. Because the walk is breadth-first, the
        /// first log dequeued is a closest one. Example: the start leaf has distance 0, a
        /// neighbouring leaf has 1, and a log next to that leaf returns 2.
        /// </summary>
        public static int DistanceToClosestLog(Welremex.Vector3Int startPosition, Welremex.Vector3Int excludedLog, ItemTypes.ItemType[] logTypes, ItemTypes.ItemType[] leavesTypes)
        {
            lock (closedPositions)
            {
                openPositions.Clear();
                closedPositions.Clear();
                openPositions.Enqueue(new Welremex.Vector3Byte(0, 0, 0)); //source is this
                closedPositions[new Welremex.Vector3Byte(0, 0, 0)] = 0;
                while (openPositions.Count > 0)
                {
                    Welremex.Vector3Byte offset = openPositions.Dequeue();
                    byte distance = closedPositions[offset];
                    Welremex.Vector3Int position = startPosition + offset.Vector3Int;
                    // Treated as empty, so the log being removed gives no support.
                    if (position == excludedLog) continue;
                    if (!World.TryGetTypeAt(position, out ushort type)) continue;
                    ItemTypes.ItemType block = ItemTypes.GetType(type);
                    // A non-leaf block ends its path: a log ends the whole search with its
                    // distance, and anything else is simply not expanded.
                    if (!leavesTypes.ContainsByReference(block))
                    {
                        if (logTypes.ContainsByReference(block))
                        {
                            return distance;
                        }
                        continue;
                    }
                    byte newDist = (byte)(distance + 1);
                    // Neighbours beyond MaxDistanceToLog are never queued, which bounds the size
                    // of the search.
                    if (newDist <= ServerManager.ServerSettings.Leaves.MaxDistanceToLog)
                    {
                        TryAddPosition(offset.Add(-1, 0, 0), newDist);
                        TryAddPosition(offset.Add(1, 0, 0), newDist);
                        TryAddPosition(offset.Add(0, -1, 0), newDist);
                        TryAddPosition(offset.Add(0, 1, 0), newDist);
                        TryAddPosition(offset.Add(0, 0, -1), newDist);
                        TryAddPosition(offset.Add(0, 0, 1), newDist);
                    }
                }
                return -1;
            }
        }
        /// <summary>
        /// The first visit wins. Distances grow in queue order, so the first recorded distance is
        /// the smallest.
        /// </summary>
        private static void TryAddPosition(Welremex.Vector3Byte offset, byte newDistance)
        {
            if (!closedPositions.ContainsKey(offset))
            {
                closedPositions[offset] = newDistance;
                openPositions.Enqueue(offset);
            }
        }
    }
}
