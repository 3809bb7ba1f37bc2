/*
 * Native buffer for one path's start, goal and positions, reusable across searches through Reset.
 * CopyToManagedPath fills a Path from Path.Get with the same start, goal and points in order. The
 * native list stays with this struct and is freed only by Dispose.
 */
using System;
using Unity.Mathematics;
using Welremex;
using Welremex.Collections.Native;

namespace AI
{
	public struct PathNative : IDisposable
	{
		public int3 start;

		public int3 goal;

		public UnsafeNativeList<int3, UnsafePersistentAllocator> positions;

		public PathNative(int capacity)
		{
			start = default(int3);
			goal = default(int3);
			positions = new UnsafeNativeList<int3, UnsafePersistentAllocator>(capacity);
		}

		public void Reset(int3 start, int3 goal)
		{
			this.start = start;
			this.goal = goal;
			positions.Clear();
		}

		public Path CopyToManagedPath()
		{
			Path path = Path.Get();
			path.Initialize(new Vector3Int(start.x, start.y, start.z), new Vector3Int(goal.x, goal.y, goal.z));
			for (int i = 0; i < positions.Count; i++)
			{
				ref int3 position = ref positions.GetRef(i);
				path.pathPrecise.Add(new Vector3Int(position.x, position.y, position.z));
			}
			return path;
		}

		public void Dispose()
		{
			positions.Dispose();
		}
	}
}
