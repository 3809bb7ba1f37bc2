using Shared.Networking;
using Welremex;
using Xunit;

namespace ColonyServer.Tests
{
	[Collection("Server")]
	public class GuardTests
	{
		[Fact]
		public void ANightGuardShootsAMonsterWithArrowsFromTheStockpile()
		{
			string world = ServerProcess.NewWorld();
			try
			{
				using (var server = new ServerProcess(world, "42"))
				{
					server.Send("/disableachievements");
					using var client = new TestClient();
					client.Send(ServerMessageType.SetName, builder => builder.Write("Guardian"));
					client.Join();
					client.WaitForChunksLoaded();
					server.Send("/debug generatecolony 2");
					Assert.True(server.WaitFor("Added 2 npcs"), server.Log);
					Vector3Int position = client.Position();
					ushort arrow = client.TypeByName["copperarrow"];
					int from = client.Mark();
					server.Command("/colony addowner Guardian");
					server.Command("/loot copperarrow 5 Guardian");
					byte[] looted = client.WaitFor(ClientMessageType.StockpileInventoryUpdate, reader => TestClient.InventorySlot(reader, arrow) >= 0, 30, from);
					Assert.NotNull(looted);
					using (ByteReader reader = ByteReader.Get(looted))
					{
						reader.ReadClientMessageType();
						client.InventoryToStockpile(TestClient.InventorySlot(reader, arrow), arrow, 5);
					}
					Assert.NotNull(client.WaitFor(ClientMessageType.StockpileInventoryUpdate, reader => TestClient.StockpileAmount(reader, arrow) == 5, 30, from));
					from = client.Mark();
					server.Command("/time night");
					Assert.True(client.ChangeBlock(position.Add(-4, 0, -4), 0, client.TypeByName["guardbownightjob"]));
					server.Command("/debug setsimspeed 3");
					server.Command("/debug simplewave 3");
					Assert.True(client.WaitForWithHeartBeats(ClientMessageType.StockpileInventoryUpdate, reader => TestClient.StockpileAmount(reader, arrow) < 5, 180, from) != null, server.Log);
					server.Stop(false);
				}
			}
			finally
			{
				ServerProcess.DeleteWorld(world);
			}
		}
	}
}
