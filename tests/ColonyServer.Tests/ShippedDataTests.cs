using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Networking;
using Welremex;
using Xunit;

namespace ColonyServer.Tests
{
	[Collection("Server")]
	public class ShippedDataTests : IClassFixture<ShippedDataTests.ColonyRun>
	{
		public sealed class ColonyRun : IDisposable
		{
			public readonly string World = ServerProcess.NewWorld();

			public readonly ServerProcess Server;

			public readonly TestClient Client;

			public readonly Vector3Int Position;

			public ColonyRun()
			{
				Server = new ServerProcess(World, "42");
				Client = new TestClient();
				Client.Send(ServerMessageType.SetName, builder => builder.Write("tester"));
				Client.Join();
				Position = Client.Position();
				Server.Command("/setgroup admin tester");
				Assert.NotNull(Client.Chat("/disableachievements", ""));
				Client.WaitForChunksLoaded();
				Client.Send(ServerMessageType.Chat, builder => builder.Write("/debug generatecolony 5"));
				Assert.True(Server.WaitFor("Added 5 npcs"), Server.Log);
			}

			public void Dispose()
			{
				Client.Dispose();
				Server.StopAndDeleteWorld();
			}
		}

		private static readonly string[] Readers = { "researcher", "bookcase", "wisteriatree", "wisteriafarmer", "trapfixer", "craftingjob", "craftingjobwater", "window_smart", "roof_smart", "door_smart", "door", "smart_placement", "threatstatue", "sanctifiedpointstorage", "pointstorage", "playersapling", "grassspread", "paintitem", "failsafe", "alarmbell", "client_weapon", "trap", "crate", "banner", "log", "leaves", "tool", "astrolabe", "npcshop", "statisticsboard", "toolshop", "watersponge" };

		private static readonly string[] NotableTypeReaders = { "smart_sign", "smart_moulding", "smart_lantern", "smart_flowerbox", "autosapling" };

		private readonly ColonyRun run;

		public ShippedDataTests(ColonyRun run)
		{
			this.run = run;
		}

		[Fact]
		public void EveryBehaviourReaderFindsItsTypes()
		{
			Dictionary<string, TestClient.SentType> types = run.Client.ItemTypesAsSent();
			string[] missing = Readers.Where(id => !types.Values.Any(type => type.Behaviours.Contains(id)))
				.Concat(NotableTypeReaders.Where(id => !types.Values.Any(type => type.Behaviours.Contains(id) && type.Categories.Count > 0)))
				.ToArray();
			Assert.Empty(missing);
			Assert.DoesNotContain("Researcher can't find bookcase LandmarkType", run.Server.Log);
		}

		[Fact]
		public void TheResearcherTakesKnowledgeFromAFilledBookcase()
		{
			Vector3Int desk = run.Position.Add(4, 0, 4);
			Vector3Int bookcase = run.Position.Add(6, 0, 4);
			Assert.True(run.Client.ChangeBlock(desk, 0, run.Client.TypeByName["researcherdeskx+"]));
			Assert.True(run.Client.ChangeBlock(bookcase, 0, run.Client.TypeByName["bookcasefilledx+"]));
			Assert.True(run.Client.WaitForBlock(bookcase, "bookcase2x+") >= 0, run.Server.Log);
		}
	}
}
