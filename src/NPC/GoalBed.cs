/*
 * Drives an NPC to claim the nearest free bed, walk there and sleep. Each update takes the first
 * matching branch: drop an invalid bed, keep sleeping, poll a pending path, follow a ready path,
 * claim a bed, or queue a path. ReleaseBed frees the claim, and while asleep the bed supplies the
 * sleeping pose. Other goals may take over only outside sleep time, when the new goal is the NPC
 * shop, or when the NPC is a guard.
 */
using BlockEntities.Implementations;
using ScriptAssembly;
using Shared;
using Welremex;
using static BlockTypes.BuiltinBlocks.Indices;

namespace NPC
{
	public class GoalBed : INPCGoal
	{
		private NPCBase npc;

		private NPCBase.NPCPath path;

		private GoalJob.PathRequest request;

		/// <summary>
		/// invalidPos means no bed is held; ReleaseBed keeps it in step with Bed.
		/// </summary>
		private Vector3Int bedPosition = Vector3Int.invalidPos;

		private bool isSleeping;

		public BedTracker.Bed Bed { get; private set; }

		public void Setup(NPCBase npc)
		{
			this.npc = npc;
		}

		public void OnNPCUpdate(NPCBase npc)
		{
			this.npc = npc;
			// An invalid bed is dropped along with all travel and sleep state, and the update goes
			// on to look for another.
			if (Bed != null && !Bed.IsValid)
			{
				path.Clear();
				request = null;
				isSleeping = false;
				ReleaseBed();
			}
			if (isSleeping)
			{
				// Asleep, the goal only idles four to eight seconds per update.
				npc.state.SetCooldown(4.0, 8.0);
				return;
			}
			if (request != null)
			{
				switch (GoalJob.PollRequest(npc, ref request, ref path))
				{
					case GoalJob.ERequestState.Success:
						MoveToBed(npc);
						return;
					case GoalJob.ERequestState.Failed:
						ReleaseBed();
						npc.state.SetIndicator(IndicatorState.NewMissingItemIndicator(Welremex.Random.NextFloat(8f, 15f), errornopath), true);
						return;
				}
				// Any other state means the request is still pending.
				return;
			}
			if (path.path != null)
			{
				MoveToBed(npc);
				return;
			}
			if (Bed == null)
			{
				Colony colony = npc.Colony;
				// With no colony or no free bed, shows a missing-bed indicator for 8 to 15 seconds
				// and tries again on a later update.
				if (colony == null || !colony.BedTracker.TryClaimClosestUnused(npc.Position, out Vector3Int foundPosition, out BedTracker.Bed foundBed))
				{
					npc.state.SetIndicator(IndicatorState.NewMissingItemIndicator(Welremex.Random.NextFloat(8f, 15f), bed), true);
					return;
				}
				Bed = foundBed;
				bedPosition = foundPosition;
			}
			if (npc.Position == bedPosition)
			{
				StartSleeping(npc);
				return;
			}
			// The short cooldown makes the next update poll the request soon.
			request = GoalJob.PathRequest.Queue(npc.Position, bedPosition, true);
			npc.state.SetCooldown(0.1, 0.2);
		}

		private void MoveToBed(NPCBase npc)
		{
			switch (GoalJob.MoveAlongPath(npc, ref path))
			{
				case NPCBase.NPCPath.EMoveResult.PathInvalid:
					path.Clear();
					npc.state.SetCooldown(0.2, 0.4);
					return;
				case NPCBase.NPCPath.EMoveResult.AtEnd:
					StartSleeping(npc);
					return;
			}
		}

		private void StartSleeping(NPCBase npc)
		{
			isSleeping = true;
			// Snaps onto the bed tile if the path ended elsewhere; otherwise only resends the
			// position.
			if (npc.Position != bedPosition)
			{
				npc.SetPosition(bedPosition);
			}
			else
			{
				npc.SendPositionUpdate();
			}
			npc.state.SetCooldown(4.0, 8.0);
		}

		private void ReleaseBed()
		{
			// Only a bed that is still valid is told the spot is free again.
			if (Bed != null && Bed.IsValid)
			{
				Bed.SetUseState(bedPosition, false);
			}
			Bed = null;
			bedPosition = Vector3Int.invalidPos;
		}

		public bool TryGetGoalLocationDebug(out Vector3Int goalLocation)
		{
			goalLocation = bedPosition;
			return Bed != null;
		}

		public void OnJobChange(NPCBase npc)
		{
		}

		public void GetTransformData(ref Vector3Int position, ref UnityEngine.Vector2 directionXZ, ref UnityEngine.Vector3? positionFull, ref UnityEngine.Quaternion? rotationFull)
		{
			if (isSleeping && Bed != null && Bed.IsValid)
			{
				Bed.GetSleepData(ref position, ref positionFull, ref rotationFull);
			}
		}

		public void Clear()
		{
			path.Clear();
			request = null;
			isSleeping = false;
			ReleaseBed();
		}

		public ENPCGoalState GetState(NPCBase npc)
		{
			return Bed != null ? ENPCGoalState.Okay : ENPCGoalState.Invalid;
		}

		public bool AllowGoalChange<T>() where T : INPCGoal
		{
			return !TimeCycle.ShouldSleep || typeof(T) == typeof(GoalNPCShop) || npc?.Job is GuardJobInstance;
		}
	}
}
