/*
 * Runs Steam game-server hosting for this process. On 64-bit Linux,
 * StartLinuxDedicatedServerWorkaround may first start a background copy of a bundled
 * steamclient.so into the user's Steam SDK folder. Initialize waits for that copy, then on another
 * background task picks an authentication mode from the hosting settings, calls GameServer.Init,
 * registers Steam callbacks, publishes the server details, logs on anonymously and switches the
 * network layer on the main thread. Once IsInitialized is set, the nested Callbacks class pumps
 * GameServer.RunCallbacks on every update, and that pump delivers the connect, disconnect and
 * auth-ticket events handled here. Disable is registered as a quit handler; it shuts the server
 * down and resets the shared flags.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ModLoaderInterfaces;
using static ModLoader;
using Welremex;
using Welremex.Helpers;
using Shared.Options;
using Steamworks;
using UnityEngine;
using Networking;

public static class SteamManager
{
    public enum ConnectionType
    {
        Invalid,
        Online,
        LAN
    }

    /// <summary>
    /// Set only by OnSteamServersConnected and cleared by Disable, so being initialized does not
    /// mean Steam's servers have been reached yet.
    /// </summary>
    public static bool IsConnected;
    /// <summary>
    /// Written from the background task in Initialize and read by Callbacks.OnUpdate and Disable;
    /// RunCallbacks is only pumped while it is true.
    /// </summary>
    public static bool IsInitialized;
    public static string ServerName;

    /// <summary>
    /// Set at the start of Initialize, before Init has succeeded, and reset to Invalid by Disable;
    /// SetPlayerName checks it to skip Steam calls.
    /// </summary>
    private static EServerNetworkType SteamType;
    /// <summary>
    /// Holds the Callback objects created in Initialize so they stay reachable for as long as the
    /// class lives.
    /// </summary>
    private static List<object> callbacks = new List<object>(7);
    /// <summary>
    /// Non-null only between StartLinuxDedicatedServerWorkaround and the next Initialize, which
    /// waits on it and then clears it.
    /// </summary>
    private static Task WorkAroundTask = null;

    public static void StartLinuxDedicatedServerWorkaround()
    {
        // Only 64-bit Linux player builds start the copy; on any other platform no task is created
        // and Initialize finds WorkAroundTask null.
        if (Environment.Is64BitProcess && UnityEngine.Application.platform == RuntimePlatform.LinuxPlayer)
        {
            WorkAroundTask = Task.Run(() =>
            {
                // A relative path, so it is resolved against the process's current working
                // directory.
                string sdkLocation = "linux64/steamclient.so";
                if (!File.Exists(sdkLocation))
                {
                    Log.Write("dedicated steam sdk workaround: Doing nothing; build does not include dedicated sdk");
                    return;
                }

                // ExpandEnvironmentVariables replaces %HOME% with the HOME variable, which gives
                // the per-user Steam SDK folder.
                string targetLocation = Environment.ExpandEnvironmentVariables("%HOME%/.steam/sdk64/steamclient.so");
                // An existing file is left as it is, so the copy happens at most once unless that
                // file is removed.
                if (File.Exists(targetLocation))
                {
                    Log.Write($"dedicated steam sdk workaround: {targetLocation} found, doing nothing");
                    return;
                }

                // The parent folders may not exist yet, and File.Copy throws when they are
                // missing.
                IOHelper.CreateDirectoryFromFile(targetLocation);
                File.Copy(sdkLocation, targetLocation);
                Log.Write($"dedicated steam sdk workaround: copied {sdkLocation} to {targetLocation}");
            });
        }
    }

    public class Callbacks : IOnUpdate
    {
        [ModCallback("steammanager", -1000f)]
        public void OnUpdate()
        {
            // Before Initialize has succeeded, or after Disable, there is no game server to pump.
            if (IsInitialized)
            {
                // The handlers registered in Initialize, including the auth-ticket handler, are
                // invoked from inside this call.
                GameServer.RunCallbacks();
            }
        }
    }

    public static void Disable()
    {
        try
        {
            // Calling Disable twice, or before Init succeeded, only logs an error.
            if (IsInitialized)
            {
                GameServer.Shutdown();
                IsInitialized = false;
                SteamType = EServerNetworkType.Invalid;
                IsConnected = false;
                Log.Write("[SteamAPI] Succesfully shut down");
            }
            else
            {
                Log.WriteError("[SteamAPI] Not initialized, can't shut down.");
            }
        }
        catch (System.DllNotFoundException)
        {
            // Reached when the native Steam library cannot be loaded; the flags are left as they
            // were.
            Log.WriteError("[SteamAPI] dll not found.");
        }
  }

    public static void SetPlayerName(CSteamID id, string name)
    {
        // After Disable there is no active game server, so the Steam call is skipped.
        if (SteamType == EServerNetworkType.Invalid)
        {
            return;
        }
        // The 0 is passed as the user's score.
        SteamGameServer.BUpdateUserData(id, name, 0);
    }



    public static void Initialize(EServerNetworkType NewNetworkType)
    {
        // Waiting here makes sure the SDK file copy has finished before GameServer.Init runs.
        if (WorkAroundTask != null)
        {
            try
            {
                // Wait rethrows a failure from the copy wrapped in an AggregateException; it is
                // logged and initialization carries on.
                WorkAroundTask.Wait();
            }
            catch (Exception e)
            {
                Log.WriteException("Exception in steam sdk workaround:", e);
            }
            finally
            {
                // Cleared in finally so a later Initialize does not wait again or log the same
                // failure twice.
                WorkAroundTask = null;
            }
        }

        SteamType = NewNetworkType;
        // The rest runs on a thread-pool thread, so Initialize returns before the server is up;
        // callers must check IsInitialized rather than assume success.
        Task.Run(() =>
        {
            try
            {
                // Registered first, so the shutdown hook exists even if Init fails below; in that
                // case Disable only logs that it was not initialized.
                Welremex.Application.OnQuit(200, Disable, "Shutting down steam api");

                // An empty, unparsable or non-IPv4 ServerIP becomes 0.
                uint ip = GetIPFromString(ServerManager.HostingSettings.ServerIP);
                EServerMode mode;
                switch (NewNetworkType)
                {
                    case EServerNetworkType.SteamOnline:
                        // Only public online hosting authenticates players, and UseVAC adds the
                        // Secure flag on top of that.
                        mode = ServerManager.HostingSettings.UseVAC ? EServerMode.eServerModeAuthenticationAndSecure : EServerMode.eServerModeAuthentication;
                        break;
                    case EServerNetworkType.SteamNonPublic:
                    case EServerNetworkType.SteamListen:
                        mode = EServerMode.eServerModeNoAuthentication;
                        break;
                    default:
                        // Any other network type stops here; the exception is caught below and
                        // logged, and IsInitialized stays false.
                        throw new ArgumentException("", "NewNetworkType");
                }
                Log.Write(string.Format("Hosting on {0}:{1}", IntIPToString(ip), ServerManager.HostingSettings.ServerGamePort));
                // The ports are cast to ushort, so a setting above 65535 wraps around; for
                // example, 65536 becomes 0.
                IsInitialized = GameServer.Init(ip, (ushort)ServerManager.HostingSettings.ServerGamePort, (ushort)ServerManager.HostingSettings.ServerQueryPort, mode, VersionTrackerServer.SteamMatchmakingVersion);

 
                if (IsInitialized)
                {
                    // Each registration is tied to the game server and fires only through the
                    // RunCallbacks pump in Callbacks.OnUpdate.
                    callbacks.Add(Steamworks.Callback<SteamServersConnected_t>.CreateGameServer(OnSteamServersConnected));
                    callbacks.Add(Steamworks.Callback<SteamServerConnectFailure_t>.CreateGameServer(OnSteamServersConnectFailure));
                    callbacks.Add(Callback<SteamServersDisconnected_t>.CreateGameServer(OnSteamServersDisconnected));
                    callbacks.Add(Callback<ValidateAuthTicketResponse_t>.CreateGameServer(response => {
                        // The handler does nothing when the active network layer is not
                        // NetworkSteam.
                        NetworkSteam steamNetwork = NetworkWrapper.Network as NetworkSteam;
                        if (steamNetwork == null)
                        {
                            return;
                        }
                        switch (response.m_eAuthSessionResponse)
                        {
                            case EAuthSessionResponse.k_EAuthSessionResponseVACBanned:
                            case EAuthSessionResponse.k_EAuthSessionResponseVACCheckTimedOut:
                                // With AllowVACBanPlayers set, a VAC-banned or timed-out player
                                // stays connected; otherwise only the Steam network connection is
                                // dropped.
                                if (ServerManager.ServerSettings.AllowVACBanPlayers)
                                {
                                    break;
                                }
                                Log.WriteWarning($"Ticket response for steamID {response.m_SteamID.m_SteamID} was {response.m_eAuthSessionResponse}; disconnecting user.");
                                steamNetwork.Disconnect(response.m_SteamID);
                                return;

                            // For invalid, reused, cancelled, publisher-banned or unlicensed
                            // tickets the network connection is dropped, and if a Players record
                            // exists that player is disconnected there too.
                            case EAuthSessionResponse.k_EAuthSessionResponseAuthTicketInvalidAlreadyUsed:
                            case EAuthSessionResponse.k_EAuthSessionResponseAuthTicketInvalid:
                            case EAuthSessionResponse.k_EAuthSessionResponsePublisherIssuedBan:
                            case EAuthSessionResponse.k_EAuthSessionResponseAuthTicketCanceled:
                            case EAuthSessionResponse.k_EAuthSessionResponseUserNotConnectedToSteam:
                            case EAuthSessionResponse.k_EAuthSessionResponseNoLicenseOrExpired:
                            case EAuthSessionResponse.k_EAuthSessionResponseAuthTicketNetworkIdentityFailure:
                            case EAuthSessionResponse.k_EAuthSessionResponseLoggedInElseWhere:
                                Log.WriteWarning($"Ticket response for steamID {response.m_SteamID.m_SteamID} was {response.m_eAuthSessionResponse}; disconnecting user.");
                                steamNetwork.Disconnect(response.m_SteamID);
                                if (Players.TryGetPlayer(response.m_SteamID, out Players.Player player))
                                {
                                    Players.Disconnect(player);
                                    return;
                                }
                                break;
                            // Nothing needed, valid API return
                            case EAuthSessionResponse.k_EAuthSessionResponseOK:
                                break;
                            // Responses not listed above are only logged, and the player stays
                            // connected.
                            default:
                                Log.WriteWarning($"Unhandled EAuthSessionResponse {response.m_eAuthSessionResponse}");
                                break;
                        }
                        return;
                    }));
                    SteamGameServer.SetProduct("Colony Survival");
                    SteamGameServer.SetGameDescription("Colony Survival");
                    SteamGameServer.SetGameData(VersionTrackerServer.SteamGameDataVersion);
                    SteamGameServer.SetMapName(ServerManager.WorldName);
                    SteamGameServer.SetServerName(ServerManager.HostingSettings.ServerName);
                    SteamGameServer.SetMaxPlayerCount(ServerManager.HostingSettings.MaxPlayerCount);
                    SteamGameServer.SetPasswordProtected(ServerManager.HostingSettings.HasPassword);
                    SteamGameServer.SetModDir("Colony Survival");
                    SteamGameServer.SetDedicatedServer(false);
                    // Only SteamOnline is advertised in the server list; non-public and listen
                    // servers still log on but are not listed.
                    SteamGameServer.SetAdvertiseServerActive(NewNetworkType == EServerNetworkType.SteamOnline);
                    // Logs on without a persistent server account; the result arrives later as
                    // OnSteamServersConnected or OnSteamServersConnectFailure.
                    SteamGameServer.LogOnAnonymous();
                    ModLoader.AdvertiseMods();
                    // The network switch is handed to the main thread because this code runs on a
                    // background task.
                    ThreadManager.InvokeOnMainThread(() => NetworkWrapper.SetType(NewNetworkType));
                }
                else
                {
                    Log.WriteError("[SteamAPI] Failed to initialize gameserver.\nThis can probably be fixed by (re)starting the steam client.");
                }
            }
            catch (System.Exception e)
            {
                Log.WriteException("Exception starting steamAPI:", e);
            }
            finally
            {
                // The finally block writes this line whether Init succeeded, failed or threw.
                Log.Write("[SteamAPI] SteamManager Initialized.");
            }
        });
    }

    //Packs an integer IPAddress into a string (other way around as the internal IPAddress does it...).
    public static string IntIPToString(uint ip)
    {
        // Masks and shifts each byte from most to least significant, so a value whose bytes from
        // the top are a, b, c, d prints as "a.b.c.d".
        return $"{(ip & 0xFF000000) >> 24}.{(ip & 0x00FF0000) >> 16}.{(ip & 0x0000FF00) >> 8}.{ip & 0x000000FF}";
    }

    public static uint IPToUint(IPAddress address)
    {
        // GetAddressBytes returns network order; reversing it before BitConverter on a
        // little-endian machine puts the first octet in the top byte, which matches IntIPToString.
        return BitConverter.ToUInt32(address.GetAddressBytes().Reverse().ToArray(), 0);
    }

    public static IPAddress UintToIP(uint ip)
    {
        // Inverse of IPToUint: the bytes are reversed back to network order before the address is
        // built.
        return new IPAddress(BitConverter.GetBytes(ip).Reverse().ToArray());
    }

    public static uint GetIPFromString(string str)
    {
        // Uses the same packing as IPToUint, but unparsable strings and IPv6 addresses return 0
        // instead of throwing.
        if (IPAddress.TryParse(str, out IPAddress address))
        {
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return BitConverter.ToUInt32(address.GetAddressBytes().Reverse().ToArray(), 0);
            }
            return 0;
        }
        return 0;
    }

    private static void OnSteamServersConnected(SteamServersConnected_t t)
    {
        SteamIPAddress_t publicIP = SteamGameServer.GetPublicIP();
        Log.Write($"[SteamAPI] Connected to steam servers with public IP = {publicIP}");

        // Every player who is already connected is sent a connection-accepted message now that
        // Steam is reachable.
        List<Players.Player> connectedPlayers = Players.ConnectedPlayers;
        for (int i = 0; i < connectedPlayers.Count; i++)
        {
            NetworkSteam.SendConnectionAccepted(connectedPlayers[i]);
        }
        // Set only after the loop, so the flag turns true once every player has been notified.
        IsConnected = true;
    }

    private static void OnSteamServersConnectFailure(SteamServerConnectFailure_t t)
    {
        // Only logged; IsConnected is not changed here.
        Log.Write("[SteamAPI] Failed to connect to steam servers with error: {0}", t.m_eResult);
    }

    private static void OnSteamServersDisconnected(SteamServersDisconnected_t t)
    {
        // Only logged; IsConnected is left as it was.
        Log.Write("[SteamAPI] Lost connection to steam servers, error: {0}", t.m_eResult);
    }
}
