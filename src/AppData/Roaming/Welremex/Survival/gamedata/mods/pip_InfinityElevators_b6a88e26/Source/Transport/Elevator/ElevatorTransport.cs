/*
 * Runs an elevator vehicle that carries a player block by block through shaft blocks until it
 * reaches a gateway block or gets stuck. CreateElevator builds each ride and registers it with
 * TransportManager, which then drives it through Update, ProcessInputs, OnClicked and Save.
 * Input-driven speed sets UpdateDelayMS and BlocksPerUpdate, and Update uses them to pace TryMove
 * steps and the position sends to clients. OnRemove ends a ride by clearing IsValid, detaching the
 * rider if they are still on this vehicle and sending the mesh removal. The nested Callbacks class
 * rebuilds saved elevators from world data, reading the same keys that Save writes.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using MeshedObjects;
using Welremex;
using Welremex.Collections;
using Shared;
using static Players;
using Vector3Int = Welremex.Vector3Int;
using Time = Welremex.Time;

namespace Transport.Elevator
{
    public class ElevatorTransport : TransportManager.ITransportVehicle
    {
        /// <summary>
        /// Wraps a client mesh of the settings' mesh type under the given ID, together with the
        /// rider's offset and whether the rider may edit blocks while attached.
        /// </summary>
        public static MeshedVehicleDescription CreateVehicleDescription(MeshedObjectID ID, ElevatorSettings settings)
        {
            return new MeshedVehicleDescription(
                new ClientMeshedObject(settings.MeshedObjectType, ID),
                settings.PlayerOffset,
                settings.AllowPlayerEditingBlocks
            );
        }

        /// <summary>
        /// Starts with DidReverseBefore false, so the new ride may still turn around once at its
        /// first dead end.
        /// </summary>
        public static ElevatorTransport CreateElevator(
            Vector3Int           spawnPosition,
            MeshedVehicleDescription vehicle,
            EELevatorDirection   currentDirection,
            ItemTypes.ItemType   gatewayStartType,
            Player               player,
            ElevatorSettings     settings
            ) => CreateElevator(
                    spawnPosition,
                    vehicle,
                    currentDirection,
                    gatewayStartType, 
                    player,
                    settings,
                    false);

        public static ElevatorTransport CreateElevator(
            Vector3Int            spawnPosition,
            MeshedVehicleDescription  vehicle,
            EELevatorDirection    currentDirection,
            ItemTypes.ItemType    gatewayStartType,
            Player                player,
            ElevatorSettings      settings,
            bool                  didReverseBefore
            )
        {
            // The constructor throws ArgumentException when gatewayStartType has no gateway
            // config, and in that case nothing is registered.
            ElevatorTransport et = new ElevatorTransport(
                spawnPosition,
                vehicle,
                currentDirection,
                gatewayStartType,
                player,
                settings,
                didReverseBefore);
            // Registration happens at once, so TransportManager drives the returned elevator from
            // here on without any further call.
            TransportManager.RegisterTransport(et);
            return et;
        }

        /// <summary>
        /// Only OnRemove clears this flag. Update, MatchesMeshID and Save treat a false value as a
        /// finished ride.
        /// </summary>
        public bool                         IsValid;

        public MeshedVehicleDescription         VehicleDescription;

        /// <summary>
        /// The block the vehicle is in. TryMove steps one block from here, and every send uses it.
        /// </summary>
        public Vector3Int                   Position;
        public Quaternion                   Rotation;

        /// <summary>
        /// Travel axis and sign. It can flip once on a dead end in Update, and it can flip on a
        /// trigger click in OnClicked.
        /// </summary>
        public EELevatorDirection           Direction;
        public Player                       Player;
        /// <summary>
        /// Once true, the next Fail ends the ride instead of reversing it.
        /// </summary>
        public bool                         DidReverseBefore;
        /// <summary>
        /// Set from the FlyUp key in ProcessInputs. While true, Update treats a gateway block like
        /// a shaft block and rides past it.
        /// </summary>
        public bool                         LastTickIsJumpHeld;

        public ElevatorSettings             Settings;

        /// <summary>
        /// Real seconds of the last position send. Update compares it with
        /// BackupSendingTimeoutSeconds to resend a stalled position.
        /// </summary>
        public double                       LastSendRealTime;
        /// <summary>
        /// Server time at which the next step is due. It only advances when a send happens, so
        /// several steps can run in one tick to catch up.
        /// </summary>
        public ServerTimeStamp              NextUpdate;

        /// <summary>
        /// Both filters come from the start gateway's config and decide which block types count as
        /// shaft and as gateway for this ride.
        /// </summary>
        public ShaftFilterID                ShaftFilter;
        public GatewayFilterID              GatewayFilter;
        /// <summary>
        /// Set on arrival or on a final dead end. The elevator is removed at the next due step,
        /// which leaves clients time to play the last move.
        /// </summary>
        public bool                         GatewayArrived;
        public ItemTypes.ItemType           GatewayType;

        /// <summary>
        /// Speed is in blocks per second. UpdateDelayMS is the time between sends, and
        /// BlocksPerUpdate is the number of blocks moved per send.
        /// </summary>
        public float                        Speed;
        public int                          UpdateDelayMS;
        public int                          BlocksPerUpdate;

        public ElevatorTransport(
            Vector3Int                  startPosition,
            MeshedVehicleDescription        description,
            EELevatorDirection          direction,
            ItemTypes.ItemType          gatewayStartType,
            Player                      player,
            ElevatorSettings            settings,
            bool                        didReverseBefore
            )
        {
            IsValid = true;

            Position         = startPosition;
            VehicleDescription       = description;
            Direction        = direction;
            Settings         = settings;
            DidReverseBefore = didReverseBefore;
            // Setting this to now makes the first step due on the first Update.
            NextUpdate       = ServerTimeStamp.Now;
            Player           = player;
            GatewayType      = gatewayStartType;

            // Mesh rotation and both filters depend on the gateway the ride started from.
            if (ElevatorManager.Instance.TryGetGatewayConfig(gatewayStartType, out GatewayConfig gwConfig)) {
                Rotation   = gwConfig.MeshRotation;
                ShaftFilter   = gwConfig.ShaftFilter;
                GatewayFilter = gwConfig.GatewayFilter;
            } else {
                throw new ArgumentException("itemtype " + gatewayStartType.Name + " not registered as gateway");
            }

            // Speed starts at SpeedMin. The call below raises it toward SpeedDefault by at most
            // 0.1 seconds' worth of acceleration and computes the first UpdateDelayMS.
            this.Speed = settings.SpeedMin;

            SetPlayerInputSpeed(settings.SpeedDefault, 0.1f);
        }

        public void ForceSendUpdate()
        {
            VehicleDescription.Object.SendMoveToInterpolatedRenderDistance(
                Position.Vector, Rotation, Settings.MeshedSettings, UpdateDelayMS
                );
            LastSendRealTime    = Time.SecondsSinceStartDoubleThisFrame;
            NextUpdate          = NextUpdate.Add(UpdateDelayMS);
        }

        /// <summary>
        /// Clamps the target speed to the settings range, then moves the current speed toward it by
        /// at most realDeltaTime * Acceleration * ReachedSimSpeed. The delay is 1000/Speed
        /// milliseconds. When that is under the minimum, several blocks are bundled per send while
        /// the overall rate is kept. Example: at Speed 20 the delay is 50 ms; with a minimum of 100
        /// ms, BlocksPerUpdate = 1 + 100/50 = 3 and the delay becomes 150 ms, which is still 20
        /// blocks per second.
        /// </summary>
        private void SetPlayerInputSpeed(float newSpeed, float realDeltaTime)
        {
            // The UpdateDelayMS > 0 check forces the first call to compute a delay, even when the
            // target already equals Speed.
            if (Speed == newSpeed && UpdateDelayMS > 0) return;

            newSpeed = Mathf.Clamp(newSpeed, Settings.SpeedMin, Settings.SpeedMax);
            newSpeed = Mathf.MoveTowards(
                Speed, newSpeed, realDeltaTime * Settings.Acceleration * ServerTime.ReachedSimSpeed);

            Speed = newSpeed;

            UpdateDelayMS = Mathf.RoundToInt(1000 / Speed);
            if (UpdateDelayMS < Settings.UpdateDelayMinimumMilliseconds) {
                BlocksPerUpdate = 1 + (Settings.UpdateDelayMinimumMilliseconds / UpdateDelayMS);
                UpdateDelayMS *= BlocksPerUpdate;
            } else {
                BlocksPerUpdate = 1;
            }
        }

        /// <summary>
        /// Returns false once the ride is over: the elevator is invalid, the rider has left this
        /// vehicle, or it has arrived. Returns true while the ride continues. A disconnected rider
        /// pauses the ride without ending it.
        /// </summary>
        bool TransportManager.ITransportVehicle.Update()
        {
            if (!IsValid) return false;
            if (Player.ConnectionState != EConnectionState.Connected) return true;

            // The rider check compares mesh object IDs, so a player now on another vehicle ends
            // this ride.
            if (!MeshedObjectManager.TryGetVehicle(Player, out MeshedVehicleDescription playerVehicle)
            || playerVehicle.Object.ObjectID.ID != VehicleDescription.Object.ObjectID.ID) {
                OnRemove();
                return false;
            }

            // Caps step attempts at 10 * BlocksPerUpdate per tick, for example 30 when
            // BlocksPerUpdate is 3. Past that cap the schedule restarts from now instead of
            // catching up further.
            int iterations = 10 * BlocksPerUpdate;
            // Counts shaft steps left before the next send. A send, and with it a NextUpdate
            // advance, happens every BlocksPerUpdate blocks.
            int toUpdate = BlocksPerUpdate;

            // A shaft step without a send leaves NextUpdate unchanged, so the loop moves the next
            // block in the same tick.
            while (NextUpdate.IsPassed) {
                if (iterations-- == 0) {
                    NextUpdate = ServerTimeStamp.Now.Add(UpdateDelayMS);
                    break;
                }

                // GatewayArrived was set by an earlier step, so removal waits for the delay that
                // step scheduled.
                if (GatewayArrived) {
                    OnRemove();
                    return false;
                }

                EMoveResult result = TryMove(out Vector3Int next);

                switch (result) {
                    case EMoveResult.NotLoaded:
                        // The next block is not loaded. The step is retried after ten delays
                        // without moving.
                        NextUpdate = ServerTimeStamp.Now.Add(UpdateDelayMS * 10);
                        break;
                    case EMoveResult.SuccessShaft:
                        Position = next;
                        if (--toUpdate == 0)
                        {
                            VehicleDescription.Object.SendMoveToInterpolatedRenderDistance(
                                Position.Vector, Rotation, Settings.MeshedSettings, UpdateDelayMS
                                );
                            LastSendRealTime = Time.SecondsSinceStartDoubleThisFrame;
                            NextUpdate = NextUpdate.Add(UpdateDelayMS);
                            toUpdate = BlocksPerUpdate;
                        }
                        break;
                    case EMoveResult.SuccessGateway:
                        // The ride stops at a gateway unless jump is held, in which case the
                        // gateway block is passed through like a shaft block.
                        if (!LastTickIsJumpHeld){
                            Position = next;
                            VehicleDescription.Object.SendMoveToInterpolatedRenderDistance(
                                Position.Vector, Rotation, Settings.MeshedSettings, UpdateDelayMS
                                );
                            LastSendRealTime = Time.SecondsSinceStartDoubleThisFrame;
                            NextUpdate = NextUpdate.Add(UpdateDelayMS * 4);
                            GatewayArrived = true;
                            break;
                        }
                        goto case EMoveResult.SuccessShaft;
                    case EMoveResult.Fail:
                        // On the first dead end the direction reverses without moving. NextUpdate
                        // is unchanged, so the new direction is tried immediately in the same
                        // loop.
                        if (!DidReverseBefore) {
                            DidReverseBefore = true;
                            Direction = Direction switch {
                                EELevatorDirection.Down => EELevatorDirection.Up,
                                EELevatorDirection.Up   => EELevatorDirection.Down,
                                EELevatorDirection.XBack => EELevatorDirection.XForward,
                                EELevatorDirection.XForward => EELevatorDirection.XBack,
                                EELevatorDirection.ZForward => EELevatorDirection.ZBack,
                                EELevatorDirection.ZBack => EELevatorDirection.ZForward,
                                _ => throw new System.NotImplementedException()
                            };
                            break;
                        }
                        // On a second dead end the current position is sent as final, and removal
                        // follows after two delays.
                        VehicleDescription.Object.SendMoveToInterpolatedRenderDistance(
                            Position.Vector, Rotation, Settings.MeshedSettings, UpdateDelayMS
                            );
                        LastSendRealTime = Time.SecondsSinceStartDoubleThisFrame;
                        NextUpdate = NextUpdate.Add(UpdateDelayMS * 2);
                        GatewayArrived = true;
                        break;
                }
            }

            // Resends the unchanged position when nothing was sent for longer than
            // BackupSendingTimeoutSeconds, for example while waiting on unloaded blocks.
            if (LastSendRealTime < Time.SecondsSinceStartDoubleThisFrame - Settings.BackupSendingTimeoutSeconds) {
                VehicleDescription.Object.SendMoveToInterpolatedRenderDistance(
                    Position.Vector, Rotation, Settings.MeshedSettings, UpdateDelayMS
                    );
                LastSendRealTime = Time.SecondsSinceStartDoubleThisFrame;
            }

            return true;
        }

        /// <summary>
        /// May run from Update, OnClicked or Save. The rider is detached only while still on this
        /// vehicle, so a ride on another vehicle is left alone.
        /// </summary>
        private void OnRemove()
        {
            IsValid = false;

            if (MeshedObjectManager.TryGetVehicle(Player, out MeshedVehicleDescription playerVehicle)
            && playerVehicle.Object.ObjectID.ID == VehicleDescription.Object.ObjectID.ID) {
                MeshedObjectManager.Detach(Player);
            }

            VehicleDescription.Object.SendRemoval(Position.Vector);
        }

        /// <summary>
        /// The next block decides the result: a shaft block means keep going, a gateway block means
        /// arrival, any other block fails, and an unloaded block gives NotLoaded. Taller vehicles
        /// also check the blocks above the next position.
        /// </summary>
        private EMoveResult TryMove(out Vector3Int nextPosition)
        {
            ElevatorManager i = ElevatorManager.Instance;
            Vector3Int relMove;
            switch(Direction) {
                case EELevatorDirection.Up:      relMove = Vector3Int.up;      break;
                case EELevatorDirection.Down:    relMove = Vector3Int.down;    break;
                case EELevatorDirection.XBack:   relMove = Vector3Int.left;    break;
                case EELevatorDirection.XForward:relMove = Vector3Int.right;   break;
                case EELevatorDirection.ZForward:relMove = Vector3Int.forward; break;
                case EELevatorDirection.ZBack:   relMove = Vector3Int.back;    break;
                default: throw new System.NotImplementedException();
            }

            nextPosition = Position + relMove;

            if (!World.TryGetTypeAt(nextPosition, out ItemTypes.ItemType nxt)) {
                return EMoveResult.NotLoaded;
            }

            EMoveResult result;

            if (i.IsShaftType(nxt, ShaftFilter)) result = EMoveResult.SuccessShaft;
            else if (i.IsGatewayType(nxt, GatewayFilter)) result = EMoveResult.SuccessGateway;
            else {
                return EMoveResult.Fail;
            }

            // For a height of 3 this checks next+up and next+up*2. Down moves get no extra check.
            if (Settings.VehicleHeight > 1) {
                switch(Direction) {
                    case EELevatorDirection.Up:
                        // reverse is true unless the next block is a gateway. Above a shaft step,
                        // every block must be shaft or gateway. Above a gateway step, another
                        // block passes only if PathingImpactAsAir is set.
                        bool reverse = result != EMoveResult.SuccessGateway;
                        for (int y = 1; y < Settings.VehicleHeight; ++y) {
                            if (!World.TryGetTypeAt(nextPosition + Vector3Int.up*y, out ItemTypes.ItemType t)) {
                                return EMoveResult.NotLoaded;
                            }
                            if (!i.IsShaftType(t, ShaftFilter) && !i.IsGatewayType(t, GatewayFilter)) {
                                if (reverse) {
                                    return EMoveResult.Fail;
                                }
                                if (!t.PathingImpactAsAir) {
                                    return EMoveResult.Fail;
                                }
                            }
                        }
                        break;
                    case EELevatorDirection.ZForward:
                    case EELevatorDirection.ZBack:
                    case EELevatorDirection.XForward:
                    case EELevatorDirection.XBack:
                        for (int y = 1; y < Settings.VehicleHeight; ++y) {
                            if (!World.TryGetTypeAt(nextPosition + Vector3Int.up*y, out ItemTypes.ItemType t)) {
                                return EMoveResult.NotLoaded;
                            }
                            // On horizontal moves the blocks above only need to be non-solid and
                            // free of physics colliders.
                            if (t.IsSolid || t.CollidersAnyPhysics) {
                                return EMoveResult.Fail;
                            }
                        }
                        break;
                }
            }

            return result;
        }

        //now implement all the methods required for transport management

        bool TransportManager.ITransportVehicle.MatchesMeshID(int id)
        {
            // An invalid elevator never matches, so a removed ride no longer claims its mesh ID.
            return IsValid && id == VehicleDescription.Object.ObjectID.ID;
        }

        void TransportManager.ITransportVehicle.OnClicked(Player sender, PlayerClickedData click)
        {
            // Any click that is not yet consumed is marked UsedAsTool, even when no trigger ends
            // up matching.
            if (click.ConsumedType != PlayerClickedData.EConsumedType.Not) return;
            click.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;

            if (!ElevatorManager.Instance.TryGetGatewayConfig(GatewayType, out GatewayConfig config)) return;

            PlayerClickedData.ControlledMeshHit controlledMeshClicked = click.GetControlledMeshHit();

            ETriggerType? type = null;
            // The first trigger whose collider index equals the hit mesh box wins.
            for (int i = 0; i < config.Triggers.Length; ++i) {
                if (config.Triggers[i].colliderIndex != controlledMeshClicked.MeshBoxIndexHit) continue;

                type = config.Triggers[i].type;
                break;
            }
            if (type == null) return;

            EELevatorDirection dir;
            EELevatorDirection dirReversed;
            switch (type) {
                case ETriggerType.DirectionUp:
                    dir = EELevatorDirection.Up;
                    break;
                case ETriggerType.DirectionDown:
                    dir = EELevatorDirection.Down;
                    break;
                case ETriggerType.DirectionXForward:
                    dir = EELevatorDirection.XForward;
                    break;
                case ETriggerType.DirectionXBack:
                    dir = EELevatorDirection.XBack;
                    break;
                case ETriggerType.DirectionZForward:
                    dir = EELevatorDirection.ZForward;
                    break;
                case ETriggerType.DirectionZBack:
                    dir = EELevatorDirection.ZBack;
                    break;
                case ETriggerType.Exit:
                    // Exit ends the ride only on a left click. Other clicks on it are consumed and
                    // change nothing.
                    if (click.ClickType == PlayerClickedData.EClickType.Left) {
                        OnRemove();
                    }
                    return;
                default: return;
            };

            dirReversed = dir switch
            {
                EELevatorDirection.Down     => EELevatorDirection.Up,
                EELevatorDirection.Up       => EELevatorDirection.Down,
                EELevatorDirection.XBack    => EELevatorDirection.XForward,
                EELevatorDirection.XForward => EELevatorDirection.XBack,
                EELevatorDirection.ZForward => EELevatorDirection.ZBack,
                EELevatorDirection.ZBack    => EELevatorDirection.ZForward,
                _ => throw new System.NotImplementedException()
            };

            // A direction trigger only flips travel that is exactly opposite. For example, moving
            // Down and clicking DirectionUp gives Up, while moving XForward and clicking Up keeps
            // XForward.
            if (Direction == dirReversed) {
                Direction = dir;
            }
        }

        void TransportManager.ITransportVehicle.ProcessInputs(Player player, SortedList<EInputKey, float> keyTimes, float deltaTime)
        {
            // With no key data, speed and the jump flag keep their previous values.
            if (keyTimes == null) return;

            bool hasForward = keyTimes.TryGetValue(EInputKey.MoveForward, out float forwardHeld);
            bool hasBack = keyTimes.TryGetValue(EInputKey.MoveBack, out float backHeld);
            if (hasForward | hasBack) {
                float goalSpeed;
                // Hold times divided by deltaTime give the Lerp factor, which Mathf.Lerp clamps to
                // 0..1. Example: forward held 0.05 s of a 0.1 s tick sets the target halfway
                // between SpeedDefault and SpeedMax. A missing key reads as 0, and equal hold
                // times take the SpeedMin branch.
                if (forwardHeld > backHeld) {
                    goalSpeed = Mathf.Lerp(Settings.SpeedDefault, Settings.SpeedMax, forwardHeld / deltaTime);
                } else {
                    goalSpeed = Mathf.Lerp(Settings.SpeedDefault, Settings.SpeedMin, backHeld / deltaTime);
                }
                SetPlayerInputSpeed(goalSpeed, deltaTime);
            } else {
                SetPlayerInputSpeed(Settings.SpeedDefault, deltaTime);
            }

            // When FlyUp is present its hold time decides the flag. When it is absent the flag is
            // cleared.
            if (keyTimes.TryGetValue(EInputKey.FlyUp, out float jumpHeld)) {
                LastTickIsJumpHeld = jumpHeld > 0;
            } else {
                if (LastTickIsJumpHeld) LastTickIsJumpHeld = false;
            }
        }


        Newtonsoft.Json.Linq.JObject TransportManager.ITransportVehicle.Save()
        {
            // Returns null for a finished ride. A ride whose rider left this vehicle is removed
            // here and also yields null.
            if (!IsValid) return null;

            if (!MeshedObjectManager.TryGetVehicle(Player, out MeshedVehicleDescription playerVehicle)
            || playerVehicle.Object.ObjectID.ID != VehicleDescription.Object.ObjectID.ID) {
                OnRemove();
                return null;
            }

            // Speed, GatewayArrived and timing are not saved, so a loaded ride restarts its speed
            // from SpeedMin.
            return new JObject {
                {"type", "elevator"},
                {"position", new JArray { Position.x, Position.y, Position.z }},
                {"direction", (int)Direction},
                {"player", Player.ID.ID.ID},
                {"gatewayItemType", GatewayType.ItemIndex},
                {"didReverse", DidReverseBefore}
            };
        }

        public void OnPlayerAttached(Player player) { }
        public void OnPlayerDetached(Player player) { }

        /// <summary>
        /// Rebuilds elevators from the "transports" array passed to the "load_elevators" mod
        /// callback. Only entries whose "type" is "elevator" are used.
        /// </summary>
        public class Callbacks : ModLoaderInterfaces.IOnLoadWorldMisc, ModLoaderInterfaces.IModCallbackConsumer {

            [ModLoader.ModCallback("load_elevators")]
            public void OnLoadWorldMisc(JObject data)
            {
                // A missing or non-array "transports" value loads nothing.
                if (!data.TryGetValue("transports", out JToken token)
                    || token is not JArray transports
                    ) return;

                ElevatorManager i = ElevatorManager.Instance;
                for (int it = 0; it < transports.Count; ++it) {
                    if (transports[it] is not JObject transportJSON
                        || !transportJSON.TryGetValue("type", out token)
                        || token.Type != JTokenType.String
                        || token.Value<string>() != "elevator"
                        ) continue;

                    // An exception from one entry is logged, and loading continues with the next
                    // entry.
                    try
                    {
                        // An entry is skipped silently when its position is missing, its player is
                        // unknown, its gateway has no config or its settings ID is absent from
                        // ElevatorSettingsLUT.
                        if (!TryReadVector("position", out Vector3Int position)) continue;
                        EELevatorDirection direction = (EELevatorDirection)transportJSON.Value<int>("direction");
                        if (!TryGetPlayer(new PlayerIDShort(transportJSON.Value<int>("player")), out Player player)
                            ) continue;
                        ItemTypes.ItemType gatewayType = ItemTypes.GetType(transportJSON.Value<ushort>("gatewayItemType"));
                        if (!i.TryGetGatewayConfig(gatewayType, out GatewayConfig gateCfg)
                            || !i.ElevatorSettingsLUT.TryGetValue(gateCfg.VehicleSettingsID, out ElevatorSettings vSet)
                            ) continue;
                        // Older entries without "didReverse" load as not yet reversed.
                        bool didReverse = false;
                        if (transportJSON.TryGetValue("didReverse", out JToken value)) {
                            didReverse = value.Value<bool>();
                        }

                        // Each load gets a new mesh ID. The player is attached before the elevator
                        // is created, so Update's rider check passes, and ForceSendUpdate shows
                        // the vehicle at once while delaying its first step by one delay.
                        MeshedVehicleDescription vehicle = CreateVehicleDescription(MeshedObjectID.GetNew(), vSet);
                        MeshedObjectManager.Attach(player, vehicle);
                        CreateElevator(position, vehicle, direction, gatewayType, player, vSet, didReverse)
                            .ForceSendUpdate();
                        
                        // Reads the first three array elements as x, y and z. Returns false only
                        // when the key is missing or its value is not an array.
                        bool TryReadVector (string key, out Vector3Int result)
                        {
                            if (transportJSON.TryGetValue(key, out JToken token)
                                && token is JArray jArray
                                ) {
                                result = new Vector3Int(
                                    jArray[0].Value<int>(),
                                    jArray[1].Value<int>(),
                                    jArray[2].Value<int>()
                                    );
                                return true;
                            }
                            result = default;
                            return false;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("Exception loading elevator:", e);
                    }
                }
            }
        }

        /// <summary>
        /// NotLoaded means retry later, SuccessShaft means move on, SuccessGateway means an arrival
        /// point was reached, and Fail means the way is blocked.
        /// </summary>
        private enum EMoveResult { NotLoaded, SuccessShaft, SuccessGateway, Fail }
    }
}
