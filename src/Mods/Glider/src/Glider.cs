/*
 * Spawns, simulates, saves and reloads physics-driven gliders on the server. CreateGlider builds a
 * GliderTransport around a Unity GameObject with a Rigidbody and box-collider children, then
 * registers it with both CollisionChecker and TransportManager. Each physics step applies gravity,
 * drag, pilot steering, conversion of sideways slip into forward speed and a speed cap that banks
 * surplus squared speed in StoredEnergy, while Update pushes throttled position updates to clients
 * and removes gliders left unpiloted too long. Callbacks spawns gliders from launcher blocks and
 * rebuilds them from the world's saved "transports" array. GliderSettingsJSON turns a JSON
 * definition into the GliderSettings both paths look up by id in GliderSettingsLUT.
 */
using static ModLoader;
using ModLoaderInterfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using MeshedObjects;
using Welremex;
using Welremex.Collections;
using Welremex.Helpers;
using static Players;
using Shared;
using UnityEngine;
using Math = Welremex.Math;
using Time = UnityEngine.Time;

namespace Transport
{
  public static class Glider
  {
    /// <summary>
    /// Keyed by vehicle type id; launcher clicks and world loading both read it and skip any type
    /// id that is not present.
    /// </summary>
    public static Dictionary<string, GliderSettings> GliderSettingsLUT = new Dictionary<string, GliderSettings>();

    /// <summary>
    /// Registers with the collision checker before the transport manager, so the glider gets both
    /// fixed-step simulation and per-frame updates before the caller sends anything.
    /// </summary>
    public static GliderTransport CreateGlider(Vector3 spawnPosition, Quaternion rotation, MeshedVehicleDescription vehicle, Player playerInside, GliderSettings settings)
    {
      GliderTransport glider = new GliderTransport(spawnPosition, rotation, settings, playerInside, vehicle);
      CollisionChecker.RegisterSource(glider);
      TransportManager.RegisterTransport(glider);
      return glider;
    }

    public class GliderTransport : TransportManager.ITransportVehicle, CollisionChecker.ICollisionSource
    {
      public bool IsValid;
      /// <summary>
      /// Set only by OnCollidersSpawnedResult, and only true when spawning succeeded and colliders
      /// are nearby; while true, the low-speed pitch assist in OnFixedUpdate is skipped.
      /// </summary>
      public bool HasCollidersNearby;
      public MeshedVehicleDescription VehicleDescription;
      public Transform CoreTransform;
      public Rigidbody CoreRigidBody;

      /// <summary>
      /// Box symmetric about the glider's origin, built once by GetMaxAABB and reported as
      /// PossibleCollisionBounds.
      /// </summary>
      public BoundsPip ColliderGenAABB;



      public Quaternion Rotation { get { return CoreTransform.rotation; } }

      /// <summary>
      /// Copy of the latest input snapshot, filled by ProcessInputs and reread on every fixed step
      /// until replaced; set to null by OnRemove.
      /// </summary>
      public Welremex.Collections.SortedList<EInputKey, float> LastInputs = new Welremex.Collections.SortedList<EInputKey, float>(5, KeyComparer);
      public float LastInputsDeltaTime;

      /// <summary>
      /// Squared-speed surplus clipped off above MaxSpeed, given back while below it, and folded
      /// into the velocity written by Save.
      /// </summary>
      public float StoredEnergy;

      public Player LastInputPlayer { get; private set; }

      /// <summary>
      /// Real-time seconds of the last position send; Update compares it with UpdateDelayMS to
      /// throttle sends.
      /// </summary>
      public double LastSendRealTime;
      public ServerTimeStamp LastSendServerTime;

      public GliderSettings gliderSettings;

      /// <summary>
      /// Velocity held while the rigidbody is frozen as kinematic, restored on unfreeze and used by
      /// Save in place of the frozen body's velocity.
      /// </summary>
      public Vector3? SavedKinematicVelocity;

      /// <summary>
      /// OnPlayerDetached sets it to now, OnPlayerAttached resets it; Update treats a positive
      /// Milliseconds as "detached since then".
      /// </summary>
      public ServerTimeStamp TimePlayerDetached;

      /// <summary>
      /// The shared transport_root parent is created on first use. The colliders are added before
      /// the rigidbody is configured, and AddRootRigidBody relies on the Rigidbody component
      /// SpawnRootBox attached.
      /// </summary>
      public GliderTransport(Vector3 startPosition, Quaternion startRotation, GliderSettings gliderSettings, Player playerInside, MeshedVehicleDescription description)
      {
        IsValid = true;
        LastInputPlayer = playerInside;
        this.gliderSettings = gliderSettings;
        if (TransportManager.TransportRootTransform == null) { TransportManager.TransportRootTransform = new GameObject("transport_root").transform; }
        CoreTransform = SpawnRootBox();
        CoreTransform.position = startPosition;
        CoreTransform.rotation = startRotation;
        for (int i = 0; i < gliderSettings.BoxColliders.Count; i++)
        {
          SpawnChildBox(gliderSettings.BoxColliders[i], CoreTransform);
        }
        AddRootRigidBody(CoreTransform, gliderSettings.RigidBody);
        ColliderGenAABB = GetMaxAABB(gliderSettings.BoxColliders);
        CoreRigidBody = CoreTransform.GetComponent<Rigidbody>();
        VehicleDescription = description;
      }

      /// <summary>
      /// Sends immediately regardless of the throttle and restarts the throttle window, so Update
      /// waits a full delay before its next send.
      /// </summary>
      public void ForceSendUpdate()
      {
        VehicleDescription.Object.SendMoveToInterpolatedRenderDistance(CoreTransform.position, Rotation, gliderSettings.MeshedSettings, gliderSettings.UpdateDelayMS);
        LastSendRealTime = Welremex.Time.SecondsSinceStartDoubleThisFrame;
      }

      /// <summary>
      /// Removing a second time is harmless: VehicleDescription is reset to its default, so detach
      /// and the removal message are skipped, and Unity objects are checked before destruction.
      /// </summary>
      public void OnRemove()
      {
        if (VehicleDescription.IsValid)
        {
          MeshedObjectManager.Detach(VehicleDescription);
          if (CoreTransform != null)
          {
            VehicleDescription.Object.SendRemoval(CoreTransform.position);
          }
          VehicleDescription = new MeshedVehicleDescription();
        }
        IsValid = false;
        if (CoreTransform != null)
        {
          UnityEngine.Object.Destroy(CoreTransform.gameObject);
        }
        CoreTransform = null;
        CoreRigidBody = null;
        LastInputPlayer = null;
        LastInputs = null;
      }

      /// <summary>
      /// Returns null once removed. Stored energy is folded back into speed: a velocity of 25
      /// (squared 625) with StoredEnergy 75 becomes sqrt(700)/25 ≈ 1.058 times longer, about 26.46.
      /// </summary>
      JObject TransportManager.ITransportVehicle.Save()
      {
        if (!IsValid) { return null; }
        //position
        Vector3 pos = CoreTransform.position;
        Vector3 rot = CoreTransform.rotation.eulerAngles;
        Vector3 vel = SavedKinematicVelocity ?? CoreRigidBody.velocity;
        if (this.StoredEnergy > 0.0)
        {
          vel *= (Mathf.Sqrt(vel.sqrMagnitude + StoredEnergy) / vel.magnitude);
        }
        JObject saveData = new JObject
        {
          ["type"] = "glider",
          ["position"] = new JObject { ["x"] = pos.x, ["y"] = pos.y, ["z"] = pos.z },
          ["rotation"] = new JObject { ["x"] = rot.x, ["y"] = rot.y, ["z"] = rot.z },
          ["velocity"] = new JObject { ["x"] = vel.x, ["y"] = vel.y, ["z"] = vel.z },
          ["vehicleType"] = gliderSettings.ID
        };
        // The pilot id is written only if that player is still in this glider's own vehicle,
        // matched by object id.
        if (LastInputPlayer != null && MeshedObjectManager.TryGetVehicle(LastInputPlayer, out MeshedVehicleDescription vehicle))
        {
          if (VehicleDescription.Object.ObjectID.ID == vehicle.Object.ObjectID.ID)
          {
            saveData["player"] = LastInputPlayer.ID.ID.ID;
          }
        }
        return saveData;
      }

      bool TransportManager.ITransportVehicle.MatchesMeshID(int id)
      {
        // Removed gliders never match, even if the id would.
        return IsValid && id == VehicleDescription.Object.ObjectID.ID;
      }

      /// <summary>
      /// Returns false once the glider is invalid or has just been removed, true while it stays
      /// alive.
      /// </summary>
      bool TransportManager.ITransportVehicle.Update()
      {
        if (!IsValid)
        {
          return false;
        }
        if (CoreTransform == null)
        {
          OnRemove();
          return false;
        }
        // With UpdateDelayMS 100, a send happens only after more than 0.1 s since the previous
        // one.
        if (Welremex.Time.SecondsSinceStartDoubleThisFrame - gliderSettings.UpdateDelayMS * 0.001f > LastSendRealTime)
        {
          VehicleDescription.Object.SendMoveToInterpolatedRenderDistance(CoreTransform.position, Rotation, gliderSettings.MeshedSettings, gliderSettings.UpdateDelayMS);
          LastSendRealTime = Welremex.Time.SecondsSinceStartDoubleThisFrame;
          // The detach timeout is only checked on frames that send, so removal can lag by up to
          // one send delay.
          if (TimePlayerDetached.Milliseconds > 0L && TimePlayerDetached.TimeSinceThis > gliderSettings.TimeoutMS)
          {
            OnRemove();
            return false;
          }
        }
        return true;
      }

      void TransportManager.ITransportVehicle.OnClicked(Player sender, PlayerClickedData click)
      {
        if (!IsValid) { return; }
        // The local variable holds whichever player is currently attached to this vehicle, not the
        // LastInputPlayer field.
        MeshedObjectManager.TryGetActiveAttachedPlayer(VehicleDescription.Object.ObjectID, out Player lastInputPlayer);
        // Right click toggles riding; left click destroys the glider, but only while nobody is
        // attached.
        if (click.ClickType == PlayerClickedData.EClickType.Right)
        {
          if (lastInputPlayer == null)
          {
            MeshedObjectManager.Attach(sender, VehicleDescription);
          }
          else
          {
            MeshedObjectManager.Detach(lastInputPlayer);
          }
        }
        else if (click.ClickType == PlayerClickedData.EClickType.Left)
        {
          if (lastInputPlayer == null)
          {
            VehicleDescription.Object.SendRemoval(CoreTransform.position);
            OnRemove();
          }
        }
      }

      /// <summary>
      /// Keeps its own copy of the key values and the pilot, which OnFixedUpdate uses on each later
      /// physics step.
      /// </summary>
      void TransportManager.ITransportVehicle.ProcessInputs(Player player, Welremex.Collections.SortedList<EInputKey, float> keyTimes, float deltaTime)
      {
        if (!IsValid) { return; }
        LastInputs.Clear();
        keyTimes.CopyTo(LastInputs);
        LastInputsDeltaTime = deltaTime;
        LastInputPlayer = player;
      }

      /// <summary>
      /// Returning QueueRemoval true for an invalid glider lets the collision checker drop it.
      /// </summary>
      CollisionChecker.OnFixedUpdateResult CollisionChecker.ICollisionSource.OnFixedUpdate()
      {
        if (!IsValid) { return new CollisionChecker.OnFixedUpdateResult { QueueRemoval = true }; }

        bool hasInputPlayer = false;

        // Inputs count only if the last input player is currently attached to this very vehicle.
        if (LastInputPlayer != null &&
            MeshedObjectManager.TryGetVehicle(LastInputPlayer, out MeshedVehicleDescription vehicle))
        {
          if (VehicleDescription.Object.ObjectID.ID == vehicle.Object.ObjectID.ID)
          {
            hasInputPlayer = true;

            // A disconnected pilot freezes the glider in place: velocity is saved, the body goes
            // kinematic and the rest of the physics step is skipped.
            if (LastInputPlayer.ConnectionState != EConnectionState.Connected)
            {
              if (!CoreRigidBody.isKinematic) 
              {
                SavedKinematicVelocity = CoreRigidBody.velocity; 
                CoreRigidBody.isKinematic = true;
              }
              return new CollisionChecker.OnFixedUpdateResult { QueueRemoval = false };
            }
          }
        }
        // Any earlier freeze is undone here, restoring the saved velocity, once the pilot is back
        // or no pilot applies.
        if (CoreRigidBody.isKinematic)
        {
          CoreRigidBody.isKinematic = false;
          if (SavedKinematicVelocity.HasValue)
          {
            CoreRigidBody.velocity = SavedKinematicVelocity.Value;
            SavedKinematicVelocity = null;
          }
        }

        Vector3 velocity = CoreRigidBody.velocity;
        Quaternion rotation = CoreRigidBody.rotation;

        // Gravity comes from settings because the Rigidbody's own gravity is turned off in
        // AddRootRigidBody.
        velocity += (Time.fixedDeltaTime * gliderSettings.Gravity);

        // Drag size is dt*sqrt(Drag)*speed, so it grows linearly with speed: Drag 0.0025 at speed
        // 20 gives 1 per second, 0.02 at a 0.02 s step. At zero speed the normalized vector is
        // zero and no drag is applied.
        Vector3 airDrag = (Time.fixedDeltaTime * Mathf.Sqrt(gliderSettings.Drag * velocity.sqrMagnitude)) * -(velocity.normalized);
        velocity += airDrag;

        //Player input
        if (hasInputPlayer && LastInputsDeltaTime > 0.0f)
        {
          float flySpeed = velocity.magnitude;
          float upDown = LastInputs.GetValueOrDefault(EInputKey.MoveForward, 0f);
          Quaternion newRotation = rotation;
          //If upDown is greater than zero, incline the glider
          if (upDown > 0)
          {
            //Interpolation of rotation and fly speed (if not sqare, the rotation is too much)
            float lerpRotation = Mathf.Clamp01(flySpeed / gliderSettings.MaxSpeed);
            lerpRotation *= lerpRotation;
            // Target is the pilot's own rotation pitched by that incline; the step of
            // FlyForwardRotationPower*upDown degrees is applied per fixed step, not scaled by
            // time.
            Quaternion forward = LastInputPlayer.Rotation * Quaternion.Euler(Math.Lerp(0f, gliderSettings.FlyForwardInclineDegrees, lerpRotation), 0f, 0f);
            newRotation = Quaternion.RotateTowards(rotation, forward, gliderSettings.FlyForwardRotationPower * upDown);
            //Ignore the rest of rotations if inclined
          }
          else
          //If left or right is pressed, turn left or right
          {
            float left = LastInputs.GetValueOrDefault(EInputKey.MoveLeft, 0f);
            float right = LastInputs.GetValueOrDefault(EInputKey.MoveRight, 0f);
            if (left > 0 || right > 0)
            {
              // Target is up to 45 degrees of yaw relative to the current heading; equal left and
              // right give a zero target. The step is RotationSpeedLeftRight*dt, for example
              // 40*0.02 = 0.8 degrees.
              float LeftRightAxis = (right - left) * 45f;
              Quaternion leftRight = Quaternion.Euler(0f, LeftRightAxis, 0f);
              newRotation = Quaternion.RotateTowards(rotation, rotation * leftRight, gliderSettings.RotationSpeedLeftRight * Time.fixedDeltaTime);
            }
          }


          // Below ControlSpeedFull forward speed, and only with no colliders nearby, the nose is
          // pulled toward the flight path so slow gliders cannot hold any attitude.
          Vector3 curVelInForward = Vector3.Project(velocity, newRotation * Vector3.forward);
          float curVelInForwardMagn = curVelInForward.magnitude;
          if (curVelInForwardMagn < gliderSettings.ControlSpeedFull && !HasCollidersNearby)
          {
            // With start 3 and full 11, a forward speed of 7 gives 0.5; with power 0.1 to 1 that
            // is 0.55, squared 0.3025, weighting the pilot's rotation at 30 percent.
            float lerpVelInForward = Mathf.Clamp01(Mathf.InverseLerp(gliderSettings.ControlSpeedStart, gliderSettings.ControlSpeedFull, curVelInForwardMagn));
            float lerpPower = Mathf.Lerp(gliderSettings.ControlPowerStart, gliderSettings.ControlPowerFull, lerpVelInForward);
            lerpPower *= lerpPower;
            Quaternion lookOG = Quaternion.LookRotation(velocity, Vector3.up);
            var lookOGEuler = lookOG.eulerAngles;
            var targetEuler = rotation.eulerAngles;
            // Only the pitch moves toward the velocity's pitch, by at most 60 degrees per second.
            targetEuler.x = Mathf.MoveTowardsAngle(targetEuler.x, lookOGEuler.x, Time.fixedDeltaTime * 60);
            var targetRotation = Quaternion.Euler(targetEuler);
            newRotation = Quaternion.Lerp(targetRotation, newRotation, lerpPower);
          }

          rotation = newRotation;
        }

        // Velocity splits into the part along the nose and the slip across it.
        Vector3 forwardDirection = rotation * Vector3.forward;
        Vector3 useVelocity = Vector3.Project(velocity, forwardDirection);
        Vector3 slipVelocity = velocity - useVelocity;

        float slipMagnitude = slipVelocity.magnitude;
        // Slip above the threshold is partly removed and turned into forward speed.
        if (slipMagnitude > gliderSettings.SpeedConversionThreshold)
        {
          //convert say speed to forward speed
          float forwardReceptionFactor = Math.Abs((Quaternion.Inverse(rotation) * (slipVelocity / slipMagnitude)).y);
          forwardReceptionFactor = Math.Lerp(gliderSettings.SpeedConversionEfficiency, 1f, forwardReceptionFactor);
          // Slip 2.25, threshold 0.25, factor 0.5 and dt 0.02 give 0.02: two percent of the slip
          // vector is removed and 0.02*reception*|forward| is added along the nose.
          float convertedToForwardMagnitude = Time.fixedDeltaTime * (slipMagnitude - gliderSettings.SpeedConversionThreshold) * gliderSettings.SpeedConversionFactor;

          velocity += convertedToForwardMagnitude * (forwardDirection * forwardReceptionFactor - slipVelocity);
        }

        float velocitySqr = velocity.sqrMagnitude;

        //Check of max speed and store overspeeding energy
        float maxSpeedSqr = gliderSettings.MaxSpeed * gliderSettings.MaxSpeed;
        // Speed 26 (676) against MaxSpeed 25 (625) is scaled to 25, and 51 goes to StoredEnergy.
        if (velocitySqr > maxSpeedSqr)
        {
          float speedMagnitudeDiff = velocitySqr - maxSpeedSqr;
          velocity *= gliderSettings.MaxSpeed / Mathf.Sqrt(velocitySqr);
          StoredEnergy += speedMagnitudeDiff;
        }
        else if (StoredEnergy > 0f)
        {
          // Refills only up to the cap: squared speed 400 with 51 stored gives min(225, 51) = 51,
          // so squared speed becomes 451 and the store empties.
          float speedMagnitudeDiff = Mathf.Min(maxSpeedSqr - velocitySqr, StoredEnergy);
          float useSpeedMangitude = velocitySqr + speedMagnitudeDiff;
          velocity *= (Mathf.Sqrt(useSpeedMangitude) / Mathf.Sqrt(velocitySqr));
          StoredEnergy -= speedMagnitudeDiff;
        }
        CoreRigidBody.MoveRotation(rotation);
        CoreRigidBody.velocity = velocity;

        // The estimated movement for this step lets the collision checker decide where colliders
        // are needed.
        return new CollisionChecker.OnFixedUpdateResult { EstimatedDeltaPosition = velocity * Time.fixedDeltaTime, QueueRemoval = false, ForceCheckColliders = false };
      }


      /// <summary>
      /// A failed collider spawn freezes the body and keeps its velocity; a later success unfreezes
      /// it, restores the velocity and wakes the body.
      /// </summary>
      void CollisionChecker.ICollisionSource.OnCollidersSpawnedResult(bool success, bool hasCollidersNearby)
      {
        this.HasCollidersNearby = success && hasCollidersNearby;
        if (success)
        {
          if (CoreRigidBody.isKinematic)
          {
            CoreRigidBody.isKinematic = false;
            if (SavedKinematicVelocity.HasValue)
            {
              CoreRigidBody.velocity = SavedKinematicVelocity.Value;
              SavedKinematicVelocity = null;
            }
          }
          ((CollisionChecker.ICollisionSource)this).OnColliderChangeNearby();
        }
        else
        {
          if (!CoreRigidBody.isKinematic)
          {
            SavedKinematicVelocity = CoreRigidBody.velocity;
            CoreRigidBody.isKinematic = true;
          }
        }
      }

      /// <summary>
      /// A sleeping rigidbody would not react to colliders changing around it, so it is woken.
      /// </summary>
      void CollisionChecker.ICollisionSource.OnColliderChangeNearby()
      {
        if (this.CoreRigidBody == null) { return; }
        if (this.CoreRigidBody.IsSleeping()) { this.CoreRigidBody.WakeUp(); }
      }

      /// <summary>
      /// Unions every box's AABB, mirrors it so it is symmetric about the origin, then scales it by
      /// 1.7321. Example: min (-1,0,-2), max (3,1,2) becomes min (-3,-1,-2), max (3,1,2) before
      /// scaling. An empty list gives a default box.
      /// </summary>
      private static BoundsPip GetMaxAABB(List<RotatedBounds> bounds)
      {
        if (bounds.Count < 1) { return new BoundsPip(); }
        BoundsPip curAABB = bounds[0].CalculateAABB();
        for (int i = 1; i < bounds.Count; i++)
        {
          curAABB.Encapsulate(bounds[i].CalculateAABB());
        }
        curAABB.SetMinMax(Vector3.Min(curAABB.Min, -curAABB.Max), Vector3.Max(-curAABB.Min, curAABB.Max));
        // TO ENSURE ENOUGH SPACE TO BE SURE collider is spawned
        // OTHERWISE WELREMEX CODE WILL NOT SPAWN A COLLIDER
        curAABB.SetMinMax(curAABB.Min * 1.7321f, curAABB.Max * 1.7321f);
        return curAABB;
      }

      /// <summary>
      /// Unity drag and gravity are off because OnFixedUpdate applies both itself; the centre of
      /// mass is set only when the settings ask for it.
      /// </summary>
      private static void AddRootRigidBody(Transform root, TransportManager.RigidBodySettings settings)
      {
        Rigidbody rb = root.GetComponent<Rigidbody>();
        rb.mass = settings.Mass;
        rb.drag = 0.0f;
        rb.angularDrag = settings.AngularDrag;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        rb.useGravity = false;
        if (settings.UseCustomCenterOfMass)
        {
          rb.centerOfMass = settings.CenterOfMass;
        }
      }

      /// <summary>
      /// Component type lists passed to the GameObject constructor, so each spawned object starts
      /// with that component.
      /// </summary>
      private static Type[] RigidBodyList = new Type[] { typeof(Rigidbody) };
      private static Type[] BoxColliderList = new Type[] { typeof(BoxCollider) };
      private static Transform SpawnRootBox()
      {
        GameObject rootObject = new GameObject("glider", RigidBodyList);
        Transform rootTransform = rootObject.transform;
        rootTransform.SetParent(TransportManager.TransportRootTransform);
        return rootTransform;
      }

      /// <summary>
      /// The part sits at the root's origin with the box rotation on its transform; the box offset
      /// goes into the collider centre, so the offset is taken in the rotated frame.
      /// </summary>
      private static void SpawnChildBox(RotatedBounds box, Transform parent)
      {
        GameObject partObject = new GameObject("gider-part", BoxColliderList);
        Transform partTransform = partObject.transform;
        partTransform.SetParent(parent);
        partTransform.localRotation = box.Rotation;
        partTransform.localPosition = Vector3.zero;
        BoxCollider boxCollider = partObject.GetComponent<BoxCollider>();
        boxCollider.size = box.Bounds.Size;
        boxCollider.center = box.Bounds.Center;
      }

      /// <summary>
      /// Orders input keys by their underlying unsigned value.
      /// </summary>
      private static readonly IComparer<EInputKey> KeyComparer = new Welremex.Collections.SortedList<EInputKey, float>.Comparer((a, b) => { return ((uint)a).CompareTo((uint)b); });

      Vector3 CollisionChecker.ICollisionSource.Position
      {
        get
        {
          return CoreTransform.position;
        }
      }

      BoundsPip CollisionChecker.ICollisionSource.PossibleCollisionBounds
      {
        get
        {
          return ColliderGenAABB;
        }
      }

      /// <summary>
      /// Resets the timestamp to its default so Update stops counting a detach timeout.
      /// </summary>
      public void OnPlayerAttached(Player player)
      {
        TimePlayerDetached = new ServerTimeStamp();
      }
      public void OnPlayerDetached(Player player)
      {
        TimePlayerDetached = ServerTimeStamp.Now;
      }
    }

    public class Callbacks : IOnPlayerClicked, IModCallbackConsumer, IOnLoadWorldMisc
    {
      /// <summary>
      /// Filled from the "gliderlauncher" behaviour JSON of the clicked block type.
      /// </summary>
      public struct GliderLauncherConfig
      {
        public Vector3 direction, velocity, offset;
        public string vehicleType;
      }

      [ModCallback("clicked_glider")]
      [ModCallbackProvidesFor("clicked_transport")]
      #region IOnPlayerClicked Members

      public void OnPlayerClicked(Player sender, PlayerClickedData data)
      {
        // Acts only on a fresh, reserved right click on a block, outside the build cooldown.
        if (data.IsHoldingButton) { return; }
        if (data.ConsumedType == PlayerClickedData.EConsumedType.Reserved &&
            data.ClickType == PlayerClickedData.EClickType.Right &&
            !data.OnBuildCooldown)
        {
          if (data.HitType == PlayerClickedData.EHitType.Block)
          {
            var voxelHit = data.GetVoxelHit();
            if (ItemTypes.GetType(voxelHit.TypeHit).HasBehaviour("gliderlauncher", out JObject launcherJson))
            {
              // The click is marked consumed before the vehicle type is checked, so an unknown
              // type still uses it up without spawning.
              data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
              var config = JSONHelper.ToObject<GliderLauncherConfig>(launcherJson);

              if (GliderSettingsLUT.TryGetValue(config.vehicleType, out GliderSettings settings))
              {

                // Spawns at the block position plus the offset, facing the configured direction;
                // the position is sent before the launch impulse, and the clicker is attached
                // last.
                Vector3 spawnPos = voxelHit.BlockHit.Vector + config.offset;
                MeshedVehicleDescription vehicle = settings.GetNewVehicle(MeshedObjectID.GetNew());
                var glider = Glider.CreateGlider(spawnPos, Quaternion.LookRotation(config.direction, Vector3.up), vehicle, sender, settings);
                glider.ForceSendUpdate();
                glider.CoreRigidBody.AddForce(config.velocity, ForceMode.VelocityChange);
                MeshedObjectManager.Attach(sender, vehicle);
              }
            }
          }
        }
      }

      #endregion IOnPlayerClicked Members

      [ModCallback("load_gliders")]
      public void OnLoadWorldMisc(JObject rootObj)
      {
        // Missing x, y or z components read as 0 through Value<float>.
        Vector3 ReadVector3(JObject vectorJson)
        {
          return new Vector3(vectorJson.Value<float>("x"), vectorJson.Value<float>("y"), vectorJson.Value<float>("z"));
        }

        // A missing "transports" key loads nothing; a non-array value logs a warning and stops.
        if (rootObj.TryGetValue("transports", out JToken transportUncast))
        {
          if (transportUncast.Type != JTokenType.Array)
          {
            Log.WriteWarning("Didn't load gliders as transports wasn't an array");
            return;
          }
          JArray transports = (JArray)transportUncast;
          int childCount = transports.Count;
          for (int childIndex = 0; childIndex < childCount; childIndex++)
          {
            transportUncast = transports[childIndex];
            if (transportUncast.Type == JTokenType.Object)
            {
              JObject transport = (JObject)transportUncast;
              if (transport.TryGetValue("type", out transportUncast))
              {
                if (transportUncast.Type == JTokenType.String && 
                transportUncast.Value<string>() == "glider")
                {
                  // Each entry has its own try block, so one bad entry is logged and the remaining
                  // ones still load.
                  try
                  {
                    Vector3 pos = ReadVector3((JObject)transport["position"]);
                    Quaternion rot = Quaternion.Euler(ReadVector3((JObject)transport["rotation"]));
                    Vector3 vel = default;
                    if (transport.TryGetValue("velocity", out JToken tokenVelocity) &&
                        tokenVelocity is JObject velocityJson)
                    { vel = ReadVector3(velocityJson); }
                    // Entries with no vehicleType, or one not in GliderSettingsLUT, are skipped
                    // through continue, which moves on to the next array entry.
                    if (!transport.TryGetValue("vehicleType", out JToken vehicleType)) { continue; }
                    if (!GliderSettingsLUT.TryGetValue(vehicleType.Value<string>(), out GliderSettings settings)) { continue; }

                    MeshedObjectID meshedObject = MeshedObjectID.GetNew();
                    MeshedVehicleDescription vehicle = settings.GetNewVehicle(meshedObject);

                    Player player = null;
                    // The pilot is restored only if an integer id resolves to a current player,
                    // and is attached before the glider exists; OnPlayerAttached then clears the
                    // detach timer.
                    if (transport.TryGetValue("player", out JToken tokenPlayer)
                      && tokenPlayer.Type == JTokenType.Integer
                      && Players.TryGetPlayer(new PlayerIDShort(tokenPlayer.Value<int>()), out player))
                    {
                      MeshedObjectManager.Attach(player, vehicle);
                    }
                    GliderTransport glider = Glider.CreateGlider(pos, rot, vehicle, player, settings);
                    if (player != null) { glider.OnPlayerAttached(player); }
                    // StoredEnergy starts at zero, so any energy that Save folded into this
                    // velocity is clipped and stored again on the first physics step.
                    glider.CoreRigidBody.velocity = vel;
                  }
                  catch (Exception e)
                  {
                    Log.WriteException("Exception loading gliders:", e);
                  }
                }
              }
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Maps a glider definition file. ToVector3 reads three elements, so offsetPlayer, gravity,
  /// rigidBodyCenterOfMass and every collider's arrays need at least three values, and colliders
  /// must be present for Process.
  /// </summary>
  public class GliderSettingsJSON
  {
    public struct BoxJSON
    {
      public float[] size;
      public float[] offset;
      public float[] eulerAngles;

      public ObjectCollider ResolveObjectColliders() { return new ObjectCollider(ResolveRotatedCollider()); }
      /// <summary>
      /// Builds the bounds from offset as centre and size as extent, with the Euler angles as
      /// rotation.
      /// </summary>
      public RotatedBounds ResolveRotatedCollider() { return new RotatedBounds(ToVector3(offset), ToVector3(size), Quaternion.Euler(ToVector3(eulerAngles))); }
    }

    public string id;
    public string mesh, textureMapping;

    public float[] offsetPlayer;

    //Glider settings
    public float[] gravity;
    [DefaultValue(0.0025f)] public float drag;
    [DefaultValue(0.25f)] public float speedConversionThreshold;
    [DefaultValue(0.9f)] public float speedConversionEfficiency;
    [DefaultValue(0.5f)] public float speedConversionFactor;
    [DefaultValue(25f)] public float maxSpeed;
    [DefaultValue(5f)] public float flyForwardRotationPower;
    [DefaultValue(-11f)] public float flyForwardInclineDegrees;
    [DefaultValue(18f)] public float flyForwardInclineSpeed;
    [DefaultValue(false)] public bool allowPlayerEditingBlocks;
    [DefaultValue(100)] public int updateDelayMS;
    [DefaultValue(40f)] public float rotationSpeedLeftRight;
    [DefaultValue(3f)] public float controlSpeedStart;
    [DefaultValue(11f)] public float controlSpeedFull;
    [DefaultValue(0.1f)] public float controlPowerStart;
    [DefaultValue(1f)] public float controlPowerFull;
    [DefaultValue(60000)] public int timeoutms;

    public float rigidBodyMass;
    public float rigidBodyAngularDrag;
    public float[] rigidBodyCenterOfMass;
    public BoxJSON[] colliders;

    public float updateInterpolationLooseness;
    public int updateSendRadius;
    public float updateTimeoutSeconds;

    public static Vector3 ToVector3(float[] array)
    {
      return new Vector3(array[0], array[1], array[2]);
    }

    /// <summary>
    /// Resolves the mesh path against the definition file's folder, treats ".ply" files as PLY and
    /// anything else as OBJ, then registers a meshed object type whose colliders come from the same
    /// boxes as the physics colliders. The remaining values are copied into settings, and the
    /// custom centre of mass is always enabled.
    /// </summary>
    public GliderSettings Process(string filePath)
    {
      GliderSettings settings = new GliderSettings { ID = this.id };

      var directory = Path.GetDirectoryName(filePath);
      string meshFile = IOHelper.SimplifyRelativeDirectory(mesh, directory);
      ECachedFileType fileType = meshFile.EndsWith(".ply") ? ECachedFileType.MeshPly : ECachedFileType.MeshObj;
      FileTable.FileID fileID = ServerManager.FileTable.StartLoading(meshFile, fileType);

      var settingsToRegister = new MeshedObjectTypeSettings(id, fileID, textureMapping)
      {
        colliders = colliders.Select<BoxJSON, ObjectCollider>(boxJSON => boxJSON.ResolveObjectColliders()).ToList<ObjectCollider>(),
        InterpolationLooseness = updateInterpolationLooseness,
        sendUpdateRadius = updateSendRadius,
        TimeoutSeconds = updateTimeoutSeconds
      };
      settings.MeshedObjectType = MeshedObjects.MeshedObjectType.Register(settingsToRegister);
      settings.MeshedSettings = settingsToRegister;

      settings.PlayerOffset = ToVector3(offsetPlayer);
      settings.AllowPlayerEditingBlocks = allowPlayerEditingBlocks;

      settings.BoxColliders = this.colliders.Select<BoxJSON, RotatedBounds>(boxJSON => boxJSON.ResolveRotatedCollider()).ToList<RotatedBounds>();
      settings.RigidBody = new TransportManager.RigidBodySettings { AngularDrag = rigidBodyAngularDrag, CenterOfMass = ToVector3(rigidBodyCenterOfMass), Mass = rigidBodyMass, UseCustomCenterOfMass = true };
      settings.UpdateDelayMS = updateDelayMS;

      settings.Gravity = ToVector3(gravity);
      settings.Drag = drag;
      settings.FlyForwardInclineDegrees = flyForwardInclineDegrees;
      settings.FlyForwardInclineSpeed = flyForwardInclineSpeed;
      settings.FlyForwardRotationPower = flyForwardRotationPower;
      settings.RotationSpeedLeftRight = rotationSpeedLeftRight;
      settings.SpeedConversionEfficiency = speedConversionEfficiency;
      settings.SpeedConversionThreshold = speedConversionThreshold;
      settings.SpeedConversionFactor = speedConversionFactor;
      settings.MaxSpeed = maxSpeed;
      settings.ControlSpeedStart = controlSpeedStart;
      settings.ControlSpeedFull = controlSpeedFull;
      settings.ControlPowerStart = controlPowerStart;
      settings.ControlPowerFull = controlPowerFull;
      settings.TimeoutMS = timeoutms;

      return settings;
    }
  }
}
