/*
 * Runs the server side of a game connection layer over Steam networking sockets and plain TCP, and
 * can also open router port mappings through UPnP/NAT-PMP. The constructor reads server settings
 * to start listeners and register connection-status callbacks; for listen servers it also attaches
 * a loopback TCP connection. Every connection becomes a PlayerConnectionState in one shared list.
 * OnUpdate accepts TCP clients and pumps queued sends, while TryGetMessage polls each state in
 * turn and routes pre-authentication packets through a handshake that advances from None, through
 * an optional ExpectingPassword, to ExpectingTicket and finally Authenticated. Outgoing game data
 * flows through Send, the meta-message tracker and SendMessage, and Steam connections hold back
 * packets that would overflow their send buffer until room frees up.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Welremex;
using Welremex.Networking;
using Steamworks;
using Mono.Nat;
using System.Buffers;
using Welremex.Collections;
using System.Linq;
using Assets.colonyshared.SteamWrapped;
using Unity.Collections.LowLevel.Unsafe;

namespace Networking
{
    public class NetworkSteam : INetwork
    {
        /// <summary>
        /// Exposes the live list itself, not a copy, so callers see the additions and removals made
        /// by the handshake and disconnect paths.
        /// </summary>
        public List<PlayerConnectionState> ConnectionStates{ get{ return connectionStates; } }
        /// <summary>
        /// Batches outgoing data per player; it is built with SendMessage as its delivery method,
        /// and Send flushes it for a player before falling back to a direct send.
        /// </summary>
        MetaMessageTracker metaMessages;
        /// <summary>
        /// Fixed at construction. It decides whether the ticket step needs a real auth ticket
        /// (SteamOnline) or the -1 marker, and whether ConnectionMade carries the public IP.
        /// </summary>
        Shared.Options.EServerNetworkType networkType;

        /// <summary>
        /// Holds every router mapping currently owned, shared by all instances and touched from
        /// background tasks and quit handlers, so each access locks on the list itself. Entries are
        /// added after creation, swapped on refresh and deleted on quit.
        /// </summary>
        private static readonly List<(INatDevice device, Mapping mapping)> ExistingMappings = new List<(INatDevice, Mapping)>();

        /// <summary>
        /// Created only when LAN discovery requests are enabled; Close disposes it and sets it back
        /// to null.
        /// </summary>
        NetworkSteamDiscovery netDiscovery;

        List<PlayerConnectionState> connectionStates;

        /// <summary>
        /// Null when TCP direct connections are disabled or the listener failed to start; OnUpdate
        /// and Close both check for null.
        /// </summary>
        TcpListener connectionListener;
        HSteamListenSocket steamListenSocketP2P;
        HSteamListenSocket steamListenSocketDirect;

        /// <summary>
        /// Used as both the minimum and the maximum send rate, which pins each Steam connection at
        /// 524288 bytes per second.
        /// </summary>
        const int SEND_BYTES_PER_SEC = 512 * 1024;
        /// <summary>
        /// Send buffer size given to Steam, and also the budget SteamConnectionWrapper uses to
        /// decide how much more it may hand over, minus a 32768 byte margin.
        /// </summary>
        const int SEND_BYTES_BUFFER = 512 * 1024;

        /// <summary>
        /// Built once by SetupConfig and passed to both listen sockets, so connections they accept
        /// start with these values.
        /// </summary>
        SteamNetworkingConfigValue_t[] Configs;

        /// <summary>
        /// Kept in a field so the delegate stays referenced while native code holds it as the debug
        /// output callback.
        /// </summary>
        FSteamNetworkingSocketsDebugOutput debugMethod;

        /// <summary>
        /// Builds three Int32 settings: equal minimum and maximum send rates, so the rate is fixed
        /// rather than adapting, and the send buffer size. It must run before either listen socket
        /// is created, because both read Configs.
        /// </summary>
        private void SetupConfig()
        {
            List<SteamNetworkingConfigValue_t> configs = new List<SteamNetworkingConfigValue_t>();

            var configMax = new SteamNetworkingConfigValue_t();
            configMax.m_eValue = ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax;
            configMax.m_eDataType = ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32;
            configMax.m_val.m_int32 = SEND_BYTES_PER_SEC;
            configs.Add(configMax);

            var configMin = new SteamNetworkingConfigValue_t();
            configMin.m_eValue = ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin;
            configMin.m_eDataType = ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32;
            configMin.m_val.m_int32 = SEND_BYTES_PER_SEC;
            configs.Add(configMin);

            var configSendBuffer = new SteamNetworkingConfigValue_t();
            configSendBuffer.m_eValue = ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendBufferSize;
            configSendBuffer.m_eDataType = ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32;
            configSendBuffer.m_val.m_int32 = SEND_BYTES_BUFFER;
            configs.Add(configSendBuffer);

            Configs = configs.ToArray();
        }

        /// <summary>
        /// Order matters here: Configs must exist before the listen sockets are created. The status
        /// callbacks are registered last, after connectionStates exists, because the Connecting
        /// case adds to that list.
        /// </summary>
        public NetworkSteam(Shared.Options.EServerNetworkType networkType)
        {
            callbacks = new(7);

            // A level of zero or below leaves Steam's debug output unhooked; any positive level is
            // cast straight to the output-type enum and passed as the verbosity.
            if (ServerManager.ServerSettings.SteamNetworkingLogLevel > 0)
            {
                int level = ServerManager.ServerSettings.SteamNetworkingLogLevel;
                debugMethod = (type, message) =>
                {
                    Log.Write($"NETWORK: {type} - {message}");
                };
                SteamGameServerNetworkingUtils.SetDebugOutputFunction((ESteamNetworkingSocketsDebugOutputType)level, debugMethod);
            }
            // Starts relay network setup up front; its progress is reported through the
            // SteamRelayNetworkStatus_t callback registered below.
            SteamGameServerNetworkingUtils.InitRelayNetworkAccess();

            SetupConfig();

            var settings = ServerManager.ServerSettings;
            if(settings.EnableUPnPForwarding)
            {
                // Port forwarding applies only to the three Steam network types listed; other
                // types skip NAT discovery even when the setting is on.
                if(networkType == Shared.Options.EServerNetworkType.SteamOnline ||
                    networkType == Shared.Options.EServerNetworkType.SteamNonPublic ||
                    networkType == Shared.Options.EServerNetworkType.SteamListen)
                {
                    Log.Write("[UPnP/PMP] Starting NAT discovery for automatic port forwarding");
                    // OnDeviceFound can run once per device that discovery finds, and each run
                    // requests its own pair of mappings.
                    NatUtility.DeviceFound += OnDeviceFound;
                    NatUtility.StartDiscovery();

                    //cancel it early if it's still going after 16 seconds
                    ThreadManager.InvokeOnMainThread(() =>
                    {
                        // The timed stop calls StopDiscovery only if a search is still running; a
                        // search that already ended needs nothing.
                        if(NatUtility.IsSearching)
                        {
                            Log.Write("[UPnP/PMP] Completed NAT discovery");
                            NatUtility.StopDiscovery();
                        }
                    }, 16f);

                    // Quit handler that stops a discovery still in progress, so the search does
                    // not continue during shutdown.
                    Welremex.Application.OnQuit(0, () =>
                    {
                        if(NatUtility.IsSearching)
                        {
                            Log.Write("[UPnP/PMP] Cancelling NAT discovery");
                            NatUtility.StopDiscovery();
                        }
                    }, "Cancel NAT discovery");

                    // Quit handler that removes every recorded mapping from its router. All
                    // deletions are started first so they run in parallel, then awaited against
                    // one shared one-second budget.
                    Welremex.Application.OnQuit(int.MaxValue - 4, () =>
                    {
                        // Held for the whole cleanup so a RefreshPort task cannot remove or add
                        // entries while the two arrays are being indexed.
                        lock(ExistingMappings)
                        {
                            Task[] toWait = new Task[ExistingMappings.Count];
                            for (int i = 0; i < ExistingMappings.Count; i++)
                            {
                                var (device, mapping) = ExistingMappings[i];
                                toWait[i] = device.DeletePortMapAsync(mapping);
                            }

                            // Calculate the remaining time after the game has deleted their existing mappings
                            var startTime = Time.MillisecondsSinceStart;
                            for (int i = 0; i < ExistingMappings.Count; i++)
                            {
                                var task = toWait[i];
                                try
                                {
                                    // Each wait gets whatever is left of 1000 ms since startTime,
                                    // clamped at 0. If the first deletion takes 700 ms, the second
                                    // may wait at most 300 ms, and later ones only check whether
                                    // they have already finished.
                                    if (!task.Wait(Welremex.Math.Max(0, 1000 - (int)(Time.MillisecondsSinceStart - startTime))))
                                    {
                                        Log.Write($"[UPnP/PMP] Timed out on cleaning up {ExistingMappings[i].mapping.Description} API {ExistingMappings[i].device.NatProtocol}");
                                    }
                                    else
                                    {
                                        Log.Write($"[UPnP/PMP] Cleaned up mapping {ExistingMappings[i].mapping.Description} API {ExistingMappings[i].device.NatProtocol}");
                                    }
                                }
                                catch (Exception)
                                {

                                }
                            }
                            // A deletion that throws is caught silently without a log line; the
                            // list is cleared whatever the outcomes were.
                            ExistingMappings.Clear();
                        }
                    }, "Undo auto port forwarding");
                }
            }
            
            if(settings.ListenLANDiscoveryRequests)
                netDiscovery = NetworkSteamDiscovery.New();
            if(settings.ListenDirectConnectionsTCP)
            {
                try
                {
                    // Listens on the game port on every local interface. A start failure, such as
                    // the port already being bound, is logged and leaves the listener null instead
                    // of stopping construction.
                    connectionListener = new TcpListener(IPAddress.Any, ServerManager.HostingSettings.ServerGamePort);
                    connectionListener.Start();
                }
                catch (Exception e)
                {
                    Welremex.Log.WriteException("Exception trying to listen for tcp connections:", e);
                    connectionListener = null;
                }
            }
            if (settings.ListenSteamRelayedConnections)
            {
                // Relayed listen socket on virtual port 0, using the shared rate and buffer
                // settings.
                steamListenSocketP2P = SteamGameServerNetworkingSockets.CreateListenSocketP2P(0, Configs.Length, Configs);
            }
            if (settings.ListenDirectConnectionsUDP)
            {
                // Only the port is set, so the direct UDP socket uses the same game port number as
                // the TCP listener.
                SteamNetworkingIPAddr address = new SteamNetworkingIPAddr();
                address.m_port = ServerManager.HostingSettings.ServerGamePort;
                steamListenSocketDirect = SteamGameServerNetworkingSockets.CreateListenSocketIP(ref address, Configs.Length, Configs);
            }

            this.networkType = networkType;
            connectionStates = new List<PlayerConnectionState>();
            // The tracker receives SendMessage as its sink, so meta data reaches players through
            // the same authenticated-only lookup as direct sends.
            metaMessages = new MetaMessageTracker(SendMessage);

            // A listen server connects to its own local client over loopback TCP, on the port
            // given in the launch arguments. It authenticates that client for RCON and adds it as
            // a connection; if connecting fails, the application is queued to exit.
            if(networkType == Shared.Options.EServerNetworkType.SteamListen)
            {
                int port = UnityWrapper.AutoLaunchArguments.SinglePlayerPort;
                (bool success, TCPWrapper wrapper) = TCPWrapper.TryConnectLoopBack(port);
                if (success)
                {
                    Log.Write($"Connected to loopback port {port}");
                    RCONHandler.Authenticate(wrapper);
                    connectionStates.Add(new PlayerConnectionState(wrapper));
                }
                else
                {
                    wrapper.Close();
                    Log.Write($"Failed to connect to loopback port {port}");
                    Welremex.Application.QueueKill();
                }
            }

            // The callback objects go into callbacks so they stay referenced for the life of this
            // instance; Steamworks.NET unregisters a callback whose object is collected.
            callbacks.Add(Callback<SteamRelayNetworkStatus_t>.CreateGameServer((info) =>
            {
                Log.Write($"Steam Relay status: {info.m_eAvail}");
            }));
            // Handles every connection-state change reported for this server's sockets; this is
            // where Steam connections enter and leave connectionStates.
            callbacks.Add(Callback<SteamNetConnectionStatusChangedCallback_t>.CreateGameServer((info) =>
            {
                switch (info.m_info.m_eState)
                {
                    case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting:
                        {
                            Log.Write($"Incoming connection from steamID {info.m_info.m_identityRemote.GetSteamID64()}");
                            // A new Steam connection is recorded with the peer's identity before
                            // it is accepted. Its state starts at None, so its first packets go
                            // through the handshake.
                            connectionStates.Add(new PlayerConnectionState(info.m_info.m_identityRemote.GetSteamID64(), info.m_hConn));
                            SteamGameServerNetworkingSockets.AcceptConnection(info.m_hConn);
                            break;
                        }
                    case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer:
                    case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_FinWait:
                    case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Linger:
                    case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally:
                    // For each closing or failed state, the player object, if there is one, is
                    // disconnected first. Then the connection state is closed and removed by Steam
                    // ID, and finally the handle itself is closed.
                    case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Dead:
                        {
                            Log.Write($"Lost/closed connection with {info.m_info.m_identityRemote.GetSteamID64()}, state: {info.m_info.m_eState}");
                            if (Players.TryGetPlayer(info.m_info.m_identityRemote.GetSteamID(), out var player))
                            {
                                Players.Disconnect(player);
                            }
                            Disconnect(info.m_info.m_identityRemote.GetSteamID());
                            // The handle is also closed here with linger enabled, which covers
                            // connections that had no entry in connectionStates.
                            SteamGameServerNetworkingSockets.CloseConnection(info.m_hConn, 0, null, true);
                            break;
                        }
                    case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_FindingRoute:
                    // Route finding and completion are only logged; nothing in the list changes.
                    case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected:
                        {
                            Log.Write($"State {info.m_info.m_eState} from steamID {info.m_info.m_identityRemote.GetSteamID64()}");
                            break;
                        }
                    default:
                        // Only states other than None log a warning, but every state that reaches
                        // default, None included, is cleaned up the same way as the closed states.
                        if(info.m_info.m_eState != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_None)
                        {
                            Log.WriteWarning($"Unhandled connection state: {info.m_info.m_eState}, closing connection");
                        }
                        if (Players.TryGetPlayer(info.m_info.m_identityRemote.GetSteamID(), out var player2))
                        {
                            Players.Disconnect(player2);
                        }
                        Disconnect(info.m_info.m_identityRemote.GetSteamID());
                        SteamGameServerNetworkingSockets.CloseConnection(info.m_hConn, 0, null, true);
                        break;
                }
            }));
        }

        /// <summary>
        /// Holds the two callback registrations made in the constructor.
        /// </summary>
        List<object> callbacks;

        /// <summary>
        /// Renews a mapping before it expires by deleting and recreating it on a background task,
        /// then updating ExistingMappings. When the new mapping has a lifetime, it schedules itself
        /// again 30 seconds before expiry, so refreshes repeat as a chain; a 7200 second lifetime
        /// gives the next refresh after 7170.
        /// </summary>
        private static void RefreshPort(INatDevice device, Mapping mapping)
        {
            Log.Write($"[UPnP/PMP] Refreshing mapping {mapping.Description}");
            _ = Task.Run(() =>
            {
                // .Result blocks the background task until the router answers, so the delete
                // finishes before the same mapping is created again. An exception from either call
                // ends the task, and then no further refresh is scheduled.
                _ = device.DeletePortMapAsync(mapping).Result;

                lock (ExistingMappings)
                {
                    // Tuple removal matches on both device and mapping through their equality,
                    // which removes the entry that OnDeviceFound or an earlier refresh added.
                    ExistingMappings.Remove((device, mapping));
                }
                var recreated = device.CreatePortMapAsync(mapping).Result;
                lock (ExistingMappings)
                {
                    // The recreated mapping is stored, not the original, because its lifetime is
                    // the one used for the next refresh.
                    ExistingMappings.Add((device, recreated));
                }

                var lifetime = GetSecondsToExpiration(device, recreated);
                if (lifetime.HasValue)
                {
                    Log.Write($"[UPnP/PMP] Recreated mapping {recreated.Description}, refreshing in {lifetime.Value - 30} seconds");
                    ThreadManager.InvokeOnMainThread(() =>
                    {
                        RefreshPort(device, recreated);
                    }, lifetime.Value - 30);
                }
                else
                {
                    Log.Write($"[UPnP/PMP] Recreated mapping {recreated.Description}");
                }
            });
        }

        /// <summary>
        /// Returns how long a mapping lives, or null when it should not be refreshed. A negative
        /// lifetime means no expiry. A zero lifetime means the router gave none: UPnP mappings are
        /// then treated as permanent, while other protocols are assumed to last 7200 seconds.
        /// Positive values pass through unchanged.
        /// </summary>
        private static int? GetSecondsToExpiration(INatDevice device, Mapping mapping)
        {
            if (mapping.Lifetime < 0) //Non-expiring mapping
                return null;
            if (mapping.Lifetime == 0) //We weren't assigned a lifetime. Need to assume.
            {
                if (device.NatProtocol == NatProtocol.Upnp)
                    return null;
                return 7200;
            }
            return mapping.Lifetime;
        }

        /// <summary>
        /// Runs for each discovered router. It requests a TCP mapping for the game port and a UDP
        /// mapping for the query port, each with matching internal and external ports and the
        /// configured entry timeout. Both requests start at once; a background task then waits for
        /// them in order, records the successes in ExistingMappings and schedules their refreshes.
        /// </summary>
        void OnDeviceFound(object sender, DeviceEventArgs e)
        {
            Log.Write($"[UPnP/PMP] Found nat device type {e.Device.NatProtocol}, starting forwarding ports.");
            ushort gamePort = ServerManager.HostingSettings.ServerGamePort;
            ushort queryPort = ServerManager.HostingSettings.ServerQueryPort;

            Task<Mapping> gameMapTCP = e.Device.CreatePortMapAsync(new Mapping(Protocol.Tcp, gamePort, gamePort, ServerManager.ServerSettings.UPnPEntryTimeout, "CSGameTCP"));
            Task<Mapping> queryMap = e.Device.CreatePortMapAsync(new Mapping(Protocol.Udp, queryPort, queryPort, ServerManager.ServerSettings.UPnPEntryTimeout, "CSQueryUDP"));

            // Each device gets its own token. The quit handler cancels it, so the waiting task
            // stops recording and scheduling mappings once shutdown starts.
            var tokenSource = new CancellationTokenSource();
            var token = tokenSource.Token;

            Welremex.Application.OnQuit(-1, () => { tokenSource.Cancel(); }, "Stop UPnP mapping");

            // The token is also passed to Task.Run, so the task never starts if shutdown has
            // already cancelled it.
            Task.Run(() =>
            {
                try
                {
                    // Wait throws when the token is cancelled or the request faults. Both cases
                    // are swallowed here and sorted out in finally using IsFaulted and the token.
                    gameMapTCP.Wait(token);
                }
                catch (Exception)
                {

                }
                finally
                {
                    // A faulted request only logs advice to forward the port manually; the query
                    // port is still attempted afterwards.
                    if (gameMapTCP.IsFaulted)
                    {
                        Log.WriteWarning($"[UPnP/PMP] Exception forwarding game port; consider manually forwarding TCP port {gamePort}");
                    }
                    else if (!token.IsCancellationRequested)
                    {
                        // Result is read only after IsFaulted was false and the token was not
                        // cancelled, which means the wait above completed.
                        Mapping result = gameMapTCP.Result;
                        var lifetime = GetSecondsToExpiration(e.Device, result);
                        lock (ExistingMappings)
                        {
                            ExistingMappings.Add((e.Device, result));
                        }
                        if (lifetime.HasValue)
                        {
                            // The refresh fires 30 seconds before expiry; for example, a 3600
                            // second lifetime refreshes after 3570 seconds.
                            Log.Write($"[UPnP/PMP] Forwarded game port TCP, refreshing it in {lifetime.Value - 30} secs");
                            ThreadManager.InvokeOnMainThread(() =>
                            {
                                RefreshPort(e.Device, result);
                            }, lifetime.Value - 30);
                        }
                        else
                        {
                            Log.Write($"[UPnP/PMP] Forwarded game port TCP");
                        }
                    }
                    else
                    {
                        Log.Write($"[UPnP/PMP] Cancelled early?");
                    }
                }
                // Stops before the query port stage if shutdown was requested during the first
                // wait.
                if (token.IsCancellationRequested) { return; }
                try
                {
                    // The query mapping follows the same rules as the game port above: warn if it
                    // faulted, otherwise record it and schedule a refresh unless cancelled.
                    queryMap.Wait(token);
                }
                catch (Exception)
                {

                }
                finally
                {
                    if (queryMap.IsFaulted)
                    {
                        Log.WriteWarning($"[UPnP/PMP] Exception forwarding query port; consider manually forwarding UDP port {queryPort}");
                    }
                    else if (!token.IsCancellationRequested)
                    {
                        Mapping result = queryMap.Result;
                        var lifetime = GetSecondsToExpiration(e.Device, result);
                        lock (ExistingMappings)
                        {
                            ExistingMappings.Add((e.Device, result));
                        }
                        if (lifetime.HasValue)
                        {
                            Log.Write($"[UPnP/PMP] Forwarded query port, refreshing it in {lifetime.Value - 30} secs");
                            ThreadManager.InvokeOnMainThread(() =>
                            {
                                RefreshPort(e.Device, result);
                            }, lifetime.Value - 30);
                        }
                        else
                        {
                            Log.Write($"[UPnP/PMP] Forwarded query port");
                        }
                    }
                    else
                    {
                        Log.Write($"[UPnP/PMP] Cancelled early?");
                    }
                }
            }, token);
        }

        /// <summary>
        /// Per-tick pump: accepts every waiting TCP client, flushes meta messages, then lets each
        /// connection push out queued data. TCP clients start in state None with no Steam ID until
        /// their InitialPacket supplies one.
        /// </summary>
        public void OnUpdate()
        {
            while (connectionListener != null && connectionListener.Pending())
            {
                TCPWrapper wrapper = new TCPWrapper(connectionListener.AcceptSocket());
                Log.Write("New pending tcp connection");
                // A loopback client is RCON-authenticated up front. Remote TCP clients are not,
                // which keeps the white and black list checks in HandleMessageNoConnection active
                // for them.
                if (IPAddress.IsLoopback(((IPEndPoint)wrapper.Client.RemoteEndPoint).Address))
                {
                    RCONHandler.Authenticate(wrapper);
                }
                connectionStates.Add(new PlayerConnectionState(wrapper));
            }
            // Flushed before the connection loop, so data the tracker passes on this tick reaches
            // each connection before its Update runs.
            metaMessages.Flush();
            for (int i = 0; i < connectionStates.Count; i++)
            {
                connectionStates[i].Update();
            }
        }

        /// <summary>
        /// Players without a Steam ID have no entry to match here, so the call does nothing for
        /// them.
        /// </summary>
        public void Disconnect(Players.PlayerID id)
        {
            if (!id.HasSteamID)
            {
                return;
            }
            Disconnect(id.SteamID);
        }

        /// <summary>
        /// Closes and removes only the first state with this Steam ID. Breaking right after
        /// RemoveAt avoids reading the shifted list. TCP states that have not yet sent an
        /// InitialPacket still hold the default ID.
        /// </summary>
        public void Disconnect(CSteamID id)
        {
            for (int i = 0; i < connectionStates.Count; i++)
            {
                PlayerConnectionState cs = connectionStates[i];
                if (cs.SteamID == id)
                {
                    cs.Close();
                    connectionStates.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Linear search by Steam ID that returns the first match, whatever its handshake state.
        /// </summary>
        public bool TryGetState(CSteamID id, out PlayerConnectionState state)
        {
            for (int i = 0; i < connectionStates.Count; i++)
            {
                PlayerConnectionState cs = connectionStates[i];
                if (cs.SteamID == id)
                {
                    state = cs;
                    return true;
                }
            }
            state = null;
            return false;
        }

        /// <summary>
        /// Shuts down the listeners and every connection. States are closed from the end, so each
        /// RemoveAt takes the last element and nothing shifts.
        /// </summary>
        public void Close()
        {
            SteamGameServerNetworkingSockets.CloseListenSocket(steamListenSocketP2P);
            SteamGameServerNetworkingSockets.CloseListenSocket(steamListenSocketDirect);
            while (connectionStates.Count > 0)
            {
                connectionStates[connectionStates.Count - 1].Close();
                connectionStates.RemoveAt(connectionStates.Count - 1);
            }
            connectionListener?.Stop();

            netDiscovery?.Dispose();
            netDiscovery = null;
        }

        /// <summary>
        /// Returns the next game packet from an authenticated player, or NoMessageDone when no
        /// connection has one. NoMessageMoreLeft from the internal scan means a packet was consumed
        /// or a connection was removed, so the scan restarts from the first state. Steam messages
        /// that arrive before authentication are handed to the handshake, and the loop continues.
        /// </summary>
        public EMessageResult TryGetMessage(out Players.Player player, out ByteBuilder data)
        {
            player = null;
            while (true)
            {
                EMessageResult result = TryGetMessageInternal(out PlayerConnectionState state, out data);
                switch (result)
                {
                    case EMessageResult.NoMessageDone:
                        return EMessageResult.NoMessageDone;
                    case EMessageResult.NoMessageMoreLeft:
                        continue;
                    case EMessageResult.Message:
                        // TCP packets were already routed by HandleTCPPacket, so in practice this
                        // branch handles Steam connections that are still in the handshake.
                        if (state.state != EConnectingState.Authenticated)
                        {
                            HandleAuthMessage(data, state);
                            continue;
                        }
                        // The player object is looked up again because the internal scan reports
                        // only the connection state.
                        if (!Players.TryGetPlayer(state.SteamID, out player))
                        {
                            Log.WriteWarning($"Received message packet, but no player object made for steamID {state.SteamID}");
                            continue;
                        }
                        return EMessageResult.Message;
                }
            }
        }

        /// <summary>
        /// Handshake progress for one connection. A connection stays at None until its
        /// InitialPacket arrives, and enters ExpectingPassword only when the supplied password was
        /// wrong. It reaches ExpectingTicket after the version, identity, list and password checks
        /// pass, and Authenticated once the ticket step succeeds.
        /// </summary>
        public enum EConnectingState : byte
        {
            None,
            ExpectingTicket,
            ExpectingPassword,
            Authenticated
        }

        /// <summary>
        /// One client link, either TCP (TcpWrapper set) or Steam (SteamConnection set), plus its
        /// handshake state and Steam ID. The TCP constructor leaves SteamID at its default until
        /// InitialPacket fills it in; the Steam constructor takes the ID from the connection's
        /// remote identity.
        /// </summary>
        public class PlayerConnectionState
        {
            public EConnectingState state = EConnectingState.None;
            public TCPWrapper TcpWrapper; //handled by us; non-steam connection
            public CSteamID SteamID; //set by steam when a connection is accepted, or from game
            public SteamConnectionWrapper SteamConnection; //null = use tcp
            public PlayerConnectionState(TCPWrapper wrapper)
            {
                TcpWrapper = wrapper;
            }

            public PlayerConnectionState(ulong steamID, HSteamNetConnection connection)
            {
                this.SteamID = new CSteamID(steamID);
                this.SteamConnection = new SteamConnectionWrapper(connection);
            }

            /// <summary>
            /// Used by the message scan to choose TCP reads over Steam receives.
            /// </summary>
            public bool HasTCPConnection { get { return TcpWrapper != null; } }

            public TCPWrapper.ESocketReadResult TryReadPacket(out ByteBuilder data)
            {
                // at this point, we know the tcp wrapper is non null as we only call it when it's our own connection
                return TcpWrapper.TryReadPacket(out data);
            }

            /// <summary>
            /// TCP takes priority if both wrappers are set.
            /// </summary>
            public void Update()
            {
                if (TcpWrapper != null)
                {
                    TcpWrapper.Update();
                }
                else if (SteamConnection != null)
                {
                    SteamConnection.Update();
                }
            }

            /// <summary>
            /// Sets each wrapper to null after closing it, so a second call skips the wrappers;
            /// EndAuthSession runs on every call.
            /// </summary>
            public void Close(int reason = 0)
            {
                if(SteamConnection != null)
                {
                    SteamConnection.Close();
                    SteamConnection = null;
                }
                SteamGameServer.EndAuthSession(SteamID);
                if (TcpWrapper != null)
                {
                    TcpWrapper.Close();
                    TcpWrapper = null;
                }
            }

            /// <summary>
            /// TCP sends count four extra bytes for the length prefix, and only when the write
            /// succeeded. Steam sends are counted inside SteamConnectionWrapper.SendInternal.
            /// </summary>
            public void Send(byte[] dataArray, int dataArrayLength)
            {
                if(TcpWrapper != null)
                {
                    var writeResult = TcpWrapper.TrySendPacket(dataArray, dataArrayLength);
                    if (writeResult == TCPWrapper.ESocketWriteResult.Success)
                    {
                        Shared.Networking.NetworkStatistics.SentPacket(dataArrayLength, 4); //4 bytes for the length
                    }
                }
                else if(SteamConnection != null)
                {
                    SteamConnection.Send(dataArray, dataArrayLength);
                }
            }
        }

        /// <summary>
        /// Wraps one Steam connection handle and keeps packets in order when Steam's send buffer is
        /// nearly full. Packets that do not fit are copied into queuedBuffers and sent later from
        /// Update or the next Send as room frees up.
        /// </summary>
        public class SteamConnectionWrapper
        {
            /// <summary>
            /// Reset to default by Close; Send and Update both return early on a default handle.
            /// </summary>
            private HSteamNetConnection connection;
            /// <summary>
            /// One-slot array reused for receives, so TryGetMessage takes at most one message per
            /// call; it is shared by all instances.
            /// </summary>
            private static IntPtr[] MessagesWrapper = new IntPtr[1];

            /// <summary>
            /// Null means there is no backlog. It is created only when a packet has to wait, and
            /// set back to null once drained, so the common path skips the queue entirely.
            /// </summary>
            private Deque<byte[]> queuedBuffers;

            public SteamConnectionWrapper(HSteamNetConnection connection)
            {
                this.connection = connection;
            }
            /// <summary>
            /// Closes the handle and drops any backlog; packets still queued are never sent.
            /// </summary>
            public void Close()
            {
                SteamGameServerNetworkingSockets.CloseConnection(connection, 0, null, true);
                connection = default;
                queuedBuffers = null;
            }

            /// <summary>
            /// Drains the backlog each tick within the room left in Steam's buffer. Room is 524288,
            /// minus the bytes pending in Steam, minus a 32768 margin; with 400000 pending that
            /// leaves 91520 bytes, so a 100000 byte packet waits. Draining stops at the first
            /// packet that does not fit, so later smaller packets cannot overtake it.
            /// </summary>
            public void Update()
            {
                if (connection == default)
                {
                    return;
                }
                if(queuedBuffers == null)
                {
                    return;
                }

                // determine how much buffer we have left to write into
                // generally with networking there is a tradeoff between bandwidth and congestion,
                // so this is one way to allow overriding the rate limiting dynamically
                // rather than tweaking the whole settings applied to the entire connection
                SteamNetConnectionRealTimeStatus_t stat = new SteamNetConnectionRealTimeStatus_t();
                SteamNetConnectionRealTimeLaneStatus_t laneStat = new SteamNetConnectionRealTimeLaneStatus_t();
                EResult result = SteamGameServerNetworkingSockets.GetConnectionRealTimeStatus(connection, ref stat, 0/*lanes*/, ref laneStat);
                // buffer the stream to usefill it up to our in-progress sending buffer size (and a bit extra to account for odd timing)
                int maxBufferToAdd = SEND_BYTES_BUFFER - (stat.m_cbPendingReliable + stat.m_cbPendingUnreliable) - (32 * 1024);

                // When the handle reports no connection, the backlog is left untouched.
                if (result == EResult.k_EResultNoConnection)
                {
                    return;
                }

                while(queuedBuffers.TryPeekFront(out byte[] curPacket))
                {
                    if(maxBufferToAdd < curPacket.Length)
                    {
                        break;
                    }
                    // Each sent packet reduces the room, so one Update never hands Steam more than
                    // the free space it measured.
                    SendInternal(curPacket, curPacket.Length);
                    maxBufferToAdd -= curPacket.Length;
                    _ = queuedBuffers.DequeueNoReturnKnownSafe();
                }

                // Dropping the empty queue lets Send go back to sending directly.
                if(queuedBuffers.Count == 0)
                {
                    queuedBuffers = null;
                }
            }

            /// <summary>
            /// Sends at once if there is room and no backlog; otherwise it queues a copy. Any
            /// backlog is drained first, and a new packet goes behind whatever remains, which keeps
            /// reliable order. The copy is needed because the queued bytes outlive the caller's
            /// array.
            /// </summary>
            internal void Send(byte[] dataArray, int dataArrayLength)
            {
                if (connection == default)
                {
                    return;
                }

                SteamNetConnectionRealTimeStatus_t stat = new SteamNetConnectionRealTimeStatus_t();
                SteamNetConnectionRealTimeLaneStatus_t laneStat = new SteamNetConnectionRealTimeLaneStatus_t();
                EResult result = SteamGameServerNetworkingSockets.GetConnectionRealTimeStatus(connection, ref stat, 0/*lanes*/, ref laneStat);
                int maxBufferToAdd = SEND_BYTES_BUFFER - (stat.m_cbPendingReliable + stat.m_cbPendingUnreliable) - (32 * 1024);

                if (result == EResult.k_EResultNoConnection)
                {
                    return;
                }

                // 491520 is 524288 minus the 32768 margin, the most room an idle connection can
                // ever report, so a larger packet could never leave the queue; it is logged and
                // dropped instead.
                if (dataArrayLength > 480 * 1024)
                {
                    Log.WriteError($"Trying to send a packet of size {dataArrayLength} bytes; max supported is {480 * 1024}");
                    return;
                }

                if(queuedBuffers != null)
                {
                    while(queuedBuffers.TryPeekFront(out byte[] curPacket))
                    {
                        if (maxBufferToAdd < curPacket.Length)
                        {
                            break;
                        }
                        SendInternal(curPacket, curPacket.Length);
                        maxBufferToAdd -= curPacket.Length;
                        _ = queuedBuffers.DequeueNoReturnKnownSafe();
                    }
                    
                    // If anything is still waiting after draining, the new packet must wait too,
                    // even if it would fit, or it would arrive before older data.
                    if (queuedBuffers.Count > 0)
                    {
                        byte[] buffer = new byte[dataArrayLength];
                        Array.Copy(dataArray, 0, buffer, 0, dataArrayLength);
                        queuedBuffers.Enqueue(buffer);
                        return;
                    }
                    // Once the backlog is fully drained, maxBufferToAdd has already been reduced
                    // by the drained bytes. For example, 100000 of room minus a 60000 byte backlog
                    // leaves 40000, so a 50000 byte packet starts a new queue below.
                    queuedBuffers = null;
                }

                if (maxBufferToAdd < dataArrayLength)
                {
                    queuedBuffers ??= new Deque<byte[]>();
                    byte[] buffer = new byte[dataArrayLength];
                    Array.Copy(dataArray, 0, buffer, 0, dataArrayLength);
                    queuedBuffers.Enqueue(buffer);
                    return;
                }
                SendInternal(dataArray, dataArrayLength);
            }

            /// <summary>
            /// Pins the array for the native call and sends it as one message. Only success is
            /// counted in statistics, with no header overhead; every other result is logged and the
            /// data is not retried.
            /// </summary>
            private unsafe void SendInternal(byte[] dataArray, int dataArrayLength)
            {
                EResult result;
                fixed (byte* pData = dataArray)
                {
                    // Sent with the reliable flag, so Steam delivers in order and retransmits lost
                    // data; the message number output is discarded.
                    result = SteamGameServerNetworkingSockets.SendMessageToConnection(connection, (IntPtr)pData, (uint)dataArrayLength, Steamworks.Constants.k_nSteamNetworkingSend_Reliable, out long _);
                }

                switch (result)
                {
                    case EResult.k_EResultOK:
                        {
                            Shared.Networking.NetworkStatistics.SentPacket(dataArrayLength, 0);
                            break;
                        }
                    case EResult.k_EResultInvalidParam:
                        {
                            Log.WriteWarning($"Send() returns {result}! Was {dataArrayLength} bytes");
                            break;
                        }
                    case EResult.k_EResultInvalidState:
                        {
                            Log.WriteWarning($"Send() ran into invalid state");
                            break;
                        }
                    case EResult.k_EResultNoConnection:
                        {
                            Log.WriteWarning($"Send() without connection?");
                            break;
                        }
                    case EResult.k_EResultIgnored:
                        {
                            Log.WriteWarning($"Send() dropped message");
                            break;
                        }
                    case EResult.k_EResultLimitExceeded:
                        {
                            Log.WriteWarning($"Send() exceeded send buffer size; {dataArrayLength} extra bytes skipped");
                            break;
                        }
                    default:
                        {
                            Log.WriteWarning($"Send() ran into unhandled result: {result}");
                            break;
                        }
                }
            }

            /// <summary>
            /// Pulls at most one message. The native payload is copied into a pooled ByteBuilder
            /// before the message is released, because releasing it frees the native buffer. A
            /// count of zero and a negative error count both yield NoMessageDone.
            /// </summary>
            public unsafe EMessageResult TryGetMessage(out ByteBuilder data)
            {
                int hasData = SteamGameServerNetworkingSockets.ReceiveMessagesOnConnection(connection, MessagesWrapper, MessagesWrapper.Length);
                if (hasData > 0)
                {
                    NativeSteamNetworkingMessage_t* message = (NativeSteamNetworkingMessage_t*)MessagesWrapper[0];
                    int messageLength = (*message).m_cbSize;
                    void* unsafePtr = (*message).m_pData;
                    data = ByteBuilder.Get();
                    data.EnsureCapacity(messageLength);
                    // SetLength after EnsureCapacity makes the builder's length equal the payload
                    // size before the raw copy writes into its array.
                    data.SetLength(messageLength);
                    fixed (byte* pdata = data.Array)
                    {
                        UnsafeUtility.MemCpy(pdata, unsafePtr, messageLength);
                    }
                    SteamNetworkingMessage_t.Release(MessagesWrapper[0]);
                    Shared.Networking.NetworkStatistics.ReceiveBytes(messageLength, 0);
                    return EMessageResult.Message;
                }
                data = null;
                return EMessageResult.NoMessageDone;
            }

            /// <summary>
            /// Reports Steam's live status with the local backlog folded in: queued bytes are added
            /// to the pending reliable count, and their send time is added to the queue time. For
            /// 262144 queued bytes at 524288 bytes per second, that adds 0.5 s, or 500000
            /// microseconds.
            /// </summary>
            public bool TryGetConnectionRealTimeStatus(out SteamNetConnectionRealTimeStatus_t stat)
            {
                stat = new SteamNetConnectionRealTimeStatus_t();

                SteamNetConnectionRealTimeLaneStatus_t laneStat = new SteamNetConnectionRealTimeLaneStatus_t();
                EResult result = SteamGameServerNetworkingSockets.GetConnectionRealTimeStatus(connection, ref stat, 0/*lanes*/, ref laneStat);
                if (result == EResult.k_EResultOK)
                {
                    if(queuedBuffers != null)
                    {
                        int bytesQueued = 0;
                        for (int i = 0; i < queuedBuffers.Count; i++)
                        {
                            bytesQueued += queuedBuffers[i].Length;
                        }
                        stat.m_cbPendingReliable += bytesQueued;
                        stat.m_usecQueueTime.m_SteamNetworkingMicroseconds += (long)(1000000 * (bytesQueued / (double)stat.m_nSendRateBytesPerSecond));
                    }
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Finds the player's state by Steam ID. A TCP connection has no Steam status, so it
        /// returns false with an empty struct; a player with no state gets the same result.
        /// </summary>
        public bool TryGetConnectionRealTimeStatus(Players.Player player, out SteamNetConnectionRealTimeStatus_t stat)
        {
            for (int i = 0; i < connectionStates.Count; i++)
            {
                PlayerConnectionState cs = connectionStates[i];
                if (cs.SteamID == player.ID.SteamID)
                {
                    if (cs.SteamConnection != null)
                    {
                        return cs.SteamConnection.TryGetConnectionRealTimeStatus(out stat);
                    }
                    stat = new SteamNetConnectionRealTimeStatus_t();
                    return false; //if the steam connection is null, we're using tcp; fail quick
                }
            }
            stat = new SteamNetConnectionRealTimeStatus_t();
            return false;
        }

        /// <summary>
        /// Scans connections in list order and returns on the first one that produced anything, so
        /// earlier entries are served first on each call. TCP results other than Success and
        /// Disconnected move on to the next state.
        /// </summary>
        private EMessageResult TryGetMessageInternal(out PlayerConnectionState state, out ByteBuilder data)
        {
            for (int i = 0; i < connectionStates.Count; i++)
            {
                state = connectionStates[i];
                if (state.HasTCPConnection)
                {
                    switch (state.TryReadPacket(out data))
                    {
                        case TCPWrapper.ESocketReadResult.Success:
                            // data is passed by ref, so when HandleTCPPacket disposes a consumed
                            // packet it also sets this method's out value to null.
                            return HandleTCPPacket(ref data, state, out _);
                        case TCPWrapper.ESocketReadResult.Disconnected:
                            Log.Write($"Disconnecting {state.SteamID} due to tcp socket state");
                            // An authenticated client is disconnected through ServerManager using
                            // its player object. A client without a player object is closed here.
                            // A client still in the handshake is only removed from the list.
                            if (state.state == EConnectingState.Authenticated)
                            {
                                if (Players.TryGetPlayer(state.SteamID, out var player))
                                {
                                    ServerManager.Disconnect(player);
                                }
                                else
                                {
                                    Log.WriteWarning("Disconnecting steamID with no player object?");
                                    state.Close();
                                    connectionStates.RemoveAt(i);
                                }
                            }
                            else
                            {
                                connectionStates.RemoveAt(i);
                            }
                            // The list shifted under the index, so the caller is told to scan
                            // again rather than continue.
                            return EMessageResult.NoMessageMoreLeft;
                    }
                }
                else if (state.SteamConnection != null)
                {
                    // A Steam connection returns its message whatever its handshake state;
                    // TryGetMessage checks the state afterwards.
                    EMessageResult msgResult = state.SteamConnection.TryGetMessage(out data);
                    if (msgResult != EMessageResult.NoMessageDone)
                    {
                        return msgResult;
                    }
                }
            }
            data = null;
            state = null;
            return EMessageResult.NoMessageDone;
        }

        /// <summary>
        /// Routes one TCP packet. RCON packets go straight to RCONHandler in any handshake state.
        /// Everything else feeds the handshake until the connection is Authenticated, after which
        /// it is returned as Message with the packet left for the caller. In every other case the
        /// packet is disposed and set to null, and NoMessageMoreLeft tells the caller to keep
        /// scanning.
        /// </summary>
        private EMessageResult HandleTCPPacket(ref ByteBuilder packet, PlayerConnectionState connectionState, out Players.Player player)
        {
            // The 4 extra bytes count the length prefix of the TCP framing.
            Shared.Networking.NetworkStatistics.ReceiveBytes(packet.Length, 4);
            using (var reader = ByteReader.Get(packet.Array, 0, packet.Length))
            {
                switch (reader.ReadServerMessageType())
                {
                    case Shared.Networking.ServerMessageType.RCONPacket: //client properly store state themselves, and re-authenticate each new connection, hence this is allowed outside the state handling
                        RCONHandler.ProcessIncoming(reader, connectionState.TcpWrapper);
                        break;
                    default:
                        {
                            if (connectionState.state != EConnectingState.Authenticated)
                            {
                                // HandleAuthMessage reads the packet again from offset 0, so it
                                // sees the message type this reader has already consumed.
                                HandleAuthMessage(packet, connectionState);
                            }
                            else
                            {
                                if (!Players.TryGetPlayer(connectionState.SteamID, out player))
                                {
                                    Log.WriteWarning($"Received message packet, but no player object made for steamID {connectionState.SteamID}");
                                }
                                else
                                {
                                    return EMessageResult.Message;
                                }
                            }
                            break;
                        }
                }
                if (packet != null)
                {
                    packet.Dispose();
                    packet = null;
                }
                player = null;
                return EMessageResult.NoMessageMoreLeft;
            }
        }

        /// <summary>
        /// Handles a packet from a connection that is not yet authenticated. Disconnect, heartbeat
        /// and buffer flush messages are accepted in any such state; other types go to the handler
        /// for the current state. Any exception while reading, such as a packet too short for its
        /// fields, closes the connection with 1005 and removes it.
        /// </summary>
        private void HandleAuthMessage(ByteBuilder data, PlayerConnectionState connectionState)
        {
            using (var packetReader = ByteReader.Get(data.Array, 0, data.Length))
            {
                Shared.Networking.ServerMessageType type = default;
                try
                {
                    type = packetReader.ReadServerMessageType();
                    switch (type)
                    {
                        case Shared.Networking.ServerMessageType.ClientDisconnect:
                            {
                                connectionState.Close();
                                connectionStates.Remove(connectionState);
                                Log.Write("Pending connection removed as user quit.");
                            }
                            break;
                        case Shared.Networking.ServerMessageType.ReceiveHeartBeat:
                            {
                                using (ByteBuilder builder = ByteBuilder.Get())
                                {
                                    // The reply echoes the double read from the request and is
                                    // sent straight to the connection, without a player object.
                                    TimeCycle.GetHeartBeatNoPlayer(builder, packetReader.ReadF64());
                                    connectionState.Send(builder.Array, builder.Length);
                                }
                            }
                            break;
                        case Shared.Networking.ServerMessageType.BufferFlush:
                            {
                                //noop
                            }
                            break;
                        default:
                            {
                                // Authenticated has no case here, because both callers call this
                                // only before authentication.
                                switch (connectionState.state)
                                {
                                    case EConnectingState.None:
                                        {
                                            HandleMessageNoConnection(type, packetReader, connectionState);
                                        }
                                        break;
                                    case EConnectingState.ExpectingPassword:
                                        {
                                            HandleMessagePassword(type, packetReader, connectionState);
                                        }
                                        break;
                                    case EConnectingState.ExpectingTicket:
                                        {
                                            HandleMessageTicket(type, packetReader, connectionState);
                                        }
                                        break;
                                }
                            }
                            break;
                    }
                }
                catch (Exception)
                {
                    connectionState.Close(1005);
                    connectionStates.Remove(connectionState);
                }
            }
        }

        /// <summary>
        /// Final handshake step. With SteamOnline, a positive ticket length must start an auth
        /// session successfully, or the client is closed with 1007; other network types accept only
        /// -1. For example, SteamOnline with length 0, or a non-online type with length 16, both
        /// reach the incompatible branch and close with 1005. On success the state becomes
        /// Authenticated, a player is claimed and connected, and ConnectionAccepted is sent.
        /// </summary>
        private void HandleMessageTicket(Shared.Networking.ServerMessageType type, ByteReader packetReader, PlayerConnectionState connectionState)
        {
            CSteamID steamID = connectionState.SteamID;
            switch (type)
            {
                case Shared.Networking.ServerMessageType.SteamTicket:
                    {
                        int ticketLength = packetReader.ReadS32();
                        // Lengths below -1 skip both checks and are rejected as incompatible.
                        if(ticketLength >= -1)
                        {
                            //API changed, but from here on now it's -1 for LAN; no point for testing it for no-p2p games, but still just leave it in
                            if (networkType == Shared.Options.EServerNetworkType.SteamOnline)
                            {
                                if (ticketLength > 0)
                                {
                                    // The ticket bytes follow the length directly in the packet.
                                    EBeginAuthSessionResult result = SteamGameServer.BeginAuthSession(packetReader.ReadBytes(ticketLength), ticketLength, steamID);
                                    if (result == EBeginAuthSessionResult.k_EBeginAuthSessionResultOK)
                                    {
                                        break;
                                    }
                                    Log.Write($"AuthTicket from {steamID} looks invalid, denying connection: {result}");
                                    connectionState.Close(1007);
                                    connectionStates.Remove(connectionState);
                                    return;
                                }
                            }
                            else
                            {
                                if (ticketLength == -1)
                                {
                                    break;
                                }
                            }
                        }
                        Log.Write($"Unexpected message type {type} from {steamID}, disconnecting as incompatible");
                        connectionState.Close(1005);
                        connectionStates.Remove(connectionState);
                        return;
                    }
                default:
                    {
                        Log.Write($"Unexpected message type {type} from {steamID}, disconnecting as incompatible");
                        connectionState.Close(1005);
                        connectionStates.Remove(connectionState);
                        return;
                    }
            }

            // Set before the player is connected and ConnectionAccepted is sent, because
            // SendMessage only delivers to Authenticated states.
            connectionState.state = EConnectingState.Authenticated;
            // ClaimPlayerID turns the verified Steam ID into a player ID before the player is
            // connected.
            Players.Player player = Players.Connect(Players.ClaimPlayerID(steamID));
            SendConnectionAccepted(player);
        }

        /// <summary>
        /// Accepts only TestPassword while a password is expected. A match moves on to the ticket
        /// step with a ConnectionMade reply; a mismatch closes with 1008, and any other message
        /// closes with 1005. string.Equals compares ordinally.
        /// </summary>
        private void HandleMessagePassword(Shared.Networking.ServerMessageType type, ByteReader packetReader, PlayerConnectionState connectionState)
        {
            CSteamID steamID = connectionState.SteamID;
            switch (type)
            {
                case Shared.Networking.ServerMessageType.TestPassword:
                    {
                        string pw = packetReader.ReadString();
                        if (string.Equals(pw, ServerManager.HostingSettings.ServerPassword))
                        {
                            //accept password
                            connectionState.state = EConnectingState.ExpectingTicket;
                            SendConnectionMade(connectionState);
                            return;
                        }
                        else
                        {
                            connectionState.Close(1008); //bad password
                            connectionStates.Remove(connectionState);
                            return;
                        }
                    }
                default:
                    {
                        Log.Write($"Unexpected message type {type} from {steamID}, disconnecting as incompatible");
                        connectionState.Close(1005);
                        connectionStates.Remove(connectionState);
                        return;
                    }
            }
        }

        /// <summary>
        /// First handshake step. It reads, in order, three Int32 version parts, a UInt64 Steam ID
        /// and a password string. The checks run as version, then ID, then player limit and lists,
        /// then password. Each failure closes and removes the connection; the first two use fixed
        /// close codes, while list failures use the refusal reason as the code.
        /// </summary>
        private void HandleMessageNoConnection(Shared.Networking.ServerMessageType type, ByteReader packetReader, PlayerConnectionState connectionState)
        {
            CSteamID steamID = connectionState.SteamID;
            switch (type)
            {
                case Shared.Networking.ServerMessageType.InitialPacket:
                    {
                        // The fourth version part is -1 because the packet carries only three.
                        if (!VersionTrackerServer.IsConnectable(new VersionTracker.Version(packetReader.ReadS32(), packetReader.ReadS32(), packetReader.ReadS32(), -1)))
                        {
                            connectionState.Close(1006); //bad version
                            connectionStates.Remove(connectionState);
                            return;
                        }

                        ulong steam64 = packetReader.ReadU64();
                        CSteamID playerSteamID = new CSteamID(steam64);
                        // Rejects an invalid ID, or a Steam connection whose claimed ID differs
                        // from the identity Steam reported; TCP clients may claim any valid ID.
                        if (!playerSteamID.IsValid() || !connectionState.HasTCPConnection && connectionState.SteamID != playerSteamID)
                        {
                            connectionState.Close(1007); //id doesn't match inviter id
                            connectionStates.Remove(connectionState);
                            return;
                        }
                        // For TCP clients, this is the first time the state gets a Steam ID.
                        connectionState.SteamID = playerSteamID;

                        Shared.Networking.ConnectionRefusalReason refuseReason = Shared.Networking.ConnectionRefusalReason.OK;
                        // Later checks overwrite this reason, so a full server with a blacklisted
                        // player reports BlackListed.
                        if (Players.ConnectedPlayers.Count >= ServerManager.HostingSettings.MaxPlayerCount) {
                            refuseReason = Shared.Networking.ConnectionRefusalReason.MaxPlayerCount;
                        }
                        // RCON-authenticated TCP clients skip the white and black lists, but the
                        // player limit above still applies to them.
                        if (!connectionState.HasTCPConnection || !RCONHandler.CheckAuthenticatedNoKick(connectionState.TcpWrapper) )
                        {
                            if(!BlackAndWhitelisting.IsAllowedWhiteList(playerSteamID.m_SteamID))
                            {
                                refuseReason = Shared.Networking.ConnectionRefusalReason.NotOnWhiteList;
                            }
                            // Checked after the whitelist, so the blacklist reason wins when both
                            // checks fail.
                            if(!BlackAndWhitelisting.IsAllowedBlackList(playerSteamID.m_SteamID))
                            {
                                refuseReason = Shared.Networking.ConnectionRefusalReason.BlackListed;
                            }
                        }
                        if(refuseReason != Shared.Networking.ConnectionRefusalReason.OK)
                        {
                            connectionState.Close((int)refuseReason);
                            connectionStates.Remove(connectionState);
                            return;
                        }

                        string pw = packetReader.ReadString();
                        // With a password set, a missing or wrong password does not refuse the
                        // client yet. It asks the client for the password and waits in
                        // ExpectingPassword, where a second wrong answer closes the connection.
                        if (ServerManager.HostingSettings.HasPassword && !string.Equals(pw, ServerManager.HostingSettings.ServerPassword))
                        {
                            connectionState.state = EConnectingState.ExpectingPassword;

                            //request a password from them
                            using (ByteBuilder writer = ByteBuilder.Get())
                            {
                                writer.Write((ushort)Shared.Networking.ClientMessageType.RequestPassword);
                                InternalSendPacket(connectionState, writer);
                            }
                            return;
                        }
                        else
                        {
                            connectionState.state = EConnectingState.ExpectingTicket;
                            SendConnectionMade(connectionState);
                        }
                    }
                    break;
                default:
                    {
                        Log.Write($"Unexpected message type {type} from {steamID}, disconnecting as incompatible");
                        connectionState.Close(1005);
                        connectionStates.Remove(connectionState);
                        return;
                    }
            }
        }

        /// <summary>
        /// Tells the client to send its ticket. Layout: a ushort message type; the server's major,
        /// minor and build; a bool for SteamOnline; and, for SteamOnline only, the public IP as a
        /// variable-length byte count (4 for IPv4, 16 for IPv6) followed by the bytes.
        /// </summary>
        private void SendConnectionMade(PlayerConnectionState connectionState)
        {
            using (ByteBuilder writer = ByteBuilder.Get())
            {
                writer.Write((ushort)Shared.Networking.ClientMessageType.ConnectionMade);
                {
                    var c = VersionTrackerServer.CurrentVersion;
                    writer.Write(c.Major);
                    writer.Write(c.Minor);
                    writer.Write(c.Build);
                }
                writer.Write(networkType == Shared.Options.EServerNetworkType.SteamOnline);
                if (networkType == Shared.Options.EServerNetworkType.SteamOnline)
                {
                    // The public IP as the game server interface reports it.
                    byte[] ip = SteamGameServer.GetPublicIP().ToIPAddress().GetAddressBytes();
                    writer.WriteVariable(ip.Length);
                    writer.Write(ip);
                }
                InternalSendPacket(connectionState, writer);
            }
        }

        /// <summary>
        /// Sends to the state directly, bypassing SendMessage's authenticated-only lookup, which
        /// the handshake replies need.
        /// </summary>
        private void InternalSendPacket(PlayerConnectionState connectionState, ByteBuilder packet)
        {
            connectionState.Send(packet.Array, packet.Length);
        }

        /// <summary>
        /// Public send path. The packet is first offered to the meta tracker. If it is refused,
        /// that player's pending meta data is flushed and the offer is repeated once, and only then
        /// is the packet sent directly. With bypassMeta both offers are skipped, but the flush
        /// still happens first.
        /// </summary>
        public void Send(byte[] data, int dataLength, Players.Player goal, bool bypassMeta)
        {
            Shared.Networking.NetworkStatistics.PreparedPacket(dataLength);
            if(!bypassMeta && metaMessages.TryWrite(data, dataLength, goal))
            {
                return;
            }
            metaMessages.Flush(goal);
            if(!bypassMeta && metaMessages.TryWrite(data, dataLength, goal))
            {
                return;
            }
            SendMessage(data, dataLength, goal);
        }

        /// <summary>
        /// Delivers only to the first state whose Steam ID matches and that is Authenticated;
        /// otherwise the data is dropped without a log line.
        /// </summary>
        private void SendMessage(byte[] dataArray, int dataArrayLength, Players.Player goal)
        {
            CSteamID steamID = goal.ID.SteamID;
            int playerState = -1;
            PlayerConnectionState goalstate;
            for (int i = 0; i < connectionStates.Count; i++)
            {
                goalstate = connectionStates[i];
                if (goalstate.SteamID == steamID && goalstate.state == EConnectingState.Authenticated)
                {
                    playerState = i;
                    break;
                }
            }

            if(playerState == -1)
            {
                return; //probably disconnecting
            }
            goalstate = connectionStates[playerState];

            goalstate.Send(dataArray, dataArrayLength);
        }

        /// <summary>
        /// Final handshake reply, sent through NetworkWrapper rather than through this instance.
        /// Layout: a ushort message type, the server's UInt64 Steam ID, its public IP as a
        /// variable-length byte count followed by the bytes, then the ushort game port.
        /// </summary>
        public static void SendConnectionAccepted(Players.Player player)
        {
            ulong myID = SteamGameServer.GetSteamID().m_SteamID;
            SteamIPAddress_t ip = SteamGameServer.GetPublicIP();
            ushort port = ServerManager.HostingSettings.ServerGamePort;
            using (var writer = ByteBuilder.Get())
            {
                writer.Write((ushort)Shared.Networking.ClientMessageType.ConnectionAccepted);
                writer.Write(myID);
                byte[] ipBytes = ip.ToIPAddress().GetAddressBytes();
                writer.WriteVariable(ipBytes.Length);
                writer.Write(ipBytes);
                writer.Write(port);
                NetworkWrapper.Send(writer, player);
            }
        }
    }
}
