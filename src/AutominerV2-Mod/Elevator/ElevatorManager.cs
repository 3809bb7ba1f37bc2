/*
 * Registers elevator gateway and shaft block types once item types are loaded, and spawns an
 * elevator vehicle when a player right-clicks a direction trigger on a gateway block.
 * AfterItemTypesDefined sorts every item type with an "elevator" behaviour into shafts and
 * gateways, builds index-aligned type and config arrays for each, and gives each distinct filter
 * string an integer ID. The query methods scan those arrays and lookup tables linearly.
 * OnPlayerClicked finds the clicked gateway's config, maps the hit collider to a direction, and
 * builds the vehicle from the ElevatorSettings entry keyed by the gateway's vehicleSettingsID.
 */
using System;
using System.Collections.Generic;
using static ModLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;
using Shared;
using UnityEngine;

namespace Transport.Elevator
{
    /// <summary>
    /// The constructor stores each new instance in Instance, so the most recently constructed
    /// manager is the one reachable statically.
    /// </summary>
    public class ElevatorManager : ModLoaderInterfaces.IOnPlayerClicked, ModLoaderInterfaces.IModCallbackConsumer,
        ModLoaderInterfaces.IAfterItemTypesDefined
    {
        public static ElevatorManager Instance { get; set; }

        /// <summary>
        /// GatewayTypes[i] and GatewayConfigs[i] describe the same block; these arrays and the
        /// lookup tables stay null until AfterItemTypesDefined runs, and the query methods throw if
        /// called earlier.
        /// </summary>
        public ItemTypes.ItemType[] GatewayTypes { get; set; }
        public GatewayConfig[] GatewayConfigs { get; set; }
        public Dictionary<string, GatewayFilterID> GatewayFilterLUT { get; set; }
        public ItemTypes.ItemType[] ShaftTypes { get; set; }
        public ShaftConfig[] ShaftConfigs { get; set; }
        public Dictionary<string, ShaftFilterID> ShaftFilterLUT { get; set; }
        /// <summary>
        /// Keyed by ElevatorSettings.ID and matched against a gateway's vehicleSettingsID; a
        /// gateway whose ID has no entry never spawns a vehicle.
        /// </summary>
        public Dictionary<string, ElevatorSettings> ElevatorSettingsLUT = new Dictionary<string, ElevatorSettings>();

        public ElevatorManager()
        {
            Instance = this;
        }

        /// <summary>
        /// Reverse lookup by linear scan; IDs are handed out from the table's Count, so at most one
        /// key matches.
        /// </summary>
        public bool TryGetGatewayName(GatewayFilterID id, out string str)
        {
            foreach (var pair in GatewayFilterLUT)
                if (pair.Value.Value == id.Value)
                {
                    str = pair.Key;
                    return true;
                }

            str = null;
            return false;
        }

        public bool TryGetShaftName(ShaftFilterID id, out string str)
        {
            foreach (var pair in ShaftFilterLUT)
                if (pair.Value.Value == id.Value)
                {
                    str = pair.Key;
                    return true;
                }

            str = null;
            return false;
        }

        /// <summary>
        /// Despite the parameter name, this expects a gateway block type; the first matching entry
        /// decides the result, and unknown types give false.
        /// </summary>
        public bool IsGatewayType(ItemTypes.ItemType shaftType, GatewayFilterID gatewayFilter)
        {
            for (var i = 0; i < GatewayTypes.Length; i++)
            {
                if (GatewayTypes[i] != shaftType)
                    continue;
                return GatewayConfigs[i].GatewayFilter.Value == gatewayFilter.Value;
            }

            return false;
        }

        /// <summary>
        /// Only the first entry equal to the given type is checked; an unregistered type gives
        /// false.
        /// </summary>
        public bool IsShaftType(ItemTypes.ItemType shaftType, ShaftFilterID requiredShaftType)
        {
            for (var i = 0; i < ShaftTypes.Length; i++)
            {
                if (ShaftTypes[i] != shaftType)
                    continue;
                return ShaftConfigs[i].FilterID.Value == requiredShaftType.Value;
            }

            return false;
        }

        public bool TryGetGatewayConfig(ItemTypes.ItemType type, out GatewayConfig config)
        {
            for (var i = 0; i < GatewayTypes.Length; i++)
            {
                if (GatewayTypes[i] != type)
                    continue;
                config = GatewayConfigs[i];
                return true;
            }

            config = default(GatewayConfig);
            return false;
        }

#pragma warning disable
        /// <summary>
        /// The callback attributes name this step and place it ahead of the world-loading callback
        /// it provides for.
        /// </summary>
        [ModLoader.ModCallback("parse_elevatortypes"),
         ModLoader.ModCallbackProvidesFor("welremex.server.completeloadmiscworld")]
        public void AfterItemTypesDefined()
        {
            var gateWays = new List<ItemTypes.ItemType>();
            var shafts = new List<ItemTypes.ItemType>();
            foreach (var t in ItemTypes._TypeByUShort.Values)
            {
                // Elevator behaviours whose "type" is neither "gateway" nor "shaft" are ignored.
                if (t.HasBehaviour("elevator", out var jObject))
                    switch (jObject.Value<string>("type"))
                    {
                        case "gateway":
                            gateWays.Add(t);
                            break;
                        case "shaft":
                            shafts.Add(t);
                            break;
                    }
            }

            // Shafts are processed before gateways because each gateway resolves its shaftFilter
            // against ShaftFilterLUT.
            ShaftConfigs = new ShaftConfig[shafts.Count];
            ShaftTypes = shafts.ToArray();
            ShaftFilterLUT = new Dictionary<string, ShaftFilterID>();
            for (var i = 0; i < shafts.Count; i++)
                try
                {
                    // The result is ignored because every entry in shafts was collected with this
                    // behaviour present.
                    shafts[i].HasBehaviour("elevator", out var jObject);
                    // A missing shaftFilter yields null, and the dictionary lookup then throws,
                    // which the catch below logs.
                    var filter = jObject.Value<string>("shaftFilter");
                    if (!ShaftFilterLUT.TryGetValue(filter, out var id))
                    {
                        // IDs follow first appearance: filters "a", "b", "a" get 0, 1, 0.
                        id = new ShaftFilterID {Value = ShaftFilterLUT.Count};
                        ShaftFilterLUT.Add(filter, id);
                    }

                    ShaftConfigs[i] = new ShaftConfig {FilterID = id};
                }
                catch (Exception exception)
                {
                    // A failed shaft is logged and its ShaftConfigs slot keeps its default value,
                    // while later shafts are still registered.
                    Log.WriteException("Exception in registering shaftType as shaft: " + shafts[i].Name, exception);
                }

            GatewayTypes = gateWays.ToArray();
            GatewayFilterLUT = new Dictionary<string, GatewayFilterID>();
            GatewayConfigs = new GatewayConfig[gateWays.Count];
            for (var i = 0; i < gateWays.Count; i++)
                try
                {
                    var t = gateWays[i];
                    t.HasBehaviour("elevator", out var jObject);
                    var shaftFilter = jObject.Value<string>("shaftFilter");
                    var gatewayFilter = jObject.Value<string>("gatewayFilter");
                    var vehicleSettingsID = jObject.Value<string>("vehicleSettingsID");
                    // "triggers" is required; if it is absent, indexing yields null and the
                    // conversion throws into the catch.
                    var triggers = jObject["triggers"].ToObject<ColliderDirectionTrigger[]>();
                    var rotation = Quaternion.identity;
                    // "meshRotation" is optional and holds Euler angles in degrees; an array with
                    // fewer than three items throws and skips this gateway.
                    if (jObject.TryGetValue("meshRotation", out var mesh) && mesh is JArray array)
                        rotation = Quaternion.Euler(array[0].Value<float>(), array[1].Value<float>(),
                            array[2].Value<float>());
                    // An unknown shaft filter is only logged; the gateway is still registered with
                    // a default shaft filter ID.
                    if (!ShaftFilterLUT.TryGetValue(shaftFilter, out var shaftFilterID))
                    {
                        Log.WriteError("Gateway " + t.Name + " wants shaft type " + shaftFilter +
                                       " but that isn't registered");
#pragma warning disable
                        shaftFilterID = default(ShaftFilterID);
                    }

                    if (!GatewayFilterLUT.TryGetValue(gatewayFilter, out var gatewayFilterID))
                    {
                        // Gateway filter IDs are assigned in first-appearance order, the same way
                        // as shaft IDs.
                        gatewayFilterID = new GatewayFilterID {Value = GatewayFilterLUT.Count};
                        GatewayFilterLUT.Add(gatewayFilter, gatewayFilterID);
                    }

                    GatewayConfigs[i] = new GatewayConfig
                    {
                        GatewayFilter = gatewayFilterID,
                        ShaftFilter = shaftFilterID,
                        Triggers = triggers,
                        MeshRotation = rotation,
                        VehicleSettingsID = vehicleSettingsID
                    };
                }
                catch (Exception exception)
                {
                    // The failed gateway's slot stays at its default value, and the loop continues
                    // with the next gateway.
                    Log.WriteException("Exception in registering gatewayType as gateway: " + gateWays[i].Name,
                        exception);
                }
        }

        public void OnPlayerClicked(Players.Player player, PlayerClickedData click)
        {
            // Only right clicks that no other handler has claimed (still Reserved) are handled.
            if (click.ClickType != PlayerClickedData.EClickType.Right ||
                click.ConsumedType != PlayerClickedData.EConsumedType.Reserved)
                return;
            switch (click.HitType)
            {
                case PlayerClickedData.EHitType.Missed:
                case PlayerClickedData.EHitType.NPC:
                case PlayerClickedData.EHitType.ControlledMesh:
                    return;
                case PlayerClickedData.EHitType.Block:
                // Any hit type not listed above is treated as a block hit.
                default:
                    var hit = click.GetVoxelHit();
                    var type = ItemTypes.GetType(hit.TypeHit);
                    if (!TryGetGatewayConfig(type, out var config))
                        return;
                    // The first trigger whose collider index equals the collider that was hit
                    // decides the action; if none matches, the click is left alone.
                    ETriggerType? trigger = null;
                    for (var i = 0; i < config.Triggers.Length; i++)
                    {
                        if (config.Triggers[i].colliderIndex != hit.TypeColliderIndexHit)
                            continue;
                        trigger = config.Triggers[i].type;
                        break;
                    }

                    if (!trigger.HasValue)
                        return;
                    switch (trigger.Value)
                    {
                        case ETriggerType.DirectionUp:
                        case ETriggerType.DirectionDown:
                        case ETriggerType.DirectionXForward:
                        case ETriggerType.DirectionXBack:
                        case ETriggerType.DirectionZForward:
                        case ETriggerType.DirectionZBack:
                            // The click is consumed before the settings lookup, so a gateway whose
                            // vehicleSettingsID has no settings still uses up the click.
                            click.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
                            // The enclosing case list admits only these six values, so every arm
                            // of this switch is covered.
                            var direction = trigger.Value switch
                            {
                                ETriggerType.DirectionUp => EELevatorDirection.Up,
                                ETriggerType.DirectionDown => EELevatorDirection.Down,
                                ETriggerType.DirectionXForward => EELevatorDirection.XForward,
                                ETriggerType.DirectionXBack => EELevatorDirection.XBack,
                                ETriggerType.DirectionZForward => EELevatorDirection.ZForward,
                                ETriggerType.DirectionZBack => EELevatorDirection.ZBack
                            };
                            var position = hit.BlockHit;
                            if (!ElevatorSettingsLUT.TryGetValue(config.VehicleSettingsID, out var settings))
                                return;
                            // Each click creates a vehicle with a new meshed object ID.
                            var description = ElevatorTransport.CreateVehicleDescription(
                                MeshedObjects.MeshedObjectID.GetNew(), settings);
                            var elevator = ElevatorTransport.CreateElevator(position, description, direction, type,
                                player, settings);
                            // The new elevator's state is sent at once, and then the clicking
                            // player is attached to its mesh.
                            elevator.ForceSendUpdate();
                            MeshedObjects.MeshedObjectManager.Attach(player, description);
                            return;
                    }

                    // Trigger types other than the six directions fall through here without
                    // consuming the click.
                    break;
            }
        }
#pragma warning restore
    }
}
