/*
 * Runs the game's Program.Main on a background thread and drives its setup menu through GUILayout
 * clicks to create and start a freshly named world. It collects every Unity log line so tests can
 * poll for text. SceneToolsTests shares one ScenePlayer per class and checks the started world and
 * the reachability report written by a debug button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace ColonyServer.Tests
{
	public sealed class ScenePlayer : IDisposable
	{
		/// <summary>
		/// "test" plus 12 hex characters of a new GUID, so repeated runs do not reuse a save
		/// folder.
		/// </summary>
		public readonly string World = "test" + Guid.NewGuid().ToString("N").Substring(0, 12);

		public readonly List<string> Logs = new List<string>();

		private readonly Thread player;

		public ScenePlayer()
		{
			// Log lines may arrive from the player thread while WaitFor reads them, so both sides
			// lock Logs.
			UnityEngine.Application.logMessageReceived += (condition, stackTrace, type) =>
			{
				lock (Logs)
				{
					Logs.Add(type + " " + condition);
				}
			};
			player = new Thread(() => Program.Main());
			player.Start();
			GUILayout.Click("Generate a world");
			GUILayout.Type("World name:", World);
			GUILayout.Click("Create world");
			GUILayout.Click("Start world");
			// Startup gets 120 seconds. On timeout, the assertion message carries every log line
			// collected so far.
			Assert.True(WaitFor("Completed loading near-banner chunks queued from startup", 120), string.Join("\n", Logs));
		}

		public bool WaitFor(string text, double seconds = 60)
		{
			Stopwatch clock = Stopwatch.StartNew();
			while (clock.Elapsed < TimeSpan.FromSeconds(seconds))
			{
				lock (Logs)
				{
					// Matches on the end of a line, because each stored line starts with the log
					// type prefix.
					if (Logs.Any(line => line.EndsWith(text)))
					{
						return true;
					}
				}
				Thread.Sleep(100);
			}
			return false;
		}

		public void Dispose()
		{
			UnityWrapper.Instance.ProcessServerChatInput("/stopserver");
			// Waits at most 60 seconds for Program.Main to return after /stopserver before the
			// world folder is deleted.
			player.Join(60000);
			ServerProcess.DeleteWorld(World);
		}
	}

	[Collection("Server")]
	public class SceneToolsTests : IClassFixture<ScenePlayer>
	{
		private readonly ScenePlayer player;

		public SceneToolsTests(ScenePlayer player)
		{
			this.player = player;
		}

		[Fact]
		public void SetupMenuStartsTheWorldItNamed()
		{
			Assert.Contains(player.Logs, line => line.Contains("Making world named [" + player.World + "]"));
			Assert.DoesNotContain(player.Logs, line => line.StartsWith("Exception") || line.StartsWith("Error"));
		}

		[Fact]
		public void ReachabilityOfTheShippedScienceIsWritten()
		{
			// Removing any earlier report makes the read below see only output from this run.
			File.Delete("reachability.txt");
			GUILayout.Click("Show Buttons");
			GUILayout.Click("Check Reachability");
			Assert.True(player.WaitFor("]:Done"), string.Join("\n", player.Logs));
			string text = File.ReadAllText("reachability.txt");
			Assert.Contains("Research welremex.stonemason can be reached", text);
			Assert.Contains("Research welremex.kiln can be reached", text);
			Assert.Contains("Research welremex.steeltools cannot be reached: missing item ", text);
		}
	}
}
