using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Networking;
using Welremex;

namespace ColonyServer.Tests
{
	public sealed partial class TestClient
	{
		public void KeepAlive()
		{
			UnityEngine.Vector3 position;
			using (ByteReader reader = ByteReader.Get(WaitFor(ClientMessageType.SetPositionRotationHealth)))
			{
				reader.ReadClientMessageType();
				position = reader.ReadVector3Single();
			}
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						Thread.Sleep(10000);
						Send(ServerMessageType.UpdatePlayerPosition, builder =>
						{
							builder.Write(position);
							builder.WriteVariable(0u);
							builder.WriteVariable(0u);
							builder.WriteVariable(0u);
							builder.Write(false);
						});
					}
				}
				catch (Exception)
				{
				}
			}) { IsBackground = true }.Start();
		}

		public void Say(string line)
		{
			Send(ServerMessageType.Chat, builder => builder.Write(line));
		}

		public void MakeArea(string job, Vector3Int min, Vector3Int max, string arguments = null)
		{
			Send(ServerMessageType.SelectionMade, builder =>
			{
				builder.Write((ushort)(arguments == null ? 0 : 1));
				builder.Write(job);
				if (arguments != null)
				{
					JSONHelper.SerializeTokenToMemory(builder, JToken.Parse(arguments));
				}
				builder.Write(min);
				builder.Write(max);
				builder.Write(false);
			});
		}

		public void DeleteArea(int id)
		{
			Send(ServerMessageType.SelectionMade, builder =>
			{
				builder.Write((ushort)2);
				builder.WriteVariable(id);
			});
		}

		public void SelectType(string type, string payload = "{}")
		{
			Send(ServerMessageType.SelectedTypePopup, builder =>
			{
				builder.Write(TypeByName[type]);
				JSONHelper.SerializeTokenToMemory(builder, JToken.Parse(payload));
			});
		}

		public int WaitForBlock(Vector3Int position, string type, double seconds = 60, int from = 0)
		{
			ushort index = TypeByName[type];
			return WaitForIndex(ClientMessageType.SetBlock, reader =>
			{
				reader.ReadU8();
				return reader.ReadVariableVector3Int() == position && reader.ReadVariableUShort() == index;
			}, seconds, from);
		}

		public int WaitForIndex(ClientMessageType type, Func<ByteReader, bool> match, double seconds = 60, int from = 0)
		{
			byte[] found = WaitFor(type, match, seconds, from);
			lock (Received)
			{
				for (int i = from; i < Received.Count; i++)
				{
					if (Received[i].Value == found)
					{
						return i;
					}
				}
			}
			return -1;
		}

		public static List<(Vector3Int min, int id, int npcType)> ReadAreas(ByteReader reader)
		{
			List<(Vector3Int min, int id, int npcType)> areas = new List<(Vector3Int min, int id, int npcType)>();
			uint holding = reader.ReadVariableUInt();
			for (int i = 0; i < holding; i++)
			{
				reader.ReadVariableUShort();
			}
			uint count = reader.ReadVariableUInt();
			for (int i = 0; i < count; i++)
			{
				int id = reader.ReadVariableInt();
				Vector3Int min = reader.ReadVariableVector3Int();
				reader.ReadVariableVector3Int();
				reader.ReadU8();
				reader.ReadU8();
				reader.ReadBool();
				int npcType = reader.ReadVariableInt();
				reader.ReadU8();
				reader.ReadU8();
				areas.Add((min, id, npcType));
			}
			return areas;
		}

		public int Stock(string type)
		{
			ushort index = TypeByName[type];
			int amount = 0;
			lock (Received)
			{
				foreach (KeyValuePair<ClientMessageType, byte[]> message in Received)
				{
					if (message.Key != ClientMessageType.StockpileInventoryUpdate)
					{
						continue;
					}
					using (ByteReader reader = ByteReader.Get(message.Value))
					{
						reader.ReadClientMessageType();
						for (int i = 0; i < 8; i++)
						{
							reader.ReadVariableUShort();
							reader.ReadVariableUInt();
						}
						reader.ReadVariableUShort();
						reader.ReadVariableUInt();
						uint count = reader.ReadVariableUInt();
						amount = 0;
						for (int i = 0; i < count; i++)
						{
							ushort item = reader.ReadVariableUShort();
							uint itemAmount = reader.ReadVariableUInt();
							if (item == index)
							{
								amount = (int)itemAmount;
							}
						}
					}
				}
			}
			return amount;
		}
	}
}
