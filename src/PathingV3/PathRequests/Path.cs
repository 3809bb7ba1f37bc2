/*
 * Holds one pathfinding result: a start, a goal and the ordered positions along the way, with
 * reuse through a shared pool. Callers take instances with Get, set the ends with Initialize, fill
 * the position list and hand the path back with Return. The pool is built with a delegate that
 * calls Clear, which resets start and goal to the invalid position and empties the list.
 */
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Native;

namespace AI
{
    public class Path
    {
        /// <summary>
        /// Paths holding this many positions or more are dropped by Return instead of pooled, so
        /// oversized lists are not kept alive in the pool.
        /// </summary>
        const int PATH_POOLING_MAX_LENGTH = 512;

        public Welremex.Vector3Int positionFinal;
        public Welremex.Vector3Int positionStart;

        /// <summary>
        /// Holds each 'precise' position in the path
        /// </summary>
        public StructList<Welremex.Vector3Int> pathPrecise;

        public Path()
        {
            pathPrecise = new StructList<Welremex.Vector3Int>(20);
        }

        public Vector3Int Start { get => positionStart; }
        public Vector3Int Goal { get => positionFinal; }
        public bool HasPositions => pathPrecise.Count > 0;
        public bool IsEmpty => pathPrecise.Count == 0;
        public int Count => pathPrecise.Count;
        /// <summary>
        /// True when the last position is not the goal, such as a search that stopped short; an
        /// empty path counts as not partial.
        /// </summary>
        public bool IsPartial => pathPrecise.Count > 0 && pathPrecise[pathPrecise.Count - 1] != positionFinal;
        public static Welremex.ThreadedObjectPool<Path> Pool = new Welremex.ThreadedObjectPool<Path>(
            null, 20, path => path.Clear(), null);

        public void Initialize(Vector3Int start, Vector3Int goal)
        {
            positionStart = start;
            positionFinal = goal;
        }

        public void Clear()
        {
            positionStart = Vector3Int.invalidPos;
            positionFinal = Vector3Int.invalidPos;
            pathPrecise.ClearBlittables();
        }
        public Path DeepCopy()
        {
            Path path = Get();
            path.positionFinal = positionFinal;
            path.positionStart = positionStart;
            pathPrecise.CopyAdditiveTo(ref path.pathPrecise);
            return path;
        }

        // Returns if it's known if position movable else false
        public bool IsMovable(int index, out bool result)
        {
            // Out-of-range indices count as known and not movable, so callers get a definite false
            // instead of an exception.
            if (index < 0 || index >= pathPrecise.Count)
            {
                result = false;
                return true;
            }
            return PathingManager.TryCanStandAt(pathPrecise[index], out result);
        }
        public bool IsMovable(ref StructList<World.WorldMultiSampleData> cache, int index, out bool result)
        {
            if (index < 0 || index >= pathPrecise.Count)
            {
                result = false;
                return true;
            }
            return PathingManager.TryCanStandAt(ref cache, pathPrecise[index], out result);
        }
        public bool ValidMove(int index)
        {
            if (index == 0)
            {
                return true;
            }
            // Index 0 is accepted without a check. For any other index, the result is false both
            // when standability is unknown and when it is known to be false.
            return IsMovable(index, out var movable) & movable;
        }
        public Vector3Int GetAt(int index)
        {
            // Out-of-range indices clamp to the first or last position, so -5 reads the first
            // entry and Count + 3 reads the last.
            return pathPrecise[Welremex.Math.Clamp(index, 0, pathPrecise.Count - 1)];
        }

        public static Path Get()
        {
            return Pool.Get();
        }
        public static void Return(Path path)
        {
            if (path != null && path.pathPrecise.Count < PATH_POOLING_MAX_LENGTH)
            {
                Pool.Return(path);
            }
        }
    }
}
