/*
 * Runs an NPC's job as a small state machine called once per NPC update. It decides whether the
 * job needs a trip to the stockpile or to the job location. It queues a path request to a
 * background pathing thread, waits for it, steps along the path and calls the job's arrival
 * handlers. The fields hold the state of one trip: the pending request, the current destination,
 * the last one reached, and the target and standing spot of the last arrival. Reset clears them
 * whenever the job changes. PathRequest is filled on the pathing thread and read on the NPC thread
 * once its done flag is set.
 */
using System;
using System.Threading;
using AI;
using BlockEntities.Helpers;
using BlockEntities.Implementations;
using Jobs;
using ScriptAssembly;
using Shared;
using Welremex;
using static BlockTypes.BuiltinBlocks.Indices;

namespace NPC
{
	public class GoalJob : INPCGoal
	{
		private const int PathRequestTimeoutMS = 10000;

		/// <summary>
		/// Matches only crates the given colony may use, for the closest-crate search in Decide.
		/// </summary>
		private static readonly InstanceTracker<CrateTracker.Crate>.WhereConditionWithData<Colony> IsColonyCrate = (Vector3Int position, CrateTracker.Crate crate, ref Colony colony) => CrateTracker.FilterLandmarkToColony(colony, crate);

		private NPCBase npc;

		private IJob job;

		private NPCBase.NPCPath path;

		private PathRequest request;

		private EDestination destination;

		/// <summary>
		/// Stays set after arriving, so the job is called again for that destination until it
		/// reports JobIsDone.
		/// </summary>
		private EDestination lastDestination;

		private Vector3Int requestedLocation = Vector3Int.invalidPos;

		private Vector3Int goalLocation = Vector3Int.invalidPos;

		/// <summary>
		/// The target of the last completed move and the block the NPC stood on then. StartMoving
		/// uses them to skip pathing to a target it already reached.
		/// </summary>
		private Vector3Int arrivedLocation = Vector3Int.invalidPos;

		private Vector3Int arrivedStandPosition = Vector3Int.invalidPos;

		private enum EDestination : byte
		{
			None,
			Job,
			Stockpile
		}

		public enum ERequestState : byte
		{
			Waiting,
			Success,
			Failed
		}

		public void Setup(NPCBase npc)
		{
			this.npc = npc;
			job = npc.Job;
			// Starting with JobIsDone set makes the first update choose a new destination and not
			// repeat an arrival.
			npc.state.JobIsDone = true;
			job?.OnGoalChanged(null, this);
		}

		public void OnNPCUpdate(NPCBase npc)
		{
			this.npc = npc;
			if (TimeCycle.ShouldSleep && !(npc.Job is GuardJobInstance))
			{
				npc.SetGoal<GoalBed>();
				if (npc.ActiveGoal != this)
				{
					npc.state.SetCooldown(0.05, 0.1);
					return;
				}
			}
			IJob current = npc.Job;
			if (current == null || !current.IsValid)
			{
				npc.state.SetCooldown(0.5, 1.0);
				return;
			}
			if (job != current)
			{
				OnJobChange(npc);
			}
			// Order matters: a pending path request comes first, then the move in progress, then a
			// repeat arrival for unfinished work, and only then a new decision.
			if (request != null)
			{
				UpdateRequest(npc);
				return;
			}
			if (destination != EDestination.None)
			{
				UpdateMove(npc);
				return;
			}
			if (!npc.state.JobIsDone && lastDestination != EDestination.None)
			{
				OnArrived(npc, lastDestination);
				return;
			}
			Decide(npc);
		}

		private void Decide(NPCBase npc)
		{
			if (job.ShouldTakeItems)
			{
				BannerTracker.Banner closest = npc.Colony.GetClosestBanner(npc.Position);
				if (closest == null)
				{
					npc.state.SetIndicator(IndicatorState.NewMissingItemIndicator(Welremex.Random.NextFloat(8f, 12f), banner), true);
					return;
				}
				Vector3Int stockpile = closest.Position;
				Colony colony = npc.Colony;
				CrateTracker crates = ServerManager.BlockEntityTracker?.CrateTracker;
				// The crate search is capped at the banner's largest axis distance. For an NPC at
				// (0,0,0) and a banner at (10,2,-30), only crates within 30 on every axis can take
				// the banner's place.
				if (crates != null && crates.Positions.TryGetClosestWhere(npc.Position, IsColonyCrate, ref colony, out Vector3Int found, out CrateTracker.Crate _, (stockpile - npc.Position).MaxPartAbs))
				{
					stockpile = found;
				}
				StartMoving(npc, EDestination.Stockpile, stockpile, true);
				return;
			}
			JobLocation location = job.GetJobLocation();
			if (location.Location == Vector3Int.invalidPos)
			{
				npc.state.SetIndicator(IndicatorState.NewIdleIndicator(Welremex.Random.NextFloat(5f, 10f)), true);
				return;
			}
			StartMoving(npc, EDestination.Job, location.Location, location.AllowStandingAtOffset);
		}

		private void StartMoving(NPCBase npc, EDestination target, Vector3Int location, bool allowOffset)
		{
			requestedLocation = location;
			// Skips pathing when the NPC is already on the target. For an offset target, it also
			// skips when the target is the one last reached and the NPC still stands where it
			// stopped then.
			if (npc.Position == location || (allowOffset && location == arrivedLocation && npc.Position == arrivedStandPosition))
			{
				goalLocation = npc.Position;
				OnArrived(npc, target);
				return;
			}
			destination = target;
			goalLocation = location;
			request = PathRequest.Queue(npc.Position, location, allowOffset);
			npc.state.SetCooldown(0.1, 0.2);
		}

		private void UpdateRequest(NPCBase npc)
		{
			// The request is kept before polling, because PollRequest nulls the field and Success
			// still needs its adjusted Goal.
			PathRequest pending = request;
			switch (PollRequest(npc, ref request, ref path))
			{
				case ERequestState.Waiting:
					// A Waiting result with the field cleared means the request timed out.
					// Dropping the destination lets the next update decide again.
					if (request == null)
					{
						destination = EDestination.None;
					}
					return;
				case ERequestState.Success:
					// The pathing thread may have moved the goal to a standable neighbour, so the
					// debug goal takes the adjusted position.
					goalLocation = pending.Goal;
					UpdateMove(npc);
					return;
				default:
					OnPathingProblem(npc);
					return;
			}
		}

		private void UpdateMove(NPCBase npc)
		{
			switch (MoveAlongPath(npc, ref path))
			{
				case NPCBase.NPCPath.EMoveResult.PathInvalid:
					// A path that has become invalid abandons the trip and marks the job done, so
					// a fresh decision follows.
					path.Clear();
					destination = EDestination.None;
					npc.state.JobIsDone = true;
					npc.state.SetCooldown(0.1, 0.3);
					return;
				case NPCBase.NPCPath.EMoveResult.AtEnd:
					EDestination reached = destination;
					destination = EDestination.None;
					// Recorded so that StartMoving can later skip pathing to the same offset
					// target.
					arrivedLocation = requestedLocation;
					arrivedStandPosition = npc.Position;
					OnArrived(npc, reached);
					return;
			}
		}

		private void OnArrived(NPCBase npc, EDestination reached)
		{
			lastDestination = reached;
			if (reached == EDestination.Stockpile)
			{
				// When standing next to the stockpile and not on it, the NPC is turned to face it.
				if (requestedLocation != npc.Position && requestedLocation != Vector3Int.invalidPos)
				{
					npc.LookAt(requestedLocation.Vector);
				}
				job.OnNPCAtStockpile(ref npc.state);
			}
			else
			{
				job.OnNPCAtJob(ref npc.state);
			}
			// If the job handler set no cooldown of its own, a short one is applied so the NPC is
			// not updated again at once.
			if (npc.IsValid && npc.state.CooldownTill.IsPassed)
			{
				npc.state.SetCooldown(0.1, 0.2);
			}
		}

		private void OnPathingProblem(NPCBase npc)
		{
			EDestination failed = destination;
			destination = EDestination.None;
			lastDestination = EDestination.None;
			npc.state.JobIsDone = true;
			ENPCJobPathingProblemDescription problem = failed == EDestination.Stockpile ? ENPCJobPathingProblemDescription.NoPathToStockpile : ENPCJobPathingProblemDescription.NoPathToJob;
			// The job chooses between a quick retry elsewhere and an idle pause. The pause shows a
			// no-path indicator for 5 to 8 seconds and adds that time to the colony's idle
			// statistics.
			if (job.OnNPCJobPathingProblem(problem) == ENPCJobPathingProblemResult.QuickRetryNewLocation)
			{
				npc.state.SetCooldown(0.1, 0.3);
				return;
			}
			float idle = Welremex.Random.NextFloat(5f, 8f);
			npc.state.SetIndicator(IndicatorState.NewMissingItemIndicator(idle, errornopath), true);
			if (npc.Colony != null)
			{
				npc.Colony.Statistics.RecordNPCIdleTime(job.NPCType, idle);
			}
		}

		private void Reset()
		{
			path.Clear();
			request = null;
			destination = EDestination.None;
			lastDestination = EDestination.None;
			requestedLocation = Vector3Int.invalidPos;
			goalLocation = Vector3Int.invalidPos;
			arrivedLocation = Vector3Int.invalidPos;
			arrivedStandPosition = Vector3Int.invalidPos;
		}

		public bool TryGetGoalLocationDebug(out Vector3Int goalLocation)
		{
			goalLocation = this.goalLocation;
			// Reports a goal only while a trip is requested or in progress.
			return destination != EDestination.None && goalLocation != Vector3Int.invalidPos;
		}

		public void OnJobChange(NPCBase npc)
		{
			this.npc = npc;
			IJob previous = job;
			job = npc.Job;
			Reset();
			npc.state.JobIsDone = true;
			// Each notification is OnGoalChanged(old goal, new goal): the old job is told this
			// goal left and the new job that it arrived.
			if (previous != job)
			{
				previous?.OnGoalChanged(this, null);
				job?.OnGoalChanged(null, this);
			}
		}

		public void GetTransformData(ref Vector3Int position, ref UnityEngine.Vector2 directionXZ, ref UnityEngine.Vector3? positionFull, ref UnityEngine.Quaternion? rotationFull)
		{
		}

		public void Clear()
		{
			Reset();
			IJob previous = job;
			job = null;
			previous?.OnGoalChanged(this, null);
		}

		public ENPCGoalState GetState(NPCBase npc)
		{
			return npc.Job != null && npc.Job.IsValid ? ENPCGoalState.Okay : ENPCGoalState.Invalid;
		}

		public bool AllowGoalChange<T>() where T : INPCGoal
		{
			return true;
		}

		public static ERequestState PollRequest(NPCBase npc, ref PathRequest request, ref NPCBase.NPCPath path)
		{
			PathRequest pending = request;
			if (!pending.IsDone)
			{
				// After 10000 ms the reference is dropped while still reporting Waiting. The
				// pathing thread may still finish, but its result is no longer read here.
				if (pending.QueuedAt.TimeSinceThis > PathRequestTimeoutMS)
				{
					request = null;
				}
				npc.state.SetCooldown(0.1, 0.2);
				return ERequestState.Waiting;
			}
			request = null;
			// The pathing thread snapped an unstandable start to a nearby navigable block, so the
			// NPC is moved there to match the path.
			if (pending.StartChanged && pending.Start != Vector3Int.invalidPos && pending.Start != npc.Position)
			{
				npc.SetPosition(pending.Start);
			}
			if (pending.Result != PathFinder.EPathFindingResult.Success || pending.Path == null)
			{
				// On failure, any partial path is handed back through Path.Return before
				// reporting.
				Path.Return(pending.Path);
				return ERequestState.Failed;
			}
			path.SetPath(pending.Path);
			// When the path does not begin on the NPC's own block, the index starts at -1, one
			// before the first point, so that point is not counted as already reached.
			if (pending.Path.Count > 0 && pending.Path.pathPrecise[0] != npc.Position)
			{
				path.pathIndex = -1;
			}
			return ERequestState.Success;
		}

		public static NPCBase.NPCPath.EMoveResult MoveAlongPath(NPCBase npc, ref NPCBase.NPCPath path)
		{
			NPCBase.NPCPath.EMoveResult result = path.TryMoveOne(out Vector3Int next);
			switch (result)
			{
				case NPCBase.NPCPath.EMoveResult.Success:
					UnityEngine.Vector3 delta = (next - npc.Position).Vector;
					npc.TrySetDirection(delta);
					npc.SetPosition(next);
					// The wait scales with step length: at 0.25 seconds per block, a diagonal step
					// (1,0,1) of length about 1.414 waits about 0.354 seconds.
					npc.state.SetCooldown(delta.magnitude * GetSecondsPerBlock(npc));
					break;
				case NPCBase.NPCPath.EMoveResult.NotLoaded:
					// Unloaded terrain on the path makes the NPC wait 1 to 2 seconds before trying
					// again.
					npc.state.SetCooldown(1.0, 2.0);
					break;
			}
			return result;
		}

		public static float GetSecondsPerBlock(NPCBase npc)
		{
			// A non-positive speed multiplier counts as 1. With oneOverSpeed 0.5 and multiplier 2,
			// the result is 0.25 seconds per block.
			float multiplier = npc.speed.Multiplier > 0f ? npc.speed.Multiplier : 1f;
			return npc.oneOverSpeed / multiplier;
		}

		public class PathRequest : PathingManager.IPathingThreadAction
		{
			/// <summary>
			/// An int flag read and written through Volatile, so fields set on the pathing thread
			/// before the flag are visible to the thread that sees it set.
			/// </summary>
			private int isDone;

			public Vector3Int Start;

			public Vector3Int Goal;

			public bool AllowOffset;

			public int RandomWalkSteps;

			public bool StartChanged;

			public PathFinder.EPathFindingResult Result;

			public Path Path;

			public ServerTimeStamp QueuedAt;

			public bool IsDone => Volatile.Read(ref isDone) != 0;

			public static PathRequest Queue(Vector3Int start, Vector3Int goal, bool allowOffset, int randomWalkSteps = 0)
			{
				PathRequest request = new PathRequest
				{
					Start = start,
					Goal = goal,
					AllowOffset = allowOffset,
					RandomWalkSteps = randomWalkSteps,
					QueuedAt = ServerTimeStamp.Now
				};
				ServerManager.PathingManager.QueueAction(request);
				return request;
			}

			public void PathingThreadAction(PathingManager.PathingContext context)
			{
				try
				{
					Calculate(ref context);
				}
				catch (Exception e)
				{
					Result = PathFinder.EPathFindingResult.Fail;
					Log.WriteException("Exception finding NPC path", e);
				}
				finally
				{
					// The done flag is set even after an exception, so a failed calculation is
					// seen as finished with Result Fail.
					Volatile.Write(ref isDone, 1);
				}
			}

			private void Calculate(ref PathingManager.PathingContext context)
			{
				// An unstandable start is replaced by the closest navigable position in its chunk
				// or the neighbouring chunks. The request fails with NotFoundStart when there is
				// none.
				if (!IsStandable(ref context, Start))
				{
					if (!context.NavWorld.TryGetClosestAIPosition(Start, NavWorld.EAIClosestPositionSearchType.ChunkAndDirectNeighbours, out Vector3Int snapped))
					{
						Result = PathFinder.EPathFindingResult.NotFoundStart;
						return;
					}
					Start = snapped;
					StartChanged = true;
				}
				Vector3Int goal = Goal;
				// With random-walk steps, the walk starts from a standable spot near the goal. If
				// the walk fails, that spot itself becomes the goal.
				if (RandomWalkSteps > 0)
				{
					goal = FindStandPosition(ref context, Start, goal);
					if (context.Pathing.TryRandomWalk(ref context, goal, RandomWalkSteps, out Vector3Int walked))
					{
						goal = walked;
					}
				}
				else if (AllowOffset)
				{
					goal = FindStandPosition(ref context, Start, goal);
				}
				// The adjusted goal is written back so the NPC thread can read where the path
				// actually ends.
				Goal = goal;
				Result = context.Pathing.TryFindPath(ref context, Start, goal, out Path);
			}

			private static bool IsStandable(ref PathingManager.PathingContext context, Vector3Int position)
			{
				return context.NavWorld.TryGetAssociatedList(position, out _);
			}

			private static Vector3Int FindStandPosition(ref PathingManager.PathingContext context, Vector3Int start, Vector3Int goal)
			{
				if (IsStandable(ref context, goal))
				{
					return goal;
				}
				Vector3Int best = Vector3Int.invalidPos;
				float bestDistance = float.MaxValue;
				// Neighbours are searched in layers at the same height, one below, then one above.
				// Each layer tries the four horizontal neighbours, and the first layer with any
				// standable block wins, choosing the neighbour nearest the start by estimated walk
				// distance.
				for (int dy = 0; dy <= 2 && best == Vector3Int.invalidPos; dy++)
				{
					int y = dy == 2 ? 1 : -dy;
					for (int side = 0; side < 4; side++)
					{
						Vector3Int candidate = goal.Add(side == 0 ? 1 : side == 1 ? -1 : 0, y, side == 2 ? 1 : side == 3 ? -1 : 0);
						if (!IsStandable(ref context, candidate))
						{
							continue;
						}
						float distance = PathFinder.EstimatedWalkDistance(start, candidate);
						if (distance < bestDistance)
						{
							bestDistance = distance;
							best = candidate;
						}
					}
				}
				if (best != Vector3Int.invalidPos)
				{
					return best;
				}
				// When no neighbour is standable, the closest navigable position is used. If there
				// is none, the original goal is returned unchanged.
				if (context.NavWorld.TryGetClosestAIPosition(goal, NavWorld.EAIClosestPositionSearchType.ChunkAndDirectNeighbours, out Vector3Int closest))
				{
					return closest;
				}
				return goal;
			}
		}
	}
}
