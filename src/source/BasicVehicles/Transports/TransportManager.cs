/*
 * Keeps a list of the live transport vehicles, routes engine events to them and loads vehicle
 * settings from JSON. Settings files are queued as patches while the mod assembly loads. They are
 * consumed once after a world is chosen, and each array entry's "type" picks a parser that fills
 * the glider, elevator or rail settings table. At runtime the Callbacks class forwards clicks,
 * attach and detach, inputs and saves to the vehicles whose MatchesMeshID accepts the mesh ID
 * involved. On each update it drops vehicles whose Update returns false.
 */
using System;
using System.Collections.Generic;
using MeshedObjects;
using Welremex;
using Welremex.Collections;
using Shared;
using Newtonsoft.Json.Linq;
using Transport.Elevator;
using Transport.Rail;
using UnityEngine;

namespace Transport
{
    /// <summary>
    /// Values for one glider type. GetNewVehicle reads only MeshedObjectType, PlayerOffset and
    /// AllowPlayerEditingBlocks; the rest is for the glider code that consumes these settings.
    /// </summary>
    public class GliderSettings
    {
        public string ID;
        public int UpdateDelayMS;
        public MeshedObjectType MeshedObjectType;
        public MeshedObjectTypeSettings MeshedSettings;
        public Vector3 PlayerOffset;
        public bool AllowPlayerEditingBlocks;

        public List<RotatedBounds> BoxColliders;

        public TransportManager.RigidBodySettings RigidBody;

        public Vector3 Gravity;
        public float Drag;

        public float FlyForwardInclineDegrees;
        public float FlyForwardInclineSpeed;
        public float FlyForwardRotationPower;
        public float RotationSpeedLeftRight;

        public float SpeedConversionThreshold;
        public float SpeedConversionEfficiency;
        public float SpeedConversionFactor;
        public float MaxSpeed;

        public float ControlSpeedStart;
        public float ControlSpeedFull;
        public float ControlPowerStart;
        public float ControlPowerFull;

        public int TimeoutMS;

        /// <summary>
        /// Wraps a new client meshed object of this type under the given ID. The caller supplies
        /// the ID, so keeping it unique is up to the caller.
        /// </summary>
        public MeshedObjects.MeshedVehicleDescription GetNewVehicle(MeshedObjectID id)
        {
            return new MeshedObjects.MeshedVehicleDescription(new ClientMeshedObject(MeshedObjectType, id), PlayerOffset, AllowPlayerEditingBlocks);
        }
    }
    public static class TransportManager
    {
        /// <summary>
        /// Collects settings files queued during assembly load. It is set to null once
        /// AfterSelectedWorld has consumed it, so any later queueing or consuming would hit null.
        /// </summary>
        public static ModLoader.AsyncPatchLoader<VehicleSettingsPatch> SettingsPatches = new ModLoader.AsyncPatchLoader<VehicleSettingsPatch>();

        /// <summary>
        /// Live vehicles, searched linearly by mesh ID for every routed event.
        /// </summary>
        static StructList<ITransportVehicle> TransportVehicles = new StructList<ITransportVehicle>(10);

        public static Transform TransportRootTransform;
        public delegate void SettingsParser(JObject data, string filePath);
        /// <summary>
        /// Maps an entry's "type" string to its parser. An entry whose type is not listed here is
        /// skipped without a message.
        /// </summary>
        public static Dictionary<string, SettingsParser> SettingsParsers = new Dictionary<string, SettingsParser>()
        {
            { "glider", ParseGliderType },
            { "elevator", ParseElevatorType },
            { "rail", ParseRailType },
        };

        public class Callbacks : ModLoaderInterfaces.IOnSaveWorldMisc,
            ModLoaderInterfaces.IModCallbackConsumer,
            ModLoaderInterfaces.IOnUpdate,
            ModLoaderInterfaces.IOnPlayerClicked,
            ModLoaderInterfaces.IOnAssemblyLoaded,
            ModLoaderInterfaces.IAfterSelectedWorld,
            ModLoaderInterfaces.IOnPlayerAttachedToVehicle,
            ModLoaderInterfaces.IOnPlayerDetachedFromVehicle
        {
            [ModLoader.ModCallback("register_vehicle_json_loader")]
            public void OnAssemblyLoaded(string path)
            {
                // Each settings file is queued as a patch and its contents are read on the async
                // loader. If the file's root is not a JSON array, the `as` cast leaves Data null
                // and ConsumePatch ignores the patch.
                ModLoader.RegisterJSONFileHandler("vehiclesettings", (filePath, index, node) =>
                {
                    SettingsPatches.AddPatchAsync(() => new VehicleSettingsPatch(filePath, index, JSONHelper.DeserializeToToken(filePath) as JArray));
                });
            }

            [ModLoader.ModCallback("start_load_vehicle_meshes", -100f)]
            public void AfterSelectedWorld()
            {
                // Consume must run before the two fields are nulled, because ConsumePatch reads
                // SettingsParsers.
                SettingsPatches.Consume(ConsumePatch);
                //dispose the patch loader and the parsers, so they don't use up memory.
                SettingsPatches = null;
                SettingsParsers = null;
            }

            public void OnPlayerAttachedToVehicle(Players.Player player, MeshedObjects.MeshedVehicleDescription vehicle)
            {
                // Only the first vehicle with a matching mesh ID is told; the loop returns right
                // after it.
                for (int i = 0; i < TransportVehicles.Count; i++)
                {
                    if (TransportVehicles[i].MatchesMeshID(vehicle.Object.ObjectID.ID))
                    {
                        TransportVehicles[i].OnPlayerAttached(player);
                        return;
                    }
                }
            }

            [ModLoader.ModCallback("clicked_transport")]
            public void OnPlayerClicked(Players.Player sender, PlayerClickedData data)
            {
                // Reacts only to clicks no other handler has consumed and that are not a held
                // button.
                if (data.ConsumedType != PlayerClickedData.EConsumedType.Reserved || data.IsHoldingButton)
                    return;

                if (data.HitType == PlayerClickedData.EHitType.ControlledMesh)
                {
                    PlayerClickedData.ControlledMeshHit hit = data.GetControlledMeshHit();
                    // Unlike attach and detach, every vehicle matching the mesh ID receives the
                    // click.
                    for (int i = 0; i < TransportVehicles.Count; i++)
                    {
                        ITransportVehicle vehicle = TransportVehicles[i];
                        if (vehicle.MatchesMeshID(hit.MeshID))
                        {
                            vehicle.OnClicked(sender, data);
                        }
                    }
                }
            }

            public void OnPlayerDetachedFromVehicle(Players.Player player, MeshedObjects.MeshedVehicleDescription vehicle)
            {
                for (int i = 0; i < TransportVehicles.Count; i++)
                {
                    if (TransportVehicles[i].MatchesMeshID(vehicle.Object.ObjectID.ID))
                    {
                        TransportVehicles[i].OnPlayerDetached(player);
                        return;
                    }
                }
            }

            [ModLoader.ModCallback("save_transports")]
            public void OnSaveWorldMisc(JObject json)
            {
                JArray transports = new JArray();
                // The array is written even when there are no vehicles, so an empty list is saved.
                // Vehicles whose Save returns null are left out.
                json["transports"] = transports;
                for (int i = 0; i < TransportVehicles.Count; i++)
                {
                    JObject vehicleJson = TransportVehicles[i].Save();
                    if (vehicleJson != null)
                        transports.Add(vehicleJson);
                }
            }

            [ModLoader.ModCallback("update_transports")]
            public void OnUpdate()
            {
                // The loop runs from the end so that RemoveAt(i) never shifts an unvisited entry
                // into a slot already passed. A vehicle whose Update returns false is dropped and
                // gets no further events.
                for (int i = TransportVehicles.Count - 1; i >= 0; i--)
                {
                    if (!TransportVehicles[i].Update())
                    {
                        TransportVehicles.RemoveAt(i);
                    }
                }
            }
        }

        public static void ParseGliderType(JObject dataObj, string filePath)
        {
            GliderSettingsJSON settingsData = JSONHelper.ToObject<GliderSettingsJSON>(dataObj);
            // The parsed entry overwrites any earlier one with the same id, so whichever entry is
            // parsed last for an id wins.
            Glider.GliderSettingsLUT[settingsData.id] = settingsData.Process(filePath);
        }

        public static void ParseElevatorType(JObject dataObj, string filePath)
        {
            ElevatorSettingsJSON settingsData = JSONHelper.ToObject<ElevatorSettingsJSON>(dataObj);
            ElevatorManager.Instance.ElevatorSettingsLUT[settingsData.id] = settingsData.Process(filePath);
        }

        public static void ParseRailType(JObject dataObj, string filePath)
        {
            RailSettingsJSON settingsData = JSONHelper.ToObject<RailSettingsJSON>(dataObj);
            // Rail settings go into RailManager's ElevatorSettingsLUT. RailManager.OnPlayerClicked
            // looks them up there by a gateway's VehicleSettingsID.
            RailManager.Instance.ElevatorSettingsLUT[settingsData.id] = settingsData.Process(filePath);
        }

        public static void RegisterTransport(ITransportVehicle vehicle)
        {
            // There is no duplicate check, so a vehicle registered twice receives every event
            // twice.
            TransportVehicles.Add(vehicle);
        }

        public static void ProcessInputs(Players.Player player, MeshedObjects.MeshedVehicleDescription vehicle, Welremex.Collections.SortedList<EInputKey, float> keyTimes, float deltaTime)
        {
            int meshID = vehicle.Object.ObjectID.ID;
            // A non-positive mesh ID is treated as no vehicle: the player is detached and no input
            // is forwarded.
            if (meshID <= 0)
            {
                MeshedObjects.MeshedObjectManager.Detach(player);
                return;
            }
            for (int i = 0; i < TransportVehicles.Count; i++)
            {
                ITransportVehicle transVehicle = TransportVehicles[i];
                if (transVehicle.MatchesMeshID(meshID))
                {
                    // Every vehicle matching the mesh ID gets the inputs; the loop does not stop
                    // at the first match.
                    transVehicle.ProcessInputs(player, keyTimes, deltaTime);
                }
            }
        }

        /// <summary>
        /// Update returning false removes the vehicle from the list, and Save may return null to
        /// stay out of the save. MatchesMeshID is how each routed event finds its vehicle.
        /// </summary>
        public interface ITransportVehicle
        {
            bool Update();
            bool MatchesMeshID(int id);
            void OnClicked(Players.Player sender, PlayerClickedData click);
            void ProcessInputs(Players.Player player, Welremex.Collections.SortedList<EInputKey, float> keyTimes, float deltaTime);
            JObject Save();
            void OnPlayerAttached(Players.Player player);
            void OnPlayerDetached(Players.Player player);
        }

        private static void ConsumePatch(VehicleSettingsPatch patch)
        {
            if (patch.Data == null)
                return;
            foreach (JToken token in patch.Data)
            {
                JObject settingsJson = token as JObject;
                if (settingsJson == null)
                {
                    // A non-object entry ends processing of the rest of this file, not just that
                    // one entry.
                    return;
                }
                // Entries without "type" are skipped. The file path is passed on so parsers can
                // resolve mesh paths against it.
                if (settingsJson.TryGetValue("type", out JToken typeToken) && SettingsParsers.TryGetValue(typeToken.Value<string>(), out SettingsParser parser))
                {
                    parser(settingsJson, patch.FilePath);
                }
            }
        }

        public struct VehicleSettingsPatch : ModLoader.IPatch
        {
            public int Index { get; }
            public JArray Data;
            public string FilePath;

            public VehicleSettingsPatch(string filePath, int index, JArray data)
            {
                FilePath = filePath;
                Index = index;
                Data = data;
            }
        }
        public struct Box
        {
            public Vector3 Offset;
            public Vector3 Size;
            public Vector3 EulerAngles;

            public RotatedBounds ToRotatedBounds
            {
                get
                {
                    // The Euler angles are in degrees, as Quaternion.Euler expects; Offset and
                    // Size pass through unchanged.
                    return new RotatedBounds(Offset, Size, Quaternion.Euler(EulerAngles));
                }
            }
        }

        public class RigidBodySettings
        {
            public float Mass;
            public float AngularDrag;

            public bool UseCustomCenterOfMass;
            public Vector3 CenterOfMass;
        }
    }
}
