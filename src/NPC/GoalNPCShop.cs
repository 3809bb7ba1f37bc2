/*
 * Moves an NPC that is flagged with ShouldMoveToNPCShop to the nearest shop its colony may use,
 * then calls OnNPCAtNPCShop. Each OnNPCUpdate runs at most one stage: it polls a queued path
 * request, walks an existing path, or searches for a shop and queues a path to it. shopPosition
 * and standPosition persist between updates, so an NPC already standing where its last path ended
 * counts as arrived without a new request. When no path or no shop can be found, GiveUp clears the
 * flag, marks the job done and shows a missing-item indicator.
 */
using AI;
using BlockEntities.Helpers;
using BlockEntities.Implementations;
using Shared;
using Unity.Mathematics;
using Welremex;
using Welremex.Collections.Native;
using static BlockTypes.BuiltinBlocks.Indices;

namespace NPC
{
	public class GoalNPCShop : INPCGoal
	{
		/// <summary>
		/// Search radius passed to TryGetClosestWhere; a colony shop beyond it is treated as no
		/// shop at all.
		/// </summary>
		private const int SearchRadius = 250;

		public static readonly NPCShopFilter NPCShopFilterInstance = new NPCShopFilter();

		/// <summary>
		/// Predicate for the closest-shop search: the colony is passed by ref as extra data, and a
		/// shop counts only if FilterLandmarkToColony accepts it for that colony.
		/// </summary>
		private static readonly InstanceTracker<NPCShopTracker.NPCShop>.WhereConditionWithData<Colony> IsColonyShop = (Vector3Int position, NPCShopTracker.NPCShop shop, ref Colony colony) => NPCShopTracker.FilterLandmarkToColony(colony, shop);

		private NPCBase npc;

		private NPCBase.NPCPath path;

		private GoalJob.PathRequest request;

		/// <summary>
		/// Tile of the chosen shop, or invalidPos while none is chosen; GetState and
		/// TryGetGoalLocationDebug both read it.
		/// </summary>
		private Vector3Int shopPosition = Vector3Int.invalidPos;

		/// <summary>
		/// Where the NPC stood when its last path ended; it is compared with the NPC's position so
		/// the NPC does not re-path to the same shop.
		/// </summary>
		private Vector3Int standPosition = Vector3Int.invalidPos;

		public void Setup(NPCBase npc)
		{
			this.npc = npc;
		}

		public void OnNPCUpdate(NPCBase npc)
		{
			this.npc = npc;
			// Idles with a short cooldown until the NPC is flagged to visit a shop.
			if (!npc.state.ShouldMoveToNPCShop)
			{
				npc.state.SetCooldown(0.1, 0.2);
				return;
			}
			if (request != null)
			{
				// Any state other than Success or Failed means the request is still pending, so
				// the method returns and polls again on the next update.
				switch (GoalJob.PollRequest(npc, ref request, ref path))
				{
					case GoalJob.ERequestState.Success:
						MoveToShop(npc);
						return;
					case GoalJob.ERequestState.Failed:
						GiveUp(npc, errornopath);
						return;
				}
				return;
			}
			if (path.path != null)
			{
				MoveToShop(npc);
				return;
			}
			NPCShopTracker tracker = ServerManager.BlockEntityTracker?.NPCShopTracker;
			Colony colony = npc.Colony;
			// A missing tracker, an NPC without a colony, or no matching shop within SearchRadius
			// each end the goal with the npcshop indicator.
			if (tracker == null || colony == null || !tracker.Positions.TryGetClosestWhere(npc.Position, IsColonyShop, ref colony, out Vector3Int found, out NPCShopTracker.NPCShop _, SearchRadius))
			{
				GiveUp(npc, npcshop);
				return;
			}
			// After arrival the flag may still be set, so the next update searches again; if it
			// finds the same shop and the NPC has not left its stand position, arrival is repeated
			// instead of queuing a path to where it already is.
			if (found == shopPosition && npc.Position == standPosition)
			{
				OnArrived(npc);
				return;
			}
			shopPosition = found;
			// Only the request is stored here; PollRequest fills in the path on a later update.
			request = GoalJob.PathRequest.Queue(npc.Position, found, true);
			npc.state.SetCooldown(0.1, 0.2);
		}

		private void MoveToShop(NPCBase npc)
		{
			switch (GoalJob.MoveAlongPath(npc, ref path))
			{
				// An invalid path is dropped, so after a slightly longer cooldown the next update
				// runs a fresh search and request.
				case NPCBase.NPCPath.EMoveResult.PathInvalid:
					path.Clear();
					npc.state.SetCooldown(0.2, 0.4);
					return;
				case NPCBase.NPCPath.EMoveResult.AtEnd:
					standPosition = npc.Position;
					OnArrived(npc);
					return;
			}
		}

		private void OnArrived(NPCBase npc)
		{
			// Turning is skipped when the NPC stands on the shop tile itself, where there is no
			// direction to face.
			if (shopPosition != npc.Position)
			{
				npc.LookAt(shopPosition.Vector);
			}
			npc.OnNPCAtNPCShop();
		}

		private void GiveUp(NPCBase npc, ushort missingType)
		{
			// Both positions are reset, so GetState reports Invalid and a later visit starts from
			// a fresh search.
			shopPosition = Vector3Int.invalidPos;
			standPosition = Vector3Int.invalidPos;
			npc.state.ShouldMoveToNPCShop = false;
			npc.state.JobIsDone = true;
			npc.state.SetIndicator(IndicatorState.NewMissingItemIndicator(Welremex.Random.NextFloat(8f, 15f), missingType), true);
		}

		public bool TryGetGoalLocationDebug(out Vector3Int goalLocation)
		{
			goalLocation = shopPosition;
			return shopPosition != Vector3Int.invalidPos;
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
		}

		public ENPCGoalState GetState(NPCBase npc)
		{
			return shopPosition != Vector3Int.invalidPos ? ENPCGoalState.Okay : ENPCGoalState.Invalid;
		}

		public bool AllowGoalChange<T>() where T : INPCGoal
		{
			// Another goal may take over once the NPC is missing, invalid, or no longer flagged
			// for a shop visit.
			return npc == null || !npc.IsValid || !npc.state.ShouldMoveToNPCShop;
		}

		public class NPCShopFilter : ILandmarkFilter
		{
			public void CheckLandmarks(int3 chunkPos, object context, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks)
			{
				NPCShopTracker tracker = ServerManager.BlockEntityTracker?.NPCShopTracker;
				// Without a tracker or a Colony context no landmark can be checked, so every
				// plausible landmark is removed.
				if (tracker == null || context is not Colony colony)
				{
					plausibleLandmarks.Clear();
					return;
				}
				tracker.FilterLandmarks(chunkPos, colony, ref plausibleLandmarks);
			}
		}
	}
}
