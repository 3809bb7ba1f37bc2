using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using BlockEntities;
using static BlockEntities.Implementations.BannerTracker;
using Jobs;
using static ModLoader;
using Newtonsoft.Json.Linq;
using NPC;
using Welremex;
using Welremex.Helpers;
using Welremex.Threading;
using Recipes;
using Science;
using Shared;
using Shared.Networking;
using Shared.Options;
using TerrainGeneration2;
using Unity.Collections;
using UnityEngine;
using static ChunkUpdating;
using Notifications;
using Vector3Int = Welremex.Vector3Int;
using Random = Welremex.Random;
using Application = Welremex.Application;

/// <summary>
/// The static fields below are not set in a static constructor; each is assigned by one of the
/// callback or initialize methods further down, so it is null until that method has run.
/// </summary>
[ModLoader.ModManager]
public static class ServerManager {

    public static ChunkQueue ChunkQueue;
    /// <summary>
    /// Created by CreateSaveManager on AfterSelectedWorld. Its WorldDataBase stores the "world" and
    /// "misc" entries and monsters, and it supplies the item mapping used when a saved world is
    /// loaded.
    /// </summary>
    public static Saving.SaveManager SaveManager;
    public static BlockEntityCallbacks BlockEntityCallbacks;
    public static BlockEntityTracker BlockEntityTracker;
    public static ColonyTracker ColonyTracker;
    public static ScienceManager ScienceManager;
    public static Assets.ColonyPointUpgrades.UpgradesManager UpgradeManager;
    public static RecipeStorage RecipeStorage;
    public static ClientCommands ClientCommands;
    public static AI.PathingManager PathingManager;
    /// <summary>
    /// Built in CreateBlockEntityCallbacks from the world seed. GetSpawnPoint asks it for a default
    /// spawn, so a spawn point cannot be computed before AfterItemTypesDefined has run that
    /// callback.
    /// </summary>
    public static ITerrainGenerator TerrainGenerator;
    public static JobConfigManager JobConfigManager;
    public static NotificationManager NotificationManager;

    /// <summary>
    /// Set by InitializeNewWorld or InitializeLoadWorld before AfterSelectedWorld fires.
    /// CreateSaveManager builds the save directory path from it, so it has to be set first.
    /// </summary>
    public static string WorldName;
    public static FileTable FileTable;

    public static ToolSetManager ToolSetManager;
    public static EffectsTracker Effects;

    /// <summary>
    /// For a new world InitializeNewWorld creates this object. LoadWorldSettings replaces it only
    /// when the database holds a "world" object. SaveWorldSettings does nothing while it is null.
    /// </summary>
    public static WorldSettings WorldSettings;
    public static Shared.Options.HostingSettingsData HostingSettings;
    // server settings all. Changing this protocol will cause third party server verification applications to fail.
    public static ServerSettingsData ServerSettings;
    /// <summary>
    /// Groups one settings class per subsystem. CreateBlockEntityCallbacks passes the whole static
    /// field by ref to ServerTime.Reset, so that call can replace the instance.
    /// </summary>
    public class ServerSettingsData
    {
        public ChunkQueueSettingsData ChunkQueue;
        public LeavesSettingsData Leaves;
        public NPCSettings NPCs;
        public PlayerSettings Player;
        public SaveSettings Saving;
        public TimeSettings Time;
        public WaterSettings Water;
        public ZombieSettings Zombies;
        public string[] PriorityBlockIndices;
        public BannerSettings Banner;

        public ColonySettings Colony;
        public DifficultyData DifficultyOptions;

        [DefaultValue(512)]
        public int LogHistoryUICapacity;

        [DefaultValue(0)]
        public int PathfindingParallelJobs;

        /// <summary>
        /// Whether or not the server should listen for connections made through Steam's relayed networking system
        /// </summary>
        [DefaultValue(true)]
        public bool ListenSteamRelayedConnections;

        /// <summary>
        /// Whether or not the server should listen for custom udp networking connections
        /// </summary>
        [DefaultValue(true)]
        public bool ListenDirectConnectionsUDP;
        /// <summary>
        /// Whether or not the server should listen for custom tcp networking connections
        /// </summary>
        [DefaultValue(true)]
        public bool ListenDirectConnectionsTCP;

        [DefaultValue(true)]
        public bool EnableUPnPForwarding;
        /// <summary>Duration (in seconds) of each UPnP port mapping.</summary>
        [DefaultValue(7200)]
        public int UPnPEntryTimeout;

        [DefaultValue(true)]
        public bool ListenLANDiscoveryRequests;
        [DefaultValue(false)]
        public bool ListenLANDiscoveryRequestsLoopbackOnly;

        /// <summary>
        /// How many bytes per second per connection worth of data is to be sent. Remainder is swapped for NOP's. set at -1 (the default) to disable
        /// </summary>
        [DefaultValue(-1)]
        public int DebugNetworkSendRateLimit;

        // 0 means let the threadpool determine its own optimal value. Invalid: MaxWorkerThreads < 0
        [DefaultValue(-1)]
        public int MaxWorkerThreads;


        /// <summary>
        /// Can VAC ban players. Please do not turn on unless you know what you're doing..
        /// </summary>
        [DefaultValue(false)]
        public bool AllowVACBanPlayers;

        [DefaultValue(0)]
        public int SteamNetworkingLogLevel;

        /// <summary>
        /// Holds a Unity.Collections leak detection mode. The default is Disabled.
        /// </summary>
        [DefaultValue(NativeLeakDetectionMode.Disabled)]
        public NativeLeakDetectionMode LeakDetectionMode;

        // radius for placing a sponge
        [DefaultValue(6)]
        public int SpongeRadius;

        /// <summary>
        /// MonsterPathingRadius defaults to 220, above both MaximumZombieSpawnRadius at 200 and
        /// SafeRadiusMaximum at 100. That matches the note asking for it to stay at or above the
        /// safe radius maximum.
        /// </summary>
        public class BannerSettings
        {

            /// <summary>
            /// Number of chunks that surrounding banners load. Banners load chunks within a square of this 2 dimensional radius.
            /// </summary>
            [DefaultValue(256)]
            public int LoadedChunksRadius;

            /// <summary>
            /// Minimum safe radius while guards are alive
            /// </summary>
            [DefaultValue(30)]
            public int SafeRadiusMinimum;

            /// <summary>
            /// Safe radius assigned when an infinite amount of resources is spent; there's a curve
            /// starting from safeRadiusMinimum.
            /// </summary>
            [DefaultValue(100)]
            public int SafeRadiusMaximum;

            // The maximum radius for find a good spawn location for default banner safe zone zombie spawning.
            [DefaultValue(200)]
            public int MaximumZombieSpawnRadius;

            // Radius for caching paths to be reachable from banners. Keep higher or the same as SafeRadiusMaximum in northstar
            [DefaultValue(220)]
            public int MonsterPathingRadius;
        };

        /// <summary>
        /// ExclusiveRadius is the only field here without a default. TradingCooldownMS is a long
        /// named in milliseconds, while TradingNPCCooldown is a float with no unit in its name, so
        /// do not assume the two cooldowns share a unit.
        /// </summary>
        public class ColonySettings
        {
            public int ExclusiveRadius;
            [DefaultValue(0.02f)]
            public float TradingBaseStacksPerSecond;
            [DefaultValue(1000)]
            public long TradingCooldownMS;
            [DefaultValue(0.05f)]
            public float TradingNPCStacksPerSecond;
            [DefaultValue(3.5f)]
            public float TradingNPCCooldown;

            [DefaultValue(100000)]
            public long ColonyPointsCapStart;
            [DefaultValue(100)]
            public int ColonistCapStart;
            [DefaultValue(1000)]
            public int BuilderLimitStart;
            [DefaultValue(1000)]
            public int DiggerLimitStart;
            [DefaultValue(100f)]
            public float HealthMaxStart;
            [DefaultValue(30f)]
            public float HealthRegenMaxStart;
            [DefaultValue(1.0f)]
            public float HealthRegenSpeedStart;

        }

        /// <summary>
        /// None of these fields has a default, so all four come entirely from the loaded settings.
        /// </summary>
        public class ZombieSettings
        {
            public float PunchForce;
            public float PunchHeight;
            public int ReconsiderDecisionTimeMinimum;
            public int ReconsiderDecisionTimeMaximum;
        }

        public class WaterSettings
        {
            /// <summary> The amount of milliseconds of allotted time per tick that we're allowed to be waiting for thread sync before failing and skipping this tick</summary>
            public long TickTimeMilliSeconds;
            public int MaxUpdatesPerTick;
        }

        /// <summary>
        /// DayTimeStart and DayTimeEnd have no defaults, unlike the rest of this class.
        /// </summary>
        public class TimeSettings
        {
            public float DayTimeStart;
            public float DayTimeEnd;

            [DefaultValue(120)]
            public int GameTimeScale;
            /// <summary>
            /// The value is copied into WorldSettings.Time for new worlds. That is the same field
            /// SaveWorldSettings fills from TimeCycle.TotalTime.Value.Ticks, so it must be written
            /// in those tick units.
            /// </summary>
            [DefaultValue(288000000000L)] //+30 simulated minutes = +1 game hour
            public long StartTicks;

            // Guards switch between day and night position
            [DefaultValue(5.5f)]
            public float GuardShiftDayStart;
            /// <summary>
            /// With the defaults the day shift runs from 5.5 to 18.5 and the night shift from 17.5
            /// to 6.5. The two windows therefore overlap by 1.0 at each change-over: 17.5 to 18.5
            /// and 5.5 to 6.5.
            /// </summary>
            [DefaultValue(18.5f)]
            public float GuardShiftDayEnd;
            [DefaultValue(17.5f)]
            public float GuardShiftNightStart;
            [DefaultValue(6.5f)]
            public float GuardShiftNightEnd;

            /// <summary>
            /// SleepTimeStart at 19.3 is larger than SleepTimeEnd at 4.5, so any check of this
            /// window has to treat it as crossing the wrap-around point rather than as start less
            /// than end.
            /// </summary>
            [DefaultValue(19.3f)]
            public float SleepTimeStart;
            [DefaultValue(4.5f)]
            public float SleepTimeEnd;

            [DefaultValue(100)]
            public int ServerTimeMillisecondsPerTickMax;
            [DefaultValue(30)]
            public int ServerTickRate;

            [DefaultValue(true)]
            public bool UseServerPausing;

        }

        public class SaveSettings
        {
            [DefaultValue(false)]
            public bool LogAutosaves;
            public double SecondsBetweenMiscAutoSaving;
            /// <summary>
            /// The defaults of 30000 and 300000 milliseconds are 30 seconds and 5 minutes, so the
            /// maximum is ten times the base delay.
            /// </summary>
            [DefaultValue(30000L)]
            public long MillisecondsBeforeAutosaveChunk;
            [DefaultValue(300000L)]
            public long MillisecondsBeforeAutosaveChunkMax;

            public long MillisecondsBetweenDirtyChunkChecks;
            public int FreeChunksBatchSizeMax;
            [DefaultValue(30.0)]
            public double SecondsBetweenManualSaves;

        }

        public class PlayerSettings
        {
            public long HealthUpdateTimerMS;
            public float HealthAudioThreshold;
        }

        public class NPCSettings
        {
            /// <summary>
            /// The NPC defaults keep Minimum (3500) below Maximum (6000). Note that this class
            /// declares Maximum first, the reverse of ZombieSettings.
            /// </summary>
            [DefaultValue(6000)]
            public int ReconsiderDecisionTimeMaximum;
            [DefaultValue(3500)]
            public int ReconsiderDecisionTimeMinimum;
            [DefaultValue(10)]
            public int FreeNPCs;
            [DefaultValue(8)]
            public int RecruitmentCost;

            [DefaultValue(1f)]
            public float BuilderCooldownMultiplierSeconds;
            [DefaultValue(1f)]
            public float DiggerCooldownMultiplierSeconds;
        }

        public class LeavesSettingsData
        {
            public int MaxDistanceToLog;
            public int MaxDistanceToLogCheck;
        }

        public class ChunkQueueSettingsData
        {
            // max time allowed per job (local) - on TCP, this includes the network round trip.
            public double TimeoutSeconds;

            // max welremex queued in the server at once (local)
            public int MaxQueueSize;

            // BOG systems, min time (ms) between recalculating the priorities of jobs (local)
            public int RecalculatePriorityCooldownMS;

        }

        /// <summary>
        /// Presets is the list of selectable difficulties, and Default names the key to fall back
        /// to when a lookup misses.
        /// </summary>
        public class DifficultyData
        {
            public Option[] Presets;
            public string Default;

            /// <summary>
            /// Scans Presets in order and returns the first preset whose Key matches, so with
            /// duplicate keys the earlier one wins. A null Presets array throws on Presets.Length.
            /// </summary>
            public Option GetByKey(string Key)
            {
                for (int i = 0; i < Presets.Length; i++)
                {
                    if (Presets[i].Key == Key)
                        return Presets[i];
                }
                // The retry is made with Default as the key, so inside it Key equals Default and
                // the recursion stops after at most one extra call. For example, an unknown "x"
                // with Default "normal" returns the "normal" preset.
                if(Key != Default)
                    return GetByKey(Default);
                Log.WriteError("Couldn't find difficulty option " + Key);
                // Reached only when neither the key nor Default matches. The returned Option has
                // null Key and LocaleKey and zero for every number.
                return new Option();
            }

            /// <summary>
            /// Mirrors GetByKey but returns the array index. It falls back to Default the same way.
            /// </summary>
            public int GetIndexByKey(string Key)
            {
                for (int i = 0; i < Presets.Length; i++)
                {
                    if (Presets[i].Key == Key)
                        return i;
                }
                if (Key != Default)
                    return GetIndexByKey(Default);
                Log.WriteError("Couldn't find difficulty option " + Key);
                // This 0 is the same value a match on the first preset returns, so only the logged
                // error tells the two cases apart.
                return 0;
            }

            public struct Option
            {
                public string Key;
                public string LocaleKey;
                public int NoThreatColonists;
                public float ThreatPerColonist;
                public float MonsterScaling;
            }
        }
    }

    //nothing past this point uses hard numbers, please set all values for all game systems in the above8 json config.

    private static Stream serverLock;
    /// <summary>
    /// Holds the lock stream open in a static field for the life of the process, so a second server
    /// pointed at the same gamedata folder fails to get it.
    /// </summary>
    public static bool CheckServerLock()
    {
        // you can't unlock the server once you've locked it, so return true always if we've done it already
        if (serverLock != null)
            return true;

        try
        {
            // Makes sure gamedata/savegames exists. Otherwise File.Open would throw
            // DirectoryNotFoundException, which derives from IOException and would be caught below
            // and reported as a held lock.
            IOHelper.CreateDirectoryFromFile("gamedata/savegames/serverlock");
            // OpenOrCreate lets the first run create the file. FileShare.None is what makes any
            // other open of it fail with an IOException while this stream is held.
            serverLock = File.Open("gamedata/savegames/serverlock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            Log.Write("Acquired server file lock");
        }
        catch (IOException)
        {
            Log.WriteWarning("Server lock already taken; running multiple instances of the server?");
            return false;
        }


        /// since this is not an important file and the file lock is held by the process for its lifespan, we don't mind just closing it, even if something else gets hold of it in the meantime
        Application.OnQuit(100000, () => serverLock.Close(), "Exiting server lock");
        return true;
    }

    public struct PositionRotation
    {
        public Vector3Int Position;
        public Vector3 Rotation;
    }

    /// <summary>
    /// Fills in a missing spawn position or rotation and writes it back into WorldSettings, so the
    /// next SaveWorldSettings stores it. It needs WorldSettings and TerrainGenerator to be set.
    /// </summary>
    public static PositionRotation GetSpawnPoint()
    {
        if (!WorldSettings.SpawnPosition.HasValue)
            WorldSettings.SpawnPosition = TerrainGenerator.GetDefaultSpawnLocation();
        // Quaternion.identity has euler angles (0,0,0), so the default rotation is all zeros.
        if (!WorldSettings.SpawnRotation.HasValue)
            WorldSettings.SpawnRotation = new Vector3Int(Quaternion.identity.eulerAngles);

        return new PositionRotation()
        {
            Position = WorldSettings.SpawnPosition.Value,
            Rotation = WorldSettings.SpawnRotation.Value.Vector
        };
    }

    /// <summary> Displays a colored particle trail for the begin and end points in the world that fades out over time</summary>
    public static void SendParticleTrail(Vector3 start, Vector3 end, float fadeOutTimeSeconds)
    {
        // Message layout: the ParticleTrail type, a variant byte of 0, the start and end vectors,
        // then the fade time. The NPC overload uses variant 1 with an NPC id in place of the end
        // vector.
        using (var message = ByteBuilder.Get())
        {
            message.Write((ushort)ClientMessageType.ParticleTrail);
            message.Write((byte)0);
            message.Write(start);
            message.Write(end);
            message.Write(fadeOutTimeSeconds);
            // Recipients are chosen around the midpoint of the trail. For example, start (0,0,0)
            // and end (10,0,4) give (5,0,2) before conversion to Vector3Int.
            Players.SendToNearbyDrawDistance(new Vector3Int(start + (end - start) * 0.5f), message, 60);
        }
    }

    /// <summary> Displays a colored particle trail from a world position to an NPC that fades out over time</summary>
    public static void SendParticleTrail(Vector3 start, NPCID target, float fadeOutTimeSeconds)
    {
        using (var message = ByteBuilder.Get())
        {
            message.Write((ushort)ClientMessageType.ParticleTrail);
            // Variant 1 tells the receiver that a variable-length NPC id follows instead of an end
            // position. Only the start is known here, so recipients are picked around it.
            message.Write((byte)1);
            message.Write(start);
            message.WriteVariable(target.id);
            message.Write(fadeOutTimeSeconds);
            Players.SendToNearbyDrawDistance(new Vector3Int(start), message, 60);
        }
    }

    /// <summary> Applies a force to a player (like for a knockback effect.)</summary>
    public static void SendForce(Players.Player player, Vector3 force)
    {
        // Sent to this one player only, unlike the particle and block messages, which go to
        // everyone nearby.
        using (var message = ByteBuilder.Get())
        {
            message.Write((ushort)ClientMessageType.ApplyForce);
            message.Write(force);
            NetworkWrapper.Send(message, player);
        }
    }

    /// <summary>
    /// Writes the SetBlock type, then the position and block index as variable-length values.
    /// TryChangeBlockFromClient builds the same layout when it corrects a single client.
    /// </summary>
    public static void SendBlockChange(Vector3Int position, ushort type)
    {
        using (var message = ByteBuilder.Get())
        {
            message.Write((ushort)ClientMessageType.SetBlock);

            message.WriteVariable(position);
            message.WriteVariable(type);
            Players.SendToNearbyDrawDistance(position, message, int.MaxValue);
        }
    }

    /// <summary>
    /// Same message as the overload above, but the given player is skipped. TryChangeBlockInternal
    /// passes RequestOrigin.AsPlayer here for server-origin changes.
    /// </summary>
    public static void SendBlockChange(Vector3Int position, ushort type, Players.Player exception)
    {
        using (var message = ByteBuilder.Get())
        {
            message.Write((ushort)ClientMessageType.SetBlock);

            message.WriteVariable(position);
            message.WriteVariable(type);
            Players.SendToNearbyDrawDistanceBut(position, message, exception, int.MaxValue);
        }
    }

    /// <summary>
    /// A null player is ignored. Otherwise the player is removed through Players first, then
    /// NetworkWrapper is told its ID.
    /// </summary>
    public static void Disconnect(Players.Player player)
    {
        if (player != null)
        {
            Players.Disconnect(player);
            NetworkWrapper.InvokePlayerDisconnect(player.ID);
        }
    }

    /// <summary>
    /// Walks from the last index down so that, if Disconnect removes entries from this same list,
    /// the lower indices still to be visited stay valid.
    /// </summary>
    public static void DisconnectAll()
    {
        var tempPlayers = Players.ConnectedPlayers;
        for (var i = tempPlayers.Count - 1; i >= 0; --i)
        {
            var player = tempPlayers[i];
            Log.Write("Shutting down; disconnecting " + player.Name);
            Disconnect(player);
        }
    }

    /// <summary>
    /// Checks whether a block of newType may sit at position. Types with no attachment requirements
    /// pass unless NeedsBase is set, in which case only the block below is tested. Otherwise every
    /// requirement must be met. An unreadable neighbour always fails the check.
    /// </summary>
    public static bool HasNeededAttachmentsWhenPlaced(Vector3Int position, ItemTypes.ItemType newType)
    {
        // special mode for semi-attachments that need something a bit below them (tables). Might be something more generic for later versions, sure...
        if (newType.AttachmentRequirements.Count == 0)
        {
            if (newType.NeedsBase)
            {
                if (!World.TryGetTypeAt(position.Add(0, -1, 0), out ItemTypes.ItemType below))
                    return false;

                // Tests a thin slab 0.98 wide in x and z and 0.02 tall, spanning y from 0.49 to
                // 0.51, against the block below.
                return below.ProvidesAttachment(new BoundsPip(new Vector3(-0.49f, 0.49f, -0.49f), new Vector3(0.49f, 0.51f, 0.49f)));
            }

            return true;
        }

        for (int i = 0; i < newType.AttachmentRequirements.Count; i++)
        {
            ref ItemTypes.ItemType.AttachmentRequirementCollider require = ref newType.AttachmentRequirements.GetAt(i);
            BoundsPip test = require.Box;
            // Moves the requirement box from the placed block's space into the neighbour's by
            // subtracting the offset. For example, a box at y -0.51 to -0.49 with offset (0,-1,0)
            // becomes y 0.49 to 0.51.
            test.Shift(new Vector3(-require.Offset.x, -require.Offset.y, -require.Offset.z));

            if (!World.TryGetTypeAt(require.Offset.ToWorld(position), out ItemTypes.ItemType neighbor))
                return false;

            if (!neighbor.ProvidesAttachment(test))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Handles a client block edit. It fills a pooled request from the reader, rejects it if the
    /// world no longer holds the old type the client claims, rolls removal drops and runs
    /// TryChangeBlockInternal. It then always replies with the result and any item results, and
    /// sends a corrective SetBlock when the client's local view may be wrong.
    /// </summary>
    public static bool TryChangeBlockFromClient(ByteReader reader, Players.Player causedBy)
    {
        ModLoader.OnTryChangeBlockData requestData = ModLoader.OnTryChangeBlockData.ObjectPool.Get();
        try
        {
            requestData.ResetToClient(reader, causedBy);

            // Kept before the callbacks run because TryChangeBlockInternal may overwrite
            // requestData.TypeNew with what actually ended up in the world. The comparison near
            // the end uses this copy.
            ItemTypes.ItemType wasNew = requestData.TypeNew;

            bool finalResult;
            bool worldCheckResult = World.TryGetTypeAt(requestData.Position, out ItemTypes.ItemType oldBlock);
            if (worldCheckResult)
            {
                // A stale client view (another change already happened here) is rejected without
                // running any callbacks.
                if (oldBlock != requestData.TypeOld)
                    finalResult = false;
                else
                {
                    // Index 0 is the type this code treats as "removed"; the audio logic also
                    // picks OnRemoveAudio for it. Drops are rolled before the OnTryChangeBlock
                    // callbacks, so those callbacks can see and change InventoryItemResults.
                    if(requestData.CallbackOrigin != OnTryChangeBlockData.ECallbackOrigin.Server && 
                        requestData.TypeOld.ItemIndex != 0 &&
                        requestData.TypeNew.ItemIndex == 0)
                    {
                        List<ItemTypes.ItemTypeDrops> drops = requestData.TypeOld.OnRemoveItems;
                        // If OnRemoveItems is null, drops?.Count is null and the comparison is
                        // false, so the loop is skipped.
                        for (int i = 0; i < drops?.Count; i++)
                        {
                            // Each drop is rolled on its own, so a single removal can yield all,
                            // some or none of the listed items.
                            if (Random.NextDouble() <= drops[i].chance)
                                requestData.InventoryItemResults.Add(drops[i].item);
                        }
                    }

                    // DefaultAudio is passed here rather than the Default flags used by the
                    // TryChangeBlock overloads.
                    finalResult = TryChangeBlockInternal(requestData, ESetBlockFlags.DefaultAudio) == EServerChangeBlockResult.Success;
                }
            }
            else
                finalResult = false;

            // send the final result to the client
            if (requestData.CallbackOrigin != OnTryChangeBlockData.ECallbackOrigin.Server)
            {
                using (var message = ByteBuilder.Get())
                {

                    message.Write((ushort)ClientMessageType.ServerBlockChangeAccepted);
                    message.Write(finalResult);
                    // The count is written as an int and followed by each item's bytes. The list
                    // is written whatever finalResult is.
                    message.Write(requestData.InventoryItemResults.Count);
                    for (int i = 0; i < requestData.InventoryItemResults.Count; i++)
                    {
                        requestData.InventoryItemResults[i].ToBytes(message);
                    }
                    NetworkWrapper.Send(message, causedBy);
                }

                // if the result is failed, try to reset the client's local state
                // also do this if a mod view
                if (!finalResult || requestData.CallbackState == ModLoader.OnTryChangeBlockData.ECallbackState.Cancelled)
                {
                    using (var message = ByteBuilder.Get())
                    {
                        message.Write((ushort)ClientMessageType.SetBlock);
                        message.WriteVariable(requestData.Position);
                        message.WriteVariable(worldCheckResult ? oldBlock.ItemIndex : requestData.TypeOld.ItemIndex);
                        NetworkWrapper.Send(message, causedBy);
                    }
                }
                else if (finalResult && wasNew != requestData.TypeNew)
                {
                    using (ByteBuilder message = ByteBuilder.Get())
                    {
                        message.Write((ushort)ClientMessageType.SetBlock);
                        message.WriteVariable(requestData.Position);
                        message.WriteVariable(requestData.TypeNew.ItemIndex);
                        NetworkWrapper.Send(message, causedBy);
                    }
                }
            }
            return finalResult;
        }
        finally
        {
            // The request goes back to the pool even when an exception is thrown, so nothing may
            // keep a reference to requestData after this method returns.
            ModLoader.OnTryChangeBlockData.ObjectPool.Return(requestData);
        }
    }

    /// <summary>Tries to replace a block by listening mods.
    /// OnTryChangeBlock is called (with requestOrigin in it).
    /// If requestData.CallbackState is default, World.TryChangeBlock is called, and audio and a blockupdate message will be sent to the players by default.
    /// OnChangedBlock is called afterwards.
    /// </summary>
    /// <param name="position">Position.</param>
    /// <param name="typeNew">Type new index.</param>
    public static EServerChangeBlockResult TryChangeBlock(Vector3Int position, ItemTypes.ItemType typeNew, BlockChangeRequestOrigin requestOrigin = new BlockChangeRequestOrigin(), ESetBlockFlags flags = ESetBlockFlags.Default)
    {
        // Passing null as the old type makes the main overload read the current block from the
        // world instead of checking it.
        return TryChangeBlock(position, null, typeNew, requestOrigin, flags);
    }

    /// <summary>Tries to replace a block by listening mods.
    /// OnTryChangeBlock is called (with requestOrigin in it).
    /// If requestData.CallbackState is default, World.TryChangeBlock is called, and audio and a blockupdate message will be sent to the players by default.
    /// OnChangedBlock is called afterwards.
    /// </summary>
    /// <param name="position">Position.</param>
    /// <param name="typeNew">Type new index.</param>
    public static EServerChangeBlockResult TryChangeBlock(Vector3Int position, ushort typeNew, BlockChangeRequestOrigin requestOrigin = new BlockChangeRequestOrigin(), ESetBlockFlags flags = ESetBlockFlags.Default)
    {
        // Resolves the index through ItemTypes.GetType and, like the overload above, leaves the
        // old type to be read from the world.
        return TryChangeBlock(position, null, ItemTypes.GetType(typeNew), requestOrigin, flags);
    }
    /// <summary>Tries to replace a block by listening mods.
    /// OnTryChangeBlock is called (with requestOrigin in it).
    /// If requestData.CallbackState is default, World.TryChangeBlock is called, and audio and a blockupdate message will be sent to the players by default.
    /// OnChangedBlock is called afterwards.
    /// </summary>
    /// <param name="position">Position.</param>
    /// <param name="typeNew">Type new index.</param>
    public static EServerChangeBlockResult TryChangeBlock(Vector3Int position, ushort typeOld, ushort typeNew, BlockChangeRequestOrigin requestOrigin = new BlockChangeRequestOrigin(), ESetBlockFlags flags = ESetBlockFlags.Default)
    {
        // Both indices are resolved, so World.TryChangeBlock can report UnexpectedOldType if the
        // block has changed in the meantime.
        return TryChangeBlock(position, ItemTypes.GetType(typeOld), ItemTypes.GetType(typeNew), requestOrigin, flags);
    }

    /// <summary>Tries to replace a block by listening mods.
    /// OnTryChangeBlock is called (with requestOrigin in it).
    /// If requestData.CallbackState is default, World.TryChangeBlock is called, and audio and a blockupdate message will be sent to the players by default.
    /// OnChangedBlock is called afterwards.
    /// </summary>
    /// <param name="position">Position.</param>
    /// <param name="typeNew">Type new.</param>
    public static EServerChangeBlockResult TryChangeBlock(
        Vector3Int position,
        ItemTypes.ItemType typeOld,
        ItemTypes.ItemType typeNew,
        BlockChangeRequestOrigin requestOrigin = new BlockChangeRequestOrigin(),
        ESetBlockFlags flags = ESetBlockFlags.Default)
    {
        // Pooled objects keep state from their last use, so every field the callbacks read is
        // reset explicitly below.
        ModLoader.OnTryChangeBlockData requestData = ModLoader.OnTryChangeBlockData.ObjectPool.Get();
        try
        {
            requestData.InventoryItemResults.Clear();
            requestData.RequestOrigin = requestOrigin;
            requestData.Position = position;

            requestData.TypeOld = typeOld;
            requestData.TypeNew = typeNew;

            // Server origin means TryChangeBlockInternal plays audio to everyone and broadcasts
            // the change to everyone except RequestOrigin.AsPlayer.
            requestData.CallbackOrigin = OnTryChangeBlockData.ECallbackOrigin.Server;
            requestData.CallbackState = ModLoader.OnTryChangeBlockData.ECallbackState.Default;
            requestData.CallbackConsumedResult = EServerChangeBlockResult.None;

            requestData.PlayerClickedData = null;

            // Without a given old type, the current world block is used. If it cannot be read, the
            // request ends as ChunkNotReady before any callback runs.
            if (typeOld == null)
            {
                if (!World.TryGetTypeAt(requestData.Position, out requestData.TypeOld))
                    return EServerChangeBlockResult.ChunkNotReady;
            }

            return TryChangeBlockInternal(requestData, flags);
        }
        finally
        {
            ModLoader.OnTryChangeBlockData.ObjectPool.Return(requestData);
        }
    }

    /// <summary>
    /// Runs as an OnTryChangeBlock callback, so it covers both client and server changes. It
    /// cancels any change to a block with the "banner" behaviour while a banner entity is tracked
    /// at that position, unless the request payload is the string "banner.antigrief.bypass".
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnTryChangeBlock, "preventaccidentalbannerremoval")]
    private static void TempBannerFix(OnTryChangeBlockData data)
    {
        if (data.TypeOld.HasBehaviour("banner"))
        {
            if (!BlockEntityTracker.BannerTracker.TryGetAt(data.Position, out Banner _))
                return;

            // A payload that is not a string becomes null under as and so never matches the bypass
            // value.
            if (data.RequestOrigin.Payload as string == "banner.antigrief.bypass")
                return;

            data.CallbackState = ModLoader.OnTryChangeBlockData.ECallbackState.Cancelled;
        }
    }

    /// <summary>
    /// Runs the OnTryChangeBlock callbacks, then acts on the state they leave. Cancelled and any
    /// unlisted state return CancelledByCallback. CallbackConsumed returns the result the callback
    /// stored, which the server path presets to None. Only Default changes the world.
    /// </summary>
    public static EServerChangeBlockResult TryChangeBlockInternal(ModLoader.OnTryChangeBlockData requestData, ESetBlockFlags flags)
    {
        ModLoader.Callbacks.OnTryChangeBlock.Invoke(requestData);
        switch (requestData.CallbackState)
        {
            default:
            case ModLoader.OnTryChangeBlockData.ECallbackState.Cancelled:
                return EServerChangeBlockResult.CancelledByCallback;
            case ModLoader.OnTryChangeBlockData.ECallbackState.CallbackConsumed:
                return requestData.CallbackConsumedResult;
            case ModLoader.OnTryChangeBlockData.ECallbackState.Default:
                ESetBlockResult initialResult = World.TryChangeBlock(
                    requestData.Position,
                    requestData.TypeOld,
                    requestData.TypeNew,
                    requestData.RequestOrigin,
                    flags);
                // Results other than ChunkNotReady and UnexpectedOldType are reported as None.
                if (initialResult != ESetBlockResult.Success)
                {
                    switch (initialResult)
                    {
                        case ESetBlockResult.ChunkNotReady:
                            return EServerChangeBlockResult.ChunkNotReady;
                        case ESetBlockResult.UnexpectedOldType:
                            return EServerChangeBlockResult.UnexpectedOldType;
                    }
                    return EServerChangeBlockResult.None;
                }
                else
                {
                    ModLoader.Callbacks.OnChangedBlock.Invoke(requestData);

                    // Re-reads the block after OnChangedBlock, so the audio choice, the broadcast
                    // and the caller all see the type really in the world, even if a callback
                    // changed it again.
                    if (!World.TryGetTypeAt(requestData.Position, out requestData.TypeNew))
                    {
                        Log.WriteError("Couldn't read new type after editing world block from the client");
                        return EServerChangeBlockResult.None;
                    }

                    if ((flags & ESetBlockFlags.SendAudio) != 0)
                    {
                        string sound;
                        // A removal to index 0 plays the old block's remove sound. Anything else
                        // plays the new block's place sound, and a null sound is skipped.
                        if (requestData.TypeNew.ItemIndex == 0)
                            sound = requestData.TypeOld.OnRemoveAudio;
                        else
                            sound = requestData.TypeNew.OnPlaceAudio;

                        if (sound != null)
                        {
                            // Everyone nearby hears server changes and non-player requests. For a
                            // client change made by a player, that player is left out.
                            if (requestData.CallbackOrigin == OnTryChangeBlockData.ECallbackOrigin.Server ||
                                requestData.RequestOrigin.Type != BlockChangeRequestOrigin.EType.Player)
                                AudioManager.SendAudio(requestData.Position.Vector, sound);
                            else
                                AudioManager.SendAudioToNearbyExcept(requestData.Position.Vector, sound, requestData.RequestOrigin.AsPlayer);
                        }
                    }

                    // Client-origin changes are broadcast to everyone, the requesting client
                    // included. Server-origin changes skip RequestOrigin.AsPlayer. Any other
                    // origin sends no broadcast here.
                    switch(requestData.CallbackOrigin)
                    {
                        case OnTryChangeBlockData.ECallbackOrigin.Server:
                            SendBlockChange(
                                requestData.Position,
                                requestData.TypeNew.ItemIndex,
                                requestData.RequestOrigin.AsPlayer);
                            break;
                        case OnTryChangeBlockData.ECallbackOrigin.ClientScript:
                        case OnTryChangeBlockData.ECallbackOrigin.ClientPlayerManual:
                            SendBlockChange(
                                requestData.Position,
                                requestData.TypeNew.ItemIndex);
                            break;
                    }

                    return EServerChangeBlockResult.Success;
                }
        }
    }

    /// <summary> Initializes the server for a new world with open networking connections and loads mods. </summary>
    public static bool InitializeNewWorld(NewWorldOptions newWorldOptions, EServerNetworkType networkType, ModLoader.ModLoadingState modLoadingState) {

       
        // if we can't lock the server, don't touch it at all..
        if (!CheckServerLock())
            return false;

        // An existing world.sqlite3 turns this into a load. The lock is already held by then, so
        // the CheckServerLock inside InitializeLoadWorld returns true at once.
        if (File.Exists("gamedata/savegames/" + (newWorldOptions.WorldName + "/world.sqlite3")))
        {
            Log.Write("Trying to load the found world instead of generating a new one");
            return InitializeLoadWorld(new LoadWorldOptions()
            {
                WorldName = newWorldOptions.WorldName
            },
            networkType, modLoadingState);
        }

        StartSharedWorkaround(networkType);

        WorldName = newWorldOptions.WorldName;
        // The new world's time starts at the configured StartTicks.
        WorldSettings = new WorldSettings(newWorldOptions)
        {
            Time = ServerSettings.Time.StartTicks
        };

        Log.Write("Making world named [{0}]", WorldName);

        // The AfterSelectedWorld callbacks create the SaveManager and may overwrite WorldSettings
        // from the database. This happens before item types are read with a null mapping, since a
        // new world has none stored.
        ModLoader.LoadFiles(modLoadingState);
        ModLoader.Callbacks.AfterSelectedWorld.Invoke();
        Log.Write("Mod: AfterSelectedWorld");

        try
        {
            ItemTypesServer.ReadTypesServer(WorldName, null);
        }
        catch (Exception e)
        {
            // Item type errors are only logged here, so a new world keeps starting, whereas
            // InitializeLoadWorld gives up on the same failure.
            Log.WriteException(e);
        }

        ModLoader.Callbacks.AfterItemTypesDefined.Invoke();
        Log.Write("Mod: AfterItemTypesDefined");

        // Writes the initial "world" entry. SaveWorldSettings first overwrites WorldSettings.Time
        // with TimeCycle.TotalTime, so TimeCycle must hold a value by this point.
        SaveWorldSettings();

        World.Initialize();
        Log.Write("Initialized ServerManager");
        return true;
    }

    /// <summary>
    /// Runs on every autosave and once during new-world setup. The seed is written as an int when
    /// SeedExact is set and as the phrase string otherwise, which is how LoadWorldSettings tells
    /// the two apart.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.saveworldsettings")]
    public static void SaveWorldSettings()
    {
        if (WorldSettings == null)
            return;
        WorldSettings.Time = TimeCycle.TotalTime.Value.Ticks;
        JToken seed;
        if (WorldSettings.SeedExact.HasValue)
            seed = WorldSettings.SeedExact.Value;
        else
            seed = WorldSettings.Seed;

        JObject worldObject = new JObject() {
            { "version", 1 },
            { "difficultyKey", WorldSettings.DifficultyKey },
            { "difficultyIsLocked", WorldSettings.DifficultyIsLocked },
            { "time", WorldSettings.Time },
            { "spawnPosition", GetToken(WorldSettings.SpawnPosition) },
            { "spawnRotation", GetToken(WorldSettings.SpawnRotation) }
        };
        worldObject["seed"] = seed;

        SaveManager.WorldDataBase.SetWorldKeyValue("world", worldObject);



        // Encodes a missing spawn value as JSON null and a present one as an object with x, y and
        // z. LoadWorldSettings decodes the same shape.
        JToken GetToken(Vector3Int? position)
        {
            if (!position.HasValue)
                return JValue.CreateNull();

            return new JObject() {
                { "x", position.Value.x },
                { "y", position.Value.y },
                { "z", position.Value.z }
            };
        }
    }


    /// <summary>
    /// Runs on AfterSelectedWorld after create_savemanager, because it reads
    /// SaveManager.WorldDataBase. If the "world" entry is missing or not an object, WorldSettings
    /// is left as it was.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterSelectedWorld, "load_worldsettings")]
    [ModLoader.ModCallbackDependsOn("create_savemanager")]
    public static void LoadWorldSettings()
    {
        if (SaveManager.WorldDataBase.TryGetWorldKeyValue("world", out JToken token))
        {
            if (token is JObject worldObject)
            {
                WorldSettings = new WorldSettings();

                //ints are seeds (deprecated, only kept for backwards save compatibility)
                //strings are seed phrases
                JValue seed = worldObject["seed"] as JValue;


                // An integer seed restores SeedExact and also sets Seed to its text. For example,
                // 12345 gives SeedExact 12345 and Seed "12345".
                if (seed.Type == JTokenType.Integer)
                {
                    WorldSettings.SeedExact = seed.Value<int>();
                    WorldSettings.Seed = WorldSettings.SeedExact.Value.ToString();
                }
                else
                    WorldSettings.Seed = seed.Value<string>();

                WorldSettings.DifficultyKey = worldObject.Value<string>("difficultyKey");
                WorldSettings.DifficultyIsLocked = worldObject.Value<bool>("difficultyIsLocked");
                WorldSettings.Time = worldObject.Value<long>("time");
                WorldSettings.SpawnPosition = GetToken("spawnPosition");
                WorldSettings.SpawnRotation = GetToken("spawnRotation");

                Vector3Int? GetToken(string key)
                {
                    // A JSON null restores a null spawn value, so GetSpawnPoint computes it again
                    // later.
                    JToken positionToken = worldObject.Property(key).Value;
                    if (positionToken.Type == JTokenType.Null)
                        return null;

                    return new Vector3Int(
                       positionToken.Value<int>("x"),
                       positionToken.Value<int>("y"),
                       positionToken.Value<int>("z"));
                }
            }
        }
    }

    /// <summary> Initializes a server with a world and, depending on server configuration, starts listening for connections. </summary>
    public static bool InitializeLoadWorld(LoadWorldOptions loadWorldOptions, EServerNetworkType networkType, ModLoader.ModLoadingState modLoadingState) {

        // if we can't lock the server, don't touch it at all..
        if (!CheckServerLock())
            return false;

        // Fails early when the world folder is missing or still in the older layout with a regions
        // folder.
        if (!CanLoadWorld(loadWorldOptions))
            return false;

        StartSharedWorkaround(networkType);

        WorldName = loadWorldOptions.WorldName;
        Log.Write<string>("Loading world named [{0}]", WorldName);

        ModLoader.LoadFiles(modLoadingState);
        ModLoader.Callbacks.AfterSelectedWorld.Invoke();
        Log.Write("Mod: AfterSelectedWorld");
        try
        {
            // The mapping stored in the world database is handed to ReadTypesServer. On failure
            // the load stops and returns false.
            var itemMapping = SaveManager.WorldDataBase.ExtractItemMapping();
            ItemTypesServer.ReadTypesServer(WorldName, itemMapping);
        }
        catch (Exception e)
        {
            Log.WriteException(e);
            return false;
        }
        ModLoader.Callbacks.AfterItemTypesDefined.Invoke();
        Log.Write("Mod: AfterItemTypesDefined");

  

        World.Initialize();
        Log.Write("Initialized ServerManager");
        return true;
    }

    /// <summary>
    /// Only the Steam network types start the workaround. Other types do nothing here.
    /// </summary>
    static void StartSharedWorkaround(EServerNetworkType networkType)
    {
        // Temporary workaround for multielement promises requiring the main thread never runs out for a bit
        switch (networkType)
        {
            case EServerNetworkType.SteamOnline:
            case EServerNetworkType.SteamListen:
            case EServerNetworkType.SteamNonPublic:
                SteamManager.StartLinuxDedicatedServerWorkaround();
                break;
        }
    }

    /// <summary>
    /// Runs two directory checks on thread pool tasks and blocks on both results. The
    /// non-short-circuit &amp; waits on both tasks, so both warnings can be logged. The load passes
    /// only if the world folder exists and has no regions folder.
    /// </summary>
    public static bool CanLoadWorld(LoadWorldOptions options)
    {
        Task<bool> deprecatedWorldCheckTask = Task.Run(() =>
        {
            //check that the world doesn't exist under the pre-0.7.0 save format
            if (Directory.Exists(@"gamedata/savegames/" + (options.WorldName + "/regions")))
            {
                Log.WriteWarning("Trying to load pre-0.7.0 world, not (yet?) supported!");
                return false;
            }
            return true;
        });

        Task<bool> newWorldCheckTask = Task.Run(() =>
        {
            //check that the world actually exists
            if (!Directory.Exists(@"gamedata/savegames/" + options.WorldName))
            {
                Log.WriteWarning("Trying to load a world that does not exist!");
                return false;
            }
            return true;
        });


        return deprecatedWorldCheckTask.Result & newWorldCheckTask.Result;
    }

    /// <summary>
    /// Refuses a new world when either settings_readonly.json or world.sqlite3 already exists in
    /// its folder.
    /// </summary>
    public static bool StartWorld(NewWorldOptions options)
    {
        if (File.Exists(@"gamedata/savegames/" + (options.WorldName + "/settings_readonly.json")) ||
            File.Exists("gamedata/savegames/" + (options.WorldName + "/world.sqlite3")))
        {
            Log.WriteWarning("Trying to start a new world that already exists!");
            return false;
        }
        return true;
    }

    /// <summary> Listens depending on use. </summary>
    public static void InitializeNetwork(EServerNetworkType type)
    {
        // Invalid only logs an error. Singleplayer and LocalHost are handed to NetworkWrapper, the
        // Steam types go to SteamManager, and any other value falls through without action.
        Log.Write<EServerNetworkType>("Initializing networking of type: {0}", type);
        
        switch (type) {

            case EServerNetworkType.Invalid:
                Log.WriteError("NetworkType selected is invalid.");
                break;

            case EServerNetworkType.Singleplayer:
            case EServerNetworkType.LocalHost:
                NetworkWrapper.SetType(type);
                break;

            case EServerNetworkType.SteamOnline:
            case EServerNetworkType.SteamNonPublic:
            case EServerNetworkType.SteamListen:
                SteamManager.Initialize(type);
                break;
        }
    }

    /// <summary>
    /// Players whose connection is not ready get nothing. Leaving all colonies sends an empty
    /// member list and a null recipe update. In every case the stockpile (null without a colony),
    /// health and notifications are then re-sent.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnActiveColonyChanges, "onchange", -1000f)]
    private static void OnColonyChange(Players.Player player, Colony previous, Colony next)
    {
        if (!player.IsConnectionReady)
            return;

        if (next == null)
        {
            using (ByteBuilder message = ByteBuilder.Get())
            {
                message.Write((ushort)ClientMessageType.SetColonyMembers);
                message.WriteVariable(0);
                NetworkWrapper.Send(message, player);
            }
            RecipeColony.SendUpdateNull(player);
        }
        else
        {
            next.SendFullOnBecomingActive(player);
            next.ColonyGroup.RecipeData.SendUpdate();
        }

        player.SendStockpileInventory(next?.ColonyGroup.Stockpile);
        player.SendHealthPacket();

        NotificationManager.SendOnColonyChange(player, next?.ColonyGroup);
    }

    /// <summary>
    /// Runs after the player check. If an earlier callback already chose to keep the chunk, this
    /// returns at once. A chunk with no entities counts as No.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnShouldKeepChunkLoaded, "check_blockentities")]
    [ModLoader.ModCallbackDependsOn("welremex.server.playercheck")]
    private static void KeepBlockEntitiesLoaded(KeepChunkLoadedData data)
    {
        if (data.Result)
            return;

        EKeepChunkLoadedResult result = data.CheckedChunk.GetEntities()?.KeepChunkLoaded() ?? EKeepChunkLoadedResult.No;

        if (result == EKeepChunkLoadedResult.No)
            return;

        // YesLong is tested before Yes, so when both flags are set the longer interval wins. For
        // example, a 10000 ms check interval becomes 50000.
        if ((result & EKeepChunkLoadedResult.YesLong) != EKeepChunkLoadedResult.No)
        {
            data.Result = true;
            data.MillisecondsTillNextCheck *= 5; //5x the normal amount
            return;
        }

        if ((result & EKeepChunkLoadedResult.Yes) != EKeepChunkLoadedResult.No)
        {
            data.Result = true;
            return;
        }
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterModsLoaded, "create_filetable")]
    private static void AfterModsLoadedCreateFiletable(List<ModDescription> descriptions)
    {
        FileTable = new FileTable();
    }

    /// <summary>
    /// Although named after block entity callbacks, this creates most of the trackers and managers.
    /// Many AfterItemTypesDefined callbacks depend on its id "create_servermanager_trackers".
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "create_servermanager_trackers", -1000f)]
    [ModLoader.ModDocumentation("Starts Various trackers and singletons saved in the servermanager")]
    private static void CreateBlockEntityCallbacks()
    {
        ModLoader.TryGetCallbackImplementationInstance(out Effects);
        ServerTime.Reset(ref ServerSettings);

        JobConfigManager = new JobConfigManager();
        PathingManager = new AI.PathingManager();
        // PathingManager is disposed through Application.OnQuit rather than by any code in this
        // class.
        Application.OnQuit(0, PathingManager.Dispose, "Dispose pathing manager");

        ClientCommands = new ClientCommands();
        BlockEntityCallbacks = new BlockEntityCallbacks();
        BlockEntityTracker= new BlockEntityTracker();
        ColonyTracker = new ColonyTracker();

        ScienceManager = new ScienceManager();
        ScienceManager.LoadMapping();

        RecipeStorage = new RecipeStorage();
        // An explicit integer seed is used as is. A seed phrase is hashed to a seed, which ties
        // terrain to the Seed string saved with the world.
        TerrainGenerator = new TerrainGenerator2(WorldSettings.SeedExact ?? Hashing.HashToSeed(WorldSettings.Seed));
        NotificationManager = new NotificationManager();

    }

    /// <summary>
    /// Creates the world folder before opening the chunk and world databases inside it.
    /// Directory.CreateDirectory does nothing if the folder already exists.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterSelectedWorld, "create_savemanager")]
    private static void CreateSaveManager()
    {
        Directory.CreateDirectory("gamedata/savegames/" + WorldName);
        SaveManager = new Saving.SaveManager();
        SaveManager.LoadChunksDatabase();
        SaveManager.LoadWorldDatabase();
    }

    /// <summary>
    /// Despite its name, this starts loading the save index and startup chunks. It waits on the
    /// listed callbacks so block entities, colonies, jobs and growables are registered first.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "start_load_startup_chunks", -1000f)]
    [ModLoader.ModCallbackDependsOn("blockentitycallback.autoloaders")]
    [ModLoader.ModCallbackDependsOn("chunk_dedupe_initializer")]
    [ModLoader.ModCallbackDependsOn("welremex.server.endloadcolonies")]
    [ModLoader.ModCallbackDependsOn("welremex.blocknpcs.registerjobs")]
    [ModLoader.ModCallbackDependsOn("creategrowabledefinitions")]
    [ModLoader.ModDocumentation("Starts loading startup chunks")]
    private static void CreateBlockEntityTracker()
    {
        SaveManager.StartLoadingIndex();
    }

    /// <summary>
    /// Depends on the starting callback, so FinishLoadingIndex never runs before StartLoadingIndex.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "wait_complete_startup_chunks", 1000f)]
    [ModLoader.ModCallbackDependsOn("start_load_startup_chunks")]
    [ModLoader.ModDocumentation("Waits for the savemanager to complete loading its index & the startup chunks")]
    private static void WaitForCompletedStartupChunks()
    {
        SaveManager.FinishLoadingIndex();
        ChunkQueue.MarkInitialLoadStarting();

        Log.Write("All startup chunks loaded");
    }

    /// <summary>
    /// BlockEntityCallbacks is created in create_servermanager_trackers, hence the dependency.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "blockentitycallback.autoloaders")]
    [ModLoader.ModCallbackDependsOn("create_servermanager_trackers")]
    [ModLoader.ModDocumentation("Calls BlockEntityCallbacks.SearchAssembliesForAutoLoaders - instantiating classes with the IBlockEntityAutoLoaderBase type interfaces")]
    private static void AutoLoadBlockEntities()
    {
        BlockEntityCallbacks.SearchAssembliesForAutoLoaders();
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.loadresearchables")]
    [ModLoader.ModCallbackDependsOn("welremex.server.loadnpctypes")]
    [ModLoader.ModCallbackDependsOn("create_servermanager_trackers")]
    [ModLoader.ModCallbackDependsOn("welremex.server.recipeload")]
    [ModLoader.ModDocumentation("Load & resolve researchable configs")]
    private static void LoadResearchables()
    {
        ScienceManager.Load();
    }

    /// <summary>
    /// The calls run in this order: global job config, colonies, NPCs, then area jobs.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.endloadcolonies")]
    [ModLoader.ModCallbackDependsOn("welremex.server.loadnpctypes")]
    [ModLoader.ModCallbackDependsOn("areajobs.insertattributed")]
    [ModLoader.ModCallbackDependsOn("create_servermanager_trackers")]
    [ModLoader.ModCallbackDependsOn("welremex.server.recipeload")]
    [ModLoader.ModCallbackDependsOn("welremex.server.loadresearchables")]
    [ModLoader.ModCallbackDependsOn("welremex.server.endloadplayers")]
    [ModLoader.ModCallbackDependsOn("createareajobdefinitions")]
    private static void LoadColonies()
    {
        JobConfigManager.LoadGlobal();
        ColonyTracker.Load();
        NPCTracker.Load();
        AreaJobTracker.LoadAreaJobs();
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.savecolonies")]
    [ModLoader.ModDocumentation("Start saving colony data")]
    private static void SaveColonies()
    {
        // Only this save is null-conditional. The NPC, monster and area job saves call their
        // targets directly.
        ColonyTracker?.Save();
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.savenpcs")]
    private static void SaveNPCs()
    {
        NPCTracker.Save();
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.savemonsters")]
    private static void SaveMonsters()
    {
        SaveManager.WorldDataBase.SaveMonsters();
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.saveareajobs")]
    private static void SaveAreaJobs()
    {
        AreaJobTracker.Save();
    }

    // singletons like TimeCycle or Effects.
    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.savemiscworld")]
    private static void SaveMiscWorld()
    {
        // Skips the save when there is no SaveManager or database. Otherwise every OnSaveWorldMisc
        // callback writes into one shared object, which is stored under "misc".
        if (SaveManager?.WorldDataBase == null)
            return;
        
        JObject miscObject = new JObject();
        ModLoader.Callbacks.OnSaveWorldMisc.Invoke(miscObject);
        SaveManager.WorldDataBase.SetWorldKeyValue("misc", miscObject);
    }

    /// <summary>
    /// Declared to run before start_load_startup_chunks and after colonies load, so misc world data
    /// is restored before startup chunks begin loading. It does nothing unless "misc" is stored as
    /// an object.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.completeloadmiscworld")]
    [ModLoader.ModCallbackDependsOn("welremex.server.endloadcolonies")]
    [ModLoader.ModCallbackProvidesFor("start_load_startup_chunks")]
    private static void CompleteLoadMiscWorld()
    {
        if (SaveManager.WorldDataBase.TryGetWorldKeyValue("misc", out JToken token))
        {
            if (token is JObject miscObject)
            {
                ModLoader.Callbacks.OnLoadWorldMisc.Invoke(miscObject);
            }
        }
    }
}
