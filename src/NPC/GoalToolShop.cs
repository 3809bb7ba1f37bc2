/*
 * Sends an NPC to the nearest tool shop its colony may use, then calls OnNPCAtToolShop with
 * ToolTypeTaken. It goes through the same stages as GoalNPCShop (poll the request, walk the path,
 * search and queue) and keeps the stand position to avoid re-pathing. Unlike that goal, a failed
 * path request, a missing tracker or colony, or no shop in range still lead to OnArrived, so the
 * tool-shop callback runs whether or not a shop was reached.
 */
using BlockEntities.Helpers;
using BlockEntities.Implementations;
using Welremex;

namespace NPC
{
	public class GoalToolShop : INPCGoal
	{
		private const int SearchRadius = 250;

		private static readonly InstanceTracker<ToolshopTracker.Toolshop>.WhereConditionWithData<Colony> IsColonyShop = (Vector3Int position, ToolshopTracker.Toolshop shop, ref Colony colony) => ToolshopTracker.FilterLandmarkToColony(colony, shop);

		private NPCBase npc;

		private NPCBase.NPCPath path;

		private GoalJob.PathRequest request;

		private Vector3Int shopPosition = Vector3Int.invalidPos;

		private Vector3Int standPosition = Vector3Int.invalidPos;

		/// <summary>
		/// Item type handed to OnNPCAtToolShop on arrival; it is set from outside this class.
		/// </summary>
		public ushort ToolTypeTaken { get; set; }

		public void Setup(NPCBase npc)
		{
			this.npc = npc;
		}

		public void OnNPCUpdate(NPCBase npc)
		{
			this.npc = npc;
			// The visit is triggered by a non-null ShouldMoveToToolShop rather than by a boolean
			// flag.
			if (npc.state.ShouldMoveToToolShop == null)
			{
				npc.state.SetCooldown(0.1, 0.2);
				return;
			}
			if (request != null)
			{
				switch (GoalJob.PollRequest(npc, ref request, ref path))
				{
					case GoalJob.ERequestState.Success:
						MoveToToolShop(npc);
						return;
					case GoalJob.ERequestState.Failed:
						OnArrived(npc);
						return;
				}
				return;
			}
			if (path.path != null)
			{
				MoveToToolShop(npc);
				return;
			}
			ToolshopTracker tracker = ServerManager.BlockEntityTracker?.ToolShopTracker;
			Colony colony = npc.Colony;
			if (tracker == null || colony == null || !tracker.Positions.TryGetClosestWhere(npc.Position, IsColonyShop, ref colony, out Vector3Int found, out ToolshopTracker.Toolshop _, SearchRadius))
			{
				OnArrived(npc);
				return;
			}
			if (found == shopPosition && npc.Position == standPosition)
			{
				OnArrived(npc);
				return;
			}
			shopPosition = found;
			request = GoalJob.PathRequest.Queue(npc.Position, found, true);
			npc.state.SetCooldown(0.1, 0.2);
		}

		private void MoveToToolShop(NPCBase npc)
		{
			switch (GoalJob.MoveAlongPath(npc, ref path))
			{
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
			// shopPosition can still be invalidPos here when arrival follows a failed search, so
			// the NPC turns only toward a real shop tile other than its own.
			if (shopPosition != Vector3Int.invalidPos && shopPosition != npc.Position)
			{
				npc.LookAt(shopPosition.Vector);
			}
			npc.OnNPCAtToolShop(ToolTypeTaken);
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
			// Besides the usual release conditions, a switch to GoalNPCShop is always allowed,
			// even in the middle of a visit.
			return npc == null || !npc.IsValid || npc.state.ShouldMoveToToolShop == null || typeof(T) == typeof(GoalNPCShop);
		}
	}
}
