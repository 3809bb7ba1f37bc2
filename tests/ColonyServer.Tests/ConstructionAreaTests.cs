/*
 * One shared fixture starts a server and client, creates an 8-NPC colony and checks that two areas
 * are refused. It then lays out a digger, builder, special digger, replacer, forester, wheat farm,
 * a second digger, and a construction job with a special digger beside it, and triples sim speed.
 * The tests share that fixture and run in method-name order, so each waits for effects of the
 * setup. The H test restarts the server and replaces Client. Positions are offsets from the
 * client's join position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Networking;
using Welremex;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace ColonyServer.Tests
{
	public sealed class ConstructionServer : IDisposable
	{
		public ServerProcess Server;
		public TestClient Client;
		public readonly Vector3Int Base;

		/// <summary>
		/// An exception here would leave no fixture object to dispose, so the catch disposes it and
		/// rethrows.
		/// </summary>
		public ConstructionServer()
		{
			string world = ServerProcess.NewWorld();
			Server = new ServerProcess(world, "42");
			try
			{
				Client = new TestClient();
				Client.Join();
				Client.KeepAlive();
				Base = Client.Position();
				Say("/disableachievements");
				Client.Send(ServerMessageType.Chat, builder => builder.Write("/debug generatecolony 8"));
				Assert.True(Server.WaitFor("Added 8 npcs"), Server.Log);
				// Research is reset first so the first digger area is refused for missing
				// research. After researchall, the area spanning 11 × 10 × 10 = 1100 blocks is
				// refused for exceeding 1000.
				Say("/debug resetresearch");
				Client.MakeArea("welremex.digger", At(-6, -2, -4), At(-5, -1, -3));
				Assert.True(Server.WaitFor("Area not made; research welremex.constructiondigger first"), Server.Log);
				Say("/debug researchall");
				Client.MakeArea("welremex.digger", At(-30, -9, -30), At(-20, 0, -21));
				Assert.True(Server.WaitFor("Area not made; its 1100 blocks are more than the colony's limit of 1000"), Server.Log);

				Client.MakeArea("welremex.digger", At(-6, -2, -4), At(-5, -1, -3));
				// SelectType sets the type the next area uses, here planks for the builder.
				Client.SelectType("planks");
				Client.MakeArea("welremex.builder", At(-6, 0, -8), At(-5, 0, -7), "{}");
				// This planks block lies inside the dirt-only special digger area, so test D can
				// check it is left in place.
				Assert.True(Client.ChangeBlock(At(-9, 0, -3), 0, Client.TypeByName["planks"]));
				Client.SelectType("dirt");
				Client.MakeArea("welremex.diggerspecial", At(-10, -1, -4), At(-9, 0, -3), "{}");
				// Planks is selected first, then dirt under the replacetype key. Test E expects
				// planks where dirt stood.
				Client.SelectType("planks");
				Client.SelectType("dirt", "{\"key\": \"replacetype\"}");
				Client.MakeArea("welremex.builderreplacer", At(-10, -1, -8), At(-9, -1, -7), "{}");
				// Three looted logs are stacked as a tree at y 0 to 2 inside the forest area.
				Client.Send(ServerMessageType.Chat, builder => builder.Write("/loot logtemperate 3"));
				Assert.True(Server.WaitFor("Added 3 times logtemperate"), Server.Log);
				for (int y = 0; y < 3; y++)
				{
					Assert.True(Client.ChangeBlock(At(-16, y, -16), 0, Client.TypeByName["logtemperate"]));
				}
				Client.MakeArea("welremex.temperateforest", At(-16, 0, -16), At(-12, 0, -12));
				Client.MakeArea("welremex.wheatfarm", At(6, 0, 6), At(8, 0, 8));
				Client.MakeArea("welremex.digger", At(-4, -6, -12), At(1, -1, -7));
				// A one-block construction job site beside a dirt-only digger area. Test G expects
				// that area to be worked.
				Client.MakeArea("constructionjob", At(18, 0, -4), At(18, 0, -4));
				Client.SelectType("dirt");
				Client.MakeArea("welremex.diggerspecial", At(18, -1, -8), At(19, -1, -7), "{}");
				Say("/debug setsimspeed 3");
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		public Vector3Int At(int x, int y, int z)
		{
			return Base.Add(x, y, z);
		}

		/// <summary>
		/// Marks the server log first, so an earlier identical line cannot satisfy the wait for the
		/// "]: " echo.
		/// </summary>
		public void Say(string line)
		{
			int from = Server.Mark();
			Client.Send(ServerMessageType.Chat, builder => builder.Write(line));
			Assert.True(Server.WaitFor("]: " + line, 30, from), Server.Log);
		}

		/// <summary>
		/// Returns the index of the first SendAreas message after from whose list has, or lacks, an
		/// area with this min. The tests treat -1 as none within the time allowed.
		/// </summary>
		public int AreaIndex(Vector3Int min, bool present, int from = 0, double seconds = 90)
		{
			return Client.WaitForIndex(ClientMessageType.SendAreas, reader => TestClient.ReadAreas(reader).Any(area => area.min == min) == present, seconds, from);
		}

		public int BlockChangeIn(Vector3Int min, Vector3Int max, string typePrefix, double seconds, int from)
		{
			// Skips one byte, then reads the variable position and type. Matches a position inside
			// the inclusive box with any type name starting with the prefix; an empty prefix
			// matches every type.
			return Client.WaitForIndex(ClientMessageType.SetBlock, reader =>
			{
				reader.ReadU8();
				Vector3Int p = reader.ReadVariableVector3Int();
				ushort type = reader.ReadVariableUShort();
				return p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z && Client.TypeByName.Any(pair => pair.Value == type && pair.Key.StartsWith(typePrefix));
			}, seconds, from);
		}

		public (int index, int npc) NPCSeen(Func<int, ushort, bool> match, double seconds, int from)
		{
			int npc = -1;
			// Only records with kind below 16 are passed to match. The id of the first match is
			// returned along with the message index.
			int index = Client.WaitForIndex(ClientMessageType.NPCStream, reader =>
			{
				foreach ((int kind, int id, ushort type, Vector3Int position) in TestClient.NPCStreamRecords(reader))
				{
					if (kind < 16 && match(id, type))
					{
						npc = id;
						return true;
					}
				}
				return false;
			}, seconds, from);
			return (index, npc);
		}

		public (Vector3Int min, int id, int npcType) Area(Vector3Int min, int from = 0)
		{
			// Re-reads the found message, skipping its type before parsing the area list.
			using (ByteReader reader = ByteReader.Get(Client.Received[AreaIndex(min, true, from)].Value))
			{
				reader.ReadClientMessageType();
				return TestClient.ReadAreas(reader).First(area => area.min == min);
			}
		}

		/// <summary>
		/// Disposes the client, stops the server with true and starts a new one on the same world.
		/// Old messages are copied to the front of the new client's list under its lock, so earlier
		/// indices stay valid. The returned count marks where post-restart messages begin.
		/// </summary>
		public int Restart()
		{
			TestClient before = Client;
			before.Dispose();
			Server.Stop(true);
			Server.Dispose();
			Server = new ServerProcess(Server.World, "42");
			Client = new TestClient();
			lock (Client.Received)
			{
				Client.Received.InsertRange(0, before.Received);
			}
			Client.Join();
			Client.KeepAlive();
			Say("/time day");
			return before.Received.Count;
		}

		public void Dispose()
		{
			// Null checks cover a constructor that failed before Client or Server was set.
			Client?.Dispose();
			Server?.StopAndDeleteWorld();
		}
	}

	public class ByNameOrderer : ITestCaseOrderer
	{
		public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
		{
			// Method names carry letter prefixes, so sorting by name fixes the order; the two F
			// tests order by the rest of their names.
			return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name);
		}
	}

	[Collection("Server")]
	[TestCaseOrderer("ColonyServer.Tests.ByNameOrderer", "ColonyServer.Tests")]
	public class ConstructionAreaTests : IClassFixture<ConstructionServer>
	{
		private readonly ConstructionServer run;

		public ConstructionAreaTests(ConstructionServer run)
		{
			this.run = run;
		}

		[Fact]
		public void A_AnAreaOverTheColonysLimitOrBeforeItsResearchIsRefused()
		{
			// These chat lines arrived during fixture setup, so a one-second wait is enough.
			Assert.NotNull(run.Client.WaitFor(ClientMessageType.Chat, reader => reader.ReadString() == "Area not made; research welremex.constructiondigger first", 1));
			Assert.NotNull(run.Client.WaitFor(ClientMessageType.Chat, reader => reader.ReadString().StartsWith("Area not made; its 1100 blocks"), 1));
			Assert.Equal(-1, run.AreaIndex(run.At(-30, -9, -30), true, 0, 1));
		}

		[Fact]
		public void B_TheDiggerDigsItsAreaTopDownAndCarriesTheDirtToTheStockpile()
		{
			// Both indices must be found, and the upper layer must turn to air no later than the
			// layer below it.
			int top = run.Client.WaitForBlock(run.At(-6, -1, -4), "air");
			int below = run.Client.WaitForBlock(run.At(-6, -2, -4), "air");
			Assert.InRange(top, 0, below);
			// The area must be sent first and later vanish, which marks it as finished.
			Assert.True(run.AreaIndex(run.At(-6, -2, -4), false, run.AreaIndex(run.At(-6, -2, -4), true)) >= 0);
			Assert.True(run.Client.Stock("dirt") > 0);
		}

		[Fact]
		public void C_TheBuilderFillsItsAreaWithTheChosenTypeFromTheStockpile()
		{
			Assert.True(run.Client.WaitForBlock(run.At(-5, 0, -7), "planks") >= 0);
			Assert.True(run.Client.Stock("planks") < 50);
		}

		[Fact]
		public void D_TheSpecialDiggerDigsOnlyTheChosenType()
		{
			Assert.True(run.Client.WaitForBlock(run.At(-10, -1, -4), "air") >= 0);
			Assert.True(run.AreaIndex(run.At(-10, -1, -4), false, run.AreaIndex(run.At(-10, -1, -4), true)) >= 0);
			// After the planks block is seen, it must not turn to air within one second.
			Assert.Equal(-1, run.Client.WaitForBlock(run.At(-9, 0, -3), "air", 1, run.Client.WaitForBlock(run.At(-9, 0, -3), "planks")));
		}

		[Fact]
		public void E_TheReplacerReplacesTheChosenTypeByTheOther()
		{
			Assert.True(run.Client.WaitForBlock(run.At(-10, -1, -8), "planks") >= 0);
		}

		[Fact]
		public void F_TheForesterFellsTheGrownTreeIntoTheStockpileAndPlantsSaplings()
		{
			// The top log turns to air, saplings appear in the area, and log stock returns to the
			// 3 placed.
			Assert.True(run.Client.WaitForBlock(run.At(-16, 2, -16), "air") >= 0);
			Assert.True(run.BlockChangeIn(run.At(-16, 0, -16), run.At(-12, 0, -12), "sapling", 60, 0) >= 0);
			Assert.True(run.Client.WaitForIndex(ClientMessageType.StockpileInventoryUpdate, reader => run.Client.Stock("logtemperate") == 3, 60) >= 0);
		}

		[Fact]
		public void F_TheWheatFarmerPlantsWheatOnTheFertileGround()
		{
			Assert.True(run.BlockChangeIn(run.At(6, 0, 6), run.At(8, 0, 8), "wheatstage1", 60, 0) >= 0);
		}

		[Fact]
		public void G_AConstructorAtItsSiteWorksAConstructionAreaNearItWithoutAnNPCOfItsOwn()
		{
			Assert.NotNull(run.Client.WaitFor(ClientMessageType.ColonyData, reader => reader.ReadVariableInt() == 6 && reader.ReadVariableInt() > 0 && reader.ReadVariableInt() > 0 && reader.ReadVariableInt() < 0, 1));
			// The construction site's neighbouring area is dug and then disappears.
			Assert.True(run.Client.WaitForBlock(run.At(19, -1, -7), "air") >= 0);
			Assert.True(run.AreaIndex(run.At(18, -1, -8), false, run.AreaIndex(run.At(18, -1, -8), true)) >= 0);
		}

		[Fact]
		public void H_AnAreaSurvivesASaveAndARestartAndDeletingItStopsItsJob()
		{
			// Waits for digging, notes the area's id and NPC type, and restarts. The area must be
			// resent, an NPC of that type must appear, and digging must resume. After the area is
			// deleted, it must stop being sent, and the same NPC must show another type.
			Vector3Int min = run.At(-4, -6, -12);
			Vector3Int max = run.At(1, -1, -7);
			Assert.True(run.BlockChangeIn(min, max, "air", 60, 0) >= 0);
			(Vector3Int min, int id, int npcType) area = run.Area(min);
			int restarted = run.Restart();
			Assert.True(run.AreaIndex(min, true, restarted, 120) >= 0, "the digger's area was not loaded after the restart\n" + run.Server.Log);
			(int taken, int digger) = run.NPCSeen((npc, type) => type == area.npcType, 120, restarted);
			Assert.True(taken >= 0, "no NPC took the digger's job after the restart\n" + run.Server.Log);
			Assert.True(run.BlockChangeIn(min, max, "air", 180, restarted) >= 0, "the digger did not dig after the restart\n" + run.Server.Log);
			int from = run.Client.Mark();
			run.Client.DeleteArea(area.id);
			int gone = run.AreaIndex(min, false, from, 120);
			Assert.True(gone >= 0, "the deleted area was still sent\n" + run.Server.Log);
			Assert.True(run.NPCSeen((npc, type) => npc == digger && type != area.npcType, 120, gone).index >= 0, "the digger kept its job after its area was deleted\n" + run.Server.Log);
			// The empty prefix matches any type, so no block may change in the area for one
			// second.
			Assert.Equal(-1, run.BlockChangeIn(min, max, "", 1, gone));
		}
	}
}
