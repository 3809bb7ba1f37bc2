using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Networking;
using Welremex;
using Xunit;

namespace ColonyServer.Tests
{
	public sealed partial class TestClient
	{
		public sealed class SentType
		{
			public readonly List<string> Behaviours = new List<string>();

			public readonly List<string> Categories = new List<string>();
		}

		public Dictionary<string, SentType> ItemTypesAsSent()
		{
			int typesFile;
			using (ByteReader reader = ByteReader.Get(WaitFor(ClientMessageType.ReceiveItemTypes)))
			{
				reader.ReadClientMessageType();
				reader.ReadVariableInt();
				typesFile = reader.ReadVariableInt();
			}
			RequestFile(typesFile);
			Stopwatch clock = Stopwatch.StartNew();
			while (!(fileId == typesFile && file != null && fileFill == file.Length))
			{
				Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "the item types file did not arrive");
				Thread.Sleep(50);
			}
			var types = new Dictionary<string, SentType>();
			using (ByteReader package = ByteReader.Get(file))
			using (ByteReader reader = package.ReadCompressed())
			{
				int count = (int)reader.ReadVariableUInt();
				var sent = new SentType[count];
				for (int i = 0; i < count; i++)
				{
					reader.ReadVariableUShort();
					sent[i] = new SentType();
				}
				for (int i = 0; i < count; i++)
				{
					types[reader.ReadString()] = sent[i];
				}
				Each(count, () => reader.ReadVariableUShort());
				Each(count * 2, () => reader.ReadU8());
				Each(count, () => reader.ReadVariableInt());
				Each(count * 5, () => reader.ReadVariableUShort());
				for (int i = 0; i < count; i++)
				{
					if (reader.ReadBool())
					{
						JSONHelper.DeserializeToToken(reader);
					}
				}
				for (int i = 0; i < count; i++)
				{
					if (reader.ReadBool())
					{
						int behaviours = reader.ReadVariableInt();
						for (int j = 0; j < behaviours; j++)
						{
							sent[i].Behaviours.Add(reader.ReadVariableInt() == 0 ? JSONHelper.DeserializeToToken(reader).Value<string>("id") : reader.ReadString());
						}
					}
				}
				int matrices = reader.ReadVariableInt();
				for (int i = 0; i < matrices; i++)
				{
					reader.ReadMatrix4x4();
				}
				for (int i = 0; i < count; i++)
				{
					if (reader.ReadBool())
					{
						reader.ReadVariableInt();
						reader.ReadVariableInt();
						reader.ReadBool();
					}
				}
				Each(count, () => reader.ReadVariableInt());
				Each(count * 2, () => reader.ReadOptionalString());
				Each(count, () => reader.ReadVariableInt());
				for (int i = 0; i < count; i++)
				{
					if (reader.ReadBool())
					{
						for (int j = 0; j < 4; j++)
						{
							reader.ReadVariableInt();
						}
					}
				}
				for (int i = 0; i < count; i++)
				{
					if (reader.ReadBool())
					{
						for (int j = 0; j < 7; j++)
						{
							reader.ReadOptionalString();
						}
					}
				}
				for (int i = 0; i < count; i++)
				{
					if (reader.ReadBool())
					{
						int categories = reader.ReadVariableInt();
						for (int j = 0; j < categories; j++)
						{
							sent[i].Categories.Add(reader.ReadString());
						}
					}
				}
			}
			return types;
		}

		private static void Each(int count, Action read)
		{
			for (int i = 0; i < count; i++)
			{
				read();
			}
		}
	}
}
