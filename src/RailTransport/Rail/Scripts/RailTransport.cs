/*
 * Runs a rail vehicle that carries its player block by block along shaft blocks from one gateway
 * block to another, ticked through TransportManager. The constructor reads filters from the
 * starting gateway's config. Each Update adjusts Speed from acceleration, drag and braking, then
 * steps with TryMove while NextUpdate has passed, picks exits with TakeFirstPossibleOption ranked
 * by RailDirPreferenceComparer, and sends interpolated moves to clients. ProcessInputs stores
 * brake, steering and jump, which the stepping reads. Stopping sets GatewayArrived, and the next
 * due step calls OnRemove. Save writes one JSON entry per vehicle, and Callbacks rebuilds vehicles
 * from those entries when the world loads.
 */
using BlockEntities.Implementations.Door;
using static ModLoader;
using ModLoaderInterfaces;
using Shared;
using Welremex;
using Welremex.Collections;
using MeshedObjects;
using static Players;
using Newtonsoft.Json.Linq;
using BlockEntities;
using BlockEntities.Implementations;
using System;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;
using Time = Welremex.Time;

namespace Transport.Rail
{
	public class RailTransport : TransportManager.ITransportVehicle
	{
		/// <summary>
		/// Wraps a new client mesh of the settings' mesh type together with the rider parameters
		/// from the same settings: player offset, block editing, rotation multiplier and forced
		/// crouch.
		/// </summary>
		static public MeshedVehicleDescription CreateVehicleDescription(MeshedObjectID ID, RailSettings settings)
		{
			return new MeshedVehicleDescription(new ClientMeshedObject(settings.MeshedObjectType, ID), settings.PlayerOffset, settings.AllowPlayerEditingBlocks, settings.PlayerRotationMultiplier, settings.ForceCrouch);
		}

		/// <summary>
		/// Registering with TransportManager is what makes the vehicle receive Update ticks. The
		/// player must already ride this mesh, as the load callback arranges, or the first Update
		/// removes it.
		/// </summary>
		static public RailTransport CreateElevator(Vector3Int spawnPosition, MeshedVehicleDescription vehicle, ERailDirection currentDirection, ItemTypes.ItemType gatewayStartType, Player player, RailSettings settings)
		{
			var transport = new RailTransport(spawnPosition, vehicle, currentDirection, gatewayStartType, player, settings);
			TransportManager.RegisterTransport(transport);
			return transport;
		}

		/// <summary>
		/// Set to false by OnRemove. After that, Update returns false, MatchesMeshID fails and Save
		/// returns null.
		/// </summary>
		public bool IsValid;

		public MeshedVehicleDescription VehicleDescription;
		public Vector3Int Position;
		/// <summary>
		/// Added only to the sent Y position. It is either 0 or 0.75 and lifts the mesh on slope
		/// steps.
		/// </summary>
		public float PositionYOffset;
		public Quaternion Rotation;
		public ERailDirection Direction;
		public Player Player;
		public RailSettings Settings;

		/// <summary>
		/// Real-time seconds of the last send, checked by the backup resend at the end of Update.
		/// </summary>
		public double LastSendRealTime;
		/// <summary>
		/// Server time when the next step is due. Sends advance it by UpdateDelayMS from its old
		/// value rather than from now, so a late tick catches up by taking several steps.
		/// </summary>
		public ServerTimeStamp NextUpdate;

		public ShaftFilterID ShaftFilter;
		public GatewayFilterID GatewayFilter;
		/// <summary>
		/// Mirrors the FlyUp key from ProcessInputs. While it is held, Update passes through a
		/// gateway instead of stopping there.
		/// </summary>
		public bool LastTickIsJumpHeld;

		/// <summary>
		/// Set when the vehicle stops. The next due step then removes the vehicle, so the last move
		/// is sent and shown first.
		/// </summary>
		public bool GatewayArrived;

		public ItemTypes.ItemType GatewayType;

		/// <summary>
		/// Blocks per second, because RefreshUpdateState derives a delay of 1000 / Speed
		/// milliseconds per block.
		/// </summary>
		public float Speed;
		public int UpdateDelayMS;
		public int BlocksPerUpdate;

		/// <summary>
		/// Reused buffer of up to four exit directions, filled by GetPotentialExits and sorted in
		/// TakeFirstPossibleOption.
		/// </summary>
		StructList<ERailDirection> DirectionOptionsBuffer;

		/// <summary>
		/// Set when a vertical transition sends a rotation that differs from Direction, so the next
		/// straight step restores the rotation from Direction.
		/// </summary>
		private bool ForceRotationUpdate;

		/// <param name="startPosition">the start of the main block the elevator is on</param>
		/// <param name="direction">look vector</param>
		public RailTransport(Vector3Int startPosition, MeshedVehicleDescription description, ERailDirection direction, ItemTypes.ItemType gatewayStartType, Player player, RailSettings settings)
		{
			IsValid = true;

			Position = startPosition;
			VehicleDescription = description;
			Direction = direction;
			Settings = settings;

			NextUpdate = ServerTimeStamp.Now;
			Player = player;

			GatewayType = gatewayStartType;

			DirectionOptionsBuffer = new StructList<ERailDirection>(4);

			if (RailManager.Instance.TryGetGatewayConfig(gatewayStartType, out GatewayConfig config))
			{
				ShaftFilter = config.ShaftFilter;
				GatewayFilter = config.GatewayFilter;
			}
			else
			{
				// Thrown before CreateElevator can register anything. The load callback catches
				// this exception and skips the entry.
				throw new ArgumentException("itemtype " + gatewayStartType.Name + " not registered as gateway");
			}

			Rotation = Quaternion.Euler(RotateDirection(Direction));
			Speed = settings.SpeedStart;
			RefreshUpdateState();

			// A delta of 1 moves every input the full step toward 0, so all inputs start from
			// rest.
			SetPlayerInput(0f, 0f, 0f, 1f);
		}

		public Vector3 GetSendPosition()
		{
			return new Vector3(Position.x, Position.y + PositionYOffset, Position.z);
		}

		public void ForceSendUpdate()
		{
			// The interpolation time is scaled by simulation speed, for example 200 ms at 2x speed
			// becomes 100 ms.
			VehicleDescription.Object.SendMoveToInterpolatedRenderDistance(GetSendPosition(), Rotation, Settings.MeshedSettings, (int)(UpdateDelayMS / ServerTime.ReachedSimSpeed));
			LastSendRealTime = Time.SecondsSinceStartDoubleThisFrame;
			NextUpdate = NextUpdate.Add(UpdateDelayMS);
		}

		public float PlayerBrake = 0f;
		public float PlayerLeft = 0f;
		public float PlayerRight = 0f;

		public void SetPlayerInput(float brake, float left, float right, float realDeltaTime)
		{
			// Steering also brakes at half its strength, for example left = 1 with brake = 0 gives
			// a brake target of 0.5. Braking then moves toward its target at 5 per real second,
			// steering at 10.
			brake = Mathf.Max(brake, Mathf.Max(left, right) * 0.5f);
			PlayerBrake = Mathf.MoveTowards(PlayerBrake, brake, realDeltaTime * 5f);
			PlayerLeft = Mathf.MoveTowards(PlayerLeft, left, realDeltaTime * 10f);
			PlayerRight = Mathf.MoveTowards(PlayerRight, right, realDeltaTime * 10f);
		}

		public void RefreshUpdateState()
		{
			// Example: Speed 25 gives 40 ms. If the minimum is 100 ms, BlocksPerUpdate = 1 + 100 /
			// 40 = 3 and the delay becomes 120 ms, so three blocks move per send and the rate
			// stays 25 blocks per second.
			UpdateDelayMS = Mathf.RoundToInt(1000f / Speed);
			if (UpdateDelayMS < Settings.UpdateDelayMinimumMilliseconds)
			{
				BlocksPerUpdate = 1 + (Settings.UpdateDelayMinimumMilliseconds / UpdateDelayMS);
				UpdateDelayMS *= BlocksPerUpdate;
			}
			else
			{
				BlocksPerUpdate = 1;
			}
		}

		bool TransportManager.ITransportVehicle.Update()
		{
			void SendUpdate()
			{
				VehicleDescription.Object.SendMoveToInterpolatedRenderDistance(GetSendPosition(), Rotation, Settings.MeshedSettings, (int)(UpdateDelayMS / ServerTime.ReachedSimSpeed));
			}

			if (!IsValid)
				return false;

			// Returning true keeps the vehicle registered but frozen while its player is offline.
			if (Player.ConnectionState != EConnectionState.Connected)
				return true; // do not remove!

			MeshedVehicleDescription playerVehicle;
			if (!MeshedObjectManager.TryGetVehicle(Player, out playerVehicle) || playerVehicle.Object.ObjectID.ID != VehicleDescription.Object.ObjectID.ID)
				//was removed or player reloaded with elevator disabled
			{
				OnRemove();
				return false;
			}

			// Speed only changes while simulation runs. Drag grows with the square of speed: Speed
			// 10 with drag 0.01 loses 1 block/s per second. LastDelta is milliseconds, hence *
			// 0.001. The 0.2 floor caps UpdateDelayMS at 5000 ms.
			if(!ServerTime.IsPaused
			&& ServerTime.ReachedSimSpeed > 0f)
			{
				var acceleration = Settings.GetAcceleration(Speed);
				var drag = (Direction & ERailDirection.VerticalMask) switch { ERailDirection.Up => Settings.DragUp, ERailDirection.Down => Settings.DragDown, _ => Settings.Drag };
				drag = drag * Speed * Speed;
				var brakeAcceleration = PlayerBrake * Settings.BrakePower;

				var currentSpeedChange = acceleration - (drag + brakeAcceleration);
				var nextSpeed = Speed + (currentSpeedChange * ((float)ServerTime.LastDelta * 0.001f));
				nextSpeed = MathF.Max(nextSpeed, 0.2f);
				Speed = nextSpeed;

				RefreshUpdateState();
			}

			// Caps one tick at ten sends' worth of steps. If more steps are overdue, NextUpdate is
			// reset to now plus one delay and the backlog is dropped.
			int safety = 10 * BlocksPerUpdate;
			int nextSend = BlocksPerUpdate;
			while (NextUpdate.IsPassed)
			{
				//this is the "we have to reload the config" failsafe
				if (safety-- == 0)
				{
					NextUpdate = ServerTimeStamp.Now.Add(UpdateDelayMS);
					break;
				}

				if (GatewayArrived)
				{
					OnRemove();
					return false;
				}

				//need chunk to be loaded
				//gateway NEEDS to arrive at another gateway
				switch (TryMove(Position, Direction, ShaftFilter, GatewayFilter, out Vector3Int stepOffset, out ERailDirection takenDirection, out ShaftConfig nextShaftConfig, out GatewayConfig nextGatewayConfig))
				{
					case EMoveResult.NotLoaded:
						// The chunk is not available yet. The step is retried after ten delays,
						// and only the backup resend runs this tick.
						NextUpdate = ServerTimeStamp.Now.Add(UpdateDelayMS * 10);
						goto afterAll;
					case EMoveResult.SuccessShaft:
					case EMoveResult.SuccessGateway when LastTickIsJumpHeld: //jumping over a gateway
						Position += stepOffset;
						// Reads the exits of the block just entered, using the shaft config when
						// one was found and the gateway config otherwise. If there are no exits,
						// or none of them passes TryMove, control falls to the stop case.
						if (nextShaftConfig.IsValid
						? nextShaftConfig.GetPotentialExits(takenDirection, ref DirectionOptionsBuffer) != 0
						: nextGatewayConfig.GetPotentialExits(takenDirection, ref DirectionOptionsBuffer) != 0
						)
						{
							if (TakeFirstPossibleOption(Position, PlayerLeft, PlayerRight, ref DirectionOptionsBuffer, out ERailDirection newDirection))
							{
								if (World.TryGetEntity(Position, out DoorTracker.DoorInstance door))
								{
									door.onNPCEntry(Player, Position);
								}

								//reset before checks
								PositionYOffset = 0f;

								//along to up => requires down traces
								if ((takenDirection & ERailDirection.VerticalMask) == 0 && (newDirection & ERailDirection.VerticalMask) == ERailDirection.Up)
								{
									PositionYOffset = 0.75f;
								}

								//continuing on a slope => requires offset
								if ((takenDirection & newDirection & ERailDirection.VerticalMask) != 0)
								{
									PositionYOffset = 0.75f;
								}

								//down to along => requires offset
								if ((takenDirection & ERailDirection.VerticalMask) == ERailDirection.Down && (newDirection & ERailDirection.VerticalMask) == 0)
								{
									PositionYOffset = 0.75f;
								}

								// A change of direction ends the tick after one send, so each turn
								// takes at least a full update delay. Overdue steps are handled on
								// later ticks.
								if (takenDirection != newDirection)
								{
									//fix the rotation / offset mismatches (from the fact that the step rotation differs from the step offset)
									var rotationDir = newDirection;
									// Level to down keeps level pitch for this step, down to level
									// keeps down pitch, and up to down levels out. In each case
									// ForceRotationUpdate asks the next straight step to correct
									// the rotation.
									if ((takenDirection & ERailDirection.VerticalMask) == 0 && (newDirection & ERailDirection.VerticalMask) == ERailDirection.Down)
									{
										rotationDir &= ~(ERailDirection.Down);
										ForceRotationUpdate = true;
									}
									else if ((takenDirection & ERailDirection.VerticalMask) == ERailDirection.Down && (newDirection & ERailDirection.VerticalMask) == 0)
									{
										rotationDir |= ERailDirection.Down;
										ForceRotationUpdate = true;
									}
									else if ((takenDirection & ERailDirection.VerticalMask) == ERailDirection.Up && (newDirection & ERailDirection.VerticalMask) == ERailDirection.Down)
									{
										rotationDir &= ~(ERailDirection.Down);
										ForceRotationUpdate = true;
									}

									if ((takenDirection & ERailDirection.HorizontalMask)
									 != (newDirection & ERailDirection.HorizontalMask))
									{
										// A corner loses speed. Example: Speed 10, conservation
										// 0.5 and bonus 1 give sqrt(50) + 1 = 8.07, clamped to
										// [0.5, 10]. The upper bound means a corner never raises
										// speed.
										var nextSpeed = Mathf.Clamp(Mathf.Sqrt(Speed * Speed * Settings.CornerEnergyConservation) + Settings.CornerSpeedBonus, 0.5f, Speed);
										Speed = nextSpeed;
										RefreshUpdateState();
									}

									Rotation = Quaternion.Euler(RotateDirection(rotationDir));
									Direction = newDirection;
									SendUpdate();
									LastSendRealTime = Time.SecondsSinceStartDoubleThisFrame;
									NextUpdate = NextUpdate.Add(UpdateDelayMS);
									return true;
								}
								else if (ForceRotationUpdate)
								{
									ForceRotationUpdate = false;
									Rotation = Quaternion.Euler(RotateDirection(Direction));
								}
								// Counts down from BlocksPerUpdate. With 3, the first two steps
								// only move the vehicle and the third sends and advances
								// NextUpdate.
								if (nextSend-- == 1)
								{
									nextSend = BlocksPerUpdate;
									SendUpdate();
									LastSendRealTime = Time.SecondsSinceStartDoubleThisFrame;
									NextUpdate = NextUpdate.Add(UpdateDelayMS);
								}
								// Mid-batch, NextUpdate has not moved, so the loop condition still
								// holds and the next block is taken in the same tick.
								continue;
							}
						}
						goto default;
					// A gateway without jump held: the vehicle moves onto it, waits four delays
					// and is then removed by the GatewayArrived check.
					case EMoveResult.SuccessGateway:
						Position += stepOffset;
						SendUpdate();
						LastSendRealTime = Time.SecondsSinceStartDoubleThisFrame;
						NextUpdate = NextUpdate.Add(UpdateDelayMS * 4);
						GatewayArrived = true;
						continue;

					// Failure or no usable exit: the vehicle stays where it is, or drops one block
					// if heading straight up. It waits two delays and is then removed.
					default:
						if (Direction == ERailDirection.Up)
							Position = Position.Add(0, -1, 0);
						SendUpdate();
						LastSendRealTime = Time.SecondsSinceStartDoubleThisFrame;
						NextUpdate = NextUpdate.Add(UpdateDelayMS * 2);
						GatewayArrived = true;
						continue;
				}
			}
			afterAll:;
			// Resends the current state when nothing has been sent within
			// BackupSendingTimeoutSeconds, for example while waiting for a chunk or at low speed.
			if (Time.SecondsSinceStartDoubleThisFrame - Settings.BackupSendingTimeoutSeconds > LastSendRealTime)
			{
				SendUpdate();
				LastSendRealTime = Time.SecondsSinceStartDoubleThisFrame;
			}

			return true;
		}

		/// <summary>
		/// Orders candidates by the weight of their horizontal part relative to CurrentDirection.
		/// Compare checks y against x, so higher weights sort first.
		/// </summary>
		public struct RailDirPreferenceComparer : System.Collections.Generic.IComparer<ERailDirection>
		{
			/// <summary>
			/// Static weights shared by every comparer. With no input, the order is forward 0.1,
			/// right 0.05, left 0.03, then reverse 0.02. Holding left at 1 puts left first.
			/// </summary>
			public static float WeightForward = 0.1f;
			public static float WeightReverse = 0.02f;
			public static float WeightLeftMin = 0.03f;
			public static float WeightRightMin = 0.05f;

			public ERailDirection CurrentDirection;
			public float PreferLeft;
			public float PreferRight;

			public int Compare(ERailDirection x, ERailDirection y)
			{
				float weightX = RateValue(CurrentDirection & ERailDirection.HorizontalMask, x & ERailDirection.HorizontalMask, PreferLeft, PreferRight);
				float weightY = RateValue(CurrentDirection & ERailDirection.HorizontalMask, y & ERailDirection.HorizontalMask, PreferLeft, PreferRight);

				return weightY.CompareTo(weightX);
			}

			/// <summary>
			/// Steering inputs below the minimum weights are raised to them. Left and right are
			/// relative to the heading, for example XForward is right of ZForward. A current or
			/// next value with no horizontal part rates 0.
			/// </summary>
			public static float RateValue(ERailDirection current, ERailDirection next, float leftPref, float rightPref)
			{
				leftPref = Mathf.Max(WeightLeftMin, leftPref);
				rightPref = Mathf.Max(WeightRightMin, rightPref);
				return current switch
				{
					ERailDirection.ZForward => next switch
					{
						ERailDirection.ZForward => WeightForward,
						ERailDirection.ZBack => WeightReverse,

						ERailDirection.XForward => rightPref,
						ERailDirection.XBack => leftPref,
						_ => 0,
					},
					ERailDirection.ZBack => next switch
					{
						ERailDirection.ZForward => WeightReverse,
						ERailDirection.ZBack => WeightForward,

						ERailDirection.XForward => leftPref,
						ERailDirection.XBack => rightPref,
						_ => 0,
					},
					ERailDirection.XForward => next switch
					{
						ERailDirection.ZForward => leftPref,
						ERailDirection.ZBack => rightPref,

						ERailDirection.XForward => WeightForward,
						ERailDirection.XBack => WeightReverse,
						_ => 0,
					},
					ERailDirection.XBack => next switch
					{
						ERailDirection.ZForward => rightPref,
						ERailDirection.ZBack => leftPref,

						ERailDirection.XForward => WeightReverse,
						ERailDirection.XBack => WeightForward,
						_ => 0,
					},
					_ => 0,
				};
			}
		}

		/// <summary>
		/// Sorts only when there is more than one option, ranking against the Direction held before
		/// this step. It returns the first option TryMove accepts from position, and newDirection
		/// is the direction TryMove actually takes, which may include an added Down.
		/// </summary>
		public bool TakeFirstPossibleOption(Vector3Int position, float leftPref, float rightPref, ref StructList<ERailDirection> directionOptionsBuffer, out ERailDirection newDirection)
		{
			if (directionOptionsBuffer.Count > 1)
			{
				var comparer = new RailDirPreferenceComparer()
				{
					CurrentDirection = this.Direction,
					PreferLeft = leftPref,
					PreferRight = rightPref
				};
				directionOptionsBuffer.Sort(comparer);
			}

			for (int i = 0; i < directionOptionsBuffer.Count; i++)
			{
				var direction = directionOptionsBuffer[i];
				// NotLoaded counts as a rejection here, so the next option is tried.
				switch (TryMove(position, direction, ShaftFilter, GatewayFilter, out Vector3Int offset, out newDirection, out _, out _))
				{
					case EMoveResult.SuccessShaft:
					case EMoveResult.SuccessGateway:
						return true;
					default: 
						continue;
				}
			}
			newDirection = ERailDirection.None;
			return false;
		}

		public enum EMoveResult
		{
			NotLoaded,
			SuccessShaft,
			SuccessGateway,
			Fail,
		}

		/// <summary>
		/// Returns Euler angles: pitch of ±45 around z for Up or Down, and yaw from the horizontal
		/// part. Example: ZForward|Up gives (0, 270, 45).
		/// </summary>
		public static Vector3 RotateDirection(ERailDirection direction)
		{
			Vector3 returnValue;
			returnValue.z = (direction & ERailDirection.VerticalMask) switch { ERailDirection.Up => 45, ERailDirection.Down => -45, _ => 0 };

			returnValue.y = (direction & ERailDirection.HorizontalMask) switch { ERailDirection.XForward => 0, ERailDirection.XBack => 180, ERailDirection.ZForward => 270, ERailDirection.ZBack => 90, _ => 0 };

			returnValue.x = 0;

			return returnValue;
		}

		public void OnRemove()
		{
			IsValid = false;
			// Detaches only when the player still rides this mesh, so a different vehicle the
			// player rides is left alone. The removal message is still sent at Position.
			if (MeshedObjectManager.TryGetVehicle(Player, out MeshedVehicleDescription veh) && veh.Object.ObjectID.ID == VehicleDescription.Object.ObjectID.ID)
			{
				MeshedObjectManager.Detach(Player);
			}
			VehicleDescription.Object.SendRemoval(Position.Vector);
		}

		/// <summary>
		/// Flips both parts independently, for example XForward|Down becomes XBack|Up. A missing
		/// part stays None.
		/// </summary>
		static private ERailDirection Reverse(ERailDirection direction)
		{
			return
				(direction & ERailDirection.HorizontalMask) switch { ERailDirection.ZForward => ERailDirection.ZBack, ERailDirection.ZBack => ERailDirection.ZForward, ERailDirection.XForward => ERailDirection.XBack, ERailDirection.XBack => ERailDirection.XForward, _ => ERailDirection.None } |
				(direction & ERailDirection.VerticalMask) switch { ERailDirection.Up => ERailDirection.Down, ERailDirection.Down => ERailDirection.Up, _ => ERailDirection.None };
		}

		/// <summary>
		/// Checks a single step without changing the world. The target block can be a shaft that
		/// accepts entry from the reversed direction, a gateway, or a non-solid block with a shaft
		/// below it, which turns the step into a drop. Any passing target must then have free head
		/// clearance.
		/// </summary>
		static public EMoveResult TryMove(
			Vector3Int position,
			ERailDirection direction,
			ShaftFilterID shaftFilter,
			GatewayFilterID gatewayFilter,
			out Vector3Int takenStepOffset,
			out ERailDirection takenDirection,
			out ShaftConfig nextShaftConfig,
			out GatewayConfig nextGatewayConfig)
		{

			takenDirection = direction; //not actually changed unless the function allows it

			nextShaftConfig = default;
			nextGatewayConfig = default;
			var rm = RailManager.Instance;

			Vector3Int targetPos;

			// The offset combines a horizontal unit and a vertical unit, for example ZForward|Up
			// gives (0, 1, 1).
			takenStepOffset = (direction & ERailDirection.HorizontalMask) switch { ERailDirection.XBack => Vector3Int.left, ERailDirection.XForward => Vector3Int.right, ERailDirection.ZForward => Vector3Int.forward, ERailDirection.ZBack => Vector3Int.back, _ => Vector3Int.zero } +
					  (direction & ERailDirection.VerticalMask) switch { ERailDirection.Up => Vector3Int.up, ERailDirection.Down => Vector3Int.down, _ => Vector3Int.zero };

			targetPos = position + takenStepOffset;

			if (!World.TryGetTypeAt(targetPos, out ItemTypes.ItemType targetType))
			{
				return EMoveResult.NotLoaded;
			}
			bool foundTarget;
			if (rm.IsShaftType(targetType, shaftFilter, out nextShaftConfig))
			{
				var reversedDir = Reverse(direction);

				// A descending move enters the shaft from above, so it is checked with
				// MatchesDirUp on the horizontal part. Every other move is checked with
				// MatchesDirHorizontal on the full reversed direction.
				if (reversedDir.HasFlag(ERailDirection.Up))
				{
					if (!nextShaftConfig.MatchesDirUp(reversedDir & ERailDirection.HorizontalMask))
					{
						return EMoveResult.Fail;
					}
				}
				else
				{
					if (!nextShaftConfig.MatchesDirHorizontal(reversedDir))
					{
						return EMoveResult.Fail;
					}
				}
				foundTarget = true;
			}
			else if (rm.IsGatewayType(targetType, gatewayFilter, out nextGatewayConfig))
			{
				var reversedDir = Reverse(direction);
				if (!nextGatewayConfig.MatchesDirHorizontal(reversedDir))
				{
					return EMoveResult.Fail;
				}
				// Marks the gateway case, which makes the final result SuccessGateway.
				foundTarget = false;
			}
			else
			{
				// A non-rail target only works as air above a shaft. A solid target fails, and so
				// does an already descending move, which could otherwise drop two levels.
				if (targetType.IsSolid || (direction & ERailDirection.VerticalMask) == ERailDirection.Down)
				{
					return EMoveResult.Fail;
				}

				//check down
				targetPos -= Vector3Int.up;
				takenStepOffset.y--;
				if (!World.TryGetTypeAt(targetPos, out targetType))
				{
					return EMoveResult.NotLoaded;
				}

				if(!rm.IsShaftType(targetType, shaftFilter, out nextShaftConfig))
				{
					return EMoveResult.Fail;
				}

				// Example from (0,0,0): ZForward into air at (0,0,1) with a shaft at (0,-1,1)
				// gives offset (0,-1,1) and ZForward|Down. ZForward|Up into air at (0,1,1) with a
				// shaft at (0,0,1) levels off to ZForward with offset (0,0,1).
				if((direction & ERailDirection.VerticalMask) == ERailDirection.Up)
				{
					takenDirection &= ~ERailDirection.Up;
				}
				else
				{
					takenDirection |= ERailDirection.Down;
				}

				if(nextShaftConfig.HasPotentialExits(takenDirection))
				{
					foundTarget = true;
				}
				else
				{
					return EMoveResult.Fail;
				}
			}
			// Rising needs the block two above the current position free, and falling needs the
			// block two above the target free. The block directly above the target must always be
			// free. An unloaded block gives NotLoaded rather than Fail.
			if (takenDirection.HasFlag(ERailDirection.Up))
			{
				if (World.TryGetTypeAt(position + (Vector3Int.up * 2), out ItemTypes.ItemType drillBlocker))
				{
					if (drillBlocker.IsSolid || drillBlocker.CollidersAnyPhysics)
					{
						return EMoveResult.Fail;
					}
				}
				else
				{
					return EMoveResult.NotLoaded;
				}
			}
			else if (takenDirection.HasFlag(ERailDirection.Down))
			{
				if (World.TryGetTypeAt(targetPos + (Vector3Int.up * 2), out ItemTypes.ItemType drillBlocker))
				{
					if (drillBlocker.IsSolid || drillBlocker.CollidersAnyPhysics)
					{
						return EMoveResult.Fail;
					}
				}
				else
				{
					return EMoveResult.NotLoaded;
				}
			}
			if (World.TryGetTypeAt(targetPos + Vector3Int.up, out ItemTypes.ItemType clearanceBlock))
			{
				if (clearanceBlock.IsSolid || clearanceBlock.CollidersAnyPhysics)
				{
					return EMoveResult.Fail;
				}
			}
			else
			{
				return EMoveResult.NotLoaded;
			}

			return foundTarget ? EMoveResult.SuccessShaft : EMoveResult.SuccessGateway;
		}

		#region TransportManager.ITransportVehicle

		bool TransportManager.ITransportVehicle.MatchesMeshID(int id)
		{
			// Returns false once the vehicle has been removed, even for its own mesh ID.
			return IsValid && id == VehicleDescription.Object.ObjectID.ID;
		}

		void TransportManager.ITransportVehicle.OnClicked(Player sender, PlayerClickedData click)
		{
			// Clicks already consumed are ignored. Any other click is consumed as a tool use, and
			// only a left click removes the vehicle.
			if (click.ConsumedType != PlayerClickedData.EConsumedType.Not)
				return;

			click.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;

			if (click.ClickType == PlayerClickedData.EClickType.Left)
				OnRemove();

			return;
		}

		void TransportManager.ITransportVehicle.ProcessInputs(Player player, SortedList<EInputKey, float> keyTimes, float deltaTime)
		{
			if (keyTimes == null)
				return;

			if (ServerTime.ReachedSimSpeed <= 0f || ServerTime.IsPaused)
				return;

			// Held time divided by the interval becomes a fraction held, for example 0.05 s within
			// 0.1 s gives 0.5. A missing key counts as 0.
			if (!(keyTimes.TryGetValue(EInputKey.MoveBack, out float brake)))
				brake = 0f;
			else
				brake /= deltaTime;

			if (!(keyTimes.TryGetValue(EInputKey.MoveLeft, out float useLeft)))
				useLeft = 0f;
			else
				useLeft /= deltaTime;

			if (!(keyTimes.TryGetValue(EInputKey.MoveRight, out float useRight)))
				useRight = 0f;
			else
				useRight /= deltaTime;

			// The easing delta is scaled by simulation speed so inputs settle at the same pace
			// relative to movement.
			SetPlayerInput(brake, useLeft, useRight, deltaTime * ServerTime.ReachedSimSpeed);

			// A missing FlyUp entry clears the jump flag, and a present entry sets it from whether
			// its value is positive.
			if (keyTimes.TryGetValue(EInputKey.FlyUp, out float jump))
			{
				LastTickIsJumpHeld = jump > 0f;
			}
			else if (LastTickIsJumpHeld)
			{
				LastTickIsJumpHeld = false;
			}

			return;

		}

		JObject TransportManager.ITransportVehicle.Save()
		{
			//is valid has been set to false but it gets removed "soon"
			if (!IsValid)
				return null;

			// A vehicle its player no longer rides is removed here as well, and no entry is saved
			// for it.
			if (!MeshedObjectManager.TryGetVehicle(Player, out MeshedVehicleDescription veh) || veh.Object.ObjectID.ID != VehicleDescription.Object.ObjectID.ID)
			{
				//was removed or player reloaded with elevator disabled
				OnRemove();
				return null;
			}


			// Stores the direction as its integer value, the player's short ID and the gateway's
			// item index, which the load callback reads back under the same keys.
			return new JObject()
			{
				{ "type", "rail" },
				{ "position", new JArray() { Position.x, Position.y, Position.z } },
				{ "direction", (int)Direction },
				{ "player", Player.ID.ID.ID },
				{ "gatewayItemType", GatewayType.ItemIndex },
			};
		}

		public class Callbacks : IOnLoadWorldMisc
		{
			[ModCallback("load_rails")]
			public void OnLoadWorldMisc(JObject data)
			{
				if (!data.TryGetValue("transports", out JToken transportsObject) || !(transportsObject is JArray transports))
					return;

				for (int i = 0; i < transports.Count; i++)
				{
					var transportToken = transports[i];
					if (!(transportToken is JObject transport)
						|| !transport.TryGetValue("type", out var typeToken)
						|| typeToken.Type != JTokenType.String
						|| typeToken.Value<string>() != "rail")
					{
						continue;
					}

					bool TryGetVector(string key, out Vector3Int result)
					{
						if (transport.TryGetValue(key, out JToken vectorToken) && vectorToken is JArray vectorArray)
						{
							// Reads exactly three integers. An array with fewer elements throws,
							// and the catch below handles it.
							result = new Vector3Int(vectorArray[0].Value<int>(), vectorArray[1].Value<int>(), vectorArray[2].Value<int>());
							return true;
						}
						result = default;
						return false;
					}

					try
					{
						if (!TryGetVector("position", out Vector3Int position))
							continue;

						var direction = (ERailDirection)transport.Value<int>("direction");

						Player owner;
						if (!Players.TryGetPlayer(new PlayerIDShort(transport.Value<int>("player")), out owner))
							continue;
						
						var usedItem = ItemTypes.GetType(transport.Value<ushort>("gatewayItemType"));
							
						if(!RailManager.Instance.TryGetGatewayConfig(usedItem, out GatewayConfig usedGatewayConfig))
						{
							continue;
						}
						if (!RailManager.Instance.ElevatorSettingsLUT.TryGetValue(usedGatewayConfig.VehicleSettingsID, out RailSettings settings))
						{
							continue;
						}

						// Each loaded vehicle gets a fresh mesh ID, so saved data holds no mesh
						// ID.
						var vehicle = CreateVehicleDescription(
							MeshedObjectID.GetNew(),
							settings: settings
							);

						// Attaching before CreateElevator lets the first Update find the player
						// riding this mesh.
						MeshedObjectManager.Attach(owner, vehicle);

						var elevator = CreateElevator(
							position,
							vehicle,
							direction,
							usedItem,
							owner,
							settings: settings
							);

						// Shows the vehicle to clients immediately instead of waiting for its
						// first due step.
						elevator.ForceSendUpdate();
					}
					catch (Exception exception)
					{
						Log.WriteException("Exception loading elevator:", exception);
					}
				}
			}
		}

		//unused functions
		public void OnPlayerAttached(Player player) { }

		public void OnPlayerDetached(Player player) { }

		#endregion
	}
}
