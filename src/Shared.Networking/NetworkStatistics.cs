/*
 * Network traffic counters shared by the whole process, updated and read with Interlocked
 * operations so that calls from different threads do not lose updates.
 */
using System.Threading;

namespace Shared.Networking
{
	public static class NetworkStatistics
	{
		private static long bytesReceived;
		private static long bytesSent;
		private static long packetsSent;
		private static long preparedPacketSize;
		private static long preparedPacketCount;

		public static long BytesReceived => Interlocked.Read(ref bytesReceived);

		public static long BytesSent => Interlocked.Read(ref bytesSent);

		public static long PacketsSent => Interlocked.Read(ref packetsSent);

		public static long PreparedPacketSize => Interlocked.Read(ref preparedPacketSize);

		public static long PreparedPacketCount => Interlocked.Read(ref preparedPacketCount);

		/// <summary>
		/// Counts packets built for sending; SentPacket separately counts packets that went out,
		/// with their overhead added to the byte total.
		/// </summary>
		public static void PreparedPacket(int size)
		{
			Interlocked.Add(ref preparedPacketSize, size);
			Interlocked.Increment(ref preparedPacketCount);
		}

		public static void SentPacket(int size, int overhead)
		{
			Interlocked.Add(ref bytesSent, size + overhead);
			Interlocked.Increment(ref packetsSent);
		}

		public static void ReceiveBytes(int size, int overhead)
		{
			Interlocked.Add(ref bytesReceived, size + overhead);
		}

		/// <summary>
		/// Each counter is zeroed on its own, so a reader running at the same moment may see some
		/// counters reset and others not yet reset.
		/// </summary>
		public static void Reset()
		{
			Interlocked.Exchange(ref bytesReceived, 0);
			Interlocked.Exchange(ref bytesSent, 0);
			Interlocked.Exchange(ref packetsSent, 0);
			Interlocked.Exchange(ref preparedPacketSize, 0);
			Interlocked.Exchange(ref preparedPacketCount, 0);
		}
	}
}
