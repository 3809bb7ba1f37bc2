/*
 * Starts the dedicated server as a child "dotnet" process on a given world and seed. It captures
 * stdout and stderr into one locked log that tests poll for expected text. Mark takes an offset
 * into that log, and WaitFor searches only from that offset, so Command and Stop can match replies
 * to the request they just sent. Disposal kills the process tree, and StopAndDeleteWorld also
 * removes the save folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ColonyServer.Tests
{
	/// <summary>
	/// Test classes marked [Collection("Server")] share this xUnit collection, so they do not run
	/// in parallel and do not compete for the fixed local port.
	/// </summary>
	[CollectionDefinition("Server")]
	public class ServerCollection
	{
	}

	public sealed class ServerProcess : IDisposable
	{
		public const int LocalHostPort = 42060;

		/// <summary>
		/// The test assembly's directory, which is also the server's working directory and the root
		/// for gamedata.
		/// </summary>
		public static readonly string Folder = Path.GetDirectoryName(typeof(ServerProcess).Assembly.Location);

		public readonly string World;

		public readonly Process Process;

		private readonly StringBuilder log = new StringBuilder();

		public static string NewWorld()
		{
			return "test-" + Guid.NewGuid().ToString("N").Substring(0, 12);
		}

		public static string WorldFolder(string world)
		{
			return Path.Combine(Folder, "gamedata", "savegames", world);
		}

		public static void DeleteWorld(string world)
		{
			if (Directory.Exists(WorldFolder(world)))
			{
				Directory.Delete(WorldFolder(world), true);
			}
		}

		public ServerProcess(string world, string seed, params string[] extraArguments)
		{
			World = world;
			// Waits up to 60 seconds for the port to be released by a previous server, then starts
			// this one.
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
			// A null Data marks the end of a stream and is not appended.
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
			Process = new Process { StartInfo = start };
			Process.OutputDataReceived += append;
			Process.ErrorDataReceived += append;
			Process.Start();
			Process.BeginOutputReadLine();
			Process.BeginErrorReadLine();
			// Construction only returns once the server reports its startup chunks loaded.
			// Otherwise it fails with the full log.
			Assert.True(WaitFor("Completed loading near-banner chunks queued from startup"), Log);
		}

		public string Log
		{
			get
			{
				lock (log)
				{
					return log.ToString();
				}
			}
		}

		/// <summary>
		/// The current log length, to pass as "from" so that a later WaitFor ignores everything
		/// already logged.
		/// </summary>
		public int Mark()
		{
			lock (log)
			{
				return log.Length;
			}
		}

		public bool WaitFor(string text, double seconds = 60, int from = 0)
		{
			Stopwatch clock = Stopwatch.StartNew();
			while (clock.Elapsed < TimeSpan.FromSeconds(seconds))
			{
				string current = Log;
				// Clamping keeps IndexOf from throwing if "from" exceeds the current log length.
				if (current.IndexOf(text, Math.Min(from, current.Length), StringComparison.Ordinal) >= 0)
				{
					return true;
				}
				// Gives up early once the server has exited, because no more output can arrive.
				if (Process.HasExited)
				{
					return false;
				}
				Thread.Sleep(100);
			}
			return false;
		}

		public void Send(string line)
		{
			Process.StandardInput.WriteLine(line);
			Process.StandardInput.Flush();
		}

		public void Command(string line, double seconds = 60)
		{
			int from = Mark();
			Send(line);
			// The server echoes console commands as "[]: " followed by the line, and that echo
			// confirms the command was read.
			Assert.True(WaitFor("[]: " + line, seconds, from), Log);
		}

		public string Stop(bool save)
		{
			if (save)
			{
				int from = Mark();
				Send("/save");
				Assert.True(WaitFor("Save complete", 60, from), Log);
			}
			Send("/stopserver");
			Assert.True(Process.WaitForExit(60000), Log);
			// After the bounded wait, the parameterless WaitForExit also waits for the redirected
			// output to drain, so Log is complete before it is checked.
			Process.WaitForExit();
			Assert.True(Process.ExitCode == 0, Log);
			string text = Log;
			Assert.DoesNotContain("][Exception]:", text);
			Assert.DoesNotContain("][Error]:", text);
			return text;
		}

		public void StopAndDeleteWorld()
		{
			try
			{
				if (!Process.HasExited)
				{
					Stop(false);
				}
			}
			finally
			{
				Dispose();
				DeleteWorld(World);
			}
		}

		public void Dispose()
		{
			if (!Process.HasExited)
			{
				// Kill(true) also ends child processes of the server.
				Process.Kill(true);
				Process.WaitForExit();
			}
			Process.Dispose();
		}

		private static bool WaitForFreePort()
		{
			Stopwatch clock = Stopwatch.StartNew();
			while (clock.Elapsed < TimeSpan.FromSeconds(60))
			{
				try
				{
					// Binding and immediately releasing a loopback listener checks that the port
					// is free. A SocketException means it is still taken, and the loop retries
					// every 250 ms.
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
	}
}
