/*
 * End-to-end checks of shipped game content against a live server. The ColonyRun fixture starts a
 * server with a fixed seed, joins an admin client that generates a five-NPC colony, and joins a
 * second watcher client. Tests place blocks, click, chat commands and UI requests through the
 * client, then wait for matching server messages or log text. Each wait starts from a Mark taken
 * before the action, so replies from earlier actions or tests are not matched. Blocks are placed
 * at offsets from the client's start position so tests do not overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Shared;
using Shared.Networking;
using Welremex;
using Xunit;

namespace ColonyServer.Tests
{
	[Collection("Server")]
	public class ShippedDataTests : IClassFixture<ShippedDataTests.ColonyRun>
	{
		/// <summary>
		/// Shared per-class setup. The constructor's order matters: the client must join and be
		/// made admin before the debug commands, and the colony must exist with berrymeal in stock
		/// before tests run.
		/// </summary>
		public sealed class ColonyRun : IDisposable
		{
			public readonly string World = ServerProcess.NewWorld();

			public readonly ServerProcess Server;

			public readonly TestClient Client;

			public readonly TestClient Watcher;

			public readonly Vector3Int Position;

			public ColonyRun()
			{
				// The extra arguments come after the defaults, switching the network type away
				// from LocalHost and setting the game port.
				Server = new ServerProcess(World, "42", "+server.networktype", "SteamNonPublic", "+server.gameport", "42060");
				try
				{
					Client = new TestClient();
					Client.JoinLan(76561197960265729, "tester");
					Client.KeepAlive();
					Position = Client.Position();
					// Waits for the server log to show the join under the name "tester" before
					// that name is used in the group command.
					Assert.True(Server.WaitFor("to [tester]"), Server.Log);
					Server.Command("/setgroup admin tester");
					Assert.NotNull(Client.Chat("/disableachievements", ""));
					Client.WaitForChunksLoaded();
					Client.Send(ServerMessageType.Chat, builder => builder.Write("/debug generatecolony 5"));
					Assert.True(Server.WaitFor("Added 5 npcs"), Server.Log);
					// Waits until a stockpile update reports some berrymeal, which shows the
					// generated colony has food.
					Assert.NotNull(Client.WaitFor(ClientMessageType.StockpileInventoryUpdate, reader => TestClient.StockpileAmount(reader, Client.TypeByName["berrymeal"]) > 0));
					// The second client watches block change broadcasts made by the first client's
					// actions.
					Watcher = new TestClient();
					Watcher.JoinLan(76561197960265730, "watcher");
					Watcher.KeepAlive();
				}
				catch
				{
					// If setup fails partway, Dispose still runs. Its null checks cover clients
					// that were never created before the exception is rethrown.
					Dispose();
					throw;
				}
			}

			public void Dispose()
			{
				Watcher?.Dispose();
				Client?.Dispose();
				Server.StopAndDeleteWorld();
			}
		}

		/// <summary>
		/// Each entry has a label, steps and an expected block. Steps are separated by "; ". A step
		/// is either "type x y z" to place a block, or "click item x y z side consumed" for a right
		/// click. Coordinates are offsets from the entry's origin. The result "type x y z" must
		/// appear in a SetBlock message, and a trailing "*" accepts any name starting with the
		/// rest.
		/// </summary>
		private static readonly (string reader, string steps, string result)[] BlockResults =
		{
			("window_smart", "windowfullx+ 0 0 0; windowfullx+ 0 0 1", "windowonegapleftx+ 0 0 1"),
			("door_smart", "doorclosedx+ 0 0 0; doorclosedx+ 0 0 1", "doordoubleclosedrightx+ 0 0 1"),
			("door", "doorclosedz+ 0 0 0; click air 0 0 0 yPlus Reserved", "dooropenz+ 0 0 0"),
			("roof_smart", "rooftiledx+ 0 0 0", "rooftiledvbothx+ 0 0 0"),
			("smart_placement", "fence 0 0 0; fence 0 1 0", "fencesolotop 0 1 0"),
			("autosapling", "sapling 0 0 0", "psapling* 0 0 0"),
			("smart_sign", "planks 0 0 0; click signitem 0 0 0 yPlus Not", "signground 0 1 0"),
			("smart_lantern", "planks 0 0 0; click lanternitem 0 0 0 yPlus Not", "lanternfloor 0 1 0"),
			("smart_flowerbox", "planks 0 0 0; click flowerboxitem 0 0 0 yPlus Not", "groundflowerbox 0 1 0"),
			("smart_moulding", "planks 0 0 0; click mouldingitem 0 0 0 xMin Not", "crownmouldingx+ -1 0 0"),
			("paintitem", "planks 0 0 0; click paintblue 0 0 0 yPlus Reserved", "planksblue 0 0 0"),
			("log and leaves", "logtemperate 0 0 0; leavestemperate 0 1 0; air 0 0 0", "air 0 1 0"),
			("watersponge", "planks 0 -1 0; planks 1 0 0; planks -1 0 0; planks 0 0 1; planks 0 0 -1; water 0 0 0; waterspongex+ 0 1 0", "air 0 0 0")
		};

		private readonly ColonyRun run;

		public ShippedDataTests(ColonyRun run)
		{
			this.run = run;
		}

		[Fact]
		public void APlacedOrClickedBlockBecomesTheVariantItsReaderChooses()
		{
			// Gives the client one of each item that the click steps use.
			foreach (string item in new[] { "signitem", "lanternitem", "flowerboxitem", "mouldingitem" })
			{
				Assert.NotNull(run.Client.Chat("/loot " + item + " 1", "Added 1 times " + item));
			}
			List<string> failed = new List<string>();
			for (int i = 0; i < BlockResults.Length; i++)
			{
				// Entries sit 4 blocks apart along x, from offset -24 for entry 0 to +24 for entry
				// 12, 20 blocks up, so their neighbours do not affect each other.
				Vector3Int origin = run.Position.Add(4 * i - 24, 20, 8);
				Dictionary<Vector3Int, ushort> placed = new Dictionary<Vector3Int, ushort>();
				int from = run.Watcher.Mark();
				foreach (string step in BlockResults[i].steps.Split("; "))
				{
					string[] words = step.Split(' ');
					if (words[0] == "click")
					{
						Vector3Int target = At(origin, words, 2);
						// The clicked block's current type comes from this entry's own placements.
						// The side and consumed-type words are parsed as enum names.
						run.Client.RightClick(target, placed[target], 0, run.Client.TypeByName[words[1]], Enum.Parse<VoxelSide>(words[5]), Enum.Parse<PlayerClickedData.EConsumedType>(words[6]));
						continue;
					}
					Vector3Int position = At(origin, words, 1);
					ushort type = run.Client.TypeByName[words[0]];
					// GetValueOrDefault gives 0 as the old type where this entry has placed
					// nothing yet.
					Assert.True(run.Client.ChangeBlock(position, placed.GetValueOrDefault(position), type), BlockResults[i].reader + ": " + step);
					placed[position] = type;
				}
				string[] result = BlockResults[i].result.Split(' ');
				Vector3Int spot = At(origin, result, 1);
				// A negative index means no matching SetBlock arrived on the watcher within 30
				// seconds.
				if (run.Watcher.WaitForIndex(ClientMessageType.SetBlock, reader =>
				{
					// Skips the leading byte before the position.
					reader.ReadU8();
					if (reader.ReadVariableVector3Int() != spot)
					{
						return false;
					}
					ushort type = reader.ReadVariableUShort();
					string name = run.Client.TypeByName.First(pair => pair.Value == type).Key;
					// An exact name match passes. For a starred result, a name that starts with
					// the text before "*" also passes.
					return name == result[0] || result[0].EndsWith('*') && name.StartsWith(result[0].TrimEnd('*'));
				}, 30, from) < 0)
				{
					failed.Add(BlockResults[i].reader);
				}
			}
			// All entries are tried before failing, so the message lists every entry that produced
			// no variant.
			Assert.True(failed.Count == 0, "no variant from: " + string.Join(", ", failed));
		}

		[Fact]
		public void TheResearcherTakesKnowledgeFromAFilledBookcaseAndAToolFromTheStockpile()
		{
			int tools = run.Client.Stock("irontools");
			Vector3Int desk = run.Position.Add(4, 0, 4);
			Vector3Int bookcase = run.Position.Add(6, 0, 4);
			Assert.True(run.Client.ChangeBlock(desk, 0, run.Client.TypeByName["researcherdeskx+"]));
			Assert.True(run.Client.ChangeBlock(bookcase, 0, run.Client.TypeByName["bookcasefilledx+"]));
			// The filled bookcase is expected to turn into bookcase2x+, which shows knowledge was
			// taken from it.
			Assert.True(run.Client.WaitForBlock(bookcase, "bookcase2x+") >= 0, run.Server.Log);
			Assert.True(TestClient.WaitUntil(() => run.Client.Stock("irontools") < tools, 60), run.Client.Stock("irontools") + " of " + tools + " iron tools left");
		}

		[Fact]
		public void JobBlocksJoinTheColonysJobsTheWisteriaFarmerHarvestsItsTreeAndTheWaterGathererLeavesItsPotsInTheCrateBesideIt()
		{
			Vector3Int plant = run.Position.Add(-6, 0, -4);
			Vector3Int gatherer = run.Position.Add(4, 0, -4);
			ushort pot = run.Client.TypeByName["potempty"];
			int from = run.Client.Mark();
			Assert.NotNull(run.Client.Chat("/loot potempty 20", "Added 20 times potempty"));
			// Waits for a stockpile update that lists the looted pots in an inventory slot, then
			// uses that slot to move all 20 into the stockpile.
			byte[] looted = run.Client.WaitFor(ClientMessageType.StockpileInventoryUpdate, reader => TestClient.InventorySlot(reader, pot) >= 0, 30, from);
			Assert.NotNull(looted);
			using (ByteReader reader = ByteReader.Get(looted))
			{
				reader.ReadClientMessageType();
				run.Client.InventoryToStockpile(TestClient.InventorySlot(reader, pot), pot, 20);
			}
			// Replaces dirt with water one block diagonally below the gatherer.
			Assert.True(run.Client.ChangeBlock(gatherer.Add(1, -1, 0), run.Client.TypeByName["dirt"], run.Client.TypeByName["water"]));
			Assert.True(run.Client.ChangeBlock(gatherer.Add(0, 0, -1), 0, run.Client.TypeByName["crate"]));
			Assert.True(run.Client.ChangeBlock(run.Position.Add(-4, 0, -4), 0, run.Client.TypeByName["wisteriajobx+"]));
			Assert.True(run.Client.ChangeBlock(plant, 0, run.Client.TypeByName["wisteriaplant"]));
			Assert.True(run.Client.ChangeBlock(run.Position.Add(-4, 0, 4), 0, run.Client.TypeByName["trapfixerx+"]));
			Assert.True(run.Client.ChangeBlock(gatherer, 0, run.Client.TypeByName["watergathererx+"]));
			run.Client.RequestUI("colonymanagement.managejobs");
			// The job management UI must list all three placed job blocks among the recruitable
			// jobs.
			string jobs = run.Client.WaitForText(ClientMessageType.SetNetworkUI, "managejobs.recruit", from);
			Assert.Contains("Wisteria farmer", jobs);
			Assert.Contains("Trap fixer", jobs);
			Assert.Contains("Water gatherer", jobs);
			// The wisteria plant turning empty shows that the farmer harvested it.
			Assert.True(run.Client.WaitForBlock(plant, "wisteriaplantempty", 60, from) >= 0, run.Server.Log);
			int npc = -1;
			// Looks for an NPC indicator whose first byte is 0 and whose item type is a water pot,
			// and remembers that NPC's id. The skipped byte and float are not checked.
			int working = run.Client.WaitForIndex(ClientMessageType.NPCIndicator, reader =>
			{
				if (reader.ReadU8() != 0)
				{
					return false;
				}
				npc = reader.ReadVariableInt();
				reader.ReadU8();
				reader.ReadF32();
				return reader.ReadVariableUShort() == run.Client.TypeByName["potwater"];
			}, 60, from);
			Assert.True(working >= 0, "the water gatherer filled no pot");
			Assert.True(TestClient.WaitUntil(() => run.Client.Stock("potwater") > 0, 120), run.Client.Stock("potempty") + " of 20 empty pots left, no water pot");
			// Every position streamed for that NPC after it filled the pot must be within one
			// block of the gatherer on each axis.
			Assert.All(NPCPositions(npc, working), position => Assert.True((position - gatherer).MaxPartAbs <= 1, "the water gatherer took its pots to " + position + ", not to the crate beside it"));
		}

		[Fact]
		public void LockboxesRaiseThePointCapAndTheFailsafeShowsTheSanctifiedStorageAndTheStatuesThreat()
		{
			Vector3Int row = run.Position.Add(-8, 20, 12);
			long cap = PointCapAfterPlacing(row, "bronzelockboxx+");
			// Placing a second lockbox beside the first must raise the point cap by exactly 5000.
			Assert.Equal(5000, PointCapAfterPlacing(row.Add(1, 0, 0), "bronzelockboxx+") - cap);

			Vector3Int failsafe = row.Add(4, 0, 0);
			Assert.True(run.Client.ChangeBlock(row.Add(3, 0, 0), 0, run.Client.TypeByName["sanctifiedhousex+"]));
			Assert.True(run.Client.ChangeBlock(failsafe, 0, run.Client.TypeByName["failsafe"]));
			string menu = FailsafeMenu(failsafe);
			// The failsafe menu text must show the sanctified storage total of 1100.
			Assert.Contains("of 1100", menu);
			float threat = Threat(menu);
			Assert.True(run.Client.ChangeBlock(row.Add(5, 0, 0), 0, run.Client.TypeByName["goldenstatuex+"]));
			// Placing a golden statue must raise the menu's threat figure by exactly 50.
			Assert.Equal(threat + 50f, Threat(FailsafeMenu(failsafe)));
		}

		[Fact]
		public void ABellRingsABoardAnswersAVisitorAndASlingHurts()
		{
			Vector3Int bell = run.Position.Add(8, 20, 12);
			Assert.True(run.Client.ChangeBlock(bell, 0, run.Client.TypeByName["alarmbellx+"]));
			int from = run.Client.Mark();
			run.Client.RightClick(bell, run.Client.TypeByName["alarmbellx+"], 0);
			// Clicking the bell must produce an audio message at the bell's position.
			Assert.NotNull(run.Client.WaitFor(ClientMessageType.Audio, reader => reader.ReadVector3Single() == bell.Vector, 30, from));

			Vector3Int board = run.Position.Add(10, 20, 12);
			Assert.True(run.Client.ChangeBlock(board, 0, run.Client.TypeByName["statisticsboardx+"]));
			from = run.Watcher.Mark();
			run.Watcher.RequestStatistics(board, "welremex.stockpile");
			// Any statistics payload from the watcher's request counts. The null predicate accepts
			// the first one.
			Assert.NotNull(run.Watcher.WaitFor(ClientMessageType.NetworkedStatisticsPayload, null, 30, from));

			// Reads the id the server assigned to "tester" from its log line about setting the
			// name.
			int id = int.Parse(Regex.Match(run.Server.Log, @"Set name of (\d+)[^\[]* to \[tester\]").Groups[1].Value);
			from = run.Client.Mark();
			run.Client.ShootPlayer(run.Client.TypeByName["sling"], id);
			Assert.NotNull(run.Client.WaitFor(ClientMessageType.SetPlayerHealth, reader =>
			{
				float health = reader.ReadF32();
				// The first float must equal the second minus 50, which is the damage this test
				// expects from one sling shot.
				return health == reader.ReadF32() - 50f;
			}, 30, from));
		}

		[Fact]
		public void TwoNightsLaterTheNPCsEatAtTheShopAndGrassCoversTheDirtBesideIt()
		{
			Vector3Int dirt = run.Position.Add(-8, 20, 16);
			Assert.True(run.Client.ChangeBlock(dirt, 0, run.Client.TypeByName["dirt"]));
			Assert.True(run.Client.ChangeBlock(dirt.Add(1, 0, 0), 0, run.Client.TypeByName["grass"]));
			Assert.True(run.Client.ChangeBlock(run.Position.Add(6, 0, -6), 0, run.Client.TypeByName["npcshopx+"]));
			int meals = run.Client.Stock("berrymeal");
			int from = run.Client.Mark();
			// Two day skips give the grass time to spread onto the dirt beside it and the NPCs
			// time to eat at the shop.
			Assert.NotNull(run.Client.Chat("/time day", "Skipping to next morning"));
			Assert.NotNull(run.Client.Chat("/time day", "Skipping to next morning"));
			Assert.True(run.Client.WaitForBlock(dirt, "grass", 60, from) >= 0);
			Assert.True(TestClient.WaitUntil(() => run.Client.Stock("berrymeal") < meals, 60), run.Client.Stock("berrymeal") + " of " + meals + " meals left");
		}

		private long PointCapAfterPlacing(Vector3Int position, string type)
		{
			int from = run.Client.Mark();
			Assert.True(run.Client.ChangeBlock(position, 0, run.Client.TypeByName[type]));
			// Waits for GroupData whose first value is 3. When re-reading it, this method skips
			// the message type and two values and returns the long that follows as the point cap.
			byte[] caps = run.Client.WaitFor(ClientMessageType.GroupData, reader => reader.ReadVariableInt() == 3, 30, from);
			Assert.True(caps != null, "no point cap after placing " + type);
			using (ByteReader reader = ByteReader.Get(caps))
			{
				reader.ReadClientMessageType();
				reader.ReadVariableInt();
				reader.ReadVariableInt();
				return reader.ReadVariableLong();
			}
		}

		/// <summary>
		/// Collects every NPCStream position for the given NPC id, taken from messages received at
		/// or after index "from". Only records with kind below 16 are kept.
		/// </summary>
		private List<Vector3Int> NPCPositions(int npc, int from)
		{
			List<Vector3Int> positions = new List<Vector3Int>();
			// The receive list is locked while it is scanned, because the client appends to it as
			// messages arrive.
			lock (run.Client.Received)
			{
				for (int i = from; i < run.Client.Received.Count; i++)
				{
					if (run.Client.Received[i].Key == ClientMessageType.NPCStream)
					{
						using (ByteReader reader = ByteReader.Get(run.Client.Received[i].Value))
						{
							reader.ReadClientMessageType();
							positions.AddRange(TestClient.NPCStreamRecords(reader).Where(record => record.kind < 16 && record.id == npc).Select(record => record.position));
						}
					}
				}
			}
			return positions;
		}

		private string FailsafeMenu(Vector3Int failsafe)
		{
			int from = run.Client.Mark();
			run.Client.RightClick(failsafe, run.Client.TypeByName["failsafe"], 0);
			// Returns the first UI message received after the click that contains the failsafe
			// header.
			return run.Client.WaitForText(ClientMessageType.SetNetworkUI, "failsafe.header", from);
		}

		private static float Threat(string menu)
		{
			Match threat = Regex.Match(menu, @"Threat ([\d.]+)");
			Assert.True(threat.Success, menu);
			// Parsed with the invariant culture, so a "." decimal point works whatever the
			// machine's locale.
			return float.Parse(threat.Groups[1].Value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Reads three integer words starting at "index" as an x, y, z offset from the origin.
		/// </summary>
		private static Vector3Int At(Vector3Int origin, string[] words, int index)
		{
			return origin.Add(int.Parse(words[index]), int.Parse(words[index + 1]), int.Parse(words[index + 2]));
		}
	}
}
