/*
 * One end-to-end run against a real server. A client named Guardian joins and receives a 2-NPC
 * colony and ownership, and the looted arrows and darts are moved into the stockpile. At night a
 * bow guard must spend arrows, and a monster must die away from the player but near the guard. By
 * day a poison guard must lower one monster's health at least three times, using no more darts
 * than monsters seen. Finally a ring of loaded gunpowder traps is laid, and a wave must turn one
 * into the spent type.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Networking;
using Welremex;
using Xunit;

namespace ColonyServer.Tests
{
	[Collection("Server")]
	public class GuardTests
	{
		[Fact]
		public void ANightGuardShootsAMonsterWithArrowsADayPoisonGuardPoisonsEachMonsterOnceAndATrapSpendsItsChargeOnAMonster()
		{
			string world = ServerProcess.NewWorld();
			try
			{
				using (var server = new ServerProcess(world, "42"))
				{
					server.Send("/disableachievements");
					using var client = new TestClient();
					// The name is set before joining so the console commands naming Guardian reach
					// this client.
					client.Send(ServerMessageType.SetName, builder => builder.Write("Guardian"));
					client.Join();
					client.KeepAlive();
					client.WaitForChunksLoaded();
					server.Send("/debug generatecolony 2");
					Assert.True(server.WaitFor("Added 2 npcs"), server.Log);
					Vector3Int position = client.Position();
					ushort arrow = client.TypeByName["copperarrow"];
					int from = client.Mark();
					server.Command("/colony addowner Guardian");
					ushort dart = client.TypeByName["poisondart"];
					server.Command("/loot copperarrow 5 Guardian");
					server.Command("/loot poisondart 10 Guardian");
					// Waits until darts have an inventory slot. The same message is then read
					// twice, each reader skipping the message type, to find the arrow and dart
					// slots.
					byte[] looted = client.WaitFor(ClientMessageType.StockpileInventoryUpdate, reader => TestClient.InventorySlot(reader, dart) >= 0, 30, from);
					Assert.NotNull(looted);
					using (ByteReader reader = ByteReader.Get(looted))
					{
						reader.ReadClientMessageType();
						client.InventoryToStockpile(TestClient.InventorySlot(reader, arrow), arrow, 5);
					}
					using (ByteReader reader = ByteReader.Get(looted))
					{
						reader.ReadClientMessageType();
						client.InventoryToStockpile(TestClient.InventorySlot(reader, dart), dart, 10);
					}
					Assert.NotNull(client.WaitFor(ClientMessageType.StockpileInventoryUpdate, reader => client.Stock("copperarrow") == 5 && client.Stock("poisondart") == 10, 30, from));
					from = client.Mark();
					server.Command("/time night");
					Vector3Int bowGuard = position.Add(-4, 0, -4);
					Assert.True(client.ChangeBlock(bowGuard, 0, client.TypeByName["guardbownightjob"]));
					server.Command("/debug setsimspeed 3");
					server.Command("/debug simplewave 3");
					Assert.True(client.WaitFor(ClientMessageType.StockpileInventoryUpdate, reader => TestClient.StockpileAmount(reader, arrow) < 5, 180, from) != null, server.Log);
					// MaxPartAbs takes the largest absolute coordinate difference, so a death must
					// be more than 10 blocks from the player and within 30 of the guard.
					Assert.True(TestClient.WaitUntil(() => client.Monsters(from).Died.Values.Any(dead => (dead - position).MaxPartAbs > 10 && (dead - bowGuard).MaxPartAbs <= 30), 60), server.Log);

					from = client.Mark();
					server.Command("/time day");
					Assert.True(client.ChangeBlock(position.Add(4, 0, -4), 0, client.TypeByName["guardpoison"]));
					server.Command("/debug simplewave 2");
					// At least four health readings for one monster, and some monster's readings
					// must fall strictly each time.
					Assert.True(TestClient.WaitUntil(() => client.Monsters(from).Health.Values.Any(health => health.Count >= 4), 240), server.Log);
					Assert.Contains(client.Monsters(from).Health.Values, health => health.Zip(health.Skip(1), (before, after) => after < before).All(lower => lower));
					// Darts spent may not exceed the number of monsters with health readings,
					// checked for up to 5 seconds.
					Assert.True(TestClient.WaitUntil(() => 10 - client.Stock("poisondart") <= client.Monsters(from).Health.Count, 5), client.Stock("poisondart") + " darts left");
					Assert.True(client.Stock("poisondart") < 10);

					from = client.Mark();
					// Replaces the poison guard with air.
					Assert.True(client.ChangeBlock(position.Add(4, 0, -4), client.TypeByName["guardpoison"], 0));
					ushort charge = client.TypeByName["gunpowdertrap_loaded"];
					HashSet<Vector3Int> ring = new HashSet<Vector3Int>();
					// Builds squares one block down at distance 8 on each side. With 17 positions
					// per side, the set drops the 4 repeated corners, leaving 64.
					for (int i = -8; i <= 8; i++)
					{
						ring.UnionWith(new[] { position.Add(i, -1, -8), position.Add(i, -1, 8), position.Add(-8, -1, i), position.Add(8, -1, i) });
					}
					foreach (Vector3Int ground in ring)
					{
						int placing = client.Mark();
						// If placing over air fails, the ground type at that spot is read from a
						// SetBlock message and replaced with the trap.
						if (!client.ChangeBlock(ground, 0, charge))
						{
							ushort groundType = 0;
							Assert.NotNull(client.WaitFor(ClientMessageType.SetBlock, reader =>
							{
								reader.ReadU8();
								groundType = reader.ReadVariableVector3Int() == ground ? reader.ReadVariableUShort() : (ushort)0;
								return groundType != 0;
							}, 30, placing));
							client.ChangeBlock(ground, groundType, charge);
						}
					}
					ushort spent = client.TypeByName["gunpowdertrap"];
					server.Command("/debug simplewave 3");
					// A ring position must become the spent trap within 180 seconds.
					Assert.True(client.WaitForIndex(ClientMessageType.SetBlock, reader =>
					{
						reader.ReadU8();
						return ring.Contains(reader.ReadVariableVector3Int()) && reader.ReadVariableUShort() == spent;
					}, 180, from) >= 0, server.Log);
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
