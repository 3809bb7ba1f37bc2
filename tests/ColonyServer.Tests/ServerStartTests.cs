/*
 * Runs the game server as a child process against throwaway worlds, then checks its returned log
 * text and the saved SQLite databases. Each test makes a world name, runs the server through Run
 * one or more times, and deletes the world in a finally block even when an assertion fails. Run
 * hands the live process to a callback before stopping it. ReadWorldRow reads the saved database
 * directly after a run and can also edit it between runs. Reload checks depend on an earlier run
 * having been stopped with save set to true.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Networking;
using SQLitePCL;
using Vector3Int = Welremex.Vector3Int;
using Xunit;

namespace ColonyServer.Tests
{
	/// <summary>
	/// xUnit runs the tests of one collection one after another, so these server runs do not
	/// overlap.
	/// </summary>
	[Collection("Server")]
	public class ServerStartTests
	{
		/// <summary>
		/// The using block disposes the process even if the callback throws; the returned string is
		/// whatever Stop gives back, which the tests search as the server log.
		/// </summary>
		private static string Run(string world, string seed, bool save, Action<ServerProcess> whileRunning = null, params string[] extraArguments)
		{
			using (var server = new ServerProcess(world, seed, extraArguments))
			{
				whileRunning?.Invoke(server);
				return server.Stop(save);
			}
		}

		/// <summary>
		/// Parses column 0 of the first result row as a JSON object and asserts that at least one
		/// row exists. The default query reads the row keyed 'world'.
		/// </summary>
		private static JObject ReadWorldRow(string path, string query = "SELECT value FROM world WHERE key='world'", string change = null)
		{
			Batteries.Init();
			Assert.Equal(raw.SQLITE_OK, raw.sqlite3_open(path, out sqlite3 db));
			try
			{
				// The optional change is executed before the query, so the query sees it; a
				// failure reports SQLite's own error message.
				Assert.True(change == null || raw.sqlite3_exec(db, change) == raw.SQLITE_OK, raw.sqlite3_errmsg(db).utf8_to_string());
				Assert.Equal(raw.SQLITE_OK, raw.sqlite3_prepare_v2(db, query, out sqlite3_stmt statement));
				using (statement)
				{
					Assert.Equal(raw.SQLITE_ROW, raw.sqlite3_step(statement));
					return JObject.Parse(raw.sqlite3_column_text(statement, 0).utf8_to_string());
				}
			}
			finally
			{
				// Closes the connection even when an assertion above throws.
				db.Dispose();
			}
		}

		[Fact]
		public void MakesSavesAndReloadsAWorldThroughThePlayer()
		{
			string world = ServerProcess.NewWorld();
			string worldFolder = ServerProcess.WorldFolder(world);
			try
			{
				string first = Run(world, "42", true);
				Assert.Contains("Making world named [" + world + "]", first);
				Assert.Contains("All startup chunks loaded", first);
				foreach (string file in new[] { "world.sqlite3", "chunks.sqlite3", "worldconfig.json" })
				{
					Assert.True(File.Exists(Path.Combine(worldFolder, file)), file);
				}
				JObject made = ReadWorldRow(Path.Combine(worldFolder, "world.sqlite3"));
				Assert.Equal(42, (int)made["seed"]);
				Assert.NotNull(made["spawnPosition"]);

				// Seed 7 is passed on purpose: the stored seed must still read 42, which shows the
				// existing world was loaded rather than remade.
				string second = Run(world, "7", false);
				Assert.Contains("Loading world named [" + world + "]", second);
				Assert.DoesNotContain("Making world named", second);
				JObject loaded = ReadWorldRow(Path.Combine(worldFolder, "world.sqlite3"));
				Assert.Equal(42, (int)loaded["seed"]);
				Assert.True(JToken.DeepEquals(made["spawnPosition"], loaded["spawnPosition"]));
			}
			finally
			{
				ServerProcess.DeleteWorld(world);
			}
		}

		[Fact]
		public void APlayerJoinsOverTCPRunsARemoteCommandAndLeaves()
		{
			string world = ServerProcess.NewWorld();
			try
			{
				string text = Run(world, "42", false, server =>
				{
					using (var client = new TestClient())
					{
						Assert.NotNull(client.WaitFor(ClientMessageType.RCONPacket, reader => reader.ReadS32() == 0));
						Assert.True(server.WaitFor("Connected player:"), server.Log);
						client.Join();
						client.WaitForChunksLoaded();
						Vector3Int above = client.Position().Add(0, 20, 0);
						Assert.True(client.ChangeBlock(above, client.TypeByName["air"], client.TypeByName["planks"]), server.Log);
						// The second identical change is expected to fail because the cell no
						// longer holds air.
						Assert.False(client.ChangeBlock(above, client.TypeByName["air"], client.TypeByName["planks"]));
						// Later waits start from this mark, so older log entries cannot satisfy
						// them.
						int from = client.Mark();
						Assert.False(client.ChangeBlock(above.Add(1, 0, 0), client.TypeByName["dirt"], client.TypeByName["planks"]));
						Assert.True(client.WaitForBlock(above.Add(1, 0, 0), "air", 30, from) >= 0, server.Log);
						Assert.Equal("commandtool", client.ClickHolding(client.TypeByName["commandtool"]));
						// Substring(18) drops the 18 characters of "Ticks per second: " and leaves
						// the number.
						Assert.True(double.Parse(client.Chat("/tps", "Ticks per second: ").Substring(18)) > 1);
						Assert.NotNull(client.Chat("/nosuchcommand", "Unknown command"));
						Assert.Equal("Could not parse O'Brien as a player or SteamID64", client.Chat("/loot planks 1 O'Brien", "Could not parse "));
						client.Send(ServerMessageType.RCONPacket, builder =>
						{
							builder.Write(1);
							builder.Write("/tps");
						});
						Assert.True(server.WaitFor("[]: /tps"), server.Log);
					}
					Assert.True(server.WaitFor("Disconnected player:"), server.Log);
					// Marking first keeps the earlier connect and disconnect lines from matching
					// the raw-socket waits.
					int rejoin = server.Mark();
					using (var socket = new TcpClient())
					{
						socket.Connect(IPAddress.Loopback, ServerProcess.LocalHostPort);
						Assert.True(server.WaitFor("Connected player:", 30, rejoin), server.Log);
						// Sends the four bytes of the int -1 on a bare TCP connection, after which
						// the server must log a disconnect.
						socket.GetStream().Write(BitConverter.GetBytes(-1));
						Assert.True(server.WaitFor("Disconnected player:", 30, rejoin), server.Log);
					}
				}, "+server.rconpassword", "secret");
				Assert.Contains("RCON connection authentication from", text);
				Assert.Contains("[]: /stopserver", text);
			}
			finally
			{
				ServerProcess.DeleteWorld(world);
			}
		}

		[Fact]
		public void AColonyWithNPCsAndAMonsterWaveIsSavedAndLoaded()
		{
			string world = ServerProcess.NewWorld();
			try
			{
				string first = Run(world, "42", true, server =>
				{
					server.Send("/disableachievements");
					using (var client = new TestClient())
					{
						client.Join();
						client.WaitForChunksLoaded();
					}
					server.Send("/debug generatecolony 5");
					Assert.True(server.WaitFor("Added 5 npcs"), server.Log);
					server.Command("/debug simplewave 2");
				});
				Assert.Contains("Created banner", first);
				Assert.DoesNotContain("Colony with 0 banners", first);

				string database = Path.Combine(ServerProcess.WorldFolder(world), "world.sqlite3");
				// Monster data is read from the first colonies row; "/debug simplewave 2" should
				// leave a count of 2 in its first spawn.
				JObject wave = (JObject)ReadWorldRow(database, "SELECT json FROM colonies")["monsterData"];
				Assert.Equal(2, (int)wave["spawns"][0]["count"]);
				ReadWorldRow(database, "SELECT json FROM colonygroups", "UPDATE colonygroups SET json = json_set(json, '$.Difficulty', json('{\"Key\":\"Hard\",\"IsLocked\":true}'))");

				string second = Run(world, "42", true, server => server.Command("/debug colonypoints 99"));
				Assert.Contains("Loaded 1 colonies in 1 colony groups", second);
				Assert.Contains("Loaded 5 NPCs", second);
				// json_set copies the points column into the JSON, so one parse reads both
				// difficulty and the 99 set by "/debug colonypoints 99".
				JObject group = ReadWorldRow(database, "SELECT json_set(json, '$.points', points) FROM colonygroups");
				Assert.Equal("Hard", (string)group["Difficulty"]["Key"]);
				Assert.True((bool)group["Difficulty"]["IsLocked"]);
				Assert.Equal(99, (long)group["points"]);
				JObject loaded = (JObject)ReadWorldRow(database, "SELECT json FROM colonies")["monsterData"];
				// Expiration and each field of the first spawn must match their values from before
				// the reload.
				Assert.Equal((long)wave["expiration"], (long)loaded["expiration"]);
				foreach (string key in new[] { "start", "end", "count", "type" })
				{
					Assert.Equal((long)wave["spawns"][0][key], (long)loaded["spawns"][0][key]);
				}
			}
			finally
			{
				ServerProcess.DeleteWorld(world);
			}
		}
	}
}
