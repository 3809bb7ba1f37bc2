using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using SQLitePCL;
using Xunit;

namespace ColonyServer.Tests
{
	public class ServerStartTests
	{
		private const int LocalHostPort = 42060;

		private static readonly string Folder = Path.GetDirectoryName(typeof(ServerStartTests).Assembly.Location);

		private static bool WaitForFreePort()
		{
			Stopwatch clock = Stopwatch.StartNew();
			while (clock.Elapsed < TimeSpan.FromSeconds(60))
			{
				try
				{
					var listener = new TcpListener(IPAddress.Loopback, LocalHostPort);
					listener.Start();
					listener.Stop();
					return true;
				}
				catch (SocketException)
				{
					Thread.Sleep(250);
				}
			}
			return false;
		}

		private static byte[] ReadFrame(NetworkStream stream)
		{
			byte[] length = ReadExactly(stream, 4);
			return ReadExactly(stream, BitConverter.ToInt32(length, 0));
		}

		private static byte[] ReadExactly(NetworkStream stream, int count)
		{
			byte[] buffer = new byte[count];
			stream.ReadExactly(buffer, 0, count);
			return buffer;
		}

		private static string Snapshot(StringBuilder log)
		{
			lock (log)
			{
				return log.ToString();
			}
		}

		private static bool WaitForLine(Process process, StringBuilder log, string text, Stopwatch clock)
		{
			while (clock.Elapsed < TimeSpan.FromSeconds(60))
			{
				if (Snapshot(log).Contains(text))
				{
					return true;
				}
				if (process.HasExited)
				{
					return false;
				}
				Thread.Sleep(100);
			}
			return false;
		}

		private static string Run(string world, string seed, bool save, Action<Process, StringBuilder, Stopwatch> whileRunning = null, params string[] extraArguments)
		{
			Assert.True(WaitForFreePort(), "127.0.0.1:" + LocalHostPort + " stayed taken by another process");
			var start = new ProcessStartInfo("dotnet")
			{
				WorkingDirectory = Folder,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false
			};
			foreach (string argument in new[] { Path.Combine(Folder, "UnityPlayer.dll"), "+server.world", world, "+server.networktype", "LocalHost", "+server.seed", seed })
			{
				start.ArgumentList.Add(argument);
			}
			foreach (string argument in extraArguments)
			{
				start.ArgumentList.Add(argument);
			}
			var log = new StringBuilder();
			DataReceivedEventHandler append = (sender, e) =>
			{
				if (e.Data != null)
				{
					lock (log)
					{
						log.AppendLine(e.Data);
					}
				}
			};
			using (Process process = new Process { StartInfo = start })
			{
				process.OutputDataReceived += append;
				process.ErrorDataReceived += append;
				process.Start();
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				Stopwatch clock = Stopwatch.StartNew();
				try
				{
					Assert.True(WaitForLine(process, log, "Completed loading near-banner chunks queued from startup", clock), Snapshot(log));
					whileRunning?.Invoke(process, log, clock);
					if (save)
					{
						process.StandardInput.WriteLine("/save");
						process.StandardInput.Flush();
						Assert.True(WaitForLine(process, log, "Save complete", clock), Snapshot(log));
					}
					process.StandardInput.WriteLine("/stopserver");
					process.StandardInput.Flush();
					Assert.True(process.WaitForExit(Math.Max(1000, 60000 - (int)clock.ElapsedMilliseconds)), Snapshot(log));
					process.WaitForExit();
					Assert.True(process.ExitCode == 0, Snapshot(log));
				}
				finally
				{
					if (!process.HasExited)
					{
						process.Kill(true);
						process.WaitForExit();
					}
				}
			}
			string text = Snapshot(log);
			Assert.DoesNotContain("][Exception]:", text);
			Assert.DoesNotContain("][Error]:", text);
			return text;
		}

		private static JObject ReadWorldRow(string path)
		{
			Batteries.Init();
			Assert.Equal(raw.SQLITE_OK, raw.sqlite3_open(path, out sqlite3 db));
			try
			{
				Assert.Equal(raw.SQLITE_OK, raw.sqlite3_prepare_v2(db, "SELECT value FROM world WHERE key='world'", out sqlite3_stmt statement));
				using (statement)
				{
					Assert.Equal(raw.SQLITE_ROW, raw.sqlite3_step(statement));
					return JObject.Parse(raw.sqlite3_column_text(statement, 0).utf8_to_string());
				}
			}
			finally
			{
				db.Dispose();
			}
		}

		[Fact]
		public void MakesSavesAndReloadsAWorldThroughThePlayer()
		{
			string world = "test-" + Guid.NewGuid().ToString("N").Substring(0, 12);
			string worldFolder = Path.Combine(Folder, "gamedata", "savegames", world);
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

				string second = Run(world, "7", false);
				Assert.Contains("Loading world named [" + world + "]", second);
				Assert.DoesNotContain("Making world named", second);
				JObject loaded = ReadWorldRow(Path.Combine(worldFolder, "world.sqlite3"));
				Assert.Equal(42, (int)loaded["seed"]);
				Assert.True(JToken.DeepEquals(made["spawnPosition"], loaded["spawnPosition"]));
			}
			finally
			{
				if (Directory.Exists(worldFolder))
				{
					Directory.Delete(worldFolder, true);
				}
			}
		}

		[Fact]
		public void APlayerJoinsOverTCPRunsARemoteCommandAndLeaves()
		{
			string world = "test-" + Guid.NewGuid().ToString("N").Substring(0, 12);
			string worldFolder = Path.Combine(Folder, "gamedata", "savegames", world);
			try
			{
				string text = Run(world, "42", false, (process, log, clock) =>
				{
					using (var client = new TcpClient())
					{
						client.Connect(IPAddress.Loopback, LocalHostPort);
						client.ReceiveTimeout = 30000;
						NetworkStream stream = client.GetStream();
						Assert.Equal(new byte[] { 0x34, 0, 0, 0, 0 }, ReadFrame(stream));
						Assert.True(WaitForLine(process, log, "Connected player:", clock), Snapshot(log));
						stream.Write(new byte[] { 5, 0, 0, 0, 0x02, 0x40, 0, 0, 0 });
						byte[] frame;
						do
						{
							frame = ReadFrame(stream);
						}
						while (frame[0] != 47);
						stream.Write(new byte[] { 10, 0, 0, 0, 0x23, 1, 0, 0, 0, 4, (byte)'/', (byte)'t', (byte)'p', (byte)'s' });
						Assert.True(WaitForLine(process, log, "[]: /tps", clock), Snapshot(log));
					}
					Assert.True(WaitForLine(process, log, "Disconnected player:", clock), Snapshot(log));
				}, "+server.rconpassword", "secret");
				Assert.Contains("RCON connection authentication from", text);
			}
			finally
			{
				if (Directory.Exists(worldFolder))
				{
					Directory.Delete(worldFolder, true);
				}
			}
		}

		[Fact]
		public void AColonyWithNPCsAndAMonsterWaveIsSavedAndLoaded()
		{
			string world = "test-" + Guid.NewGuid().ToString("N").Substring(0, 12);
			string worldFolder = Path.Combine(Folder, "gamedata", "savegames", world);
			try
			{
				string first = Run(world, "42", true, (process, log, clock) =>
				{
					process.StandardInput.WriteLine("/disableachievements");
					Thread.Sleep(TimeSpan.FromSeconds(45 * Math.Max(1, 4 / Environment.ProcessorCount)));
					clock.Restart();
					process.StandardInput.WriteLine("/debug generatecolony 5");
					Assert.True(WaitForLine(process, log, "Added 5 npcs", clock), Snapshot(log));
					process.StandardInput.WriteLine("/debug simplewave 2");
					Assert.True(WaitForLine(process, log, "[]: /debug simplewave 2", clock), Snapshot(log));
					Thread.Sleep(TimeSpan.FromSeconds(5));
					clock.Restart();
				});
				Assert.Contains("Created banner", first);
				Assert.DoesNotContain("Colony with 0 banners", first);

				string second = Run(world, "42", false);
				Assert.Contains("Loaded 1 colonies in 1 colony groups", second);
				Assert.Contains("Loaded 5 NPCs", second);
			}
			finally
			{
				if (Directory.Exists(worldFolder))
				{
					Directory.Delete(worldFolder, true);
				}
			}
		}
	}
}
