/*
 * Wraps one Steam networking sockets connection with reliable sending, a managed overflow queue
 * and single-message receiving. The factories open a connection to localhost or to an IP endpoint,
 * and they read the send-rate clamp bounds from the same options array. TrySendMessage hands data
 * to Steam; when Steam reports its send buffer full, the bytes are copied into queuedPackets.
 * CheckFlushQueue later drains that queue in order, and TryReceiveMessage calls it on each poll of
 * an open connection. Any hard failure goes through Disconnect, which sets connectionClosed so
 * most later calls return early. CheckNagleFlush pushes out data that a successful send left
 * pending.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;
using Steamworks;
using Welremex.Collections;

namespace Welremex.Networking
{
    public class SocketWrapper
    {
        //this is already QUITE large....
        public const int MAX_SIZE = 524288;// <- this is 512 * 1024
        /// <summary>
        /// Disconnect leaves this handle in place, so connectionClosed is what guards most later
        /// calls.
        /// </summary>
        private Steamworks.HSteamNetConnection connection;

        /// <summary>
        /// FlushExisting tries to drain queuedPackets before a new send so older data goes out
        /// first. QueueIfNeeded copies the message into the queue when Steam's buffer is full or
        /// the queue could not be drained. CheckFlushQueue sends with None so a retry never
        /// re-queues or recurses.
        /// </summary>
        [Flags]
        public enum EQueueBehaviour
        {
            None = 0b00,
            FlushExisting = 0b01,
            QueueIfNeeded = 0b10,

            Default = 0b11
        }

        /// <summary>
        /// Clamp bounds for TrySetSendRate, fixed once by the constructor.
        /// </summary>
        private int minConfigRate;
        private int maxConfigRate;
        /// <summary>
        /// Messages Steam refused, oldest at the front; each entry is a private copy, so callers
        /// may reuse their buffers.
        /// </summary>
        private Deque<byte[]> queuedPackets = new Deque<byte[]>();

        /// <summary>
        /// Non-positive rates fall back to 8 KiB/s and 10 MiB/s, which covers the factories' -1
        /// not-found result, and a max below min is raised to min. For example, min 2,000,000 with
        /// max 500,000 gives both bounds 2,000,000.
        /// </summary>
        public SocketWrapper(Steamworks.HSteamNetConnection connection, int minRate = 8 * 1024, int maxRate = 10 * 1024 * 1024)
        {
            this.connection = connection;
            minRate = minRate > 0 ? minRate : 8 * 1024;
            maxRate = maxRate > 0 ? maxRate : 10 * 1024 * 1024;
            if (maxRate < minRate)
            {
                maxRate = minRate;
            }
            this.minConfigRate = minRate;
            this.maxConfigRate = maxRate;
        }

        //relay?
        public bool IsRelay
        {
            get
            {
                // False when closed or when Steam has no info for the handle; otherwise true if
                // the info names a relay POP id other than zero.
                return !IsConnectionMarkedClosed && SteamNetworking.Instance.GetConnectionInfo(connection, out SteamNetConnectionInfo_t info) && info.m_idPOPRelay.m_SteamNetworkingPOPID != 0;
            }
        }

        /// <summary>
        /// Reflects only the local flag set by Disconnect; a close by the peer shows here only
        /// after a later call fails and disconnects.
        /// </summary>
        public bool IsConnectionMarkedClosed => connectionClosed;
        private bool connectionClosed = false;
        #region SPECIALTYPECONSTRUCTORS

        /// <summary>
        /// Connects to the IPv6 loopback at port and returns null if Steam hands back an invalid
        /// handle. A null options array is sent as zero options, and the same array is scanned for
        /// SendRateMin/Max.
        /// </summary>
        public static SocketWrapper NewLoopbackTarget(ushort port, SteamNetworkingConfigValue_t[] options = null)
        {
            SteamNetworkingIPAddr addr = new SteamNetworkingIPAddr();
            addr.SetIPv6LocalHost(port);

            HSteamNetConnection connection = SteamNetworking.Instance.ConnectByIPAddress(addr, options != null ? options.Length : 0, options);

            if(connection == HSteamNetConnection.Invalid)
            {
                Log.WriteWarning($"Connection to localhost port {port} invalid");
                return null;
            }

            int minRate = GetMinRateHelper(options);
            int maxRate = GetMaxRateHelper(options);

            return new SocketWrapper(connection, minRate, maxRate);
        }

        public static SocketWrapper NewIPTarget(IPEndPoint endpoint, SteamNetworkingConfigValue_t[] options = null)
        {
            SteamNetworkingIPAddr addr = new SteamNetworkingIPAddr();
            // SetIPv6 takes 16 bytes, so an IPv4 address is first turned into its IPv4-mapped IPv6
            // form.
            addr.SetIPv6(endpoint.Address.MapToIPv6().GetAddressBytes(), (ushort)endpoint.Port);

            HSteamNetConnection connection = SteamNetworking.Instance.ConnectByIPAddress(addr, options != null ? options.Length : 0, options);

            if (connection == HSteamNetConnection.Invalid)
            {
                Log.WriteWarning($"Connection to {endpoint} invalid (steamAddr: {addr})");
                return null;
            }

            int minRate = GetMinRateHelper(options);
            int maxRate = GetMaxRateHelper(options);

            return new SocketWrapper(connection, minRate, maxRate);
        }
        #endregion

        public HSteamNetConnection Connection => connection;

        /// <summary>
        /// Writes the clamped value as both the minimum and the maximum send rate, which pins Steam
        /// to one rate; with the default bounds, 4096 is raised to 8192.
        /// </summary>
        public void TrySetSendRate(int v)
        {
            v = Math.Clamp(v, minConfigRate, maxConfigRate);
            SteamNetworking.Instance.SetConnectionConfigValue(this.connection, ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin, v);
            SteamNetworking.Instance.SetConnectionConfigValue(this.connection, ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax, v);
        }

        /// <summary>
        /// returns false if queue cant be emptied
        /// 
        /// only to be called on main thread
        /// </summary>
        public bool CheckFlushQueue()
        {
            // Disconnect has already emptied the queue here, so nothing is left to flush.
            if (connectionClosed)
            {//cant flush a closed steam connection
                return true;
            }

            byte[] bytes;
            // Peeks rather than pops, so a packet that still cannot go stays at the front and
            // order is kept; it is removed only after Success.
            while (queuedPackets.TryPeekFront(out bytes))
            {
                EMessageSendResult didSend = TrySendMessage(bytes, bytes.Length, EQueueBehaviour.None);
                switch (didSend)
                {
                    case EMessageSendResult.NoConnection:
                    case EMessageSendResult.MiscFail:
                        // Disconnect clears the queue, so true here means nothing remains to send.
                        Disconnect();
                        return true;
                    // Steam's buffer is still full; the rest waits for the next call.
                    case EMessageSendResult.MaybeSuccessNoQueue:
                        return false;//still couldnt send, abort
                    case EMessageSendResult.Success:
                        byte[] _;
                        queuedPackets.TryPopFront(out _);
                        break;//continue in the loop to see what's what
                    default:
                        Log.WriteError($"Unexpected result: {didSend}");
                        return false;
                }
            }

            return true;//it emptied the queue, we are good to go!
        }

        /// <summary>
        /// Only the first call clears the queue and closes the handle. Linger is enabled, so Steam
        /// may still finish delivering reliable data it already accepted. reason is passed on as
        /// the close reason code.
        /// </summary>
        public void Disconnect(int reason = 0)
        {
            if (!connectionClosed)
            {
                connectionClosed = true;
                queuedPackets.Clear();//who cares about performance now? this expects we'll disconnect and delete sockets...
                SteamNetworking.Instance.CloseConnection(this.connection, reason, null, true);
            }
        }

        /// <summary>
        /// Unlike TryGetStats, this neither checks the closed flag nor disconnects on failure.
        /// </summary>
        public bool GetConnectionStatusRaw(out SteamNetConnectionRealTimeStatus_t status)
        {
            return SteamNetworking.Instance.GetQuickConnectionStatus(this.connection, out status);
        }


        /// <summary>
        /// Counts only bytes in queuedPackets, not data already inside Steam's buffers; TryGetStats
        /// gives the combined figure.
        /// </summary>
        public int GetExternalQueuedPacketBytes()
        {
            int result = 0;
            for (int it = 0; it < queuedPackets.Count; it++)
            {
                result += queuedPackets[it].Length;
            }
            return result;
        }


        /// <summary>
        /// All outputs are zero when this returns false. A failed status query is treated as a dead
        /// connection and disconnects.
        /// </summary>
        public bool TryGetStats(out int queuedBytes, out int maxSendRate, out int msToClearQueue)
        {
            queuedBytes = 0;
            maxSendRate = 0;
            msToClearQueue = 0;
            if (connectionClosed)
            {//cant get stats of a closed connection
                return false;
            }

            if (SteamNetworking.Instance.GetQuickConnectionStatus(this.connection, out SteamNetConnectionRealTimeStatus_t connStats))
            {
                int queued = 0;
                for (int it = 0; it < queuedPackets.Count; it++)
                {
                    queued += queuedPackets[it].Length;
                }

                // The backlog is the local queue bytes plus Steam's pending reliable and
                // unreliable bytes.
                queuedBytes = queued + connStats.m_cbPendingReliable + connStats.m_cbPendingUnreliable;
                maxSendRate = connStats.m_nSendRateBytesPerSecond;
                msToClearQueue = (int)(connStats.m_usecQueueTime.m_SteamNetworkingMicroseconds / 1000L); //steamups according to docs are (and i quote):  "wildly optimistic", so manually calc the rest as well
                // Adds the local queue's drain time at the current rate. For example, 20,000 µs of
                // Steam queue time plus 100,000 queued bytes at 50,000 B/s gives 20 + 2000 = 2020
                // ms.
                msToClearQueue += (int)((1000L * queued) / maxSendRate);
                return true;
            }
            else
            {
                Disconnect();
                return false;
            }
        }

        //and error handling code; overload for nearly all
        public unsafe EMessageSendResult TrySendMessage(byte[] data, int dataLength, EQueueBehaviour queueBehaviour = EQueueBehaviour.Default)
        {
            fixed(byte* ptr = data)
            {
                return TrySendMessage(new IntPtr(ptr), (uint)dataLength, queueBehaviour);
            }
        }

        /// <summary>
        /// Steps run as: closed check, optional drain of older packets, a reliable send, then
        /// mapping Steam's result. If FlushExisting is set and the queue cannot be drained, the new
        /// message skips Steam and goes to HandleBufferQueue, staying behind the older ones.
        /// </summary>
        public unsafe EMessageSendResult TrySendMessage(nint data, uint dataLength, EQueueBehaviour queueBehaviour = EQueueBehaviour.Default)
        {
            if (connectionClosed)
            {
                return EMessageSendResult.NoConnection;
            }

            if ((queueBehaviour & EQueueBehaviour.FlushExisting) != (EQueueBehaviour)0 && !CheckFlushQueue())
            {
                return HandleBufferQueue();
            }

            EResult result = SteamNetworking.Instance.SendMessageToConnection(this.connection, data, dataLength, EMessageFlags.Reliable, out _);

            switch (result)
            {
                case EResult.k_EResultOK:
                    // Lets the next CheckNagleFlush push out data Steam may still be holding back.
                    isNagled = true;//mark us as being pushed
                    return EMessageSendResult.Success;
                case EResult.k_EResultLimitExceeded:
                    // Steam's send buffer is full; whether the message is queued depends on
                    // QueueIfNeeded.
                    return HandleBufferQueue();
                case EResult.k_EResultNoConnection:
                    Disconnect();
                    return EMessageSendResult.NoConnection;
                default:
                    Disconnect();
                    Log.WriteError($"{result} from SendMessageToUser");
                    return EMessageSendResult.MiscFail;
            }

            // Uses data, dataLength and queueBehaviour from the enclosing call. Without
            // QueueIfNeeded the message is dropped and MaybeSuccessNoQueue is returned; otherwise
            // dataLength bytes are copied into a new array at the back of the queue.
            EMessageSendResult HandleBufferQueue()
            {
                if ((queueBehaviour & EQueueBehaviour.QueueIfNeeded) == 0)
                {
                    return EMessageSendResult.MaybeSuccessNoQueue;
                }
                
                byte[] copy = new byte[dataLength];
                fixed(void* copyPointer = copy)
                {
                    UnsafeUtility.MemCpy(copyPointer, ((IntPtr)data).ToPointer(), dataLength);
                }
                queuedPackets.PushBack(copy);
                
                return EMessageSendResult.MaybeSuccessQueuedExternally;
            }
        }

        /// <summary>
        /// Shared by all instances; only slot 0 is used, since each receive asks for one message.
        /// </summary>
        private static readonly IntPtr[] receiveMessageCache = new IntPtr[64];
        public bool TryReceiveMessage(out MessageWrapper message)
        {
            if (connectionClosed)
            {
                message = default;
                return false;
            }
            // Each poll also retries queued sends, so regular polling drains the send backlog.
            CheckFlushQueue();

            receiveMessageCache[0] = default;
            // Requests at most one message: -1 is treated as an error and disconnects, and 0 means
            // nothing is waiting.
            int amt = SteamNetworking.Instance.ReceiveMessagesOnConnection(connection, receiveMessageCache, 1);
            if(amt == -1)
            {//error
                Disconnect();
                message = default;
                return false;
            }
            if(amt == 0)
            {
                message = default;
                return false;
            }

            // The caller owns this wrapper and must Dispose it to release the native message.
            message = new MessageWrapper(receiveMessageCache[0]);
            return true;
        }
        /// <summary>
        /// Copies the payload into a ByteBuilder from ByteBuilder.Get() and releases the native
        /// message at once, so the caller holds only managed data. message is null when nothing
        /// arrived.
        /// </summary>
        public bool TryReceiveMessage(out ByteBuilder message)
        {
            if (TryReceiveMessage(out MessageWrapper wrapped))
            {
                message = ByteBuilder.Get();
                Steamworks.SteamNetworkingMessage_t msg = wrapped.GetMessage();
                message.Write(msg.m_pData, msg.m_cbSize);
                wrapped.Dispose();
                return true;
            }
            message = null;
            return false;
        }

        /// <summary>
        /// nagle doesnt support pack flushing, 
        /// this function is best-effort only
        /// 
        /// simply send this every frame on the main thread of the server/client 
        /// </summary>
        public void CheckNagleFlush()
        {
            if (!connectionClosed && isNagled)
            {
                isNagled = false;
                switch (SteamNetworking.Instance.FlushMessagesOnConnection(this.connection))
                {
                    //best-effort
                    case EResult.k_EResultOK:
                    case EResult.k_EResultIgnored:
                        break;
                    default:
                        Disconnect();//this can happen, since the flush is done in background
                        break;
                }
            }
        }

        /// <summary>
        /// Set by each successful send and cleared by CheckNagleFlush.
        /// </summary>
        private bool isNagled = false;

#region static utils
        [System.Diagnostics.Conditional("UNITY_ASSERTIONS")]
        private void AssertCanWrite()
        {
        }
        [System.Diagnostics.Conditional("UNITY_ASSERTIONS")]
        private void AssertCanRead()
        {
        }
        #endregion
        #region STATIC UTIL
        /// <summary>
        /// Returns the int32 value of the first SendRateMin entry, or -1 when options is null or
        /// has none; the constructor turns -1 into its default. GetMaxRateHelper does the same for
        /// SendRateMax.
        /// </summary>
        private static int GetMinRateHelper(SteamNetworkingConfigValue_t[] options)
        {
            if(options == null)
            {
                return -1;
            }
            for (int it = 0; it < options.Length; it++)
            {
                if(options[it].m_eValue == ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin)
                {
                    return options[it].m_val.m_int32;
                }
            }
            return -1;
        }

        private static int GetMaxRateHelper(SteamNetworkingConfigValue_t[] options)
        {
            if (options == null)
            {
                return -1;
            }
            for (int it = 0; it < options.Length; it++)
            {
                if (options[it].m_eValue == ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax)
                {
                    return options[it].m_val.m_int32;
                }
            }
            return -1;
        }
#endregion
    }

}
