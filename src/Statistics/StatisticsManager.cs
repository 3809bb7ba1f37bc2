/*
 * Answers a player's statistics request for one colony and time period: the request is parsed, the
 * colony chosen, and a reply is built around a shared packet that mods fill, then sent back to
 * that player.
 */
using BlockEntities.Implementations;
using Welremex;
using Welremex.Collections;
using static ServerLog;
using Shared.Stats;

namespace Statistics
{
	public class StatisticsManager
	{
		public Players.Player Player { get; set; }
		public Colony Colony { get; set; }
		public SharedStatisticsData.DataKey RequestedStatisticType { get; set; }
		public int RequestedTimePeriodIndex { get; set; }

		/// <summary>
		/// A single static gatherer serves every request, so its properties hold only the latest
		/// request's values.
		/// </summary>
		public static readonly StatisticsManager CachedClientGatherer = new StatisticsManager();

		public SharedStatisticsData DataPacket { get; } = new SharedStatisticsData();



		public void Gather(ByteBuilder b, Players.Player player, Colony colony, SharedStatisticsData.DataKey type, int requestedTimePeriodIndex)
		{
			Player = player;
			Colony = colony;
			RequestedStatisticType = type;
			RequestedTimePeriodIndex = requestedTimePeriodIndex;

			DataPacket.Clear();

			DataPacket.RequestUpdateIntervalMS = ColonyStatsTracker.MaxTimeResolutionMS;
			DataPacket.ActiveTimePeriod.Times = colony.ColonyGroup.Statistics.statistics.TimePeriods[requestedTimePeriodIndex].GraphTime;

			// Mods read Player, Colony, RequestedStatisticType and the period index from this
			// object to add data to DataPacket before it is written.
			ModLoader.Callbacks.OnSendingStatisticsData.Invoke(this);

			DataPacket.Serialize(b);
		}



		public static void ProcessRequest(Players.Player player, ByteReader data)
		{
			// The leading value is read and dropped.
			data.ReadVariableInt();
			var statisicsBoardPosition = data.ReadVector3Int();
			var dataConfigType = data.ReadOptionalString();
			var requestedTimePeriod = data.ReadVariableInt();

			Colony colony;
			// A statistics board at the position supplies its colony; otherwise the player's
			// active colony is used, and with neither, no reply is sent.
			if (World.TryGetEntity(statisicsBoardPosition, out StatisticsBoardTracker.StatisticsBoard board))
				colony = board.Colony;
			else
				colony = player.ActiveColony;

			if (colony == null)
				return;

			ProcessRequestInstance(colony, player, dataConfigType, requestedTimePeriod);
		}



		public static void ProcessRequestInstance(Colony colony, Players.Player player, string dataConfigType, int requestedTimePeriod)
		{
			using ByteBuilder b = ByteBuilder.Get();

			b.Write(Shared.Networking.ClientMessageType.NetworkedStatisticsPayload);
			b.WriteVariable(0);

			CachedClientGatherer.Gather(b, player, colony, new SharedStatisticsData.DataKey(dataConfigType), requestedTimePeriod);

			NetworkWrapper.Send(b, player);
		}
	}
}
