/*
 * Keeps an NPC wandering near the colony's closest banner, and hands over to GoalBed at sleep
 * time. Each update polls a pending path request, follows a ready path, or queues a new request
 * toward the banner. At the end of a path, a job-holding NPC with items unloads, then waits five
 * to fifteen seconds.
 */
using BlockEntities.Implementations;
using Welremex;

namespace NPC
{
	public class GoalIdleAroundBanner : INPCGoal
	{
		/// <summary>
		/// Step count passed with each path request toward the banner.
		/// </summary>
		private const int WanderSteps = 12;

		private NPCBase npc;

		private NPCBase.NPCPath path;

		private GoalJob.PathRequest request;

		private Vector3Int wanderGoal = Vector3Int.invalidPos;

		public void Setup(NPCBase npc)
		{
			this.npc = npc;
		}

		public void OnNPCUpdate(NPCBase npc)
		{
			this.npc = npc;
			if (TimeCycle.ShouldSleep)
			{
				npc.SetGoal<GoalBed>();
				// If GoalBed took over, wait briefly; if the change was refused, idling goes on.
				if (npc.ActiveGoal != this)
				{
					npc.state.SetCooldown(0.05, 0.1);
					return;
				}
			}
			if (request != null)
			{
				// PollRequest takes request by reference, so the original is saved first to read
				// its Goal.
				GoalJob.PathRequest pending = request;
				switch (GoalJob.PollRequest(npc, ref request, ref path))
				{
					case GoalJob.ERequestState.Success:
						wanderGoal = pending.Goal;
						Wander(npc);
						return;
					case GoalJob.ERequestState.Failed:
						wanderGoal = Vector3Int.invalidPos;
						npc.state.SetCooldown(4.0, 8.0);
						return;
				}
				return;
			}
			if (path.path != null)
			{
				Wander(npc);
				return;
			}
			BannerTracker.Banner banner = npc.Colony?.GetClosestBanner(npc.Position);
			if (banner == null)
			{
				// No colony or no banner: try again in five to ten seconds.
				npc.state.SetCooldown(5.0, 10.0);
				return;
			}
			request = GoalJob.PathRequest.Queue(npc.Position, banner.Position, true, WanderSteps);
			npc.state.SetCooldown(0.1, 0.2);
		}

		private void Wander(NPCBase npc)
		{
			switch (GoalJob.MoveAlongPath(npc, ref path))
			{
				case NPCBase.NPCPath.EMoveResult.PathInvalid:
					path.Clear();
					wanderGoal = Vector3Int.invalidPos;
					npc.state.SetCooldown(0.5, 1.0);
					return;
				case NPCBase.NPCPath.EMoveResult.AtEnd:
					wanderGoal = Vector3Int.invalidPos;
					// Items carried by a job-holding NPC go to the job's stockpile handler on
					// arrival.
					if (!npc.Inventory.IsEmpty && npc.Job != null)
					{
						npc.Job.OnNPCAtStockpile(ref npc.state);
					}
					npc.state.SetCooldown(5.0, 15.0);
					return;
			}
		}

		public bool TryGetGoalLocationDebug(out Vector3Int goalLocation)
		{
			goalLocation = wanderGoal;
			return wanderGoal != Vector3Int.invalidPos;
		}

		public void OnJobChange(NPCBase npc)
		{
		}

		public void GetTransformData(ref Vector3Int position, ref UnityEngine.Vector2 directionXZ, ref UnityEngine.Vector3? positionFull, ref UnityEngine.Quaternion? rotationFull)
		{
		}

		public void Clear()
		{
			path.Clear();
			request = null;
			wanderGoal = Vector3Int.invalidPos;
		}

		public ENPCGoalState GetState(NPCBase npc)
		{
			return wanderGoal != Vector3Int.invalidPos ? ENPCGoalState.Okay : ENPCGoalState.Invalid;
		}

		public bool AllowGoalChange<T>() where T : INPCGoal
		{
			return true;
		}
	}
}
