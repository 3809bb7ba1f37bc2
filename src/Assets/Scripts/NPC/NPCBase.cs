/*
 * Models one colony NPC on the server: its position, facing, health, job, active goal, inventory,
 * shop schedule and indicator state. Two update paths drive it: UpdateSim runs the job and goal
 * logic and returns the next simulation time from the state's cooldown, while UpdateReal resends
 * the NPC's position when a connected player is near. Each path compares the time it was called
 * for with the queued time stored on the NPC and returns early when they differ, so outdated queue
 * entries do nothing. SetPosition and LookAt send updates through SendPositionUpdate, which also
 * picks the next real-time slot and marks it dirty for the next update to hand back. Death and
 * colony clearing detach the job, clear the goal, drop the inventory and set IsValid false, after
 * which both update methods return -1 for the next real time.
 */
using System;
using AI;
using Jobs;
using Jobs.Implementations;
using Math = Welremex.Math;
using Welremex;
using Welremex.Collections;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using Vector3Int = Welremex.Vector3Int;
using Random = Welremex.Random;
using Time = Welremex.Time;
using Shared;
using Shared.Networking;
using Shared.Notifications;
using Newtonsoft.Json.Linq;
using static ModLoader;
using ModLoaderInterfaces;
using static World;
using static BlockTypes.BuiltinBlocks.Indices;

namespace NPC
{
	public class NPCBase
	{
		//these are the two times where the npcs will feel free to send position updates spontaneously up to. Otherwise they ignore updates for optimization.
		private const double maxUpdateSentTimerMin = 3.8, maxUpdateSentTimerMax = 4.2;

		/// <summary>
		/// Once passed, UpdateSim re-checks the shop schedule and starvation, then moves this
		/// forward by a random amount taken from the server's reconsider-decision settings.
		/// </summary>
		public ServerTimeStamp TimeToReconsiderShop;

		/// <summary>
		/// A mutable struct held in the field state, so its methods must be called on that field
		/// directly; calling them on a copied local would change only the copy.
		/// </summary>
		public struct NPCState
		{
			public ServerTimeStamp CooldownTill;
			public NPCInventory Inventory;
			public IndicatorState IndicatorState;
			public bool JobIsDone;
			public bool ShouldMoveToNPCShop { get; set; }
			public ushort? ShouldMoveToToolShop;

			/// <summary>
			/// state is a by-value copy, so extending its show time below changes only what gets
			/// stored here. With setcooldown, the NPC's cooldown ends when the indicator's own time
			/// ends, and the stored indicator's time is then extended by Add(100).
			/// </summary>
			public void SetIndicator(IndicatorState state, bool setcooldown = true)
			{
				if (setcooldown)
				{
					CooldownTill = state.TimeToShowIndicator.ToTimeStamp();
					state.TimeToShowIndicator = state.TimeToShowIndicator.Add(100);
				}

				IndicatorState = state;
			}

			public void SetCooldown(ServerTimeSpan delta)
			{
				// Turns the relative span into an absolute timestamp, which UpdateSim reads
				// through CooldownTill.Milliseconds as the next simulation time.
				CooldownTill = delta.ToTimeStamp();
			}

			public void SetCooldown(double seconds) { SetCooldown(ServerTimeSpan.FromSeconds(seconds)); }
			/// <summary>
			/// Picks a random number of seconds between the two bounds, so a call such as (2, 4)
			/// gives a cooldown somewhere from 2 to 4 seconds.
			/// </summary>
			public void SetCooldown(double minSeconds, double maxSeconds) 
			{
				SetCooldown(Random.NextDouble(minSeconds, maxSeconds));
			}


		}

		public NPCBase(Colony colony, NPCID npcID, Vector3Int position, JToken inventory, float health, long nextVisitTicks, long lastVisitTicks, JToken miscToken) :
			this(colony, npcID, position, inventory, health, nextVisitTicks, lastVisitTicks, miscToken, NPCNames.GetNameLoading(colony, npcID)) { }

		/// <summary>
		/// Restores a saved NPC. ShouldMoveToNPCShop starts true when the saved visit time is
		/// already past. IsValid needs a colony, a valid type, a non-negative y and a valid ID. A
		/// "tool" entry in the misc data restores a pending tool-shop trip, matching what
		/// GetMiscJSON writes.
		/// </summary>
		public NPCBase(Colony colony, NPCID npcID, Vector3Int position, JToken inventory, float health, long nextVisitTicks, long lastVisitTicks, JToken miscToken, string name)
		{
			if (string.IsNullOrWhiteSpace(name))
				name = NPCNames.GetNameLoading(colony, npcID);
			this.name = name;
			state.JobIsDone = true;
			this.ID = npcID;
			this.Position = position;
			this.lastChunkPosition = this.Position.ToChunk();
			this.health = health;
			this.Colony = colony;
			this.direction = UnityEngine.Vector3.forward;
			this.NextNPCShopVisitTimeGameTicks = nextVisitTicks;
			this.LastNPCShopVisitSuccessTimeGameTicks = lastVisitTicks;
			this.state.ShouldMoveToNPCShop = NextNPCShopVisitTimeGameTicks < TimeCycle.TotalTime.Value.Ticks;

			this.SetType(NPC.NPCType.LaborerType);

			state.Inventory = new NPCInventory();
			state.Inventory.AddJSON(inventory);
			this.IsValid = colony != null && NPCType.IsValid && Position.y >= 0 && ID.IsValid;
			ActiveGoal = new GoalDummy();

			//Read misc data
			if (miscToken is JObject miscJSON
				&& miscJSON.TryGetValue("tool", out JToken t))
				state.ShouldMoveToToolShop = t.Value<ushort>();
		}

		/// <summary>
		/// Creates a brand-new NPC at full health with a freshly generated ID.
		/// </summary>
		public NPCBase(Colony colony, Vector3Int pos)
		{
			state.JobIsDone = true;
			ID = NPCID.GenerateID();
			Position = pos;
			lastChunkPosition = Position.ToChunk();
			this.Colony = colony;
			direction = Vector3.forward;
			health = colony.ColonyGroup.NPCHealthMax;
			SetType(NPC.NPCType.LaborerType);
			IsValid = colony != null && NPCType.IsValid && Position.y >= 0;

			LastNPCShopVisitSuccessTimeGameTicks = TimeCycle.TotalTime.Value.Ticks - 36000000000; //Set last visit to an hour ago so health regeneration is not allowed
			// Schedules the first shop visit between the end and the start of sleep time.
			NextNPCShopVisitTimeGameTicks = CalculateNextNPCShopVisitTime(TimeCycle.Settings.SleepTimeEnd, TimeCycle.Settings.SleepTimeStart);

			ActiveGoal = new GoalDummy();
			state.Inventory = new NPCInventory();
			this.name = NPCNames.GetName(colony, ID);
		}

		public long NextNPCShopVisitTimeGameTicks { get; set; }
		public long LastNPCShopVisitSuccessTimeGameTicks { get; set; }

		/// <summary>
		/// In TimeSpan ticks, 60 h × 3600 s × 10,000,000 = 2,160,000,000,000. UpdateSim forces a
		/// shop trip beyond the 57-hour limit and sends the starvation notice beyond this one.
		/// </summary>
		private const long SHOP_CRITICAL_TICKS = 2160000000000L; //Equivalent to 60 in game hours
		private const long SHOP_NEARLY_CRITICAL_TICKS = 2052000000000L; //Equivalent to 57 in game hours

		public NPCInventory Inventory
		{
			get { return state.Inventory; }
		}

		private string name;
		public string Name {
			get {
				return name;
			}
		}

		/// <summary>
		/// UpdateSim takes its next simulation time from CooldownTill, so this changes when the
		/// next scheduled update falls.
		/// </summary>
		public void ResetCooldown()
		{
			state.CooldownTill = default;
		}

		/// <summary>
		/// Broadcasts the message type, the variable-length ID and the name, in that order, to
		/// players within NPCNames.UpdateSendRadius of the NPC.
		/// </summary>
		public void SetName(string newName)
		{
			name = newName;

			using (var builder = ByteBuilder.Get())
			{
				builder.Write(ClientMessageType.ReceiveNPCName);
				builder.WriteVariable(ID.id);
				builder.Write(newName);
				Players.SendToNearby(Position, builder, NPCNames.UpdateSendRadius);
			}
		}

		/// <summary>
		/// Returns null when no tool-shop trip is pending; otherwise only the "tool" key that the
		/// loading constructor reads back.
		/// </summary>
		public JObject GetMiscJSON()
		{
			JObject output = null;

			if (state.ShouldMoveToToolShop != null)
			{
				output = new JObject();
				output["tool"] = (JToken)state.ShouldMoveToToolShop.Value;
			}

			return output;
		}

		#region Data

		public Vector3Int Position { get; private set; }

		public Colony Colony { get; private set; }

		public NPCID ID { get; }

		public Jobs.IJob Job { get; private set; }
		public NPCType NPCType { get; private set; }
		/// <summary>
		/// Both constructors set a GoalDummy, so the many unguarded calls on this have an object.
		/// </summary>
		public INPCGoal ActiveGoal;

		public bool IsValid { get; set; }

		/// <summary>
		/// Set by SetType to 1 / movementSpeed. SetSpeedMultiplier leaves it unchanged.
		/// </summary>
		public float oneOverSpeed; // stored here for easy access for goals mostly

		#endregion  /* Data */

		#region Update Cycle

		/// <summary>
		/// Only reports a location while the goal's state is Okay.
		/// </summary>
		public bool TryGetLastGoal(out Vector3Int goal)
		{
			goal = default;

			if (ActiveGoal.GetState(this) != ENPCGoalState.Okay)
				return false;

			return ActiveGoal.TryGetGoalLocationDebug(out goal);
		}

		/// <summary>
		/// Writes the ID, the current position and the goal location, in that order, and writes
		/// nothing when it returns false.
		/// </summary>
		public bool TryGatherDebugData(ByteBuilder b)
		{
			if (ActiveGoal.GetState(this) != ENPCGoalState.Okay)
				return false;

			if (!ActiveGoal.TryGetGoalLocationDebug(out Vector3Int location))
				return false;

			b.WriteVariable(ID.id);
			b.Write(Position);
			b.Write(location);
			return true;
		}

		/// <summary>
		/// The chunk registration moves only when the new position crosses into another chunk. A y
		/// below zero sets IsValid false instead of removing the NPC here. Position callbacks run
		/// before the update is sent to clients.
		/// </summary>
		public void SetPosition(Vector3Int position)
		{
			if (Position == position)
				return;

			Position = position;
			Vector3Int newChunk = position.ToChunk();

			if (newChunk != lastChunkPosition)  // as few as possible npcs are registered to chunks, this should be update only when one goes out of chunk
			{
				NPCTracker.UpdateNPCChunk(this.ID, lastChunkPosition, newChunk);
				lastChunkPosition = newChunk;
			}

			if (position.y < 0)
				IsValid = false; //mark invalid, will be removed next update as can't clear now

			ServerManager.BlockEntityCallbacks.EntityPositionCallbacks.TriggerCallbacks(position, this);

			SendPositionUpdate();
		}

		/// <summary>
		/// The old goal is cleared. Unlike the generic overload, this does not call Setup on the
		/// new goal or ask the old one for permission.
		/// </summary>
		public void SetGoal(INPCGoal newGoal)
		{
			ActiveGoal.Clear();
			ActiveGoal = newGoal;
		}

		/// <summary>
		/// Does nothing if the goal is already a T, and the current goal may refuse the change
		/// through AllowGoalChange.
		/// </summary>
		public void SetGoal<T>() where T : INPCGoal, new()
		{
			if (ActiveGoal is T)
				return;

			if (ActiveGoal.AllowGoalChange<T>())
			{
				ActiveGoal.Clear();
				ActiveGoal = new T();
				ActiveGoal.Setup(this);
			}
		}

		/// <summary>
		/// The previous job is detached only while it is still valid. The new job's type is applied
		/// before the job receives this NPC.
		/// </summary>
		public void TakeJob(IJob jobNew)
		{
			IJob previous = Job;
			Job = jobNew;
			if (previous != null && previous.IsValid)
				previous.SetNPC(null);
			SetType(jobNew.NPCType);
			jobNew.SetNPC(this);

			// A value below 1 means no visit is set, and long.MaxValue means "never". Only in
			// those cases is a visit computed from the new job's shop hours.
			if (this.NextNPCShopVisitTimeGameTicks < 1 || this.NextNPCShopVisitTimeGameTicks == long.MaxValue)
				this.NextNPCShopVisitTimeGameTicks = CalculateNextNPCShopVisitTime(Job.NPCShopGameHourMinimum, Job.NPCShopGameHourMaximum);

			ActiveGoal.OnJobChange(this);
			ModLoader.Callbacks.OnNPCJobChanged.Invoke((this, previous, Job));

			// A cooldown more than 300 away is capped at 300 and requeued under the new sim time.
			// That makes the older queue entry stale, so the new job runs soon.
			if (state.CooldownTill.TimeTillThis > 300)
			{
				state.CooldownTill.EnsureAtMost(300);
				queuedNextUpdateSimTIme = state.CooldownTill.Milliseconds;
				NPCTracker.updateQueueSim.Add(queuedNextUpdateSimTIme, this);
			}
		}

		/// <summary>
		/// Compares the exact type, so a subclass of LaborerJob is also replaced with a plain
		/// LaborerJob.
		/// </summary>
		public void ClearJob()
		{
			if (Job == null || Job.GetType() != typeof(LaborerJob))
				TakeJob(new LaborerJob(Colony));
		}

		/// <summary>
		/// Negative hours return long.MaxValue, meaning no visit. If the hour is 20 with a 7–12
		/// window, the minimum is 7 − 20 + 24 = 11 and the maximum is 16 hours from now, which
		/// lands between 7 and 12 the next day.
		/// </summary>
		public static long CalculateNextNPCShopVisitTime(float shopHoursMin, float shopHoursMax)
		{
			if (shopHoursMin < 0 || shopHoursMax < 0)
				return long.MaxValue;

			float currentHour = TimeCycle.TimeOfDayHours;

			float minHoursFromNow = shopHoursMin - currentHour + (currentHour <= shopHoursMin ? 0 : 24);

			float maxHoursFromNow = minHoursFromNow + (shopHoursMax - shopHoursMin);

			return (TimeCycle.TotalTime.Value.Add(TimeSpan.FromHours(Random.NextFloat(minHoursFromNow, maxHoursFromNow))).Ticks);
		}

		/// <summary>
		/// Sends an update only when TrySetDirection reports a real change of facing.
		/// </summary>
		public void LookAt(UnityEngine.Vector3 lookPosition)
		{
			if (this.TrySetDirection(lookPosition - Position.Vector))
				SendPositionUpdate();
		}

		/// <summary>
		/// Each queued field holds the time an update-queue entry was made for. An update call
		/// carrying any other time is stale. The dirty flag tells the next update to return the new
		/// real time so it can be queued.
		/// </summary>
		public double queuedNextUpdateRealTime;
		public long queuedNextUpdateSimTIme;
		public bool queuedNextUpdateRealTimeIsDirty;
		/// <summary>
		/// Every send also reschedules the next spontaneous resend to 3.8–4.2 s from now. The goal
		/// may override the transform. If it gives a precise position or a rotation, a full message
		/// is sent, with the rotation built from the flat direction when only a position was given.
		/// </summary>
		public void SendPositionUpdate()
		{
			double randomNextUpdateOffset = Random.NextDouble(maxUpdateSentTimerMin, maxUpdateSentTimerMax);
			double nextUpdateRealTime = Time.SecondsSinceStartDoubleThisFrame + randomNextUpdateOffset;
#pragma warning disable RCS1233 // Use short-circuiting operator.
			if (nextUpdateRealTime != queuedNextUpdateRealTime) //takes negligible more performance than assigning directly, and avoids resets in update navigation
#pragma warning restore RCS1233 // Use short-circuiting operator.
			{
				queuedNextUpdateRealTime = nextUpdateRealTime;
				queuedNextUpdateRealTimeIsDirty = true;
			}

			Vector3Int position = Position;
			Vector2 dir = new Vector2(direction.x, direction.z);

			Vector3? pos = null;
			Quaternion? quat = null;
			ActiveGoal.GetTransformData(ref position, ref dir, ref pos, ref quat);

			if (pos != null || quat != null)
				NetworkWrapper.NPCUpdates.SendFull(this.NPCType, this.ID, speed, pos ?? position.Vector, quat ?? Quaternion.LookRotation(new Vector3(dir.x, 0, dir.y), Vector3.up));
			else
				NetworkWrapper.NPCUpdates.SendBasic(this.NPCType, ID, speed, position, dir);
		}

		public NPCSpeed speed; //public for speed, inline forced

		/// <summary>
		/// Returns -1 for an invalid NPC. A stale call returns the new queued time if it is dirty,
		/// and 0 otherwise.
		/// </summary>
		public void UpdateReal(double usedUpdateTime, out double nextUpdateRealTime)
		{
			if (!IsValid)
			{
				nextUpdateRealTime = -1;
				return;
			}

			if (usedUpdateTime != queuedNextUpdateRealTime)
			{
				if (queuedNextUpdateRealTimeIsDirty)
				{
					queuedNextUpdateRealTimeIsDirty = false;
					nextUpdateRealTime = queuedNextUpdateRealTime;
					return;
				}

				nextUpdateRealTime = 0;
				return;
			}

			var players = Players.ConnectedPlayers;
			Vector3Int position = Position;
			bool anyPlayerClose = false;
			for (int i = 0; i < players.Count; i++)
			{
				Players.Player player = players[i];
				if (player.IsConnectionReady)
				{
					// Closeness uses the largest axis distance. With a draw distance of 200 the
					// limit is 140, so a player offset by (150, 3, 10) does not count.
					int dist = Math.Min(140, player.DrawDistance); //Attempt to prevent frustum culling
					Vector3Int delta = player.VoxelPosition - position;
					if (delta.MaxPartAbs <= dist)
					{
						anyPlayerClose = true;
						break;
					}
				}
			}
			if (anyPlayerClose)
			{
				// SendPositionUpdate has just set a new queued time. It is returned directly, so
				// the dirty flag is cleared to avoid returning it twice.
				SendPositionUpdate();
				queuedNextUpdateRealTimeIsDirty = false;
				nextUpdateRealTime = queuedNextUpdateRealTime;
			}
			else //no need to send updates, as nobody loaded the entity
			{
				double randomNextUpdateOffset = Random.NextDouble(maxUpdateSentTimerMin, maxUpdateSentTimerMax);
				nextUpdateRealTime = queuedNextUpdateRealTime = Time.SecondsSinceStartDoubleThisFrame + randomNextUpdateOffset;
			}
		}

		/// <summary>
		/// Walks a pooled AI.Path. pathIndex is the step most recently moved to, and replacing or
		/// clearing the path returns the old one to the pool.
		/// </summary>
		public struct NPCPath
		{
			public AI.Path path;
			public int pathIndex;

			/// <summary>
			/// Returns true if path exists and has positions
			/// </summary>
			public bool Exists
			{
				get
				{
					return path != null && path.HasPositions;
				}
			}

			/// <summary>
			/// Returns true if there is no valid path OR if you're at the end
			/// </summary>
			public bool IsDone
			{
				get
				{
					// With 5 positions, index 4 is the last one, so IsDone is true. At index 2,
					// CountLeft is 5 − 2 − 1 = 2.
					return path == null || pathIndex >= path.Count - 1;
				}
			}

			/// <summary>
			/// Returns the number of moves left
			/// </summary>
			public int CountLeft
			{
				get
				{
					if (path != null)
						return path.Count - pathIndex - 1;
					else
						return int.MaxValue;
				}
			}

			public void SetPath(Path path)
			{
				Path.Return(this.path);
				this.path = path;
				this.pathIndex = 0;
			}

			public bool HasGoal(Vector3Int g)
			{
				return path != null
					&& path.Goal == g;
			}

			public void Clear()
			{
				if (path != null)
				{
					AI.Path.Return(path);
					path = null;
				}
			}

			/// <summary>
			/// Attempts to get next step of the path; clears the path when it is invalid or its end is reached
			/// </summary>
			public EMoveResult TryMoveOne(out Vector3Int position)
			{
				position = default(Vector3Int);

				if (path == null)
					return EMoveResult.PathInvalid;

				if (pathIndex + 1 < path.pathPrecise.Count)
				{
					if (path.IsMovable(pathIndex + 1, out bool movable))
					{
						if (movable)
						{
							position = path.pathPrecise[++pathIndex];
							return EMoveResult.Success;
						}
						else
						{
							Clear();
							return EMoveResult.PathInvalid;
						}
					}
					else
						return EMoveResult.NotLoaded;
				}
				else
				{
					if (path.pathPrecise.Count > 0)
						position = path.pathPrecise[path.pathPrecise.Count - 1];
					Clear();
					return EMoveResult.AtEnd;
				}
			}
			/// <summary>
			/// Same steps as the overload above, but the movability check samples the world through
			/// the caller's reusable cache.
			/// </summary>
			public EMoveResult TryMoveOne(ref StructList<WorldMultiSampleData> cache, out Vector3Int position)
			{
				position = default;

				if (path == null)
					return EMoveResult.PathInvalid;

				if (pathIndex + 1 < path.pathPrecise.Count)
				{
					if (path.IsMovable(ref cache, pathIndex + 1, out bool movable))
					{
						if (movable)
						{
							position = path.pathPrecise[++pathIndex];
							return EMoveResult.Success;
						}
						else
						{
							Clear();
							return EMoveResult.PathInvalid;
						}
					}
					else
						return EMoveResult.NotLoaded;
				}
				else
				{
					if (path.pathPrecise.Count > 0)
						position = path.pathPrecise[path.pathPrecise.Count - 1];
					Clear();
					return EMoveResult.AtEnd;
				}
			}

			public enum EMoveResult
			{
				PathInvalid,    //no or invalid path, if path is cleared this one is returned only
				NotLoaded,      //path is outside currenly loaded area
				Success,        //move success
				AtEnd           //end of path reached
			}

			/// <summary>
			/// A path needs rebuilding when it is missing, empty, aimed at a different goal, or
			/// already at its last step.
			/// </summary>
			public bool NeedsRecalculation(Vector3Int jobGoalLocationStanding)
			{
				return path == null
					|| !path.HasPositions
					|| path.Goal != jobGoalLocationStanding
					|| pathIndex >= path.Count - 1;
			}
		}

		/// <summary>
		/// Runs in this order: stale check, job repair, shop and starvation checks, goal choice,
		/// job update, goal update, indicator send. The next sim time then comes from the cooldown,
		/// and the next real time is returned only if a position send marked it dirty.
		/// </summary>
		public void UpdateSim(long usedSimTime, out long nextUpdateSimTime, out double nextUpdateRealTime)
		{
			if (!IsValid)
			{
				nextUpdateRealTime = -1;
				queuedNextUpdateSimTIme = nextUpdateSimTime = 0;
				return;
			}

			if (usedSimTime != queuedNextUpdateSimTIme)
			{
				nextUpdateRealTime = 0;
				nextUpdateSimTime = 0;
				return;
			}

			if (Job == null || !Job.IsValid)
				ClearJob();
			if (TimeToReconsiderShop.IsPassed)
			{
				long gameTime = TimeCycle.TotalTime.Value.Ticks;

				if ((!state.ShouldMoveToNPCShop) && this.NextNPCShopVisitTimeGameTicks < gameTime)
				{
					state.ShouldMoveToNPCShop = true;
					this.NextNPCShopVisitTimeGameTicks = CalculateNextNPCShopVisitTime(Job.NPCShopGameHourMinimum, Job.NPCShopGameHourMaximum);
				}

				// With the last success at time T and the game now at T + 58 h, this passes the
				// 57-hour limit and forces a shop trip, but stays under the 60-hour starvation
				// limit.
				long timeSinceVisitSuccessTicks = gameTime - this.LastNPCShopVisitSuccessTimeGameTicks;

				if (timeSinceVisitSuccessTicks > SHOP_NEARLY_CRITICAL_TICKS)
				{
					if (!state.ShouldMoveToNPCShop)
					{
						state.ShouldMoveToNPCShop = true;
						this.NextNPCShopVisitTimeGameTicks = CalculateNextNPCShopVisitTime(Job.NPCShopGameHourMinimum, Job.NPCShopGameHourMaximum);
					}
					if (timeSinceVisitSuccessTicks > SHOP_CRITICAL_TICKS)
					{
						// Sends the starvation notice and leaves both queues without calling
						// OnDeath.
						Colony.ColonyGroup.NotificationManager.TriggerNPCDiedNotification(Colony.ColonyID, NPCDeath.EReason.Starving, NPCType);
						nextUpdateRealTime = -1;
						nextUpdateSimTime = 0;
						queuedNextUpdateSimTIme = 0;
						return; //Stop updating this npc now that they've stopped existing
					}
				}

				int min = ServerManager.ServerSettings.NPCs.ReconsiderDecisionTimeMinimum;
				int max = ServerManager.ServerSettings.NPCs.ReconsiderDecisionTimeMaximum;
				TimeToReconsiderShop = ServerTimeStamp.Now.Add(Random.Next(min, max));
			}			

			if (state.ShouldMoveToNPCShop)
				this.SetGoal<GoalNPCShop>();
			else if (state.ShouldMoveToToolShop != null)
			{
				// A pending trip for the notools type is dropped, and the job is marked done
				// instead.
				if (state.ShouldMoveToToolShop.Value == notools)
				{
					state.ShouldMoveToToolShop = null;
					state.JobIsDone = true; //set job to done, will activate next tick
				}
				else
				{
					SetGoal<GoalToolShop>();
					// The tool type is set only if SetGoal actually installed a GoalToolShop,
					// because the current goal may have refused the change.
					if (ActiveGoal is GoalToolShop gts)
						gts.ToolTypeTaken = state.ShouldMoveToToolShop.Value;
				}

			}
			Job.OnNPCUpdate(this);

			ActiveGoal.OnNPCUpdate(this);
			SendIndicatorIfSet();
			queuedNextUpdateSimTIme = nextUpdateSimTime = state.CooldownTill.Milliseconds;
			if (queuedNextUpdateRealTimeIsDirty)
			{
				nextUpdateRealTime = queuedNextUpdateRealTime;
				queuedNextUpdateRealTimeIsDirty = false;
			}
			else
			{
				nextUpdateRealTime = 0;
			}
		}

		/// <summary>
		/// Mods may change ResultDamage and HitForce through OnNPCHit, and the results are read
		/// before the pooled object is returned in finally. With health 50 after the hit and a
		/// maximum of 100, 0.5 is sent to nearby players.
		/// </summary>
		public void OnHit(float damage, Vector3? force, object hitSource = null, OnHitData.EHitSourceType hitSourceType = OnHitData.EHitSourceType.None)
		{
			OnHitData hitData = OnHitData.ObjectPool.Get();
			try
			{
				hitData.HitDamage = damage;
				hitData.HitSourceType = hitSourceType;
				hitData.HitSourceObject = hitSource;
				hitData.ResultDamage = damage;
				hitData.HitForce = force;

				ModLoader.Callbacks.OnNPCHit.Invoke(this, hitData);
				this.health -= hitData.ResultDamage;
				force = hitData.HitForce;
			}
			finally
			{
				OnHitData.ObjectPool.Return(hitData);
			}

			if (health <= 0)
				OnDeath(force, hitSourceType switch
				{
					OnHitData.EHitSourceType.FallDamage => NPCDeath.EReason.Misc,
					OnHitData.EHitSourceType.Misc => NPCDeath.EReason.Misc,
					OnHitData.EHitSourceType.NPC => NPCDeath.EReason.NPC,
					OnHitData.EHitSourceType.Monster => NPCDeath.EReason.Monster,
					OnHitData.EHitSourceType.PlayerClick => NPCDeath.EReason.Player,
					OnHitData.EHitSourceType.PlayerProjectile => NPCDeath.EReason.Player,
					OnHitData.EHitSourceType.Trap => NPCDeath.EReason.Trap,
					_ => NPCDeath.EReason.Misc
				});
			else
				Indicator.SendHealthToAllNear(ID, 5, this.health / this.Colony.ColonyGroup.NPCHealthMax, this.Position);
		}

		public void OnHit(float damage, object hitSource = null, OnHitData.EHitSourceType hitSourceType = OnHitData.EHitSourceType.None)
		{
			OnHit(damage, null, hitSource, hitSourceType);
		}

		#region OnDeath
		/// <summary>
		/// Removes the NPC like a death, but with no notification, sound, ragdoll or
		/// Colony.RemoveNPC call. The IsValid guard makes repeat calls do nothing.
		/// </summary>
		public void OnColonyClear()
		{
			if (IsValid)
			{
				ModLoader.Callbacks.OnNPCDied.Invoke(this);

				Indicator.CancelIndicatorNear(ID, Position);
				NetworkWrapper.NPCUpdates.SendRemoval(ID, Position);
				this.ActiveGoal.Clear();
				
				if (Job != null && Job.IsValid)
					Job.SetNPC(null);
				Job = null;
				this.NPCType = new NPCType(0);
				this.Colony = null;
				this.state.Inventory = null;
				IsValid = false;
			}
		}

		/// <summary>
		/// A Fired reason only removes the model, while other reasons play a grunt and send a
		/// ragdoll with the force. RemoveNPC runs before Colony is set to null, since it is called
		/// through that reference.
		/// </summary>
		public void OnDeath(Vector3? force, NPCDeath.EReason? reason = null)
		{
			if (IsValid)
			{
				if (reason != null)
					Colony.ColonyGroup.NotificationManager.TriggerNPCDiedNotification(Colony.ColonyID, reason.Value, NPCType);
				
				ModLoader.Callbacks.OnNPCDied.Invoke(this);
				Indicator.CancelIndicatorNear(ID, Position);
				if (reason == null || reason != NPCDeath.EReason.Fired)
				{
					AudioManager.SendAudio(Position.Vector, "grunt");
					NetworkWrapper.NPCUpdates.SendRagdoll(ID, Position, force);
				}
				else
					NetworkWrapper.NPCUpdates.SendRemoval(ID, Position);

				this.ActiveGoal.Clear();
				if (Job != null && Job.IsValid)
					Job.SetNPC(null);
				Job = null;
				this.NPCType = new NPCType(0);
				this.Colony.RemoveNPC(this); // we assume here the only way to die is to be 'removed'
				this.Colony = null;
				this.state.Inventory = null;
				IsValid = false;
			}
		}
		
		public void OnDeath(NPCDeath.EReason? reason = null)
		{
			OnDeath(null, reason);
		}
		#endregion


		/// <summary>
		/// Forwards to the state struct through the field, so the change is kept.
		/// </summary>
		public void SetIndicatorState(IndicatorState indicatorState, bool setCooldown = true)
		{
			state.SetIndicator(indicatorState, setCooldown);
		}

		/// <summary>
		/// Only connected players who own this colony group and are strictly within
		/// Indicator.NearbyRadius receive it. The reset afterwards means each indicator is sent
		/// once.
		/// </summary>
		public void SendIndicatorIfSet()
		{
			if (state.IndicatorState.TimeToShowIndicator.IsNonInstant)
			{
				var players = Players.ConnectedPlayers;
				var group = Colony.ColonyGroup;
				for (int i = 0; i < players.Count; i++)
				{
					var player = players[i];
					if (player.IsConnectionReady && player.OwnsColony(group))
					{
						if (((player.VoxelPosition - this.Position).MaxPartAbs) < Indicator.NearbyRadius)
							Indicator.SendIconIndicatorToPlayer(ID.id, state.IndicatorState, player);
					}
				}
				state.IndicatorState.TimeToShowIndicator.Reset();
			}
		}

		#endregion
		/// <summary>
		/// Drops y and normalizes unless the squared length is already within 0.999–1.001. (3, 5,
		/// 4) becomes (0.6, 0, 0.8). A squared length of 0.01 or less is rejected, and true is
		/// returned only when the facing changes.
		/// </summary>
		public bool TrySetDirection(Vector3 newDirection)
		{
			newDirection.y = 0;
			float lengthSqr = newDirection.x * newDirection.x + newDirection.z * newDirection.z;
			if (lengthSqr <= 0.999f || lengthSqr >= 1.001f)
			{
				if (lengthSqr > 0.01f)
				{
					float length = 1f / Math.Sqrt(lengthSqr);
					newDirection = new UnityEngine.Vector3(newDirection.x * length, 0, newDirection.z * length);
				}
				else
					return false;
			}

			if (direction != newDirection)
			{
				direction = newDirection;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Same flattening and normalizing as TrySetDirection, but a near-zero vector keeps the
		/// previous direction without reporting it.
		/// </summary>
		public void SetDirection(Vector3 newDirection)
		{
			newDirection.y = 0;
			float lengthSqr = newDirection.x * newDirection.x + newDirection.z * newDirection.z;
			if (lengthSqr > 0.999f && lengthSqr < 1.001f)
			{
				direction = newDirection;
				return;
			}

			if (lengthSqr > 0.01f)
			{
				float length = 1f / Math.Sqrt(lengthSqr);
				newDirection = new UnityEngine.Vector3(newDirection.x * length, 0, newDirection.z * length);

				direction = newDirection;
			}
		}

		/// <summary>
		/// The type changes only when the type differs and its settings are found. Speed and
		/// oneOverSpeed are rebuilt from that type's movement speed.
		/// </summary>
		public void SetType(NPCType newType)
		{
			
			NPCType current = this.NPCType;
			if (current.Type != newType.Type)
			{
				if (newType.TryGetSettings(out NPCTypeStandardSettings settings))
				{
					this.NPCType = newType;
					this.oneOverSpeed = 1f / settings.movementSpeed;
					this.speed = new NPCSpeed(settings.movementSpeed);
				}
			}
		}

		/// <summary>
		/// Always built from the type's base movement speed, so repeated multipliers replace each
		/// other instead of compounding.
		/// </summary>
		public void SetSpeedMultiplier(float multiplier)
		{
			if (this.NPCType.TryGetSettings(out NPCTypeStandardSettings settings))
			{
				this.speed = new NPCSpeed(multiplier, settings.movementSpeed);
			}
		}

		/// <summary>
		/// Clears the trip, marks the job done and shows the taken tool, which also sets a cooldown
		/// of 1.6–2.2 seconds.
		/// </summary>
		public void OnNPCAtToolShop(ushort toolTypeTaken)
		{
			state.ShouldMoveToToolShop = null;
			state.JobIsDone = true;
			state.SetIndicator(IndicatorState.NewItemIndicator(Random.NextFloat(1.6f, 2.2f), toolTypeTaken), true);
		}

		public void OnNPCAtNPCShop()
		{
			// Measured before the colony handles the visit. If it is nearly critical and nothing
			// was bought, a longer missing-item indicator shows and ShouldMoveToNPCShop stays
			// true, so the NPC keeps trying.
			bool nearlyCritical = TimeCycle.TotalTime.Value.Ticks - LastNPCShopVisitSuccessTimeGameTicks > SHOP_NEARLY_CRITICAL_TICKS;
			ushort? boughtType = Colony.OnNPCShopVisit(this);

			if (nearlyCritical && boughtType == null)
			{
				state.SetIndicator(IndicatorState.NewMissingItemIndicator(Random.NextFloat(8f, 15f), npcshop), true);
				return;
			}

			float healthMax = Colony.ColonyGroup.NPCHealthMax;
			if (health < healthMax)
			{
				health = healthMax;
				Indicator.SendHealthToAllNear(ID, 1f, 1f, Position);
			}

			if (boughtType != null)
				state.SetIndicator(IndicatorState.NewItemIndicator(Random.NextFloat(1f, 3f), boughtType.Value), true);
			else
				state.SetIndicator(IndicatorState.NewMissingItemIndicator(Random.NextFloat(1f, 3f), npcshop), true);

			state.ShouldMoveToNPCShop = false;
			state.JobIsDone = true;
		}

		public Vector3 direction;

		public Vector3Int lastChunkPosition;

		public float health;

		public NPCState state;

		/// <summary>
		/// For a player click with positive damage on a laborer idling at the banner, only 40% of
		/// the damage lands, so 10 becomes 4. The goal is then updated at once and the NPC requeued
		/// under its new cooldown time.
		/// </summary>
		public class Callbacks : IOnNPCHit, IModCallbackConsumer
		{
			public void OnNPCHit(NPCBase npc, OnHitData hit)
			{
				if (hit.HitSourceType != OnHitData.EHitSourceType.PlayerClick)
					return;

				if (!(npc.Job is LaborerJob))
					return;

				if (!(npc.ActiveGoal is GoalIdleAroundBanner idleGoal))
					return;

				if (hit.HitDamage <= 0f)
					return;

				hit.ResultDamage *= 0.4f;
				idleGoal.OnNPCUpdate(npc);
				npc.queuedNextUpdateSimTIme = npc.state.CooldownTill.Milliseconds;
				NPCTracker.updateQueueSim.Add(npc.queuedNextUpdateSimTIme, npc);
			}
		}
	}
}
