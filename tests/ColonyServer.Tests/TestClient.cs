/*
 * A TCP test client for the colony server. The constructor connects locally and starts a
 * background thread that reads length-prefixed frames, unpacks batched meta messages, and appends
 * each stored packet to Received in arrival order. Tests call Mark to note the current count, send
 * a request, and wait for an answer at or after that mark, so older packets cannot satisfy the
 * wait. Join runs the loading handshake, including fetching the file that fills TypeByName, and
 * must come before any lookup by block name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Shared;
using Shared.Networking;
using Welremex;
using Xunit;
using Vector3Int = Welremex.Vector3Int;

namespace ColonyServer.Tests
{
	public sealed partial class TestClient : IDisposable
	{
		/// <summary>
		/// Written by the reader thread and read by tests, so every access locks the list itself.
		/// Each entry keeps the full packet bytes, including the message type.
		/// </summary>
		public readonly List<KeyValuePair<ClientMessageType, byte[]>> Received = new List<KeyValuePair<ClientMessageType, byte[]>>();

		/// <summary>
		/// Filled from the mapping file on the reader thread. Count and ReadMapping lock it, while
		/// the direct indexers read it after Join has waited for it to fill.
		/// </summary>
		public readonly Dictionary<string, ushort> TypeByName = new Dictionary<string, ushort>();

		private readonly TcpClient tcp = new TcpClient { NoDelay = true };

		private readonly NetworkStream stream;

		/// <summary>
		/// Stays -1 until a ReceiveItemTypes packet gives the id of the file holding the
		/// name-to-type mapping.
		/// </summary>
		private int mappingFile = -1;

		/// <summary>
		/// Reassembly buffer for the file being received; fileFill counts the bytes filled so far.
		/// </summary>
		private byte[] file;

		private int fileFill;

		private int fileId;

		public TestClient()
		{
			tcp.Connect(IPAddress.Loopback, ServerProcess.LocalHostPort);
			stream = tcp.GetStream();
			new Thread(ReadLoop) { IsBackground = true }.Start();
		}

		public void Send(ServerMessageType type, Action<ByteBuilder> body)
		{
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				builder.Write(type);
				body(builder);
				// Each frame is a 4-byte length in machine byte order, matching the decoding in
				// ReadLoop, followed by the message type and body.
				byte[] frame = new byte[4 + builder.Length];
				BitConverter.TryWriteBytes(frame.AsSpan(), builder.Length);
				Buffer.BlockCopy(builder.Array, 0, frame, 4, builder.Length);
				// Locking on tcp keeps frames from the keep-alive thread and the test thread from
				// interleaving.
				lock (tcp)
				{
					stream.Write(frame);
				}
			}
		}

		public int Mark()
		{
			lock (Received)
			{
				return Received.Count;
			}
		}

		/// <summary>
		/// Polls every 50 ms, rescanning from index from on each pass, and returns the first packet
		/// of that type the predicate accepts. The predicate's reader is already past the message
		/// type. Returns null on timeout.
		/// </summary>
		public byte[] WaitFor(ClientMessageType type, Func<ByteReader, bool> match = null, double seconds = 30, int from = 0)
		{
			Stopwatch clock = Stopwatch.StartNew();
			while (clock.Elapsed < TimeSpan.FromSeconds(seconds))
			{
				lock (Received)
				{
					for (int i = from; i < Received.Count; i++)
					{
						if (Received[i].Key != type)
						{
							continue;
						}
						if (match == null)
						{
							return Received[i].Value;
						}
						using (ByteReader reader = ByteReader.Get(Received[i].Value))
						{
							reader.ReadClientMessageType();
							if (match(reader))
							{
								return Received[i].Value;
							}
						}
					}
				}
				Thread.Sleep(50);
			}
			return null;
		}

		public Vector3Int Position()
		{
			using (ByteReader reader = ByteReader.Get(WaitFor(ClientMessageType.SetPositionRotationHealth)))
			{
				reader.ReadClientMessageType();
				return new Vector3Int(reader.ReadVector3Single());
			}
		}

		public bool ChangeBlock(Vector3Int position, ushort oldType, ushort newType)
		{
			int from = Mark();
			Send(ServerMessageType.ChangeBlock, builder =>
			{
				builder.Write((byte)0);
				builder.Write(position);
				builder.Write(oldType);
				builder.Write(newType);
				PlayerClickedData click = PlayerClickedData.PoolGet();
				click.TypeSelected = click.TypeToBuild = newType;
				click.WriteTo(builder);
				PlayerClickedData.PoolReturn(click);
			});
			// The acceptance reply is only looked for after the mark, so an earlier acceptance
			// cannot be mistaken for this one.
			byte[] answer = WaitFor(ClientMessageType.ServerBlockChangeAccepted, null, 30, from);
			Assert.NotNull(answer);
			using (ByteReader reader = ByteReader.Get(answer))
			{
				reader.ReadU16();
				return reader.ReadBool();
			}
		}

		public void RequestFile(int id)
		{
			Send(ServerMessageType.ClientFileTableDifference, builder =>
			{
				// Asks for a single file id, with the id list compressed inside the packet.
				builder.WriteVariable(1);
				using (ByteBuilder inner = ByteBuilder.Get())
				{
					inner.WriteVariable(id);
					builder.WriteCompressed(inner);
				}
			});
		}

		public void Join()
		{
			int from = Mark();
			Send(ServerMessageType.RequestLoadingData, builder => { });
			Assert.NotNull(WaitFor(ClientMessageType.LoadingFinalized, null, 30, from));
			// mappingFile is set by the reader thread when ReceiveItemTypes arrives during
			// loading. The loop then waits up to 15 seconds for ReadMapping to fill TypeByName,
			// without failing if it stays empty.
			RequestFile(mappingFile);
			Stopwatch clock = Stopwatch.StartNew();
			while (Count(TypeByName) == 0 && clock.Elapsed < TimeSpan.FromSeconds(15))
			{
				Thread.Sleep(50);
			}
			Send(ServerMessageType.RequestWorld, builder => builder.Write(64));
			Assert.NotNull(WaitFor(ClientMessageType.SetPositionRotationHealth, null, 30, from));
		}

		/// <summary>
		/// Reads the player position once, then resends it as a position update every 10 seconds on
		/// a background thread. This continues until a send throws, for example after Dispose
		/// closes the connection.
		/// </summary>
		public void KeepAlive()
		{
			UnityEngine.Vector3 position;
			using (ByteReader reader = ByteReader.Get(WaitFor(ClientMessageType.SetPositionRotationHealth)))
			{
				reader.ReadClientMessageType();
				position = reader.ReadVector3Single();
			}
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						Thread.Sleep(10000);
						Send(ServerMessageType.UpdatePlayerPosition, builder =>
						{
							builder.Write(position);
							builder.WriteVariable(0u);
							builder.WriteVariable(0u);
							builder.WriteVariable(0u);
							builder.Write(false);
						});
					}
				}
				catch (Exception)
				{
				}
			}) { IsBackground = true }.Start();
		}

		public int WaitForBlock(Vector3Int position, string type, double seconds = 60, int from = 0)
		{
			ushort index = TypeByName[type];
			return WaitForIndex(ClientMessageType.SetBlock, reader =>
			{
				reader.ReadU8();
				return reader.ReadVariableVector3Int() == position && reader.ReadVariableUShort() == index;
			}, seconds, from);
		}

		/// <summary>
		/// Finds the packet's index by reference comparison of byte arrays. A timeout gives null,
		/// which matches no entry, so the result is -1.
		/// </summary>
		public int WaitForIndex(ClientMessageType type, Func<ByteReader, bool> match, double seconds = 60, int from = 0)
		{
			byte[] found = WaitFor(type, match, seconds, from);
			lock (Received)
			{
				for (int i = from; i < Received.Count; i++)
				{
					if (Received[i].Value == found)
					{
						return i;
					}
				}
			}
			return -1;
		}

		public static bool WaitUntil(Func<bool> done, double seconds)
		{
			Stopwatch clock = Stopwatch.StartNew();
			while (!done())
			{
				if (clock.Elapsed > TimeSpan.FromSeconds(seconds))
				{
					return false;
				}
				Thread.Sleep(250);
			}
			return true;
		}

		public void WaitForChunksLoaded()
		{
			Stopwatch clock = Stopwatch.StartNew();
			// Repeats the debug chat command until its reply shows both chunk queues empty,
			// failing after 120 seconds.
			while (!Chat("/debug void", "queueInitialDone:").EndsWith("chunkPrioQueue:0, chunkMiscQueue:0"))
			{
				Assert.True(clock.Elapsed < TimeSpan.FromSeconds(120), "the chunks around the player stayed queued");
				Thread.Sleep(500);
			}
		}

		public void Dispose()
		{
			tcp.Close();
		}

		private static int Count(Dictionary<string, ushort> names)
		{
			lock (names)
			{
				return names.Count;
			}
		}

		private void ReadLoop()
		{
			byte[] head = new byte[4];
			try
			{
				while (true)
				{
					// ReadExactly throws once the connection closes, and the catch below ends the
					// thread quietly.
					stream.ReadExactly(head, 0, 4);
					byte[] data = new byte[BitConverter.ToInt32(head, 0)];
					stream.ReadExactly(data, 0, data.Length);
					Handle(data);
				}
			}
			catch (Exception)
			{
			}
		}

		private void Handle(byte[] data)
		{
			ClientMessageType type;
			using (ByteReader reader = ByteReader.Get(data))
			{
				type = reader.ReadClientMessageType();
				// Meta messages hold a compressed batch of length-prefixed packets ending with
				// length 0. Each inner packet is handled recursively, and the outer batch itself
				// is not stored.
				if (type == ClientMessageType.MetaMessage)
				{
					using (ByteReader batch = reader.ReadCompressed())
					{
						uint length;
						while ((length = batch.ReadVariableUInt()) != 0)
						{
							Handle(batch.ReadBytes((int)length));
						}
					}
					return;
				}
				if (type == ClientMessageType.ReceiveItemTypes)
				{
					mappingFile = reader.ReadVariableInt();
				}
				else if (type == ClientMessageType.FileTableDataPacket)
				{
					reader.ReadVariableUInt();
					// A second field of 0 starts a new file, carrying its total size and id and
					// resetting the buffer. Other chunks append where the last one stopped.
					if (reader.ReadVariableUInt() == 0)
					{
						file = new byte[reader.ReadVariableUInt()];
						reader.ReadU64();
						reader.ReadU64();
						fileId = reader.ReadVariableInt();
						fileFill = 0;
					}
					fileFill += reader.ReadBytes(file, fileFill, file.Length - fileFill);
					// The mapping is parsed only once the buffer is full and its id is the mapping
					// file's.
					if (fileFill == file.Length && fileId == mappingFile)
					{
						ReadMapping(file);
					}
				}
			}
			lock (Received)
			{
				Received.Add(new KeyValuePair<ClientMessageType, byte[]>(type, data));
			}
		}

		private void ReadMapping(byte[] mapping)
		{
			using (ByteReader reader = ByteReader.Get(mapping))
			using (ByteReader names = reader.ReadCompressed())
			{
				int count = names.ReadVariableInt();
				lock (TypeByName)
				{
					for (int i = 0; i < count; i++)
					{
						ushort index = names.ReadVariableUShort();
						TypeByName[names.ReadString()] = index;
					}
				}
			}
		}
	}
}
