/*
 * Request-and-wait helpers. Chat returns the first chat reply after the send that starts with a
 * prefix. ClickHolding right-clicks with no hit and returns the string from the network UI that
 * answers it.
 */
using Shared;
using Shared.Networking;
using Welremex;
using Xunit;

namespace ColonyServer.Tests
{
	public sealed partial class TestClient
	{
		public string Chat(string line, string answerStart)
		{
			int from = Mark();
			Send(ServerMessageType.Chat, builder => builder.Write(line));
			string answer = null;
			// The predicate stores each string it reads, so when WaitFor succeeds, answer holds
			// the matching one. Null means no match arrived within 30 seconds.
			return WaitFor(ClientMessageType.Chat, reader => (answer = reader.ReadString()).StartsWith(answerStart), 30, from) == null ? null : answer;
		}

		public string ClickHolding(ushort type)
		{
			int from = Mark();
			Send(ServerMessageType.PlayerClicked, builder =>
			{
				PlayerClickedData click = PlayerClickedData.PoolGet();
				click.TypeSelected = click.TypeToBuild = type;
				click.SetHit(null);
				click.ClickType = PlayerClickedData.EClickType.Right;
				click.ConsumedType = PlayerClickedData.EConsumedType.Not;
				click.WriteTo(builder);
				PlayerClickedData.PoolReturn(click);
			});
			byte[] menu = WaitFor(ClientMessageType.SetNetworkUI, null, 30, from);
			Assert.NotNull(menu);
			using (ByteReader reader = ByteReader.Get(menu))
			{
				reader.ReadClientMessageType();
				reader.ReadU8();
				return reader.ReadString();
			}
		}
	}
}
