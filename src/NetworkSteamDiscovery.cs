/*
 * Announces this server on the local network by multicasting a packet from each usable IPv4
 * adapter every 500 ms on a background task. New constructs the object and starts the task, and
 * Dispose cancels it. Each packet carries the sending adapter's address, followed by a compressed
 * payload: game port, version, Steam ID, server name, player and slot counts, and the password and
 * modded flags. PlayerCountCacher copies the connected player count into a static field in its
 * update callback, and the background loop reads that field instead of the player list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Welremex;
using Steamworks;

namespace Networking
{
	public class NetworkSteamDiscovery : IDisposable
	{
		const int LAN_DISCOVERY_PORT = 27101;
		public const uint MAGIC_PACKET_HEADER_CLIENT = 0x8DBB3221;
		public const uint MAGIC_PACKET_HEADER_SERVER = 0x8CBA3120;
		const string MULTICAST_IP = "224.0.59.95";

		Task loopTask;
		CancellationTokenSource taskCancelToken;

		class PlayerCountCacher : ModLoaderInterfaces.IOnUpdate, ModLoaderInterfaces.IModCallbackConsumer
		{
			public static int PlayerCount;

			public void OnUpdate() => PlayerCount = Players.ConnectedPlayers.Count;
		}

		void Setup()
		{
			taskCancelToken = new CancellationTokenSource();
			loopTask = Task.Run(AsyncLoop, taskCancelToken.Token);
		}

		void AsyncLoop() 
		{
			List<Socket> sockets = new List<Socket>();
			try
			{
				CancellationToken token = taskCancelToken.Token;
				IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(MULTICAST_IP), LAN_DISCOVERY_PORT);
				List<IPEndPoint> broadcastPoints = new List<IPEndPoint>();
				foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
				{
					// Only adapters that are up, support multicast and IPv4, and are not loopback
					// get a socket.
					if (networkInterface.OperationalStatus != OperationalStatus.Up || !networkInterface.SupportsMulticast || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback || !networkInterface.Supports(NetworkInterfaceComponent.IPv4))
						continue;
					IPInterfaceProperties properties = networkInterface.GetIPProperties();
					if (properties == null)
						continue;
					foreach (UnicastIPAddressInformation unicastAddress in properties.UnicastAddresses)
					{
						if (unicastAddress.Address.AddressFamily != AddressFamily.InterNetwork)
							continue;
						Log.Write(string.Format("LAN discoverability opened on ip {0}", unicastAddress.Address));
						Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
						{
							Blocking = true,
						};
						// ReuseAddress together with non-exclusive use lets several sockets bind
						// the same port.
						sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); // multiple sockets
						sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 10); // ttl
						sock.ExclusiveAddressUse = false;
						IPEndPoint localEndPoint = new IPEndPoint(unicastAddress.Address, LAN_DISCOVERY_PORT);
						sock.Bind(localEndPoint);
						sockets.Add(sock);
						broadcastPoints.Add(localEndPoint);
						// Only each adapter's first IPv4 address gets a socket. Because the socket
						// and its endpoint are added together, sockets[i] and broadcastPoints[i]
						// always describe the same adapter.
						break;
					}
				}
				// With no usable adapter the task ends here, and the finally block still logs and
				// disposes.
				if (sockets.Count == 0)
				{
					Log.WriteWarning("No network adapter for LAN discovery?");
					return;
				}

				ByteBuilder builder = new ByteBuilder();
				ByteBuilder inner = new ByteBuilder();

				while (!token.IsCancellationRequested && !Application.IsQuiting)
				{
					for (int i = 0; i < sockets.Count; i++)
					{
						builder.Reset();
						builder.Write(MAGIC_PACKET_HEADER_CLIENT);
						// This placeholder length is patched by WriteAt once the payload size is
						// known.
						builder.Write(0); // fill in later
						int length = builder.Length;
						// This int reserves four bytes, which TryWriteBytes then overwrites with
						// the sending adapter's IPv4 address.
						builder.Write(0);
						broadcastPoints[i].Address.TryWriteBytes(new Span<byte>(builder.Array, length, 4), out _);

						inner.Reset();
						Shared.Options.HostingSettingsData setting = ServerManager.HostingSettings;
						inner.Write(setting.ServerGamePort);
						inner.WriteVariable(VersionTracker.Current.Major);
						inner.WriteVariable(VersionTracker.Current.Minor);
						inner.WriteVariable(VersionTracker.Current.Build);
						inner.WriteVariable(VersionTracker.Current.Revision);
						inner.Write(SteamGameServer.GetSteamID().m_SteamID);
						inner.Write(ServerManager.HostingSettings.ServerName);
						inner.WriteVariable(NetworkSteamDiscovery.PlayerCountCacher.PlayerCount);
						inner.WriteVariable(setting.MaxPlayerCount);
						inner.Write(setting.HasPassword);
						inner.Write(ModLoader.IsMarkedModded);

						builder.WriteCompressed(inner);

						// The length field excludes the magic and length fields, which the code
						// counts as four bytes each.
						builder.WriteAt(4, builder.Length - 4 - 4);
						sockets[i].SendTo(builder.Array, builder.Length, SocketFlags.None, endPoint);
					}

					// Waiting on the token's handle pauses 500 ms between rounds but wakes at once
					// when Dispose cancels.
					token.WaitHandle.WaitOne(500);
				}
			}
			catch (Exception e)
			{
				Log.WriteException("Exception on LAN discoverability job:", e);
			}
			finally
			{
				// Runs on every exit, including the early return and exceptions, so every socket
				// created is disposed.
				Log.Write("NetworkDiscovery closed");
				for (int i = 0; i < sockets.Count; i++)
					sockets[i].Dispose();
			}
		}

		public void Dispose() 
		{
			// Cancelling wakes the loop's wait. The wait below is capped at 500 ms.
			taskCancelToken.Cancel();
			loopTask.Wait(500);
			if (loopTask.IsFaulted)
				Log.WriteException("Exception happened in LAN discovery listener:", loopTask.Exception);
		}

		public static NetworkSteamDiscovery New()
		{
			NetworkSteamDiscovery result = new NetworkSteamDiscovery();
			result.Setup();
			return result;
		}
	}
}
