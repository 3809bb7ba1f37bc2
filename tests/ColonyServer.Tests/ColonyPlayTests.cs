/*
 * End-to-end run of a real server process and two test clients on a non-public network setting.
 * Alice founds a colony through the banner menus, builds two beds, recruits, turns on autorecruit,
 * places two crafter job blocks and buys an upgrade with debug points. Bob founds a second colony
 * and proposes a planks trade rule, which alice accepts. The server is then stopped and started
 * again on the same world to check the colonies, NPCs, upgrade price, autorecruit and rule, and
 * the rule is finally removed. Each Mark index limits later waits to messages received after it.
 */
using Shared.Networking;
using Welremex;
using Xunit;

namespace ColonyServer.Tests
{
	[Collection("Server")]
	public class ColonyPlayTests
	{
		/// <summary>
		/// Command-line options for the network type and game port, passed to both server starts.
		/// </summary>
		static readonly string[] Lan = { "+server.networktype", "SteamNonPublic", "+server.gameport", "42060" };

		[Fact]
		public void PlayersFoundRecruitUpgradeAndTradeAndItSurvivesARestart()
		{
			string world = ServerProcess.NewWorld();
			try
			{
				using (ServerProcess server = new ServerProcess(world, "42", Lan))
				using (TestClient alice = new TestClient())
				using (TestClient bob = new TestClient())
				{
					alice.JoinLan(76561197960265729, "alice");
					Vector3Int p = alice.Position();
					Vector3Int sky = p.Add(0, 20, 0);
					ushort dirt = alice.TypeByName["dirt"];

					int from = alice.Mark();
					// A banner 100000 blocks away is refused, and no menu may arrive within 0.1
					// seconds.
					Assert.False(alice.ChangeBlock(p.Add(100000, 0, 0), 0, alice.TypeByName["banner"]));
					Assert.Null(alice.WaitFor(ClientMessageType.SetNetworkUI, null, 0.1, from));
					// At the player the change also reports false; instead the server must answer
					// with the new-colony menu.
					Assert.False(alice.ChangeBlock(p, 0, alice.TypeByName["banner"]));
					alice.WaitForText(ClientMessageType.SetNetworkUI, "bannerplacement.newcolony", from);
					alice.PushButton("bannerplacement.newcolony", "{}", "{}");
					alice.WaitForText(ClientMessageType.SetNetworkUI, "colonystartsettings.start", from);
					alice.PushButton("colonystartsettings.start", "{\"colonyname\":\"Alpha\"}", "{}");
					alice.WaitForText(ClientMessageType.ColonyData, "Alpha", from);
					ushort planks = alice.TypeByName["planks"];
					// A new colony's stockpile must reach 50 planks within 30 seconds.
					Assert.NotNull(alice.WaitFor(ClientMessageType.StockpileInventoryUpdate, reader => TestClient.StockpileAmount(reader, planks) == 50, 30, from));

					// At x = 3 and 4, dirt is placed at z = 3 and 4, with a bed on the z = 3 dirt,
					// giving two beds. Colony data field 4 is then expected to reach 2.
					for (int x = 3; x <= 4; x++)
					{
						Assert.True(alice.ChangeBlock(sky.Add(x, 0, 3), 0, dirt));
						Assert.True(alice.ChangeBlock(sky.Add(x, 0, 4), 0, dirt));
						Assert.True(alice.ChangeBlock(sky.Add(x, 1, 3), 0, alice.TypeByName["bedz+"]));
					}
					Assert.NotNull(alice.WaitFor(ClientMessageType.ColonyData, reader => TestClient.ColonyDataValue(reader, 4) == 2, 30, from));
					// Field 6 rises to 1 after recruiting. With autorecruit on and two crafter job
					// blocks placed, it rises to 2.
					alice.PushButton("managejobs.recruit", "{}", "{\"colonyID\":1}");
					Assert.NotNull(alice.WaitFor(ClientMessageType.ColonyData, reader => TestClient.ColonyDataValue(reader, 6) == 1, 30, from));
					alice.PushButton("managejobs.autorecruit", "{}", "{\"colonyID\":1}");
					alice.WaitForText(ClientMessageType.SetNetworkUI, "autorecruit_on", from);
					Assert.True(alice.ChangeBlock(sky.Add(-2, 0, -2), 0, alice.TypeByName["jobblockcrafter"]));
					Assert.True(alice.ChangeBlock(sky.Add(-3, 0, -2), 0, alice.TypeByName["jobblockcrafter"]));
					Assert.NotNull(alice.WaitFor(ClientMessageType.ColonyData, reader => TestClient.ColonyDataValue(reader, 6) == 2, 30, from));

					// The permissions are granted through the server console before alice's chat
					// commands need them.
					server.Command("/addpermission debug.points alice");
					server.Command("/addpermission achievements.disable alice");
					alice.Send(ServerMessageType.Chat, builder => builder.Write("/disableachievements"));
					alice.Send(ServerMessageType.Chat, builder => builder.Write("/debug colonypoints 1500"));
					// Waits for the server log to echo the command, so the points are set before
					// the menu is requested.
					Assert.True(server.WaitFor("/debug colonypoints 1500"), server.Log);
					alice.RequestUI("pointupgrades");
					alice.WaitForText(ClientMessageType.SetNetworkUI, "Colony points: 1500", from);
					// One purchase takes the points from 1500 to 500, a cost of 1000. The second
					// is refused because 500 is too few, and after the restart the listed cost is
					// 2500.
					alice.PushButton("pointupgrades.buy", "{}", "{\"colonyGroupID\":1,\"upgrade\":\"welremex.colonistcap\"}");
					alice.WaitForText(ClientMessageType.SetNetworkUI, "Colony points: 500", from);
					alice.PushButton("pointupgrades.buy", "{}", "{\"colonyGroupID\":1,\"upgrade\":\"welremex.colonistcap\"}");
					alice.WaitForText(ClientMessageType.Chat, "The upgrade was refused", from);

					bob.JoinLan(76561197960265730, "bob");
					int fromBob = bob.Mark();
					Assert.False(bob.ChangeBlock(sky.Add(-4, 0, 4), 0, bob.TypeByName["banner"]));
					bob.WaitForText(ClientMessageType.SetNetworkUI, "bannerplacement.newcolony", fromBob);
					bob.PushButton("bannerplacement.newcolony", "{}", "{}");
					bob.WaitForText(ClientMessageType.SetNetworkUI, "colonystartsettings.start", fromBob);
					bob.PushButton("colonystartsettings.start", "{\"colonyname\":\"Beta\"}", "{}");
					bob.WaitForText(ClientMessageType.ColonyData, "Beta", fromBob);
					// Rule fields are sent as strings. Bob's colony is 2, and the menu must show
					// exactly one remove button for the pending rule.
					string rule = "{\"itemtype\":\"planks\",\"thisthreshold\":\"10\",\"goalthreshold\":\"1000\",\"maxtraded\":\"100\"}";
					bob.PushButton("colonymanagement.diplomacy.proposerule", rule, "{\"colonyID\":2,\"goalID\":1}");
					string menu = bob.WaitForText(ClientMessageType.SetNetworkUI, "colonymanagement.diplomacy.rulepending", fromBob);
					Assert.Single(System.Text.RegularExpressions.Regex.Matches(menu, "colonymanagement.removerule"));

					from = alice.Mark();
					alice.RequestUI("colonymanagement.diplomacy");
					alice.WaitForText(ClientMessageType.SetNetworkUI, "colonymanagement.acceptpendingrule", from);
					// Alice accepts rule 0 for her colony 1. Her planks must then rise from the
					// starting 50 to at least 52.
					alice.PushButton("colonymanagement.acceptpendingrule", "{}", "{\"ruleID\":0,\"colonyID\":1}");
					Assert.NotNull(alice.WaitFor(ClientMessageType.StockpileInventoryUpdate, reader => TestClient.StockpileAmount(reader, planks) >= 52, 30, from));
					// Stopped with true before the restart, whose log must show the saved
					// colonies. The final stop passes false.
					server.Stop(true);
				}
				using (ServerProcess server = new ServerProcess(world, "42", Lan))
				using (TestClient alice = new TestClient())
				{
					// Two colonies, one per player, and the two NPCs recruited by alice.
					Assert.Contains("Loaded 2 colonies in 2 colony groups", server.Log);
					Assert.Contains("Loaded 2 NPCs", server.Log);
					alice.JoinLan(76561197960265729, "alice");
					Assert.NotNull(alice.WaitFor(ClientMessageType.GetScienceMask));
					int from = alice.Mark();
					alice.RequestUI("pointupgrades");
					// A cost of 2500 shows the bought upgrade persisted.
					alice.WaitForText(ClientMessageType.SetNetworkUI, "Cost: 2500", from);
					alice.RequestUI("colonymanagement.managejobs");
					alice.WaitForText(ClientMessageType.SetNetworkUI, "autorecruit_on", from);
					alice.RequestUI("colonymanagement.diplomacy");
					alice.WaitForText(ClientMessageType.SetNetworkUI, "colonymanagement.diplomacy.ruleedit", from);
					from = alice.Mark();
					alice.PushButton("colonymanagement.removerule", "{}", "{\"ruleID\":0,\"colonyID\":1}");
					string menu = alice.WaitForText(ClientMessageType.SetNetworkUI, "colonymanagement.diplomacy.proposerule", from);
					Assert.DoesNotContain("colonymanagement.removerule", menu);
					server.Stop(false);
				}
			}
			finally
			{
				// Deletes the world even when the test fails.
				ServerProcess.DeleteWorld(world);
			}
		}
	}
}
