/*
 * Runs the server side of networking. SetType picks a transport for the chosen network type, hooks
 * Close to application quit and fires the AfterNetworkSetup mod callback. On each update, the
 * nested Callbacks class calls ReceiveMessages, which drains incoming messages and routes each by
 * its ServerMessageType to the game system that handles it. At update end it calls FinishFrame,
 * which flushes batched NPC updates, lets the transport update and disconnects players who have
 * been silent too long. Network and NetworkType are static state shared by all of these paths, and
 * the Send overloads all funnel into one method that forwards bytes to the transport.
 */
using Chatting;
using static ModLoader;
using ModLoaderInterfaces;
using Monsters;
using NetworkUI;
using Networking;
using Newtonsoft.Json.Linq;
using NPC;
using Welremex;
using Welremex.Collections;
using Shared;
using Shared.Networking;
using Shared.Options;
using Statistics;
using System;
using System.Collections.Generic;
using UnityEngine;
using Jobs;
using Application = Welremex.Application;
using Math = Welremex.Math;
using Time = Welremex.Time;
using Vector3Int = Welremex.Vector3Int;


[ModLoader.ModManager]
public static class NetworkWrapper
{
    /// <summary>
    /// The active transport. It is null before SetType and after Close; ReceiveMessages,
    /// FinishFrame and the core Send method skip their work while it is null.
    /// </summary>
    public static INetwork Network { get; private set; }
    public static bool IsSinglePlayer { get => NetworkType == EServerNetworkType.Singleplayer; }


    /// <summary>
    /// SetType must have run first, because Network is used here without a null check.
    /// </summary>
    public static void InvokePlayerDisconnect(Players.PlayerID id)
    {
        Network.Disconnect(id);
    }

    public static EServerNetworkType NetworkType { get; private set; }

    /// <summary>
    /// The three Steam values share one NetworkSteam that is given the type. Any other unlisted
    /// value throws, but NetworkType has already been assigned by then while Network keeps its
    /// previous value.
    /// </summary>
    public static void SetType(EServerNetworkType type)
    {
        Log.Write("Starting networking type {0}", type);
        NetworkType = type;
        switch (type)
        {
            case EServerNetworkType.SteamOnline:
            case EServerNetworkType.SteamNonPublic:
            case EServerNetworkType.SteamListen:
                Network = new NetworkSteam(type);
                break;
            case EServerNetworkType.LocalHost:
                Network = new NetworkLocal();
                break;
            case EServerNetworkType.Singleplayer:
                Network = new NetworkSinglePlayer();
                break;
            default:
                throw new ArgumentException("", "type");
        }
        // Close is hooked to application quit here with priority 100. Because Close checks for
        // null, running it again after the network is gone does nothing.
        Welremex.Application.OnQuit(100, Close, "Closing network");

        // Mods are notified only after Network and NetworkType are both set, so they can query
        // them from this callback.
        ModLoader.Callbacks.AfterNetworkSetup.Invoke();
        Log.Write("Mod: AfterNetworkSetup");
    }


    /// <summary>
    /// Clearing the reference after closing turns later ReceiveMessages, FinishFrame and Send calls
    /// into no-ops, and it makes a second Close call harmless.
    /// </summary>
    public static void Close()
    {
        if (Network != null)
        {
            Network.Close();
            Network = null;
        }
    }

    /// <summary>
    /// Caches projectile damage and hit force per item type index, filled lazily by
    /// HandleProjectileHit. Items without weapon data are cached too, as zero entries, so their
    /// lookup is not repeated.
    /// </summary>
    static readonly Dictionary<ushort, WeaponData> WeaponDamages = new Dictionary<ushort, WeaponData>();
    struct WeaponData
    {
        public float Damage;
        public float HitForce;
    }

    /// <summary>
    /// Reads the message type first. RCON packets in singleplayer or localhost mode go to
    /// RCONHandler with the local client and stop here. RCON packets under a Steam transport fall
    /// through to the typed dispatcher, which has no case for them, so they are logged as unknown.
    /// </summary>
    public static void ProcessMessage(Players.Player player, ByteReader reader)
    {
        ServerMessageType serverMessageType = reader.ReadServerMessageType();

        if (serverMessageType == ServerMessageType.RCONPacket)
        {
            if (NetworkType == EServerNetworkType.Singleplayer)
            {
                // The cast holds because SetType creates a NetworkSinglePlayer for exactly this
                // type; the same reasoning applies to NetworkLocal below.
                RCONHandler.ProcessIncoming(reader, ((NetworkSinglePlayer)Network).Client);
                return;
            }
            if (NetworkType == EServerNetworkType.LocalHost)
            {
                RCONHandler.ProcessIncoming(reader, ((NetworkLocal)Network).Client);
                return;
            }
        }

        ProcessMessage(serverMessageType, player, reader);
    }

    public static void ProcessMessage(ServerMessageType type, Players.Player sender, ByteReader data)
    {
        // Every message refreshes this timestamp, including BufferFlush and unknown types.
        // FinishFrame compares against it to decide timeouts.
        sender.LastNetworkActivity = Time.SecondsSinceStartDoubleThisFrame;
        switch (type)
        {
            case ServerMessageType.ReceiveHeartBeat:
                TimeCycle.SendHeartBeat(sender, data.ReadF64());
                break;

            case ServerMessageType.RequestChunks:
                ServerManager.ChunkQueue?.QueuePlayerNetworkRequest(sender, data);
                break;

            // A quit request is honoured only in singleplayer and is ignored otherwise; remote
            // players leave through ClientDisconnect instead.
            case ServerMessageType.QuitServer:
                if (NetworkType == EServerNetworkType.Singleplayer)
                {
                    Log.WriteWarning("Quitting because we received a QuitServer package");
                    Application.QueueKill();
                }
                break;

            // The player is marked connected before any world data goes out. The active colony is
            // recalculated after the colonies are sent and before the recipe and stockpile sends
            // read ActiveColonyGroup. With no active group, the recipe update is skipped and the
            // stockpile send receives null. The late connect callback runs last, so mods see a
            // fully set-up player.
            case ServerMessageType.RequestWorld:
                sender.ConnectionState = Players.EConnectionState.Connected;
                World.SendData(sender, data);
                Players.SendNames(sender);
                sender.SendColonies();
                sender.RecalculateActiveColony();
                sender.ActiveColonyGroup?.RecipeData.SendUpdate();
                sender.SendStockpileInventory(sender.ActiveColonyGroup?.Stockpile);
                Players.SetPauseStateDirty();
                ModLoader.Callbacks.OnPlayerConnectedLate.Invoke(sender);
                break;

            case ServerMessageType.ReceiveClientCommand:
                ServerManager.ClientCommands.Process(data, sender);
                break;

            case ServerMessageType.ChangeBlock:
                ServerManager.TryChangeBlockFromClient(data, sender);
                break;

            case ServerMessageType.UpdatePlayerPosition:
                sender.UpdatePosition(data);
                break;

            case ServerMessageType.SelectionMade:
                ProcessSelection(data, sender);
                break;

            case ServerMessageType.ClientDisconnect:
                Log.Write("Disconnecting " + sender.Name + "; client wishes so");
                ServerManager.Disconnect(sender);
                break;

            case ServerMessageType.Chat:
                Chat.Receive(sender, data);
                break;

            // The name is stored before the broadcast so the packet carries the new value. The
            // packet goes to every player except the sender.
            case ServerMessageType.SetName:
                Players.SetName(sender, data);
                using (ByteBuilder packet = ByteBuilder.Get())
                {
                    packet.Write(ClientMessageType.SetNetworkedName);
                    packet.WriteVariable(sender.ID.ID.ID);
                    packet.Write(sender.Name);
                    Players.SendToAllBut(packet, sender);
                }
                break;

            case ServerMessageType.TakePlayerDamage:
                // The amount reported by the client is applied as fall damage, with the player
                // recorded as its own source.
                Players.TakeHit(sender, data.ReadF32(), sender, OnHitData.EHitSourceType.FallDamage);
                break;

            case ServerMessageType.OnPlayerDeath:
                ModLoader.Callbacks.OnPlayerDeath.Invoke(sender);
                break;

            case ServerMessageType.OnPlayerDeathReset:
                ModLoader.Callbacks.OnPlayerRespawn.Invoke(sender);
                break;

            case ServerMessageType.LimitsAction:
                ServerManager.JobConfigManager.ProcessAction(sender, sender.ActiveColonyGroup, data);
                break;

            case ServerMessageType.SetSelectedResearch:
                sender.ActiveColonyGroup?.ScienceData.OnClientClick(data);
                break;

            // The loading tables are sent in a fixed order through the same Send path, and
            // LoadingFinalized is queued after all of them.
            case ServerMessageType.RequestLoadingData:
                ServerManager.FileTable.SendTable(sender);
                ItemTypesServer.WriteTo(sender);
                AudioManager.SendTable(sender);
                ServerManager.ScienceManager.SendResearchPacket(sender);
                ServerManager.RecipeStorage.SendRecipesAndLimits(sender);
                
                Send(NPCType.GetServerPacket(), sender);

                using (ByteBuilder packet = ByteBuilder.Get())
                {
                    packet.Write(ClientMessageType.LoadingFinalized);
                    Send(packet, sender);
                }
                break;

            case ServerMessageType.ClientFileTableDifference:
                ServerManager.FileTable.StartSendingDifference(sender, data);
                break;

            case ServerMessageType.RequestLocale:
                Localization.LocaleRequest(sender, data);
                break;

            case ServerMessageType.PlayerClicked:
                {
                    // The click data comes from a pool and goes back to it right after the
                    // callback, so handlers must not keep a reference to it once they return.
                    PlayerClickedData playerClickedData = PlayerClickedData.PoolGet(data);
                    ModLoader.Callbacks.OnPlayerClicked.Invoke(sender, playerClickedData);
                    PlayerClickedData.PoolReturn(playerClickedData);
                }
                break;

            case ServerMessageType.ProjectileHit:
                HandleProjectileHit(sender, data);
                break;

            case ServerMessageType.ReceiveChangedNetworkUIStorage:
                ProcessChangedNetworkUIStorage(data, sender);
                break;

            case ServerMessageType.PlayerItemAction:
                new ItemManagementAction(data).Process(sender);
                break;

            case ServerMessageType.RequestNetworkUI:
                NetworkMenuManager.RequestNetworkUI(data, sender);
                break;

            case ServerMessageType.SetNetworkUI:
                NetworkMenuManager.RequestTooltip(data, sender);
                break;

            case ServerMessageType.PlayerNetworkUIAction:
                NetworkMenuManager.ReceivePlayerNetworkUIAction(data, sender);
                break;

            case ServerMessageType.SelectedTypePopup:
                // A ushort is read before the JSON payload. A payload that is not a JSON object
                // reaches the callback as null because of the as cast.
                ModLoader.Callbacks.OnPlayerSelectedTypePopup.Invoke(sender, data.ReadU16(), JSONHelper.DeserializeToToken(data) as JObject);
                break;

            case ServerMessageType.SelectedTypePopupCancel:
                ModLoader.Callbacks.OnPlayerSelectedTypePopupCancel.Invoke(sender, JSONHelper.DeserializeToToken(data) as JObject);
                break;

            case ServerMessageType.RequestStatistics:
                StatisticsManager.ProcessRequest(sender, data);
                break;

            case ServerMessageType.RequestServerTickFull:
                ServerTime.SendFullData(sender);
                break;

            case ServerMessageType.SetPauseRequest:
                // Only the per-player request is stored here. Marking the pause state dirty leaves
                // the combined decision to the Players code.
                sender.PauseRequestState = data.ReadBool();
                Players.SetPauseStateDirty();
                break;

            case ServerMessageType.NotificationAction:
                ServerManager.NotificationManager.OnAction(sender, data);
                break;

            case ServerMessageType.MakePointRecipe:
                sender.ActiveColonyGroup?.ProcessPointRecipe(sender, data);
                break;

            case ServerMessageType.RequestToolshopData:
                sender.ActiveColonyGroup?.ProcessRequestToolMinimums(sender, data);
                break;

            case ServerMessageType.OnInventorySelectionChanged:
                Inventory.ProcessInventorySelectionChanged(sender, data);
                break;

            case ServerMessageType.RequestNPCName:
                ProcessRequestNPCName(sender, data);
                break;

            // This message carries nothing to handle; its only effect is the activity refresh
            // above.
            case ServerMessageType.BufferFlush:
                break;

            default:
                // The payload of an unknown message is left unread; the caller disposes the reader
                // afterwards.
                Log.Write("Received unknown message of type (?) {0}; did nothing", type);
                break;

        }
    }

    /// <summary>
    /// Reads the storage id string and then a JSON payload. If the payload is not an object, the
    /// callback receives null storage inside its tuple.
    /// </summary>
    static void ProcessChangedNetworkUIStorage(ByteReader data, Players.Player player)
    {
        string id = data.ReadString();
        JObject storage = JSONHelper.DeserializeToToken(data) as JObject;

        ModLoader.Callbacks.OnPlayerChangedNetworkUIStorage.Invoke((player, storage, id));
    }

    /// <summary>
    /// A reply is sent only when the NPC exists; unknown ids get no answer at all.
    /// </summary>
    static void ProcessRequestNPCName(Players.Player player, ByteReader data)
    {
        var id = new NPCID(data.ReadVariableInt());
        if (NPCTracker.TryGetNPC(id, out var npc))
            using (var msg = ByteBuilder.Get())
            {
                msg.Write(ClientMessageType.ReceiveNPCName);
                msg.WriteVariable(id.id);
                msg.Write(npc.Name);
                Send(msg, player);
            }
    }

    /// <summary>
    /// The selection type is read as a ushort. GetColony reads a flag and an optional colony id
    /// from the stream, so it must be called exactly where the client wrote those fields, which is
    /// after the min and max corners. If the flag is false or the id is unknown, it falls back to
    /// the player's active colony, which may be null.
    /// </summary>
    static void ProcessSelection(ByteReader data, Players.Player player)
    {
        Colony GetColony()
        {
            if (data.ReadBool())
            {
                var colonyid = new ColonyID(data.ReadVariableInt());
                if (ServerManager.ColonyTracker.TryGet(colonyid, out var colony))
                    return colony;
            }
            return player.ActiveColony;
        }

        SelectionType selectionType = (SelectionType)data.ReadU16();
        switch (selectionType)
        {
            case SelectionType.MakeArea:
                string jobname = data.ReadString();
                Vector3Int min = data.ReadVector3Int();
                Vector3Int max = data.ReadVector3Int();
                var colony = GetColony();

                AreaJobTracker.CreateNewAreaJob(jobname, colony, min, max);
                break;
            case SelectionType.MakeAreaWithSubArgument:
                string jobname2 = data.ReadString();
                JObject arg = JSONHelper.DeserializeToToken(data) as JObject;
                Vector3Int min2 = data.ReadVector3Int();
                Vector3Int max2 = data.ReadVector3Int();
                var colony2 = GetColony();

                // When the client gave no shape, the player's current construction menu shape is
                // stored as an int before the selected types are added to the same argument
                // object.
                if (!arg.ContainsKey("shape"))
                    arg["shape"] = (int)Jobs.CommandToolManager.ConstructionMenuHelper.GetShape(player);
                Jobs.CommandToolManager.ConstructionMenuHelper.AddSelectedTypes(player, arg);

                AreaJobTracker.CreateNewAreaJob(jobname2, arg, colony2, min2, max2);
                break;
            // The variable-length int read here identifies the job request for TryRemoveJobRequest
            // to remove.
            case SelectionType.AreaDeletion:
                AreaJobTracker.TryRemoveJobRequest(player, data.ReadVariableInt());
                break;
        }

        // Area job data is resent after every selection message, including type values that
        // matched no case. It goes to the whole active colony when there is one, otherwise just to
        // the player.
        if (player.ActiveColony != null)
            AreaJobTracker.SendData(player.ActiveColony);
        else
            AreaJobTracker.SendData(player);
    }

    //put the message in the message queue to be sent
    public static void Send(byte[] data, Players.Player player)
    {
        // Sends the whole array, with bypassMeta off.
        Send(data, data.Length, player, false);
    }

    //put the message in the message queue to be sent
    public static void Send(byte[] data, int dataLength, Players.Player player, bool bypassMeta)
    {
        // Every overload ends up here. Data is dropped without a log when there is no transport or
        // the player has no connection.
        if (Network != null && player.HasConnection)
        {
            Network.Send(data, dataLength, player, bypassMeta);
        }
    }

    public static void Send(ByteBuilder data, Players.Player player)
    {
        // Only the first Length bytes of the builder's Array are passed on.
        Send(data.Array, data.Length, player, false);
    }


    public static void Send(byte[] data, Players.PlayerID owner)
    {
        Send(data, data.Length, Players.GetPlayer(owner), false);
    }

    public static void Send(ByteBuilder data, Players.PlayerID owner)
    {
        Players.Player player = Players.GetPlayer(owner);

        Send(data.Array, data.Length, player, false);
    }

    /// <summary>
    /// The short id is resolved first; if no player object matches, a warning is logged and nothing
    /// is sent.
    /// </summary>
    public static void Send(byte[] data, Players.PlayerIDShort owner)
    {
        Players.Player player;
        if(Players.TryGetPlayer(owner, out player))
        {
            Send(data, data.Length, player, false);
            return;
        }

        Log.WriteWarning("Trying to send data to playerIDShort but no player obj exists");
    }

    public static void Send(ByteBuilder data, Players.PlayerIDShort owner)
    {
        Players.Player player;

        if (Players.TryGetPlayer(owner, out player))
        {
            Send(data.Array, data.Length, player, false);
            return;
        }

        Log.WriteWarning("Trying to send data to playerIDShort but no player obj exists");
    }

    //Reads all messages
    public static void ReceiveMessages()
    {
        // Returning early while the transport is null also keeps the loop below from dereferencing
        // it.
        if (Network == null)
            return;

        EMessageResult result;
        Players.Player connection;
        ByteBuilder messageBytes;
        while (true)
        {
            result = Network.TryGetMessage(out connection, out messageBytes);
            if (result != EMessageResult.Message)
            {
                // A NoMessageMoreLeft result goes back to polling instead of ending the loop; only
                // results other than Message and NoMessageMoreLeft stop it.
                if (result == EMessageResult.NoMessageMoreLeft)
                    continue;
                break;
            }

            // A failure in one message is logged so the remaining messages in this call are still
            // processed. The finally block disposes the message buffer whether or not processing
            // threw.
            try
            {
                using (ByteReader reader = ByteReader.Get(messageBytes.Array, 0, messageBytes.Length))
                {
                    ProcessMessage(connection, reader);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e);
            }
            finally
            {
                messageBytes.Dispose();
            }
        }
    }


    /// <summary>
    /// A non-readonly static struct field, so calls such as NPCUpdates.Flush() act on the field
    /// itself rather than on a copy.
    /// </summary>
    public static NPCUpdateStreamManager NPCUpdates = NPCUpdateStreamManager.New();

    /// <summary>
    /// The batched NPC streams are flushed before the transport's OnUpdate runs, and the timeout
    /// check follows both.
    /// </summary>
    public static void FinishFrame()
    {
        if (Network == null)
            return;

        NPCUpdates.Flush();
        Network.OnUpdate();

        //check for timeouts
        double timeoutTime = ServerManager.HostingSettings.NetworkTimeoutSeconds;
        // Non-Steam transports ignore the hosting setting and use a fixed 60 seconds.
        if (!(Network is NetworkSteam))
            timeoutTime = 60;

        var cache = Players.ConnectedPlayers;
        // When the last frame took at least ResetTimeoutAtFrameTime seconds, every connected
        // player's activity is reset to now instead of checked, so one long frame cannot time
        // everyone out. For example, with a threshold of 2 and a 5-second frame, all timers
        // restart.
        bool resetNetworkTimer = Time.SecondsLastFrame >= ServerManager.HostingSettings.ResetTimeoutAtFrameTime;
        for (int i = 0; i < cache.Count; i++)
        {
            Players.Player c = cache[i];
            if (resetNetworkTimer)
                c.LastNetworkActivity = Time.SecondsSinceStartDoubleThisFrame;
            else
            {
                //use this instead of seconds since last network frame, because the network frame contains the meta messages output during the slow frame
                double timeSinceLastNetworkActivity = Time.SecondsSinceStartDoubleThisFrame - c.LastNetworkActivity;
                // Example: timeout 60, last activity at 100.0 s and now 161.5 s gives 61.5, which
                // exceeds 60, so the player is disconnected; exactly 60.0 would not be.
                if (timeSinceLastNetworkActivity > timeoutTime)
                {
                    Log.Write($"Disconnecting {c.Name} with timeout - last activity {timeSinceLastNetworkActivity} seconds ago");
                    ServerManager.Disconnect(c);
                }
            }
        }
    }
    /// <summary>
    /// Reads the item index and looks up, or builds and caches, its damage and hit force from the
    /// item's client_weapon behaviour; missing keys stay 0. The next field selects the target: 0 is
    /// an NPC, 1 reads a vector and discards it, and 2 is a player. Any other value reads nothing
    /// more.
    /// </summary>
    private static void HandleProjectileHit(Players.Player player, ByteReader data)
    {
        uint itemIndex = data.ReadVariableUShort();

        if (!WeaponDamages.TryGetValue((ushort)itemIndex, out var weapondata))
        {
            weapondata = new WeaponData { Damage = 0, HitForce = 0 };
            if (ItemTypes.TryGetType((ushort)itemIndex, out ItemTypes.ItemType itemType) && itemType.HasBehaviour("client_weapon", out JObject weapon))
            {
                if (weapon.TryGetAs("damage", out float dmg))
                    weapondata.Damage = dmg;
                if (weapon.TryGetAs("hitForce", out float hitForce))
                    weapondata.HitForce = hitForce;
            }
            WeaponDamages[(ushort)itemIndex] = weapondata;
        }

        int targetIndex = data.ReadVariableInt();
        // Each signed byte is scaled by 1/127, so 127 maps to 1.0 and -127 to -1.0, while -128
        // gives about -1.008.
        Vector3 hitDirection = new Vector3Byte(data.ReadS8(), data.ReadS8(), data.ReadS8()).Vector * (1 / (float)sbyte.MaxValue);

        if (targetIndex == 0) //NPC
        {
            Vector3? ragdollForce = null;
            // A hit force of zero leaves the ragdoll force null instead of a zero vector.
            if (weapondata.HitForce != 0)
                ragdollForce = weapondata.HitForce * hitDirection;

            NPCID npcID = new NPCID(data.ReadVariableInt());
            // The id is tried as a monster first and as an NPC only if that fails; an id that
            // matches neither is ignored.
            if (MonsterTracker.TryGetMonsterByID(npcID, out var monster))
            {
                monster.OnHit(weapondata.Damage, ragdollForce, player, OnHitData.EHitSourceType.PlayerProjectile);
            }
            else if (NPCTracker.TryGetNPC(npcID, out var npc))
            {
                npc.OnHit(weapondata.Damage, ragdollForce, player, OnHitData.EHitSourceType.PlayerProjectile);
            }
        }
        else if (targetIndex == 1)
        {
            data.ReadVector3Single();
        }
        else if (targetIndex == 2)
        {
            int targetPlayerID = data.ReadVariableInt();
            // The target must exist and be connection-ready. Damage is credited to the shooter,
            // not to the target.
            if (Players.TryGetPlayer(new Players.PlayerIDShort(targetPlayerID), out var target) && target.IsConnectionReady)
            {
                Players.TakeHit(target, weapondata.Damage, player, OnHitData.EHitSourceType.PlayerProjectile);
            }
        }
    }


    /// <summary>
    /// Connects the wrapper to the mod callback system: OnUpdate reads incoming messages and
    /// OnUpdateEnd finishes the frame, each registered under the id and priority given in its
    /// attribute.
    /// </summary>
    public class Callbacks : IOnUpdate, IModCallbackConsumer, IOnUpdateEnd
    {
        [ModCallback("networkwrapper.receivemessages", -999)]
        public void OnUpdate()
        {
            NetworkWrapper.ReceiveMessages();
        }
        [ModCallback("networkwrapper.finishframe", 500)]
        public void OnUpdateEnd()
        {
            NetworkWrapper.FinishFrame();
        }
    }

    /// <summary>
    /// Batches NPC updates with at most one write stream per player, matched by reference. Each
    /// Send method skips players that are not connection-ready or are out of range, then appends to
    /// that player's stream or creates one. Flush writes the streams out.
    /// </summary>
    public struct NPCUpdateStreamManager
    {
        public const int UPDATE_SEND_RADIUS_BASE = 140;
        public const int REMOVAL_RADIUS_EXTRA = 32;

        /// <summary>
        /// Position updates use the base radius capped by draw distance, while ragdoll and removal
        /// add 32 more. For example, a draw distance of 100 gives 100 for positions and 132 for
        /// removals; a draw distance of 200 gives 140 and 172.
        /// </summary>
        public const int UPDATE_SEND_RADIUS = UPDATE_SEND_RADIUS_BASE;
        public const int REMOVAL_RADIUS = UPDATE_SEND_RADIUS_BASE + REMOVAL_RADIUS_EXTRA;

        StructList<NPCUpdateWriteStream> streams;

        public void Flush()
        {
            // Iterating backwards keeps RemoveAt from shifting entries that have not been visited
            // yet. A stream whose FlushIfNotEmpty returns false is dropped.
            for (int i = streams.Count - 1; i >= 0; --i)
                if (!streams.GetAt(i).FlushIfNotEmpty())
                    streams.RemoveAt(i);
        }

        public void SendRagdoll(NPCID id, Vector3Int proximityCenter, Vector3? ragdollForce)
        {
            var cache = Players.ConnectedPlayers;
            for (int i = 0; i < cache.Count; ++i)
            {
                var player = cache[i];
                if (!player.IsConnectionReady)
                    continue;

                int dist = Math.Min(UPDATE_SEND_RADIUS, player.DrawDistance) + REMOVAL_RADIUS_EXTRA;
                // MaxPartAbs is the largest absolute axis difference, so the range is a cube. A
                // player at (10,0,10) with the centre at (150,0,0) differs by 140 on x, which
                // passes a limit of 172.
                if ((player.VoxelPosition - proximityCenter).MaxPartAbs > dist)
                    continue;

                bool queued = false;
                // A linear search finds the player's existing stream; a new stream is created only
                // when none matches.
                for (int k = 0; k < streams.Count; ++k)
                    if (ReferenceEquals(streams.GetAt(k).target, player))
                    {
                        streams.GetAt(k).QueueNPCRagdoll(id, ragdollForce);
                        queued = true;
                        break;
                    }

                if (queued)
                    continue;

                var stream = new NPCUpdateWriteStream(player);
                stream.QueueNPCRagdoll(id, ragdollForce);
                streams.Add(stream);
            }
        }

        public void SendRemoval(NPCID id, Vector3Int proximityCenter)
        {
            var cache = Players.ConnectedPlayers;
            for (int i = 0; i < cache.Count; ++i)
            {
                var player = cache[i];
                if (!player.IsConnectionReady)
                    continue;

                int dist = Math.Min(UPDATE_SEND_RADIUS, player.DrawDistance) + REMOVAL_RADIUS_EXTRA;
                if ((player.VoxelPosition - proximityCenter).MaxPartAbs > dist)
                    continue;

                bool queued = false;
                for (int k = 0; k < streams.Count; ++k)
                    if (ReferenceEquals(streams.GetAt(k).target, player))
                    {
                        streams.GetAt(k).QueueNPCRemoval(id);
                        queued = true;
                        break;
                    }

                if (queued)
                    continue;

                var stream = new NPCUpdateWriteStream(player);
                stream.QueueNPCRemoval(id);
                streams.Add(stream);
            }
        }

        public void SendBasic(NPCType type, NPCID id, NPCSpeed speed, Vector3Int position, Vector2 normalizedDirectionXZ)
        {
            var cache = Players.ConnectedPlayers;
            for (int i = 0; i < cache.Count; ++i)
            {
                var player = cache[i];
                if (!player.IsConnectionReady)
                    continue;

                // Position updates get no extra margin, unlike ragdoll and removal.
                int dist = Math.Min(UPDATE_SEND_RADIUS, player.DrawDistance);
                if ((player.VoxelPosition - position).MaxPartAbs > dist)
                    continue;

                bool queued = false;
                for (int k = 0; k < streams.Count; ++k)
                    if (ReferenceEquals(streams.GetAt(k).target, player))
                    {
                        streams.GetAt(k).QueueNPCPositionBasic(type, id, speed, position, normalizedDirectionXZ);
                        queued = true;
                        break;
                    }

                if (queued)
                    continue;

                var stream = new NPCUpdateWriteStream(player);
                stream.QueueNPCPositionBasic(type, id, speed, position, normalizedDirectionXZ);
                streams.Add(stream);
            }
        }

        public void SendFull(NPCType type, NPCID id, NPCSpeed speed, Vector3 positionVector, Quaternion rotation)
        {
            var cache = Players.ConnectedPlayers;
            // The range check uses the integer-converted position, but the exact float position
            // and rotation are what get queued.
            Vector3Int positionInt = new Vector3Int(positionVector);
            for (int i = 0; i < cache.Count; ++i)
            {
                var player = cache[i];
                if (!player.IsConnectionReady)
                    continue;

                int dist = Math.Min(UPDATE_SEND_RADIUS, player.DrawDistance);
                if ((player.VoxelPosition - positionInt).MaxPartAbs > dist)
                    continue;

                bool queued = false;
                for (int k = 0; k < streams.Count; ++k)
                    if (ReferenceEquals(streams.GetAt(k).target, player))
                    {
                        streams.GetAt(k).QueueNPCPositionFull(type, id, speed, positionVector, rotation);
                        queued = true;
                        break;
                    }

                if (queued)
                    continue;

                var stream = new NPCUpdateWriteStream(player);
                stream.QueueNPCPositionFull(type, id, speed, positionVector, rotation);
                streams.Add(stream);
            }
        }

        /// <summary>
        /// New is the only place shown where the stream list is created, with an initial capacity
        /// of 10.
        /// </summary>
        public static NPCUpdateStreamManager New()
        {
            return new NPCUpdateStreamManager()
            {
                streams = new StructList<NPCUpdateWriteStream>(10),
            };
        }
    }
}
