/*
 * End-to-end transport tests against a fresh world. A shared fixture starts the server, joins one
 * client and picks a base 25 blocks above the player. Each test places transport blocks relative
 * to that base, clicks them, and waits for meshed object moves showing the vehicle travelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Shared.Networking;
using UnityEngine;
using Xunit;
using Vector3Int = Welremex.Vector3Int;

namespace ColonyServer.Tests
{
	public sealed class TransportServer : IDisposable
	{
		public readonly ServerProcess Server;
		public readonly TestClient Client;
		public readonly Vector3Int Base;

		public TransportServer()
		{
			string world = ServerProcess.NewWorld();
			Server = new ServerProcess(world, "42");
			// If joining fails, the server and world are cleaned up here before rethrowing,
			// because a fixture whose constructor threw is never disposed.
			try
			{
				Client = new TestClient();
				Client.Join();
				Base = Client.Position().Add(0, 25, 0);
			}
			catch
			{
				Server.Dispose();
				ServerProcess.DeleteWorld(world);
				throw;
			}
		}

		public void Place(int x, int y, int z, string type)
		{
			// Places onto air (old type 0) and fails with the block name if the server rejects the
			// change.
			Assert.True(Client.ChangeBlock(Base.Add(x, y, z), 0, Client.TypeByName[type]), type);
		}

		public void Click(int x, int y, int z, string type, int colliderIndex)
		{
			Client.RightClick(Base.Add(x, y, z), Client.TypeByName[type], colliderIndex);
		}

		/// <summary>
		/// Polls every 100 ms for up to 20 seconds. Only objects whose first reported position
		/// after from equals start are kept, so other objects are ignored. Example: if object 5
		/// first appears at start and object 9 elsewhere, only object 5's moves reach done. On
		/// failure, the kept moves are listed in the message.
		/// </summary>
		public List<KeyValuePair<int, Vector3>> WaitForMoves(int from, Vector3 start, Func<List<KeyValuePair<int, Vector3>>, bool> done)
		{
			Stopwatch clock = Stopwatch.StartNew();
			List<KeyValuePair<int, Vector3>> moves;
			do
			{
				Thread.Sleep(100);
				List<KeyValuePair<int, Vector3>> all = Client.MeshedObjectMoves(from);
				moves = all.Where(move => all.First(first => first.Key == move.Key).Value == start).ToList();
			}
			while (!done(moves) && clock.Elapsed < TimeSpan.FromSeconds(20));
			Assert.True(done(moves), string.Join("; ", moves.Select(move => move.Key + " " + move.Value)));
			return moves;
		}

		public void Dispose()
		{
			Client.Dispose();
			Server.StopAndDeleteWorld();
		}
	}

	/// <summary>
	/// Tests in the Server collection do not run in parallel with each other.
	/// </summary>
	[Collection("Server")]
	public class TransportTests : IClassFixture<TransportServer>
	{
		private readonly TransportServer run;

		public TransportTests(TransportServer run)
		{
			this.run = run;
		}

		[Fact]
		public void ThePlayerRidesTheElevatorUpAndDownAndAClickOffTheTriggersStartsNothing()
		{
			run.Place(2, 0, 0, "elevatorx+");
			run.Place(2, 1, 0, "elevatorshaftx+");
			run.Place(2, 2, 0, "elevatorshaftx+");
			run.Place(2, 3, 0, "elevatorx+");
			Vector3 bottom = run.Base.Add(2, 0, 0).Vector;
			Vector3 top = run.Base.Add(2, 3, 0).Vector;

			int from = run.Client.Mark();
			// Clicking collider 2 must not start a ride. Assert.Single below checks that only one
			// object moved from the bottom.
			run.Click(2, 0, 0, "elevatorx+", 2);
			run.Click(2, 0, 0, "elevatorx+", 0);
			List<KeyValuePair<int, Vector3>> up = run.WaitForMoves(from, bottom, moves => moves.Any(move => move.Value == top));
			Assert.Single(up.Select(move => move.Key).Distinct());

			from = run.Client.Mark();
			// A click on collider 1 at the top must bring an object from the top back to the
			// bottom.
			run.Click(2, 3, 0, "elevatorx+", 1);
			run.WaitForMoves(from, top, moves => moves.Any(move => move.Value == bottom));
		}

		[Fact]
		public void ARailCartRunsThroughARailGateAJunctionACornerAndASlopeToTheOtherGatewayAndBack()
		{
			run.Place(0, 0, 4, "elevatorhorizontalx+");
			run.Place(1, 0, 4, "elevatorshafthorizontalx+");
			run.Place(2, 0, 4, "elevatorshafthorizontalx-");
			run.Place(3, 0, 4, "railgatex+");
			run.Place(4, 0, 4, "elevatorshafthorizontal3wayx+");
			run.Place(4, 0, 5, "elevatorshafthorizontal90x-");
			run.Place(5, 0, 5, "elevatorshaftdiagonalx+");
			run.Place(6, 1, 5, "elevatorhorizontalx-");
			Vector3 start = run.Base.Add(0, 0, 4).Vector;
			Vector3 corner = run.Base.Add(4, 0, 5).Vector;
			Vector3 top = run.Base.Add(6, 1, 5).Vector;

			int from = run.Client.Mark();
			run.Click(0, 0, 4, "elevatorhorizontalx+", 0);
			// Arrival allows any height at or above the end block at its x and z, while the corner
			// must be passed exactly.
			List<KeyValuePair<int, Vector3>> there = run.WaitForMoves(from, start, moves => moves.Any(move => move.Value.x == top.x && move.Value.z == top.z && move.Value.y >= top.y));
			Assert.Contains(there, move => move.Value == corner);

			from = run.Client.Mark();
			run.Click(6, 1, 5, "elevatorhorizontalx-", 0);
			List<KeyValuePair<int, Vector3>> back = run.WaitForMoves(from, top, moves => moves.Any(move => move.Value == start));
			Assert.Contains(back, move => move.Value == corner);
		}

		[Fact]
		public void AGliderLaunchedFromItsLauncherFliesForwardAndDown()
		{
			run.Place(-4, 0, -4, "gliderx+");
			Vector3 launcher = run.Base.Add(-4, 0, -4).Vector;

			int from = run.Client.Mark();
			run.Click(-4, 0, -4, "gliderx+", 0);
			// The glider starts one unit above its launcher. Its last move must be more than 5
			// units ahead in x and below the launcher's height.
			run.WaitForMoves(from, launcher + Vector3.up, moves => moves.Count > 0 && moves[moves.Count - 1].Value.x > launcher.x + 5f && moves[moves.Count - 1].Value.y < launcher.y);
		}
	}
}
