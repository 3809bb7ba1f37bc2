/*
 * Chooses at run time whether socket calls go to the client or the game-server Steamworks
 * networking interfaces, and exposes the chosen one through Instance as an ISteamNetworking.
 * SetClient or SetServer has to run before any SocketWrapper uses Instance. Each one resets the
 * previous mode and installs a connection-status callback on the matching dispatch. For a positive
 * logLevel it also routes Steam's socket debug text to Log. Reset undoes all of this and also runs
 * on quit through the mod loader. ServerNetworking and ClientNetworking forward identical calls to
 * the two APIs, adapting signatures where needed.
 */
using Steamworks;
using System;
using System.Text;

namespace Welremex.Networking
{
    public static class SteamNetworking
    {
        /// <summary>
        /// Held in a static field so the registration stays alive until Reset disposes it.
        /// </summary>
        public static Callback<SteamNetConnectionStatusChangedCallback_t> ConnectionStatusChanged;

        /// <summary>
        /// Null until SetClient or SetServer runs, and null again after Reset; SocketWrapper calls
        /// through it directly.
        /// </summary>
        public static ISteamNetworking Instance { get; private set; }

        /// <summary>
        /// A second call while already in client mode returns early, so a new logLevel has no
        /// effect until Reset. Reset runs before the new Instance is set so the old mode's debug
        /// hook and callback are removed first.
        /// </summary>
        public static void SetClient(int logLevel)
        {
            if (Instance is ClientNetworking)
            {
                return;//we are already client
            }

            Reset();
            Instance = new ClientNetworking();
            Register();

            if(logLevel > 0)
            {
                // logLevel is cast straight to the debug output type and used as the detail level.
                // The handler strips the enum name prefix, so
                // k_ESteamNetworkingSocketsDebugOutputType_Warning is logged as [Warning].
                SteamNetworkingUtils.SetDebugOutputFunction((ESteamNetworkingSocketsDebugOutputType)logLevel, delegate (ESteamNetworkingSocketsDebugOutputType type, System.Text.StringBuilder str)
                {
                    Log.Write($"NetSockets: [{type.ToString().Substring(ESteamNetworkingSocketsDebugOutputTypeStrF.Length)}]->{str}");
                });
            }
        }
        const string ESteamNetworkingSocketsDebugOutputTypeStrF = "k_ESteamNetworkingSocketsDebugOutputType_";//needed cause c# cant access the prefix directly

        /// <summary>
        /// Mirrors SetClient for game-server mode: the callback goes on the game-server dispatch,
        /// and debug output goes through the game-server utils.
        /// </summary>
        public static void SetServer(int logLevel)
        {
            if (Instance is ServerNetworking)
            {
                return;//we are already server
            }

            Reset();
            Instance = new ServerNetworking();
            Register(true);

            if (logLevel > 0)
            {
                SteamGameServerNetworkingUtils.SetDebugOutputFunction((ESteamNetworkingSocketsDebugOutputType)logLevel, delegate (ESteamNetworkingSocketsDebugOutputType type, System.Text.StringBuilder str)
                {
                    Log.Write($"NetSockets: [{type.ToString().Substring(ESteamNetworkingSocketsDebugOutputTypeStrF.Length)}]->{str}");
                });
            }
        }

        /// <summary>
        /// Reads the current Instance type to pick which debug hook to clear, so that check has to
        /// come before Instance is nulled. With no Instance it only disposes the callback, and
        /// repeated calls do nothing further.
        /// </summary>
        public static void Reset()
        {
            if (Instance is ClientNetworking)
            {
                SteamNetworkingUtils.SetDebugOutputFunction(ESteamNetworkingSocketsDebugOutputType.k_ESteamNetworkingSocketsDebugOutputType_None, null);
            }
            else if (Instance is ServerNetworking)
            {
                SteamGameServerNetworkingUtils.SetDebugOutputFunction(ESteamNetworkingSocketsDebugOutputType.k_ESteamNetworkingSocketsDebugOutputType_None, null);
            }

            Instance = null;
            ConnectionStatusChanged?.Dispose();
            ConnectionStatusChanged = null;
        }

        private static void Register(bool isGameServer = false)
        {
            // isGameServer selects the game-server callback dispatch instead of the client one.
            ConnectionStatusChanged = new Callback<SteamNetConnectionStatusChangedCallback_t>(OnConnectionStatusChanged, isGameServer);
        }

        private static void OnConnectionStatusChanged(SteamNetConnectionStatusChangedCallback_t status)
        {
            //do nothing
            //this callback is used, since it makes sure the callback IS there (and is consumed) for when it reaches the caller/target system
        }

        /// <summary>
        /// Hooked into the mod loader's quit callback so Reset runs when the program exits.
        /// </summary>
        private class ModRegistering : ModLoaderInterfaces.IOnQuit, ModLoaderInterfaces.IModCallbackConsumer
        {
            //this could be needed to free up steam stuff on program exit. In practice, it doesn't crash if not present
            [ModLoader.ModCallback("steamnetworking.close", 1.0f)]
            public void OnQuit()
            {
                Reset();
            }
        }

        /// <summary>
        /// The subset of the sockets API that SocketWrapper needs, letting one wrapper work in
        /// either mode. GetQuickConnectionStatus is true only for an OK result.
        /// SetConnectionConfigValue sets only Int32 values scoped to one connection.
        /// </summary>
        public interface ISteamNetworking
        {
            HSteamNetConnection ConnectByIPAddress(SteamNetworkingIPAddr addr, int nOptions, SteamNetworkingConfigValue_t[] pOptions);
            bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger);
            bool GetQuickConnectionStatus(HSteamNetConnection hConn, out SteamNetConnectionRealTimeStatus_t pStats);

            EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, EMessageFlags nSendFlags, out long pOutMessageNumber);
            int ReceiveMessagesOnConnection(HSteamNetConnection hConn, IntPtr[] ppOutMessages, int nMaxMessages);
            EResult FlushMessagesOnConnection(HSteamNetConnection hConn);

            bool GetConnectionInfo(HSteamNetConnection hConn, out SteamNetConnectionInfo_t pInfo);
            bool SetConnectionConfigValue(HSteamNetConnection connection, ESteamNetworkingConfigValue type, int val);
        }

        private class ServerNetworking : ISteamNetworking
        {
            public bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger)
            {
                return SteamGameServerNetworkingSockets.CloseConnection(hPeer, nReason, pszDebug, bEnableLinger);
            }

            /// <summary>
            /// addr arrives by value, and the local copy is passed by ref because the Steamworks
            /// call takes a reference.
            /// </summary>
            public HSteamNetConnection ConnectByIPAddress(SteamNetworkingIPAddr addr, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
            {
                return SteamGameServerNetworkingSockets.ConnectByIPAddress(ref addr, nOptions, pOptions);
            }

            public EResult FlushMessagesOnConnection(HSteamNetConnection hConn)
            {
                return SteamGameServerNetworkingSockets.FlushMessagesOnConnection(hConn);
            }

            public bool GetQuickConnectionStatus(HSteamNetConnection hConn, out SteamNetConnectionRealTimeStatus_t pStats)
            {
                // Asks for zero lanes, so only the connection-wide pStats is filled in.
                SteamNetConnectionRealTimeLaneStatus_t _ = new SteamNetConnectionRealTimeLaneStatus_t();
                pStats = new SteamNetConnectionRealTimeStatus_t();
                return SteamGameServerNetworkingSockets.GetConnectionRealTimeStatus(hConn, ref pStats, 0, ref _) == EResult.k_EResultOK;
            }

            public int ReceiveMessagesOnConnection(HSteamNetConnection hConn, IntPtr[] ppOutMessages, int nMaxMessages)
            {
                return SteamGameServerNetworkingSockets.ReceiveMessagesOnConnection(hConn, ppOutMessages, nMaxMessages);
            }

            public EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, EMessageFlags nSendFlags, out long pOutMessageNumber)
            {
                // The flags enum is passed to Steamworks as int.
                return SteamGameServerNetworkingSockets.SendMessageToConnection(hConn, pData, cbData, (int)nSendFlags, out pOutMessageNumber);
            }
            public bool GetConnectionInfo(HSteamNetConnection hConn, out SteamNetConnectionInfo_t pInfo)
            {
                return SteamGameServerNetworkingSockets.GetConnectionInfo(hConn, out pInfo);
            }

            public unsafe bool SetConnectionConfigValue(HSteamNetConnection connection, ESteamNetworkingConfigValue type, int val)
            {
                // Points Steam at the stack copy of val, which lives for this synchronous call.
                // The connection handle's value is the scope object for a connection-scoped Int32
                // setting.
                return SteamGameServerNetworkingUtils.SetConfigValue(type, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Connection, new IntPtr(connection.m_HSteamNetConnection), ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, new IntPtr(&val));
            }
        }

        /// <summary>
        /// Same forwarding as ServerNetworking, but to the client SteamNetworkingSockets and
        /// SteamNetworkingUtils.
        /// </summary>
        private class ClientNetworking : ISteamNetworking
        {
            public bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger)
            {
                return SteamNetworkingSockets.CloseConnection(hPeer, nReason, pszDebug, bEnableLinger);
            }

            public HSteamNetConnection ConnectByIPAddress(SteamNetworkingIPAddr addr, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
            {
                return SteamNetworkingSockets.ConnectByIPAddress(ref addr, nOptions, pOptions);
            }

            public EResult FlushMessagesOnConnection(HSteamNetConnection hConn)
            {
                return SteamNetworkingSockets.FlushMessagesOnConnection(hConn);
            }

            public bool GetQuickConnectionStatus(HSteamNetConnection hConn, out SteamNetConnectionRealTimeStatus_t pStats)
            {
                SteamNetConnectionRealTimeLaneStatus_t _ = new SteamNetConnectionRealTimeLaneStatus_t();
                pStats = new SteamNetConnectionRealTimeStatus_t();
                return SteamNetworkingSockets.GetConnectionRealTimeStatus(hConn, ref pStats, 0, ref _) == EResult.k_EResultOK;
            }

            public int ReceiveMessagesOnConnection(HSteamNetConnection hConn, IntPtr[] ppOutMessages, int nMaxMessages)
            {
                return SteamNetworkingSockets.ReceiveMessagesOnConnection(hConn, ppOutMessages, nMaxMessages);
            }

            public EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, EMessageFlags nSendFlags, out long pOutMessageNumber)
            {
                return SteamNetworkingSockets.SendMessageToConnection(hConn, pData, cbData, (int)nSendFlags, out pOutMessageNumber);
            }
            public bool GetConnectionInfo(HSteamNetConnection hConn, out SteamNetConnectionInfo_t pInfo)
            {
                return SteamNetworkingSockets.GetConnectionInfo(hConn, out pInfo);
            }

            public unsafe bool SetConnectionConfigValue(HSteamNetConnection connection, ESteamNetworkingConfigValue type, int val)
            {
                return SteamNetworkingUtils.SetConfigValue(type, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Connection, new IntPtr(connection.m_HSteamNetConnection), ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, new IntPtr(&val));
            }
        }
    }
}
