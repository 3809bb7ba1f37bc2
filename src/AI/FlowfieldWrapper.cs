/*
 * Holds one flowfield together with a queue of pending flowfield actions and timestamps that
 * decide when to rebake or drop it. CheckState tells the caller what to do. With queued actions,
 * it asks for a bake if none has run, the last one failed, or ten seconds have passed. Without
 * actions, it asks for disposal once sixty seconds have passed since construction or the last
 * queued action. PrepareBake runs before the bake, which then happens in PathingThreadAction and
 * stores its result for the next CheckState.
 */
using System;
using Unity.Mathematics;
using Welremex;
using Welremex.Collections;

namespace AI
{
	public class FlowfieldWrapper : PathingManager.IPathingThreadAction, IDisposable
	{
		private const long BAKE_INTERVAL_MS = 10000;
		private const long UNUSED_TIMEOUT_MS = 60000;

		public PathFinder.Flowfield Flowfield;

		public StructList<PathingManager.IPathingThreadActionFlowfield> Actions = new StructList<PathingManager.IPathingThreadActionFlowfield>(4);

		public ServerTimeStamp LastUse;

		public ServerTimeStamp LastBake;

		public bool IsBaked;

		public PathFinder.EFlowFieldBakeResult LastBakeResult;

		public FlowfieldWrapper(PathFinder.Flowfield flowfield)
		{
			Flowfield = flowfield;
			LastUse = ServerTimeStamp.Now;
		}

		public static FlowfieldWrapper NewBannerField(Vector3Int bannerPosition)
		{
			int radius = ServerManager.ServerSettings.Banner.MonsterPathingRadius;
			return new FlowfieldWrapper(PathFinder.Flowfield.New(new int3(bannerPosition.x, bannerPosition.y, bannerPosition.z), radius));
		}

		public bool HasActions => Actions.Count > 0;

		public int ActionCount => Actions.Count;

		public void QueueAction(PathingManager.IPathingThreadActionFlowfield action)
		{
			LastUse = ServerTimeStamp.Now;
			Actions.Add(action);
		}

		public void CheckState(out bool queueFlowfieldActions, out bool bakeFlowField, out bool shouldDispose)
		{
			queueFlowfieldActions = Actions.Count > 0;
			if (queueFlowfieldActions)
			{
				// Example: a successful bake 4 seconds ago gives no bake; one 11 seconds ago gives
				// a rebake.
				bakeFlowField = !IsBaked || LastBakeResult != PathFinder.EFlowFieldBakeResult.Success || LastBake.TimeSinceThis >= BAKE_INTERVAL_MS;
				shouldDispose = false;
			}
			else
			{
				bakeFlowField = false;
				shouldDispose = LastUse.TimeSinceThis >= UNUSED_TIMEOUT_MS;
			}
		}

		public void PrepareBake()
		{
			Flowfield.PrepareBake();
			LastBake = ServerTimeStamp.Now;
			LastBakeResult = PathFinder.EFlowFieldBakeResult.Default;
			IsBaked = true;
		}

		public void PathingThreadAction(PathingManager.PathingContext context)
		{
			LastBakeResult = context.Pathing.TryBakeFlowfield(ref context, ref Flowfield);
		}

		public void Dispose()
		{
			Flowfield.Dispose();
		}
	}
}
