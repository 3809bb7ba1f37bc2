using System.Net;
using System.Net.Sockets;
using Welremex;
using Welremex.Networking;
using Shared.Networking;

namespace Networking
{
	/// <summary>
	/// Only hosts on a port, does not handle server clients
	/// </summary>
	public class NetworkLocal : INetwork
	{
		const int GamePort = 42060;

		// Used for the server to avoid congestion
		TcpListener? listener;

		readonly MetaMessageTracker metaMessages;
		readonly Players.Player localHost;

		/// The one-player socket to communicate with the local host
		public TCPWrapper? Client
		{ get; private set; }

		public NetworkLocal()
		{
			// Flushed batches go through SendMessage, so a failed batch write also resets the
			// connection.
			metaMessages = new MetaMessageTracker(SendMessage);

			// Get the local host player to remove them later
			localHost = Players.GetPlayer(Players.GetSingleplayerID());

			// Start listening for messages on the port
			listener = new TcpListener(IPAddress.Loopback, GamePort);
			listener.Start();
		}

		public void OnUpdate()
		{
			// Send all meta messages
			metaMessages.Flush();

			// Update packets
			if (Client != null)
			{
				// Stop updating packets when the client disconnects, could lead to deadlocks
				if (!Client.Update())
					Reset();
			}
			// Accept new clients
			else if (listener!.Pending())
			{
				// Only one client is served: the listener stops after this accept and is started
				// again only when that client leaves.
				Client = new TCPWrapper(listener.AcceptSocket());
				// Authentication runs before the local host is connected as a player.
				RCONHandler.Authenticate(Client);
				
				// Stop the server from accepting more players to avoid congestion
				listener.Stop();

				// Add the local client
				Players.Connect(localHost.ID);
			}
		}

		public void Disconnect(Players.PlayerID id)
		{
			// Disconnect the player
			Client?.Close();
			Client = null;

			// Allow another player to join to replace the one that just left
			// Disable this if we're quitting
			if (!Application.IsQuitQueued)
				listener!.Start();
		}

		public void Close()
		{
			Reset();
			// Reset restarts the listener when a client existed and no quit is queued, so Stop has
			// to come after it to leave the listener closed.
			listener?.Stop();
		}

		public void Send(byte[] data, int dataLength, Players.Player? goal, bool bypassMeta)
		{
			NetworkStatistics.PreparedPacket(dataLength);

			// A packet is batched into the meta messages when it fits; the tracker gets a single
			// retry after flushing.
			if (!bypassMeta && metaMessages.TryWrite(data, dataLength, goal!))
				return;

			// Try again if we were unable to send a good writing
			metaMessages.Flush(goal!);
			// The pending batch for goal is flushed even when bypassMeta is set, so queued meta
			// messages still go out before this packet.
			if (!bypassMeta && metaMessages.TryWrite(data, dataLength, goal!))
				return;

			// This failed for some reason, just write it now
			SendMessage(data, dataLength, goal!);
		}

		void SendMessage(byte[] data, int dataLength, Players.Player goal)
		{
			if (Client == null)
				return;

			if (Client.TrySendPacket(data, dataLength) == TCPWrapper.ESocketWriteResult.Success)
				NetworkStatistics.SentPacket(dataLength, 4);
			else
				Reset();
		}

		public EMessageResult TryGetMessage(out Players.Player player, out ByteBuilder data)
		{
			// Both outs are null on every path except Success.
			player = null;
			data = null;

			if (Client == null)
				return EMessageResult.NoMessageDone;

			TCPWrapper.ESocketReadResult packetResult = Client.TryReadPacket(out data);
			switch (packetResult)
			{
				case TCPWrapper.ESocketReadResult.NoResult: return EMessageResult.NoMessageDone;
				case TCPWrapper.ESocketReadResult.Success:
					// Every packet is attributed to the local host, since the single client is the
					// only peer.
					player = localHost;
					Shared.Networking.NetworkStatistics.ReceiveBytes(data.Length, 4);
					return EMessageResult.Message;
				default:
					Reset();
					Client = null;

					return EMessageResult.NoMessageDone;
			}
		}

		void Reset()
		{
			// Handle disconnecting the local player because there is no client for me to set off the event in
			// The client always sets in "Disconnecting" mode before removing the player from the server
			if (localHost.HasConnection)
			{
				localHost.ConnectionState = Players.EConnectionState.Disconnecting;
				Players.Disconnect(localHost);
			}

			if (Client != null)
			{
				Client?.Close();
				Client = null;

				// Allow another player to join to replace the one that just left
				// Disable this if we're quitting
				if (!Application.IsQuitQueued)
					listener!.Start();
			}
		}

		public int GetBufferSendDelayMS(Players.Player player, out int queuedBytes, out int maxSendRate)
		{
			queuedBytes = 0;
			// 1073741824 is 2^30 bytes. Together with zero queued bytes and zero delay, this
			// reports that loopback sending is never throttled.
			maxSendRate = 1073741824;

			return 0;
		}
		public bool TryGetConnectionRealTimeStatus(Players.Player player, out Steamworks.SteamNetConnectionRealTimeStatus_t stat)
		{
			// No real-time status exists for a plain TCP socket, so a default struct is returned
			// with false.
			stat = new Steamworks.SteamNetConnectionRealTimeStatus_t();
			return false;
		}
	}

	/// <summary>
	/// Only joins a port, does not handle server setup or host clients
	/// </summary>
	public class NetworkSinglePlayer : INetwork
	{
		readonly MetaMessageTracker metaMessages;
		readonly Players.Player localHost;

		/// The one-player single player socket to communicate with the server
		public TCPWrapper? Client
		{ get; private set; }

		public NetworkSinglePlayer()
		{
			metaMessages = new MetaMessageTracker(SendMessage);

			// Get the local host player to remove them later
			localHost = Players.GetPlayer(Players.GetSingleplayerID());

			// Get port
			int port = UnityWrapper.AutoLaunchArguments.SinglePlayerPort;

			// Join the server
			Log.Write("Starting connection to 127.0.0.1:{0}", port);
			(bool success, TCPWrapper? client) = TCPWrapper.TryConnectLoopBack(port);
			// On failure the kill is queued and Client stays null, so Send, OnUpdate and
			// TryGetMessage do nothing from then on.
			if (!success)
			{
				// Stop the connection and quit
				client!.Close();
				Log.WriteWarning("Failed to connect to loopback IP!");

				Application.QueueKill();
				return;
			}

			Client = client;
			RCONHandler.Authenticate(Client!);

			// Add the local client
			Players.Connect(localHost.ID);

			Log.Write("Started SP networking");
		}

		public void OnUpdate()
		{
			metaMessages.Flush();

			// Any failed update ends the connection and, through CloseInternal, the server.
			if (Client != null && !Client!.Update())
				CloseInternal();
		}

		public void Disconnect(Players.PlayerID id)
		{
			// The id is ignored because there is only one connection to close.
			Close();
		}

		public void Close()
		{
			CloseInternal();
		}

		void CloseInternal()
		{
			// Disconnect the player
			Client?.Close();
			Client = null;

			// Disable this if we're quitting
			if (!Application.IsQuitQueued)
			{
				// This means we lost connection somehow, good luck!
				Log.WriteWarning("Stopping server because we lost connection to the client");
				// The server does not outlive its single client unless a quit is already under
				// way.
				Application.QueueKill();
			}
		}

		public void Send(byte[] data, int dataLength, Players.Player goal, bool bypassMeta)
		{
			NetworkStatistics.PreparedPacket(dataLength);

			if (!bypassMeta && metaMessages.TryWrite(data, dataLength, goal))
				return;

			// Try again if we were unable to send a good writing
			metaMessages.Flush(goal);
			if (!bypassMeta && metaMessages.TryWrite(data, dataLength, goal))
				return;

			// This failed for some reason, just write it now
			SendMessage(data, dataLength, goal);
		}

		void SendMessage(byte[] data, int dataLength, Players.Player goal)
		{
			if (Client == null)
				return;

			if (Client.TrySendPacket(data, dataLength) == TCPWrapper.ESocketWriteResult.Success)
				NetworkStatistics.SentPacket(dataLength, 4);
			else
				CloseInternal();
		}

		public EMessageResult TryGetMessage(out Players.Player player, out ByteBuilder data)
		{
			player = null;
			data = null;

			if (Client == null)
				return EMessageResult.NoMessageDone;

			// Try reading a packet, breaking out if none exists
			TCPWrapper.ESocketReadResult packetResult = Client.TryReadPacket(out data);
			switch (packetResult)
			{
				case TCPWrapper.ESocketReadResult.NoResult: return EMessageResult.NoMessageDone;
				case TCPWrapper.ESocketReadResult.Success:
					player = localHost;
					NetworkStatistics.ReceiveBytes(data.Length, 4);
					return EMessageResult.Message;
				default:
					CloseInternal();
					return EMessageResult.NoMessageDone;
			}
		}

		public int GetBufferSendDelayMS(Players.Player player, out int queuedBytes, out int maxSendRate)
		{
			queuedBytes = 0;
			maxSendRate = 1073741824;

			return 0;
		}
		public bool TryGetConnectionRealTimeStatus(Players.Player player, out Steamworks.SteamNetConnectionRealTimeStatus_t stat)
		{
			stat = new Steamworks.SteamNetConnectionRealTimeStatus_t();
			return false;
		}
	}
}
