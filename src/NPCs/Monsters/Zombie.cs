/*
 * Drives a single hostile monster on the server: it keeps health, position, facing and a current
 * goal (a colony banner, a colonist NPC, a player, or idle wandering), and it fights whatever it
 * reaches. Each call to Update either acts on the current ZombieDecision or hands goal choice to a
 * ZombieGoalFindingJob, which runs on the pathing thread and writes back through ApplyResult. Each
 * step along a path is checked by a ZombieMoveValidJob in the same way. The monster, the decision
 * and both jobs share the decision field, the cooldown in nextUpdate and the position. Clients
 * hear of movement, hits, death and removal through network update calls.
 */
using System;
using System.Collections.Generic;
using BlockEntities.Implementations;
using static ModLoader;
using Newtonsoft.Json.Linq;
using NPC;
using Welremex;
using Saving;
using UnityEngine;
using UnityEngine.Profiling;
using Unity.Mathematics;
using Player = Players.Player;
using Math = Welremex.Math;
using Random = Welremex.Random;
using Time = Welremex.Time;
using Vector3Int = Welremex.Vector3Int;

namespace Monsters
{
    /// <summary>
    /// Holds the live monster state. The pathing jobs nested below read and write its protected
    /// fields directly, so those fields form part of the contract with the jobs.
    /// </summary>
    public class Zombie : IMonster
    {
        /// <summary>
        /// Longest gap, in seconds, between basic network updates while the monster stands still.
        /// Update sends again once Time.SecondsSinceStartDoubleThisFrame passes nextSend.
        /// </summary>
        public static double MaxTimeBetweenUpdateSends = 4;

        protected NPCID id;
        protected NPCType type;

        public virtual float CurrentHealth { get; set; }

		/// <summary>
		/// Chunk last reported to MonsterTracker. SetPosition compares against it so that the
		/// tracker only hears of real chunk changes.
		/// </summary>
		protected Vector3Int lastChunkPosition;
		/// <summary>
		/// Mutable struct stored in place. Methods called on this field change it directly, so
		/// assigning a new ZombieDecision here also resets the value that a running Do call sees as
		/// this.
		/// </summary>
		protected ZombieDecision decision;
		/// <summary>
		/// Colony whose banners this monster attacks. It is null when a saved record had no goal
		/// colony id.
		/// </summary>
		protected Colony originalGoal;

        /// <summary>
        /// Server time in seconds before which Update does nothing but network sends. SetCooldown,
        /// OnFreeze and the move job push it forward.
        /// </summary>
        protected double nextUpdate;
        /// <summary>
        /// Frame time after which Update sends another basic update. SendUpdate sets it.
        /// </summary>
        protected double nextSend;
        protected Vector3Int position;
        protected Vector3 direction;
        /// <summary>
        /// In-game hours (TimeCycle.TotalHours) when a banner, NPC or player goal was last found or
        /// confirmed. Update kills a monster that has gone without one for over 20 hours.
        /// </summary>
        protected double lastValidGoalTime;
		protected NPCSpeed speed;

        public double LastValidGoalTime => lastValidGoalTime;
        public NPCType NPCType => type;
        public Vector3Int Position => position;
        public NPCID ID => id;
        public virtual float TotalHealth => monsterSettings.initialHealth;
        /// <summary>
        /// Aim point one block above the monster's voxel position.
        /// </summary>
        public virtual Vector3 PositionToAimFor => Position.Add(0, 1, 0).Vector;
        public virtual Vector3 Direction => direction;
        public virtual bool IsValid { get { return isValid; } set => isValid = value; }
        public virtual Colony OriginalGoal => originalGoal;
        public virtual float MovementSpeed => speed.Speed;
        public virtual float MovementSpeedMultiplier => speed.Multiplier;

        protected bool isValid = true;

        public NPCTypeMonsterSettings monsterSettings;

        private const float NPCReturnPunchDamage = 15f;

        /// <summary>
        /// Spawns a monster already heading to a banner along the given path, starting at the
        /// path's start voxel. If the type has no monster settings, health and speed keep their
        /// default values.
        /// </summary>
        public Zombie(NPCType type, AI.Path path, Colony originalGoal)
        {
            this.type = type;
            this.originalGoal = originalGoal;

            // The decision owns the path from here on. Clear later hands it back to the AI.Path
            // pool.
            decision = new ZombieDecision(path, EZombieGoal.Banner);

            id = NPCID.GenerateID();

            position = path.Start;
            direction = Vector3.forward;
            lastChunkPosition = path.Start.ToChunk();
            lastValidGoalTime = TimeCycle.TotalHours;

			if (type.TryGetSettings(out monsterSettings))
            {
				CurrentHealth = monsterSettings.initialHealth;
				speed = new NPCSpeed(1, monsterSettings.movementSpeed);
			}
        }

        /// <summary>
        /// Rebuilds a monster from a saved world record. Its decision starts empty, so the first
        /// Update queues a goal search.
        /// </summary>
        public Zombie(WorldDB.MonsterData data)
        {
            type = new NPCType(data.NpcType);
            // A goal colony id of zero or below means the record had no goal colony.
            originalGoal = data.GoalColonyID > 0 ? ServerManager.ColonyTracker.Get(new ColonyID(data.GoalColonyID)) : null;
            id = new NPCID(data.NpcID);                                  //retrieve save
            decision = new ZombieDecision();

            position = new Vector3Int(data.PosX, data.PosY, data.PosZ);
            direction = Vector3.forward;
            lastChunkPosition = position.ToChunk();
            lastValidGoalTime = data.LastValidGoalTime;

            CurrentHealth = data.Health;
            type.TryGetSettings(out monsterSettings);
            // Saved health never goes above the type's current initial health. For example, a
            // saved 150 with initialHealth 100 loads as 100.
            CurrentHealth = Math.Min(CurrentHealth, monsterSettings.initialHealth);

            // Reads back the speed multiplier that GetSaveMiscData writes. Records without it use
            // a multiplier of 1.
            if (data.Misc is JObject jObject &&
                jObject.ContainsKey("speedMulti"))
            {
                speed = new NPCSpeed(jObject.Value<float>("speedMulti"), monsterSettings.movementSpeed);
            }
            else
            {
                speed = new NPCSpeed(1, monsterSettings.movementSpeed);
			}

			// Adds a random delay of up to one step interval, so monsters loaded together don't
			// all act on the same tick. For example, a movementSpeed of 2 gives a delay between 0
			// and 0.5 seconds.
			nextUpdate = ServerTime.SecondsSinceStart + Random.NextFloat(0, 1f / monsterSettings.movementSpeed);
		}

		/// <summary>
		/// A multiplier to affect the monsters speed.
		/// </summary>
		/// <param name="multiplier">You can override default speed value by directly passing in a number</param>
		public void SetSpeed(float multiplier)
        {
			// Builds a new NPCSpeed from the multiplier and the type's base movement speed. A
			// multiplier other than 1 is saved through GetSaveMiscData.
			speed = new NPCSpeed(multiplier, monsterSettings.movementSpeed);
		}

		/// <summary>
		/// Assigns monster a new ID. Intended for internal use.
		/// </summary>
		/// <param name="ID">A valid ID.</param>
        public void InternalSetID(NPCID ID)
        {
            this.id = ID;
        }

        /// <summary>
        /// Hits the monster with some source
        /// </summary>
        public virtual void OnHit(float damage, object hitSource = null, OnHitData.EHitSourceType hitSourceType = OnHitData.EHitSourceType.None)
        {
            // Forwards with no extra force.
            OnHit(damage, null, hitSource, hitSourceType);
        }

        /// <summary>
        /// Hits the monster with a vector, recommended for events that aren't projectile hits
        /// </summary>
        /// <param name="force">An additional source of velocity to apply</param>
        public virtual void OnHit(float damage, Vector3? force, object hitSource = null, OnHitData.EHitSourceType hitSourceType = OnHitData.EHitSourceType.None)
        {
            // The pooled data goes back to the pool in the finally block, and that includes the
            // early return below.
            OnHitData data = OnHitData.ObjectPool.Get();
            try
            {
                data.HitDamage = damage;
                data.HitSourceType = hitSourceType;
                data.HitSourceObject = hitSource;
                data.ResultDamage = damage;
                data.HitForce = force;

                Callbacks.OnMonsterHit.Invoke(this, data);
                // Negative ResultDamage heals. A heal that would lift health above twice the
                // initial health is logged and not applied. For example, with initialHealth 100,
                // health 150 and ResultDamage -60, the result would be 210 > 200, so the heal is
                // dropped.
                if(data.ResultDamage < 0 && CurrentHealth - data.ResultDamage > monsterSettings.initialHealth * 2)
                {
                    Log.WriteWarning($"Healing monster for {data.ResultDamage} dmg? SourceType = {hitSourceType}. Likely undesired behaviour");
                    return;
                }
                CurrentHealth -= data.ResultDamage;
                // Keeps any force the callbacks replaced, so the ragdoll below uses it.
                force = data.HitForce;
            }
            finally
            {
                OnHitData.ObjectPool.Return(data);
            }

            // Runs after the pooled data has been returned, using only the local copies.
            if (CurrentHealth <= 0)
                OnRagdoll(force);
            else
                Indicator.SendHealthToAllNear(id, 5, CurrentHealth / TotalHealth, position);
        }

        public virtual void OnRagdoll()
        {
            OnRagdoll(null);
        }

        /// <summary>
        /// Kills the monster once. The isValid guard means the death callbacks and the ragdoll
        /// packet go out only on the first call.
        /// </summary>
        public virtual void OnRagdoll(Vector3? ragdollForce)
        {
            if (isValid)
            {
                Callbacks.OnMonsterDied.Invoke(this);
                Indicator.CancelIndicatorNear(id, position);

                NetworkWrapper.NPCUpdates.SendRagdoll(ID, Position, ragdollForce);
                isValid = false;
                // Also resets the decision that may be running Do right now. OnReachedNPC uses
                // this to see that the monster died from its own hit.
                decision = new ZombieDecision();
            }
        }

        /// <summary>
        /// Delays the next action by the given seconds. If the monster is idle, the delay counts
        /// from now. A pending wait is extended only while it ends less than one second from now.
        /// For example, at time 10 with nextUpdate 10.5, a freeze of 2 gives 12.5. With nextUpdate
        /// 11.5, the sum 13.5 is not below 13, so nothing changes.
        /// </summary>
        public virtual void OnFreeze(float seconds)
        {
            double time = ServerTime.SecondsSinceStart;
            if (nextUpdate < time)
            {
                nextUpdate = time + seconds;
                return;
            }

            double next = nextUpdate + seconds;
            if (next >= time + seconds + 1)
                return;

            nextUpdate = next;
        }

        /// <summary>
        /// Tuning values for reconsidering goals. The distances are in path steps or blocks. The
        /// player radius is stored squared (16 blocks).
        /// </summary>
        public static int MinDistanceToReconsiderBanner = 24;
        public static int MinDistanceToReconsiderNPC = 46;
        public static int MaxRadiusToNPCToConsider = 31;
        public static int MaxPathDistanceToAlternativeGoal = 100;
        public static float MaxSqrdRadiusToPlayerToConsider = 16 * 16;

		/// <returns>true if it successfully started a move, false if zombie walking animation should stop</returns>
		public virtual bool Update()
        {
            // A monster marked invalid elsewhere is removed from clients here, and the caller
            // stops the walk animation.
            if (!isValid)
            {
                OnDiscard();
                return false;
            }

            if(ServerTime.SecondsSinceStart >= nextUpdate)
            {
                // An invalid decision may still hold a path, so Clear hands it back to the pool
                // before the decision is replaced.
                if(!decision.IsValid)
                {
                    decision.Clear();
					decision = new ZombieDecision();
                }

                // Short-circuit: ReconsiderDecision runs only when there is no usable decision or
                // it is due for review. If it queues a pathing job, this tick does nothing more
                // and the job's ApplyResult sets the next decision.
                if((decision.IsValid && !decision.ShouldReconsider) || ReconsiderDecision() == EReconsiderDecisionResult.Continue)
                {
                    //if we still don't have a goal, die
                    if (!decision.IsValid)
                    {
                        OnRagdoll();
                        return false;
                    }
                    // Kills a monster that has spent more than 20 in-game hours since its last
                    // banner, NPC or player goal, unless it is heading to a banner. Idle wandering
                    // does not refresh lastValidGoalTime, so wanderers fall into this case.
                    if(TimeCycle.TotalHours - lastValidGoalTime > 20 &&
                        decision.goal != EZombieGoal.Banner &&
                        decision.path.HasPositions)
                    {
                        OnRagdoll();
                        return false;
                    }

                    // Do is called on the field itself, so its changes to pathIndex, goalNPC or
                    // goalPlayer persist.
                    switch(decision.Do(this))
                    {
                        case ZombieDecision.EDecisionResult.Continue:
                            break;
                        case ZombieDecision.EDecisionResult.ResetDecision:
                            decision.Clear();
                            decision = new ZombieDecision();
                            break;
                        case ZombieDecision.EDecisionResult.Discard:
                            OnDiscard();
                            return false;
                        case ZombieDecision.EDecisionResult.MoveJobSpawned:
                            // A move job is now queued. Its ApplyResult moves the monster, sends
                            // the update and sets the cooldown, so this tick sends nothing.
                            return true;
                    }
                }
            }
            
            if (Time.SecondsSinceStartDoubleThisFrame > nextSend)
                SendUpdate();

            return true;
        }

        /// <summary>
        /// QueuedPathingAction means a goal search job was queued and the current decision stays as
        /// it is until the job applies.
        /// </summary>
        public enum EReconsiderDecisionResult
        {
            QueuedPathingAction,
            Continue
        }

        public enum EZombieGoal
        {
            Invalid,
            Banner,
            NPC,
            Player,
            IdleWander
        }

        /// <summary>
        /// Outcome that the goal search fills in on the pathing thread. Either isPositionChange
        /// with a snapped position, or a path with its goal object and goal type.
        /// </summary>
        public struct PathingResult
        {
            public AI.Path path;
            public object pathGoal;
            public ZombieGoalFindingJob.EGoalType pathGoalType;
            public bool isPositionChange;
            public Vector3Int newPosition;
        }

        /// <summary>
        /// Decides whether the current goal can be kept without searching. If it can't, it queues a
        /// ZombieGoalFindingJob that looks for goals closer than the current one.
        /// </summary>
        protected virtual EReconsiderDecisionResult ReconsiderDecision()
        {
            int maxPathDist;

            bool hasDecision = decision.IsValid;
            if (hasDecision)
            {
                switch (decision.GoalType)
                {
                    case EZombieGoal.Banner:
                        // A banner goal is kept only while fewer than 24 steps remain. Longer
                        // paths look for something nearer.
                        if (decision.PathDistance >= MinDistanceToReconsiderBanner)
                            break;

                        decision.Reconsidered();
                        return EReconsiderDecisionResult.Continue;
                    case EZombieGoal.NPC:
                        // An NPC goal is kept while it is closer than 46 steps and the NPC has not
                        // moved too far from the path's end.
                        if (decision.PathDistance < MinDistanceToReconsiderNPC && IsMovingTargetPathOkay(decision.goalNPC.Position))
                        {
                            decision.Reconsidered();
                            return EReconsiderDecisionResult.Continue;
                        }
                        break;
                    case EZombieGoal.Player:
                        // A player goal is kept only while the player stands on a walkable voxel
                        // and the path still ends close enough to them.
                        if (AI.PathingManager.TryCanStandAt(decision.goalPlayer.VoxelPosition, out var isPlayerStandable) && isPlayerStandable && IsMovingTargetPathOkay(decision.goalPlayer.VoxelPosition))
                        {
                            decision.Reconsidered();
                            return EReconsiderDecisionResult.Continue;
                        }
                        break;
                }

                // Alternatives must be within half the remaining path, up to 100. For example, 60
                // steps left allows goals within 30, and 300 steps left allows 100.
                maxPathDist = Math.Min(decision.PathDistance / 2, MaxPathDistanceToAlternativeGoal);
            }
            else
                maxPathDist = 10000;

            var pathFindingJob = ZombieGoalFindingJob.Get();
            // Setup returns false only when a decision exists and no other goal was found. The
            // unused job goes back to the pool and the current decision carries on.
            if (pathFindingJob.Setup(this, maxPathDist, hasDecision))
            {
                MonsterTracker.ZombiePathJobs.Add(pathFindingJob);
                return EReconsiderDecisionResult.QueuedPathingAction;
            }
            else
            {
                pathFindingJob.Return();
                return EReconsiderDecisionResult.Continue;
            }
        }

        /// <summary>
        /// Tells whether a path built toward an older target position still serves a target now at
        /// newTarget. Paths shorter than 20 steps always pass. Longer ones pass while the squared
        /// displacement stays below 0.2 times the remaining steps. For example, with 50 steps the
        /// limit is 10, so a move of (3,0,1), with squared length 10, fails.
        /// </summary>
        protected virtual bool IsMovingTargetPathOkay(Vector3Int newTarget)
        {
            if (decision.GoalLocation == newTarget)
                return true;

            var distance = decision.PathDistance;

            if (distance < 20)
                return true;

            return (newTarget - decision.GoalLocation).SqrMagnitudeFloat < 0.2f * distance;
        }

        #region decision
        /// <summary>
        /// One goal plus the path toward it. The default value has goal Invalid and no path, so it
        /// counts as invalid and makes Update start a search. The Zombie that holds it owns its
        /// path.
        /// </summary>
        public struct ZombieDecision
        {
            public EZombieGoal goal;
            public int pathIndex;
            public AI.Path path;
            public NPC.NPCBase goalNPC;
            public Player goalPlayer;
            public ServerTimeStamp lastDecisionTime;
            /// <summary>
            /// Random interval, drawn from the server's zombie settings, that ShouldReconsider
            /// compares with the time since lastDecisionTime.
            /// </summary>
            public ushort decisionInterval;

            public ZombieDecision(AI.Path path, EZombieGoal goal) : this()
            {
                this.path = path;
                this.goal = goal;
				this.lastDecisionTime = ServerTimeStamp.Now;
                this.decisionInterval = (ushort)Random.Next(ServerManager.ServerSettings.Zombies.ReconsiderDecisionTimeMinimum, ServerManager.ServerSettings.Zombies.ReconsiderDecisionTimeMaximum);
            }

            public ZombieDecision(NPC.NPCBase goalNPC, AI.Path path) : this(path, EZombieGoal.NPC)
            {
                this.goalNPC = goalNPC;
            }

            public ZombieDecision(Player goalPlayer, AI.Path path) : this(path, EZombieGoal.Player)
            {
                this.goalPlayer = goalPlayer;
            }

            public Player GoalPlayer => goalPlayer;
            public EZombieGoal GoalType => goal;

            public Vector3Int GoalLocation
            {
                get
                {
                    if (path != null)
                        return path.Goal;

                    return Vector3Int.invalidPos;
                }
            }

            /// <summary>
            /// Steps still ahead on the path. An invalid decision reports a very large number, so
            /// it never looks shorter than a real goal.
            /// </summary>
            public int PathDistance
            {
                get
                {
                    if (!IsValid)
                        return 2000000000;

                    return path.Count - pathIndex;
                }
            }

            public bool ShouldReconsider
            {
                get
                {
                    // A zero timestamp marks a default decision, which never times out through
                    // this check.
                    bool shouldReconsider = lastDecisionTime.Milliseconds != 0 && lastDecisionTime.TimeSinceThis > decisionInterval;

                    if (shouldReconsider)
                        return true;

                    // Even before the interval runs out, a goal that has disappeared,
                    // disconnected, died or lost its path forces a review.
                    switch (goal)
                    {
                        case EZombieGoal.NPC:
                            return goalNPC == null || !goalNPC.IsValid || path == null;
                        case EZombieGoal.Player:
                            return goalPlayer == null || !goalPlayer.IsConnectionReady || goalPlayer.Health <= 0 || path == null;
                        case EZombieGoal.Banner:
                        case EZombieGoal.IdleWander:
                            return path == null;
                        default:
                            return shouldReconsider;
                    }
                }
            }

            /// <summary>
            /// Requires a path for every goal type. NPC and player goals also need their target to
            /// still be valid or connected. Invalid and any unlisted goal are never valid.
            /// </summary>
            public bool IsValid
            {
                get
                {
                    switch (goal)
                    {
                        case EZombieGoal.Banner:
                        case EZombieGoal.IdleWander:
                            return path != null;
                        case EZombieGoal.NPC:
                            return path != null && goalNPC != null && goalNPC.IsValid;
                        case EZombieGoal.Player:
                            return path != null && goalPlayer != null && goalPlayer.IsConnectionReady;
                        default:
                            return false;
                    }
                }
            }
            /// <summary>
            /// Returns the path to the shared pool and drops the reference. Call it before
            /// replacing a decision that may still hold a path.
            /// </summary>
            public void Clear()
            {
                AI.Path.Return(path);
                path = null;
            }

			public void Reconsidered()
			{
				this.lastDecisionTime = ServerTimeStamp.Now;
			}

			public bool IsGoingTo(NPCBase npc)
			{
				return goalNPC == npc;
			}

            public bool IsGoingTo(Player player)
            {
                return goalPlayer == player;
			}

            public enum EDecisionResult
            {
                Continue,
                ResetDecision,
                Discard,
                MoveJobSpawned
            }

            /// <summary>
            /// Acts on arriving at the target, asks for a reset at the end of a path that missed
            /// the target, or otherwise queues a validity check for the next step. The caller must
            /// ensure the path is not null, which Update does by checking IsValid first.
            /// </summary>
            public EDecisionResult Do(Zombie zombie)
            {
                // The end counts as reached at the last index, because the move job always looks
                // one index ahead.
                bool atEnd = pathIndex >= path.Count - 1;
                switch (goal)
                {
                    case EZombieGoal.NPC:
                        if (zombie.position == goalNPC.Position)
                            return OnReachedNPC(zombie);

                        if (atEnd)
                            return EDecisionResult.ResetDecision;
                        break;
                    case EZombieGoal.Player:
                        if (zombie.position == goalPlayer.VoxelPosition)
                            return OnReachedPlayer(zombie);

                        if (atEnd)
                            return EDecisionResult.ResetDecision;
                        break;
                    case EZombieGoal.Banner:
                        if (zombie.position == GoalLocation)
                            return OnReachedBanner(zombie);

                        if (atEnd)
                            return EDecisionResult.ResetDecision;
                        break;
                    case EZombieGoal.IdleWander:
                        if (atEnd)
                            return EDecisionResult.ResetDecision;
                        break;
                }

                // The move job reads the path on the pathing thread and moves the monster in its
                // ApplyResult. MonsterTracker keeps it so that ApplyResult gets called.
                ZombieMoveValidJob moveJob = ZombieMoveValidJob.Get();
                moveJob.Setup(zombie);
                ServerManager.PathingManager.QueueAction(moveJob);
                MonsterTracker.ZombieMoveJobs.Add(moveJob);

                return EDecisionResult.MoveJobSpawned;
            }

            /// <summary>
            /// Nearest NPC punching
            /// </summary>
            /// <param name="zombie"></param>
            private EDecisionResult OnReachedNPC(Zombie zombie)
            {
                // A cooldown of 0.8 to 1.2 times punchCooldownMS. For example, 1000 ms gives 0.8
                // to 1.2 seconds.
                zombie.SetCooldown(
                        Random.NextFloat(0.8f, 1.2f) * //it's around a second with a slight bit of randomness
                        zombie.monsterSettings.punchCooldownMS * 0.001f //convert milliseconds to seconds
                        );

                if (!goalNPC.IsValid)
                {
                    goalNPC = null;
                    return EDecisionResult.ResetDecision;
                }

                zombie.OnHit(NPCReturnPunchDamage, goalNPC, OnHitData.EHitSourceType.NPC);
                // This is the decision's own IsValid. A fatal hit ragdolls the zombie, which
                // overwrites this same decision field with a default one, so the check turns
                // false.
                if (!IsValid) //we could have ouselves died
                    return EDecisionResult.Discard;

                AudioManager.SendAudio(zombie.Position.Vector, "punch");
                goalNPC.OnHit(zombie.monsterSettings.punchDamage, zombie, OnHitData.EHitSourceType.Monster);

                // Drops a dead target so that the next ShouldReconsider check forces a new goal.
                if (!goalNPC.IsValid)
                    goalNPC = null;
                return EDecisionResult.Continue;
            }

            /// <summary>
            /// Attack nearest player
            /// </summary>
            /// <param name="zombie"></param>
            private EDecisionResult OnReachedPlayer(Zombie zombie)
            {
                if (goalPlayer.Health <= 0)
                {
                    goalPlayer = null;
                    return EDecisionResult.ResetDecision;
                }

                if (goalPlayer.VoxelPosition == zombie.position)
                {
                    // cooldown between attacks
                    zombie.SetCooldown(zombie.monsterSettings.punchCooldownMS * 0.001f); //convert milliseconds to seconds
                    Players.TakeHit(goalPlayer, zombie.monsterSettings.punchDamage, zombie, OnHitData.EHitSourceType.Monster);
                    AudioManager.SendAudio(zombie.Position.Vector, "punch");

                    // force effect
                    Vector3 force = (goalPlayer.Position - zombie.Position.Vector).normalized;
                    force.y += ServerManager.ServerSettings.Zombies.PunchHeight;
                    ServerManager.SendForce(goalPlayer, force * ServerManager.ServerSettings.Zombies.PunchForce);
                    
                    return EDecisionResult.Continue;
                }
                else
                {
                    // Clears the path reference without returning it to the pool.
                    path = null;
                    pathIndex = 0;
                    return EDecisionResult.ResetDecision;
                }
            }

            /// <summary>
            /// Attacks the colony at the banner it reached. If that banner is gone, the monster
            /// asks for a new goal. A colony without followers makes the monster discard itself.
            /// </summary>
            private EDecisionResult OnReachedBanner(Zombie zombie)
            {
                if (!zombie.originalGoal.Banners.ContainsPosition(GoalLocation))
                    return EDecisionResult.ResetDecision; // go back home

                zombie.SetCooldown(
                        Random.NextFloat(0.8f, 1.2f) * //it's around a second with a slight bit of randomness
                        zombie.monsterSettings.punchCooldownMS * 0.001 //convert milliseconds to seconds
                        );

                if (zombie.originalGoal.FollowerCount > 0)
                {
                    // TakeMonsterHit gets the current time and 25 times the punch cooldown. If it
                    // reports death, the monster ragdolls and is discarded.
                    var died = zombie.originalGoal.TakeMonsterHit(ServerTimeStamp.Now, zombie.monsterSettings.punchCooldownMS * 25);
                    AudioManager.SendAudio(zombie.Position.Vector, "punch");

                    if (died)
                    {
                        zombie.OnRagdoll();
                        return EDecisionResult.Discard;
                    }
                    else
                        return EDecisionResult.Continue;
				}
				else
                    return EDecisionResult.Discard;
            }
        }
        #endregion

        /// <summary>
        /// Schedules the next idle resend and sends type, id, speed, position and horizontal
        /// facing.
        /// </summary>
        public virtual void SendUpdate()
        {
            nextSend = Time.SecondsSinceStartDoubleThisFrame + MaxTimeBetweenUpdateSends;
            NetworkWrapper.NPCUpdates.SendBasic(type, ID, speed, Position, new Vector2(direction.x, direction.z));
        }

        /// <summary>
        /// Removes the monster from clients without death callbacks, only the first time. This is
        /// the quiet counterpart of OnRagdoll.
        /// </summary>
        public virtual void OnDiscard()
        {
            if (isValid)
            {
                NetworkWrapper.NPCUpdates.SendRemoval(ID, Position);
                isValid = false;
                decision = new ZombieDecision();
			}
		}

        /// <summary>
        /// Sets the facing from the horizontal part of value. A value already of near-unit
        /// horizontal length is kept as given, y included. Others are normalised flat. For example,
        /// (3,0,4) has squared length 25, rsqrt 0.2, giving (0.6,0,0.8). A near-zero vector falls
        /// back to forward.
        /// </summary>
        public virtual void SetDirection(Vector3 value)
        {
            //only normalize if we need to.
            float lengthSqrd = value.x * value.x + value.z * value.z;
            if (lengthSqrd >= 0.999f && lengthSqrd <= 1.001f)
            {
                direction = value;
            }
            else
            {
                if (lengthSqrd > 0.001f)
                {
                    var invSqrt = math.rsqrt(lengthSqrd);
                    direction = new Vector3(
                        value.x * invSqrt,
                        0,
                        value.z * invSqrt);
                }
                else
                {
                    direction = Vector3.forward;
                }
            }
        }

        /// <summary>
        /// The caller must pass a unit vector; nothing is checked.
        /// </summary>
        public virtual void SetDirectionNormalized(Vector3 value)
        {
            direction = value;
        }

		/// <summary>
		/// Sets when Update may act again, counted in seconds from now, not added to any pending
		/// delay.
		/// </summary>
		protected void SetCooldown(double cooldown)
		{
			nextUpdate = ServerTime.SecondsSinceStart + cooldown;
		}

		/// <summary>
		/// Moves the monster and faces it along the dominant horizontal axis of the move, with ties
		/// going to x. For example, a displacement of (2,5,-2) faces (1,0,0). It also keeps the
		/// chunk tracker current and fires block-entity position callbacks.
		/// </summary>
		protected void SetPosition(Vector3Int newPosition)
        {
            if (newPosition != position)
            {
                var displacement = newPosition - position;
                displacement.y = 0;

                if (Math.Abs(displacement.x) >= Math.Abs(displacement.z))
                {
                    SetDirectionNormalized(new Vector3(Math.Sign(displacement.x), 0, 0));
                }
                else
                {
                    SetDirectionNormalized(new Vector3(0, 0, Math.Sign(displacement.z)));
                }

                position = newPosition;
                var newChunkPosition = position.ToChunk();
                if (newChunkPosition != lastChunkPosition)
                {
                    // The tracker must hear of the move before lastChunkPosition changes, because
                    // it needs the old chunk.
                    MonsterTracker.UpdateMonsterChunk(lastChunkPosition, newChunkPosition, ID);
                    lastChunkPosition = newChunkPosition;
                    //if we get moved out of a valid chunk somehow, just remove us rather than continuing inconsistant behaviour
                    if (World.GetChunk(lastChunkPosition) == null)
                        OnDiscard();
                }
                ServerManager.BlockEntityCallbacks.EntityPositionCallbacks.TriggerCallbacks(position, this);
            }
        }

        /// <summary>
        /// Extra save data, written only when the speed multiplier differs from 1. The loading
        /// constructor reads the same "speedMulti" key.
        /// </summary>
        public virtual JToken GetSaveMiscData()
        {
            if (speed.Multiplier != 1)
            {
                return new JObject()
                {
                    { "speedMulti", speed.Multiplier }
                };
            }

            return null;
        }
        #region GoalFindingJob
        /// <summary>
        /// Pooled job that searches for a better goal. Setup gathers candidate goals on the main
        /// thread, ActualPathing finds paths on the pathing thread, and ApplyResult installs the
        /// outcome on the zombie.
        /// </summary>
        public class ZombieGoalFindingJob : AI.PathingManager.IPathingThreadActionFlowfield
        {
            public Zombie zombie;
            public PathingResult queuedPathingResult;
            /// <summary>
            /// Candidates keyed by estimated walk distance. The pruning loop in Setup walks from
            /// the last entry and stops at the first one within range, so it relies on keys being
            /// in ascending order.
            /// </summary>
            public readonly Welremex.Collections.SortedList<int, PathingGoal> goals = new Welremex.Collections.SortedList<int, PathingGoal>(3);
            /// <summary>
            /// True when the zombie already had a valid decision. Candidates must then beat its
            /// remaining path, and failing to find one only marks it reconsidered.
            /// </summary>
            public bool goalsAreOptional;

            public ZombieGoalFindingJob()
            {
            }

            private static readonly CustomSampler samplerZombieGoalFinding = CustomSampler.Create("ZombieGoalFinding");
            private static readonly CustomSampler samplerZombieGoalMiscFinding = CustomSampler.Create("ZombieGoalMiscFinding");
            private static readonly CustomSampler samplerZombieGoalBannerFinding = CustomSampler.Create("ZombieGoalBannerFinding");

            /// <summary>
            /// Pool that calls Reset as a job is returned, so a reused job starts with no zombie,
            /// result or candidates.
            /// </summary>
            private static readonly ObjectPool<ZombieGoalFindingJob> Pool = new ObjectPool<ZombieGoalFindingJob>(null, 1000, job => job.Reset());
            public static ZombieGoalFindingJob Get()
            {
                return Pool.Get();
            }

            public void Return()
            {
                Pool.Return(this);
            }

            void Reset()
            {
                zombie = null;
                queuedPathingResult = new PathingResult();
                goals.Clear();
            }

            /// <summary>
            /// Location of the first banner candidate, or null when there is none. It sets where a
            /// banner flow field is centred.
            /// </summary>
            public Vector3Int? FlowfieldGoal
            {
                get
                {
                    for (int i=0;i<goals.Count;i++)
                    {
                        ref var goal = ref goals.GetValueAtIndexRef(i);
                        if (goal.GoalType == EGoalType.Banner)
                            return goal.GoalLocation;
                    }
                    return null;
                }
            }

            public AI.FlowfieldWrapper FieldConstructor()
            {
                // Dereferences FlowfieldGoal.Value, so it requires a banner entry in goals.
                return AI.FlowfieldWrapper.NewBannerField(FlowfieldGoal.Value);
            }

            private const int ALT_GOAL_DIST_MAX = 120;

            /// <summary>
            /// Fills goals with the nearest banner, NPC and player not already targeted, prunes or
            /// pads them, and queues the job. Returns false without queueing when a valid decision
            /// has no alternatives. The caller must then return the job to the pool.
            /// </summary>
            public bool Setup(Zombie zombie, int pathMax, bool decisionIsValid)
            {
                this.zombie = zombie;

                if (zombie.originalGoal != null)
                {
                    var closestBanner = zombie.originalGoal.GetClosestBanner(zombie.position);
                    if (closestBanner != null && zombie.decision.GoalLocation != closestBanner.Position)
                    {
                        goals.Add(Math.RoundToInt(AI.PathFinder.EstimatedWalkDistance(zombie.position, closestBanner.Position)),
                            new PathingGoal()
                            {
                                Goal = closestBanner,
                                GoalLocation = closestBanner.Position,
                                GoalType = EGoalType.Banner,
                            });
                    }
                }

                // NPCs are searched within pathMax, capped at 31 blocks.
                if(NPCTracker.TryGetNear(zombie.position.Vector, Math.Min(pathMax, MaxRadiusToNPCToConsider), out var closestNPC))
                {
                    if (zombie.decision.GoalType != EZombieGoal.NPC || zombie.decision.goalNPC != closestNPC)
                    {
                        goals.Add(Math.RoundToInt(AI.PathFinder.EstimatedWalkDistance(zombie.position, closestNPC.Position)),
                            new PathingGoal()
                            {
                                Goal = closestNPC,
                                GoalLocation = closestNPC.Position,
                                GoalType = EGoalType.NPC,
                            });
                    }
                }

                if(Players.FindClosestAlive(zombie.position.Vector, out var closestPlayer, out var closestSqrdDistance))
                {
                    if (zombie.decision.GoalType != EZombieGoal.Player || zombie.decision.goalPlayer != closestPlayer)
                    {
                        // A player counts only within both pathMax and 16 blocks (compared
                        // squared) and only if standable. For example, a pathMax of 10 limits the
                        // squared distance to 100.
                        bool isPlayerAvailable = closestSqrdDistance < Math.Min(pathMax * pathMax, MaxSqrdRadiusToPlayerToConsider)
                            && AI.PathingManager.TryCanStandAt(
                                    closestPlayer.VoxelPosition,
                                    out var canPlayerStand
                                ) && canPlayerStand
                        ;

                        if (isPlayerAvailable)
                        {
                            goals.Add((int)Math.Sqrt(closestSqrdDistance), new PathingGoal()
                            {
                                Goal = closestPlayer,
                                GoalLocation = closestPlayer.VoxelPosition,
                                GoalType = EGoalType.Player
                            });
                        }
                    }
                }

                if (decisionIsValid && goals.Count == 0)
                {
                    // Restarts the decision timer so that the same empty search isn't repeated on
                    // the next tick.
                    zombie.decision.Reconsidered();
                    return false;
                }

                if (decisionIsValid)
                {
                    //remove alternative path goals too far away
                    for (int i = goals.Count - 1; i >= 0; i--)
                    {
                        if (goals.GetKeyAtIndex(i) <= ALT_GOAL_DIST_MAX)
                            break;
                        // Drops candidates whose estimate exceeds ALT_GOAL_DIST_MAX (120), working
                        // from the far end.
                        goals.RemoveAt(i, 1);
                    }
                }
                else
                    goals.Add(100000, new PathingGoal()
                    {
                        Goal = null,
                        GoalLocation = zombie.position,
                        GoalType = EGoalType.IdleWander,
                    });

                goalsAreOptional = decisionIsValid;

                ServerManager.PathingManager.QueueAction(this);
                return true;
            }

            /// <summary>
            /// Flow-field entry: banner candidates can use the supplied field.
            /// </summary>
            public void OnFlowfieldPathing(ref AI.PathingManager.PathingContext context, ref AI.PathFinder.Flowfield flowField)
            {
                ActualPathing(ref context, ref flowField, hasFlowField: true);
            }


            public unsafe void PathingThreadAction(AI.PathingManager.PathingContext context)
            {
                // Non-flow-field entry: passes a null reference for the field. ActualPathing skips
                // banner candidates when hasFlowField is false, so the reference is never read.
                ActualPathing(ref context, ref Unity.Collections.LowLevel.Unsafe.UnsafeUtility.AsRef<AI.PathFinder.Flowfield>(null), hasFlowField: false);
            }

            /// <summary>
            /// Tries the candidates in order of estimated distance. Each handler accepts only a
            /// path shorter than the current best and lowers currentPathDistance, so later, farther
            /// candidates are skipped early.
            /// </summary>
            private void ActualPathing(ref AI.PathingManager.PathingContext context, ref AI.PathFinder.Flowfield flowField, bool hasFlowField)
            {
                // A zombie off the navigation mesh can't path. The job instead records a snap to
                // the closest AI position nearby, or invalidPos if there is none.
                if (!context.NavWorld.TryGetAssociatedList(zombie.position, out _))
                {
                    //zombie is not in the navmesh, let's try to snap it into the net
                    queuedPathingResult.isPositionChange = true;

                    if (context.NavWorld.TryGetClosestAIPosition(zombie.position, AI.NavWorld.EAIClosestPositionSearchType.ChunkAndDirectNeighbours, out var newPosition))
                    {
                        queuedPathingResult.newPosition = newPosition;
                    }
                    else
                    {
                        queuedPathingResult.newPosition = Vector3Int.invalidPos;
                    }
                    return;
                }

                // With an existing decision, alternatives must beat its remaining steps, capped at
                // 120. Otherwise the limit is large enough to admit anything.
                int currentPathDistance = goalsAreOptional ? Math.Min(zombie.decision.PathDistance, ALT_GOAL_DIST_MAX) : 2000000;
                AI.Path resultPath = null;
                EGoalType resultGoalType = EGoalType.None;
                object resultGoal = null;
                for (int i=0;i<goals.Count;i++)
                {
                    var (distance, goal) = goals.GetAtIndex(i);
                    if (distance >= currentPathDistance)
                        continue;

                    switch (goal.GoalType)
                    {
                        case EGoalType.Banner:
                            if (!hasFlowField)
                                continue;

                            HandleBannerGoal(ref context, ref flowField, ref currentPathDistance, ref resultPath, ref resultGoalType, ref resultGoal, goal);
                            break;

                        case EGoalType.Player:
                        case EGoalType.NPC:
                            HandleMiscGoal(ref context, ref currentPathDistance, ref resultPath, ref resultGoalType, ref resultGoal, goal);
                            break;

                        case EGoalType.IdleWander:
                            HandleIdleWanderGoal(context, ref currentPathDistance, ref resultPath, ref resultGoalType);
                            break;
                    }
                }

                if (resultPath == null)
                {
                    // No path found: an existing decision is simply kept as reconsidered, while a
                    // zombie without one will be discarded.
                    queuedPathingResult.pathGoalType = goalsAreOptional ? EGoalType.Reconsidered : EGoalType.Fail;
                    return;
                }

                queuedPathingResult.path = resultPath;
                queuedPathingResult.pathGoal = resultGoal;
                queuedPathingResult.pathGoalType = resultGoalType;
            }

            private void HandleBannerGoal(
                ref AI.PathingManager.PathingContext context,
                ref AI.PathFinder.Flowfield flowField,
                ref int currentPathDistance,
                ref AI.Path resultPath,
                ref EGoalType resultGoalType,
                ref object resultGoal,
                PathingGoal goal
            )
            {
                // Skips the flow field when even the estimated walk to its centre is no better
                // than the current best.
                float walkDist = AI.PathFinder.EstimatedWalkDistance(zombie.position, (Vector3Int)flowField.Center);
                if (walkDist >= currentPathDistance)
                    return;

                var flowfieldResult = context.Pathing.TryFindFlowfieldPath(
                    ref context,
                    ref flowField,
                    zombie.position,
                    out var flowfieldPath,
                    1.2f,
                    6000,
                    currentPathDistance);

                if (flowfieldResult != AI.PathFinder.EFlowFieldPathResult.Success)
                {
                    AI.Path.Return(flowfieldPath);
                    // If the zombie's start is not covered by the flow field, it falls back to a
                    // direct search to the field's centre. A partial path is accepted only when
                    // longer than 30 steps.
                    if (flowfieldResult == AI.PathFinder.EFlowFieldPathResult.StartNotFoundFlowField)
                    {
                        var pathingResult = context.Pathing.TryFindPath(
                            ref context,
                            zombie.position,
                            flowField.Center,
                            out flowfieldPath,
                            2000000000,
                            1.1f,
                            100,
                            true);

                        if ((pathingResult == AI.PathFinder.EPathFindingResult.SuccessPartial && flowfieldPath.Count > 30)
                            || pathingResult == AI.PathFinder.EPathFindingResult.Success)
                        {
                            resultPath = flowfieldPath;
                            resultGoal = goal.Goal;
                            resultGoalType = goal.GoalType;
                            // Records the estimated distance, not the path length, as the new
                            // limit.
                            currentPathDistance = Math.CeilToInt(walkDist);
                        }
                        else
                        {
                            AI.Path.Return(flowfieldPath);
                            return;
                        }
                    }
                    else
                        return;
                }
                else
                {
                    // Keeps the flow-field path only if it is shorter than the best so far, and
                    // returns whichever path loses to the pool.
                    if (flowfieldPath.Count < currentPathDistance)
                    {
                        AI.Path.Return(resultPath);
                        currentPathDistance = flowfieldPath.Count;
                        resultPath = flowfieldPath;
                        resultGoal = goal.Goal;
                        resultGoalType = goal.GoalType;
                    }
                    else
                        AI.Path.Return(flowfieldPath);
                }
            }

            /// <summary>
            /// Ordinary path search to an NPC or player, limited to the current best distance. Only
            /// full successes that are strictly shorter replace the result.
            /// </summary>
            private void HandleMiscGoal(
                ref AI.PathingManager.PathingContext context,
                ref int currentPathDistance,
                ref AI.Path resultPath,
                ref EGoalType resultGoalType,
                ref object resultGoal,
                PathingGoal goal
            )
            {
                var pathingResult = context.Pathing.TryFindPath(
                        ref context,
                        zombie.position,
                        goal.GoalLocation,
                        out var path,
                        currentPathDistance);

                if (pathingResult != AI.PathFinder.EPathFindingResult.Success)
                {
                    AI.Path.Return(path);
                    return;
                }
                else if (path.Count < currentPathDistance)
                {
                    AI.Path.Return(resultPath);
                    currentPathDistance = path.Count;
                    resultPath = path;
                    resultGoal = goal.Goal;
                    resultGoalType = goal.GoalType;
                }
                else
                    AI.Path.Return(path);
            }

            /// <summary>
            /// Picks a random reachable spot within 60 of the zombie, or its own position if none
            /// is found, and paths there within 150 steps.
            /// </summary>
            private void HandleIdleWanderGoal(
                AI.PathingManager.PathingContext context,
                ref int currentPathDistance,
                ref AI.Path resultPath,
                ref EGoalType resultGoalType)
            {
                if (!context.Pathing.TryRandomWalk(
                    ref context,
                    zombie.position,
                    60,
                    out var newPosition
                    )
                )
                {
                    newPosition = zombie.position;
                }

                var pathingResult = context.Pathing.TryFindPath(
                    ref context,
                    zombie.position,
                    newPosition,
                    out var path,
                    150
                );

                if (pathingResult != AI.PathFinder.EPathFindingResult.Success)
                {
                    AI.Path.Return(path);
                    return;
                }
                else if(path.Count < currentPathDistance)
                {
                    AI.Path.Return(resultPath);
                    currentPathDistance = path.Count;
                    resultPath = path;
                    resultGoalType = EGoalType.IdleWander;
                }
                else
                    AI.Path.Return(path);
            }

            /// <summary>
            /// Runs after the pathing thread has finished and applies the stored result to the
            /// zombie. Each branch clears pathGoalType or isPositionChange, so a result is applied
            /// once.
            /// </summary>
            public void ApplyResult()
            {
                if (queuedPathingResult.isPositionChange)
                {
                    queuedPathingResult.isPositionChange = false;

                    if (queuedPathingResult.newPosition != Vector3Int.invalidPos)
                    {
                        zombie.SetPosition(queuedPathingResult.newPosition);
                    }
                    // After a snap the path no longer starts where the zombie is, so it is
                    // dropped. The next Update, one second later, starts a new search.
                    zombie.decision.Clear();
                    zombie.SetCooldown(1);
                }
                else if (queuedPathingResult.pathGoalType != EGoalType.None)
                {
                    switch (queuedPathingResult.pathGoalType)
                    {
                        case EGoalType.Banner:
                            zombie.decision.Clear();
                            zombie.decision = new ZombieDecision(queuedPathingResult.path, EZombieGoal.Banner);
                            // Banner, NPC and player goals refresh lastValidGoalTime. Idle
                            // wandering does not, which keeps the 20-hour limit in Update running.
                            zombie.lastValidGoalTime = TimeCycle.TotalHours;
                            break;
                        case EGoalType.IdleWander:
                            zombie.decision.Clear();
                            zombie.decision = new ZombieDecision(queuedPathingResult.path, EZombieGoal.IdleWander);
                            break;
                        case EGoalType.Fail:
                            zombie.decision.Clear();
                            zombie.OnDiscard();
                            return;
                        case EGoalType.NPC:
                            zombie.decision.Clear();
                            // The goal object was stored untyped, so it is cast back to match the
                            // goal type that ActualPathing recorded.
                            zombie.decision = new ZombieDecision(queuedPathingResult.pathGoal as NPCBase, queuedPathingResult.path);
                            zombie.lastValidGoalTime = TimeCycle.TotalHours;
                            break;
                        case EGoalType.Player:
                            zombie.decision.Clear();
                            zombie.decision = new ZombieDecision(queuedPathingResult.pathGoal as Player, queuedPathingResult.path);
                            zombie.lastValidGoalTime = TimeCycle.TotalHours;
                            break;
                        case EGoalType.Reconsidered:
                            zombie.decision.Reconsidered();
                            zombie.lastValidGoalTime = TimeCycle.TotalHours;
                            break;
                    }
                    queuedPathingResult.pathGoalType = EGoalType.None;
                }
            }

            public enum EGoalType : byte
            {
                None,
                Player,
                Banner,
                NPC,
                IdleWander,
                Fail,
                Reconsidered
            }

            public struct PathingGoal
            {
                public object Goal;
                public Vector3Int GoalLocation;
                public EGoalType GoalType;
            }
        }
        #endregion
        #region Jobs
        /// <summary>
        /// Checks on the pathing thread whether the zombie can step to the next point of its path,
        /// and applies the step in ApplyResult.
        /// </summary>
        public class ZombieMoveValidJob : AI.PathingManager.IPathingThreadAction
        {
            public Zombie zombie;
            public Vector3Int? newPosition;
            public int newIndex;

            private static readonly CustomSampler sampler = CustomSampler.Create("ZombieStepIsValid?");

            /// <summary>
            /// Simple stack pool. Return resets a job before pushing it.
            /// </summary>
            private static readonly Stack<ZombieMoveValidJob> Pool = new Stack<ZombieMoveValidJob>(256);
            public static ZombieMoveValidJob Get()
            {
                if (Pool.Count > 0)
                    return Pool.Pop();
                return new ZombieMoveValidJob();
            }

            public void Return()
            {
                Reset();
                Pool.Push(this);
            }

            public void Setup(Zombie zombie)
            {
                this.zombie = zombie;
            }
            public void Reset()
            {
                zombie = null;
                newPosition = null;
            }
            /// <summary>
            /// Looks one index past pathIndex in the precise path and records the step only if the
            /// navigation world allows a direct move from the current position.
            /// </summary>
            public void PathingThreadAction(AI.PathingManager.PathingContext context)
            {
                // A zombie that died or was discarded after the job was queued leaves no step, so
                // ApplyResult resets its decision.
                if (!zombie.IsValid)
                    return;

                ref var path = ref zombie.decision.path.pathPrecise;
                
                int nextIndex = zombie.decision.pathIndex + 1;
                if(nextIndex >= 0 && nextIndex < path.Count)
                {
                    var targetStep = path[nextIndex];
                    Vector3Int prevTargetStep = zombie.Position;

                    var canMove = context.NavWorld.CanMove(prevTargetStep, targetStep);
                    if( canMove == AI.NavWorld.ECanMoveResult.Yes )
                    {
                        newPosition = targetStep;
                        newIndex = nextIndex;
                    }
                }
            }

            /// <summary>
            /// A granted step advances the path, moves and announces the zombie, and waits one step
            /// time. For example, a MovementSpeed of 2 waits 0.5 seconds. A refused step clears the
            /// decision, so the next Update searches for a new goal.
            /// </summary>
            public void ApplyResult()
            {
                if (newPosition != null)
                {
                    zombie.decision.pathIndex = newIndex;
                    zombie.SetPosition(newPosition.Value);
                    zombie.SendUpdate();
                    zombie.SetCooldown(1f / zombie.MovementSpeed);
                }
                else
                {
                    zombie.decision.Clear();
                    zombie.decision = new ZombieDecision();
                }
            }
        }
        #endregion
    }
}
