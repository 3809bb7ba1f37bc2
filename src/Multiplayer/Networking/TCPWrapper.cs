/*
 * Frames outgoing packets as a length header followed by the payload, batches them into pooled
 * buffers, and reassembles incoming packets from the same framing on the caller's thread. Sending
 * is split between the caller and one static background thread shared by every wrapper.
 * TrySendPacket and Flush move full buffers into a per-wrapper queue and signal that thread.
 * TCPSending then issues one asynchronous send per wrapper at a time, and IO_Completed frees the
 * buffer and the per-wrapper lock. Close only sets QueueClose, and the sending thread shuts the
 * socket down once that wrapper's queue is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Welremex.Threading;

namespace Welremex.Networking
{
	public class TCPWrapper
	{
		/// <summary>
		/// Applied to both the kernel receive and send buffers in SetupSocket, which makes each 128
		/// KiB.
		/// </summary>
		private const int WINDOW_SIZE = 131072;
		/// <summary>
		/// Size threshold for one batched write buffer: a buffer is handed to the sending thread
		/// before it would reach this many bytes.
		/// </summary>
		private const int BUFFER_SIZE = 65536;

		public enum ESocketReadResult
		{
			Success,
			NoResult,
			Disconnected
		}

		public enum ESocketWriteResult
		{
			Success,
			Disconnected
		}

		public Socket Client { get; private set; }

		/// <summary>
		/// Turns false as soon as Close has been requested, even while the socket itself is still
		/// open and draining.
		/// </summary>
		public bool IsConnected { get { return !QueueClose && Client != null && Client.Connected; } }

		public bool IsLoopBack
		{
			get
			{
				// Needs a connected socket, since RemoteEndPoint is cast to IPEndPoint directly.
				IPAddress remote = ((IPEndPoint)Client.RemoteEndPoint).Address;
				if (remote.IsIPv4MappedToIPv6)
				{
					remote = remote.MapToIPv4();
				}
				return IPAddress.IsLoopback(remote);
			}
		}

		private BinaryReader clientReader;
		private ByteBuilder writeBuffer;

		/// <summary>
		/// IncomingPacketSize of 0 means the next read expects a 4-byte header, and
		/// IncomingPacketRead counts payload bytes received so far across calls.
		/// </summary>
		private int IncomingPacketSize, IncomingPacketRead;
		private ByteBuilder IncomingPacket;

		/// <summary>
		/// Written by the caller in Flush and drained by the sending thread, so every access locks
		/// the queue itself.
		/// </summary>
		private Queue<ByteBuilder> BuffersToFlush = new Queue<ByteBuilder>(3);
		/// <summary>
		/// The single buffer currently handed to SendAsync, set only by the sending thread and
		/// cleared when the send completes or fails.
		/// </summary>
		private ByteBuilder BufferBeingFlushed;
		private bool QueueClose;
		/// <summary>
		/// Shared by the sending thread and every wrapper that has a stream, guarded by locking the
		/// list.
		/// </summary>
		private static List<TCPWrapper> AllWrappers = new List<TCPWrapper>();

		public TCPWrapper()
		{
			Client = GetSocket();
			SetupSocket();
		}
		public TCPWrapper(Socket client)
		{
			this.Client = client;
			SetupSocket();
			// With ownsSocket false, closing the reader leaves the socket open, so TCPSending
			// closes Client itself.
			SetStream(new NetworkStream(client, false));
		}

		public static (bool, TCPWrapper) TryConnectLoopBack(int port)
		{
			TCPWrapper wrapper = new TCPWrapper();
			// The wrapper is returned even when the connect fails, so the caller still receives
			// the unconnected instance.
			return (wrapper.Connect(IPAddress.Loopback, port), wrapper);
		}

		/// <summary>
		///     Tries to connect to the specified destination IP address and port number.
		/// </summary>
		/// <param name="address">The ip address for the connection.</param>
		/// <param name="port">The port of the connection.</param>
		/// <returns>Whether or not the connection was successful.</returns>
		public bool Connect(IPAddress address, int port)
		{
			// No reopening closed sockets!
			if (QueueClose)
			{
				return false;
			}
			try
			{
				if (Client == null)
				{
					return false;
				}
				Client.Connect(address, port);
				// The reader and sending-thread registration exist only after a successful
				// connect, so TryReadPacket must not be called before this.
				SetStream(new NetworkStream(this.Client, false));
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		///     Tries to connect to the specified destination IP address and port number.
		/// </summary>
		/// <param name="address">The ip address for the connection.</param>
		/// <param name="port">The port of the connection.</param>
		/// <returns>Whether or not the connection was successful.</returns>
		public bool Connect(string address, int port)
		{
			// No reopening closed sockets!
			if (QueueClose)
			{
				return false;
			}
			try
			{
				if (Client == null)
				{
					return false;
				}
				Client.Connect(address, port);
				SetStream(new NetworkStream(this.Client, false));
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Hands a partly filled write buffer to the sending thread, so small packets go out
		/// without waiting for the size threshold.
		/// </summary>
		public bool Update()
		{
			if (QueueClose)
			{
				return false;
			}
			try
			{
				if (IsConnected)
				{
					if (writeBuffer != null)
					{
						return Flush();
					}
					return true;
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void Close()
		{
			if (QueueClose)
			{
				return;
			}
			if (Client != null)
			{
				try
				{
					if (writeBuffer != null && Client.Connected)
					{
						// Flushing before QueueClose is set matters, because Flush refuses to
						// queue anything once closing has begun.
						Flush();
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					// Teardown happens later on the sending thread, after it finds no buffer left
					// to send for this wrapper.
					QueueClose = true;
					Log.Write("Closing socket (called Close())");
				}
			}
		}

		public ESocketWriteResult TrySendPacket(byte[] data, int dataLength)
		{
			// Null or zero-length data is reported as Success without writing anything.
			if (data != null && dataLength != 0)
			{
				if (QueueClose)
				{
					return ESocketWriteResult.Disconnected;
				}
				try
				{
					if (Client != null && Client.Connected)
					{
						if (writeBuffer == null)
						{
							writeBuffer = Buffers.Get();
						}
						else if(writeBuffer.Length + dataLength >= BUFFER_SIZE)
						{
							if (!Flush())
							{
								return ESocketWriteResult.Disconnected;
							}
							writeBuffer = Buffers.Get();
						}

						writeBuffer.Write(dataLength);
						writeBuffer.Write(data, 0, dataLength);
						// A packet at least as large as a whole buffer is sent at once rather than
						// waiting for more data.
						if (dataLength >= BUFFER_SIZE)
						{
							if (!Flush())
							{
								return ESocketWriteResult.Disconnected;
							}
						}

						return  ESocketWriteResult.Success;
					}
					else
					{
						return ESocketWriteResult.Disconnected;
					}
				}
				catch (Exception)
				{
					// Any exception marks the wrapper for closing, so later sends and reads report
					// Disconnected.
					QueueClose = true;
					return ESocketWriteResult.Disconnected;
				}
			}
			return ESocketWriteResult.Success;
		}

		public ESocketReadResult TryReadPacket(out ByteBuilder data)
		{
			data = null;
			if (QueueClose)
			{
				return ESocketReadResult.Disconnected;
			}
			try
			{
				if (Client != null && Client.Connected)
				{
					// We are waiting for a header
					if (IncomingPacketSize == 0)
					{
						// Not enough for header, don't read it
						if (Client.Available < 4)
						{
							// Readable with nothing to read: the other side closed the connection
							if (Client.Poll(0, SelectMode.SelectRead) && Client.Available == 0)
							{
								return ESocketReadResult.Disconnected;
							}
							return ESocketReadResult.NoResult;
						}
						
						// Got good header, read it in
						IncomingPacketSize = clientReader.ReadInt32();
						// A bad size returns Disconnected without setting QueueClose. A header of
						// 0 leaves the wrapper waiting for a header again, so that packet yields
						// NoResult.
						if (IncomingPacketSize < 0 || IncomingPacketSize > SocketWrapper.MAX_SIZE)
						{
							return ESocketReadResult.Disconnected;
						}
						if (IncomingPacket == null)
						{
							IncomingPacket = ByteBuilder.Get();
						}
						else
						{
							IncomingPacket.Reset();
						}
						IncomingPacket.EnsureCapacity(IncomingPacketSize);
						IncomingPacketRead = 0;
					}

					// Read in as much as possible for the current packet
					int toRead;
					// Example: for a 1000-byte packet with 600 bytes available, 600 are received
					// and NoResult is returned, and the next call skips the header and reads the
					// last 400.
					while ((toRead = Math.Min(IncomingPacketSize - IncomingPacketRead, Client.Available)) > 0)
					{
						int actualRead = Client.Receive(IncomingPacket.Array, IncomingPacketRead, toRead, SocketFlags.None);
						// Disconnected!
						if (actualRead == 0)
						{
							return ESocketReadResult.Disconnected;
						}
						IncomingPacketRead += actualRead;
						// Done reading packet
						if (IncomingPacketRead == IncomingPacketSize)
						{
							// IncomingPacket is cleared, so the returned builder belongs to the
							// caller and the next packet takes a fresh one from ByteBuilder.Get.
							data = IncomingPacket;
							data.SetLength(IncomingPacketSize);
							IncomingPacketRead = 0;
							IncomingPacketSize = 0;
							IncomingPacket = null;
							return ESocketReadResult.Success;
						}
					}
					return ESocketReadResult.NoResult;
				}
				else
				{
					data = null;
					return ESocketReadResult.Disconnected;
				}
			}
			catch (Exception)
			{
				return ESocketReadResult.Disconnected;
			}
		}

		/// <summary>
		///     Moves the pending write buffer into the flushing queue and wakes the sending thread.
		/// </summary>
		/// <returns>Whether or not the socket is still connected.</returns>
		private bool Flush()
		{
			if (QueueClose)
			{
				return false;
			}
			try
			{
				if (this.Client != null && this.Client.Connected)
				{
					if (writeBuffer != null)
					{
						lock(BuffersToFlush)
						{
							BuffersToFlush.Enqueue(writeBuffer);
							writeBuffer = null;
						}
						// Wakes the sending thread early instead of leaving the buffer until its
						// next timed wakeup.
						SendingThread.AutoResetEvent.Set();
					}
					return true;
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private void SetStream(NetworkStream stream)
		{
			clientReader = new BinaryReader(stream);
			StartThreadIfNeeded();
		}

		private void StartThreadIfNeeded()
		{
			if (!IsConnected)
			{
				Log.WriteWarning("Socket not connected yet!");
			}
			lock(AllWrappers)
			{
				if (!AllWrappers.Contains(this))
				{
					AllWrappers.Add(this);
				}
			}
			// Double-checked creation, locking on the pool object, ensures at most one sending
			// thread exists for all wrappers.
			if (SendingThread == null)
			{
				lock (Buffers)
				{
					if (SendingThread == null)
					{
						SendingThread = new ThreadSafeQuitWrapper("tcp sending", TCPSending, ThreadSafeQuitWrapper.EQuitType.Automatic, System.Threading.ThreadPriority.Highest);
					}
				}
			}
		}


		private static ThreadedObjectPool<ByteBuilder> Buffers = new ThreadedObjectPool<ByteBuilder>(null, 32, builder => builder.Reset(), null);
		private static ThreadSafeQuitWrapper SendingThread;
		private static bool TCPSending(ThreadSafeQuitWrapper threadWrapper)
		{
			bool hadData = true;
			while(hadData && !Application.IsQuitQueued && hadData)
			{
				hadData = false;
				// The count is read once, and the index is rechecked under the lock because the
				// list may shrink during the pass.
				int count = AllWrappers.Count;
				for (int index = 0; index < count; index++)
				{
					TCPWrapper toWrite;
					lock(AllWrappers)
					{
						if (index >= AllWrappers.Count)
						{
							continue;
						}
						toWrite = AllWrappers[index];
						if (toWrite.Client == null || !toWrite.Client.Connected)
						{
							AllWrappers.RemoveAt(index);
							continue;
						}
					}
					// A wrapper whose previous send is still in flight is skipped, which keeps
					// each wrapper at one outstanding SendAsync and its bytes in order.
					if(!toWrite.tcpSocketArgsLocked.TryEnterNoSpin())
					{
						continue;
					}
					if(toWrite.BufferBeingFlushed == null)
					{
						lock(toWrite.BuffersToFlush)
						{
							if(toWrite.BuffersToFlush.Count > 0)
							{
								toWrite.BufferBeingFlushed = toWrite.BuffersToFlush.Dequeue();
							}
						}
					}
					if(toWrite.BufferBeingFlushed == null)
					{
						// Reached only when nothing is queued or in flight, so a closing wrapper's
						// pending data is sent before the socket is shut down.
						if(toWrite.QueueClose)
						{
							lock(AllWrappers)
							{
								AllWrappers.Remove(toWrite);
							}
							toWrite.clientReader.Close();
							toWrite.clientReader = null;
							Buffers.Return(toWrite.writeBuffer);
							toWrite.writeBuffer = null;
							toWrite.Client.Shutdown(SocketShutdown.Both);
							toWrite.Client.Close();
							toWrite.Client = null;
						}
						toWrite.tcpSocketArgsLocked.Exit();
					}
					else
					{
						try
						{
							hadData = true;
							toWrite.tcpSocketArgs.SetBuffer(toWrite.BufferBeingFlushed.Array, 0, toWrite.BufferBeingFlushed.Length);
							// SendAsync returns false when it completed synchronously, and then
							// the Completed event is not raised, so the handler is called here.
							if (!toWrite.Client.SendAsync(toWrite.tcpSocketArgs))
							{
								//the data was sent so quickly the callback is registered as complete synchronously
								toWrite.IO_Completed(null, toWrite.tcpSocketArgs);
							}
						}
						catch (Exception ex)
						{
							Log.WriteException("Closing socket due to send exception", ex);
							toWrite.QueueClose = true;
							Buffers.Return(toWrite.BufferBeingFlushed);
							toWrite.BufferBeingFlushed = null;
							toWrite.tcpSocketArgsLocked.Exit();
						}
					}
				}
			}

			// Blocks until a Set from Flush or IO_Completed, or at most 5 ms, before returning.
			threadWrapper.AutoResetEvent.WaitOne(5);
			return true;
		}

		private void SetupSocket()
		{
			Client.ReceiveBufferSize = WINDOW_SIZE;
			Client.SendBufferSize = WINDOW_SIZE;
			// Disables Nagle's algorithm so small batched packets are not held back by the OS.
			Client.NoDelay = true;
			// Linger enabled with a zero timeout makes Close reset the connection immediately and
			// discard unsent data.
			Client.LingerState = new LingerOption(true, 0);

			tcpSocketArgs = new SocketAsyncEventArgs();
			tcpSocketArgs.Completed += IO_Completed;
			// IO_Completed uses this token to find the wrapper whose send finished.
			tcpSocketArgs.UserToken = this;
		}

		SpinLock tcpSocketArgsLocked;

		/// <summary>
		/// Runs on an I/O thread for asynchronous sends or on the sending thread for synchronous
		/// ones. In both cases it returns the sent buffer to the pool and releases the wrapper's
		/// lock.
		/// </summary>
		private void IO_Completed(object sender, SocketAsyncEventArgs e)
		{
			if(e.UserToken is TCPWrapper wrapper)
			{
				// determine which type of operation just completed and call the associated handler

				switch(e.LastOperation)
				{
					case SocketAsyncOperation.Send:
						if (e.SocketError != SocketError.Success)//for some reason we get failures here from the native code socket that the managed library never sees
						{
							// close the socket if there was an error
							if (!wrapper.QueueClose)
							{
								Log.Write(string.Format("Closing socket due to error; {0}", e.SocketError));
								wrapper.QueueClose = true;
							}
							Buffers.Return(wrapper.BufferBeingFlushed);
							wrapper.BufferBeingFlushed = null;
							wrapper.tcpSocketArgsLocked.Exit();
						}
						else
						{
							Buffers.Return(BufferBeingFlushed);
							BufferBeingFlushed = null;
							wrapper.tcpSocketArgsLocked.Exit();
							if (BuffersToFlush.Count > 0)
							{
								// Signals the sending thread again when more buffers are waiting,
								// so they go out without the 5 ms wait.
								SendingThread.AutoResetEvent.Set();
							}
						}
						break;
					default:
						wrapper.tcpSocketArgsLocked.Exit();
						throw new ArgumentException("The last operation completed on the socket was not a receive or send");
				}
			}
		}		

		private static Socket GetSocket()
		{
			if (Socket.OSSupportsIPv6)
			{
				try
				{
					// DualMode lets one IPv6 socket also connect to IPv4 addresses, and IPv4-only
					// is used when IPv6 is unsupported or creation throws.
					return new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp) { DualMode = true };
				}
				catch (Exception ex)
				{
					Log.WriteException("Exception trying to make IPv6 socket despite it being reported as supported; trying IPv4 fallback", ex);
				}
			}
			return new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		}

		/// <summary>
		/// Reused for every send of this wrapper, which is valid only because the spin lock keeps
		/// one send outstanding at a time.
		/// </summary>
		private SocketAsyncEventArgs tcpSocketArgs;  //preinit a socketasync for sending, we can reuse this. It's epic.
	}
}
