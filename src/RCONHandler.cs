/*
 * Serves a remote console over TCP. ProcessIncoming refuses all traffic when no RCON password is
 * configured; otherwise it reads an int packet type and dispatches through MessageHandlers. A
 * correct password packet adds the connection to Authenticateds, and the other handlers close any
 * connection not in that list. The first successful login creates the list and subscribes
 * LogHandler to Unity's log callback. From then on every log message is forwarded to authenticated
 * connections, and dead ones are pruned. Every reply starts with ClientMessageType.RCONPacket
 * followed by an OUT code.
 */
using Welremex;
using Welremex.Networking;
using Shared.Networking;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Networking
{
    public static class RCONHandler
    {
        public static int ClientCount
        {
            get
            {
                // Returns 0 before any login has created the list. Dropped connections are counted
                // out but are removed only by LogHandler.
                if (Authenticateds == null)
                    return 0;
                int result = 0;
                for (int i = 0; i < Authenticateds.Count; i++)
                    result += Authenticateds[i].IsConnected ? 1 : 0;
                return result;
            }
        }

        public static List<TCPWrapper> Authenticateds;
        /// <summary>
        /// Packet types with no entry here yield null and are ignored.
        /// </summary>
        public static Dictionary<int, Action<ByteReader, TCPWrapper>> MessageHandlers = new Dictionary<int, Action<ByteReader, TCPWrapper>>()
        {
            {IN_PACKET_PASSWORD, HandlePasswordPacket },
            {IN_PACKET_CHAT, HandleChatPacket },
            {IN_PACKET_QUIT, HandleQuitPacket },
            {IN_PACKET_PLAYERS, HandlePlayersPacket },
        };

        public const int IN_PACKET_PASSWORD = 0;
        public const int IN_PACKET_CHAT = 1;
        public const int IN_PACKET_QUIT = 2;
        public const int IN_PACKET_PLAYERS = 3;

        public const int OUT_PACKET_PASS_ACCEPT = 0;
        public const int OUT_PACKET_PASS_DENY = 1;
        public const int OUT_PACKET_LOG = 2;

        public static void ProcessIncoming(ByteReader packet, TCPWrapper connection)
        {
            if (connection == null)
                return;

            // With no password configured, every RCON packet closes the connection, including the
            // password attempt.
            if (string.IsNullOrEmpty(ServerManager.HostingSettings.RCONPassword))
            {
                Log.WriteError("RCON connection not allowed, RCON password not set!");
                connection.Close();
                return;
            }

            // Read failures and handler exceptions are logged here and not passed to the caller.
            try
            {
                int packetType = packet.ReadS32();
                MessageHandlers.GetValueOrDefault(packetType)?.Invoke(packet, connection);
            }
            catch (Exception e)
            {
                Log.WriteException($"Exception handling rcon message from {connection?.Client?.RemoteEndPoint}", e);
            }
        }

        public static void HandlePasswordPacket(ByteReader packet, TCPWrapper connection)
        {
            // An authenticated connection returns before the password is read, so a repeated
            // password packet gets no reply.
            if (Authenticateds?.Contains(connection) ?? false)
                return;
            string password = packet.ReadString();
            // The comparison is an exact, case-sensitive match. A wrong password gets a deny
            // reply, but the connection stays open for another attempt.
            if (string.Equals(password, ServerManager.HostingSettings.RCONPassword, StringComparison.Ordinal))
            {
                Authenticate(connection);
            }
            else
            {
                using (var builder = ByteBuilder.Get())
                {
                    builder.Write(ClientMessageType.RCONPacket);
                    builder.Write(OUT_PACKET_PASS_DENY);
                    connection.TrySendPacket(builder.Array, builder.Length);
                }
            }
        }

        public static void Authenticate(TCPWrapper connection)
        {
            Log.Write($"RCON connection authentication from  {connection.Client?.RemoteEndPoint}");
            // The list and the log subscription are created together on the first login, so
            // LogHandler is attached once.
            if (Authenticateds == null)
            {
                Authenticateds = new List<TCPWrapper>(3);
                UnityEngine.Application.logMessageReceived += LogHandler;
            }
            // This check keeps each connection in the list once, so ClientCount and log forwarding
            // never count it twice.
            if (!Authenticateds.Contains(connection))
                Authenticateds.Add(connection);
            using (var builder = ByteBuilder.Get())
            {
                builder.Write(ClientMessageType.RCONPacket);
                builder.Write(OUT_PACKET_PASS_ACCEPT);
                connection.TrySendPacket(builder.Array, builder.Length);
            }
        }

        public static void HandleChatPacket(ByteReader packet, TCPWrapper connection)
        {
            if (CheckAuthenticated(connection))
                Chatting.Chat.ReceiveServer(packet.ReadString());
        }

        public static void HandleQuitPacket(ByteReader packet, TCPWrapper connection)
        {
            if (CheckAuthenticated(connection))
            {
                Log.WriteWarning("Shutting down because of RCON packet");
                Welremex.Application.QueueKill();
            }
        }

        public static void HandlePlayersPacket(ByteReader packet, TCPWrapper connection)
        {
            if (!CheckAuthenticated(connection))
                return;

            int index = 0;
            var players = Players.ConnectedPlayers;
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                var pos = player.VoxelPosition;
                // The heading is sent only before the first player, and index counts the rows
                // sent. An empty player list therefore gets only the "No connected players" line.
                if (index == 0)
                    SendLog(connection, "Connected players -> index: name | id | [x, y, z]");
                // Each row reads like "0 | name | id | [x, y, z]".
                SendLog(connection, $"{index++} | {player.Name} | {player.ID.ToStringReadable()} | [{pos.x}, {pos.y}, {pos.z}]");
            }

            if (index == 0)
                SendLog(connection, "No connected players");
        }

        /// <summary>
        /// Each message is RCONPacket, then OUT_PACKET_LOG, then the text.
        /// </summary>
        public static void SendLog(TCPWrapper wrapper, string text)
        {
            using (var builder = ByteBuilder.Get())
            {
                builder.Write(ClientMessageType.RCONPacket);
                builder.Write(OUT_PACKET_LOG);
                builder.Write(text);
                wrapper.TrySendPacket(builder.Array, builder.Length);
            }
        }

        public static bool CheckAuthenticated(Players.PlayerID id)
        {
            // Players without a Steam ID pass, as do all players when the network is not
            // NetworkSteam. A Steam player passes only if its state exists, has a TCP connection,
            // and that wrapper is authenticated; otherwise the TCP overload closes the wrapper.
            if (!id.HasSteamID)
                return true;
            if (!(NetworkWrapper.Network is NetworkSteam steam))
                return true;
            return steam.TryGetState(id.SteamID, out NetworkSteam.PlayerConnectionState state) && state.HasTCPConnection && CheckAuthenticated(state.TcpWrapper);
        }

        /// <summary>
        /// Runs the same test as CheckAuthenticated, but an unauthenticated wrapper is left open.
        /// </summary>
        public static bool CheckAuthenticatedNoKick(Players.PlayerID id)
        {
            if (!id.HasSteamID)
                return true;
            if (!(NetworkWrapper.Network is NetworkSteam steam))
                return true;
            return steam.TryGetState(id.SteamID, out NetworkSteam.PlayerConnectionState state) && state.HasTCPConnection && CheckAuthenticatedNoKick(state.TcpWrapper);
        }

        /// <summary>
        /// On failure, logs an error and closes the connection, so every handler using this drops
        /// unauthenticated clients.
        /// </summary>
        public static bool CheckAuthenticated(TCPWrapper state)
        {
            if (Authenticateds?.Contains(state) ?? false)
                return true;
            Log.WriteError($"RCON packet from {state.Client?.RemoteEndPoint} requires authenticating first");
            state.Close();
            return false;
        }

        /// <summary>
        /// Returns false before any login has created the list.
        /// </summary>
        public static bool CheckAuthenticatedNoKick(TCPWrapper state)
        {
            return Authenticateds?.Contains(state) ?? false;
        }

        /// <summary>
        /// Forwards only the message text of each Unity log entry, without stack trace or type, to
        /// every authenticated connection.
        /// </summary>
        static void LogHandler(string condition, string stackTrace, LogType type)
        {
            if (Authenticateds != null)
                for (int i = Authenticateds.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        var state = Authenticateds[i];
                        if (state.IsConnected)
                            SendLog(state, condition);
                        else
                            Authenticateds.RemoveAt(i);
                    }
                    catch (Exception)
                    {
                        Authenticateds.RemoveAt(i);
                    }
                }
        }
    }
}
