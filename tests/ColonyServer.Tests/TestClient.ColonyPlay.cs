using System.Text;
using Shared;
using Shared.Networking;
using UnityEngine;
using Welremex;
using Xunit;

namespace ColonyServer.Tests
{
	public sealed partial class TestClient
	{
		public Welremex.Vector3Int Position;

		public void JoinLan(ulong steamID, string name)
		{
			Send(ServerMessageType.InitialPacket, builder =>
			{
				builder.Write(0);
				builder.Write(11);
				builder.Write(0);
				builder.Write(steamID);
				builder.Write("");
			});
			Assert.NotNull(WaitFor(ClientMessageType.ConnectionMade));
			Send(ServerMessageType.SteamTicket, builder => builder.Write(-1));
			Assert.NotNull(WaitFor(ClientMessageType.ConnectionAccepted));
			Join();
			using (ByteReader reader = ByteReader.Get(WaitFor(ClientMessageType.SetPositionRotationHealth)))
			{
				reader.ReadClientMessageType();
				Position = new Welremex.Vector3Int(reader.ReadVector3Single());
			}
			Send(ServerMessageType.SetName, builder => builder.Write(name));
		}

		public void ChangeBlock(Welremex.Vector3Int position, string typeOld, string typeNew)
		{
			ushort oldType = typeOld == "air" ? (ushort)0 : TypeByName[typeOld];
			ushort newType = typeNew == "air" ? (ushort)0 : TypeByName[typeNew];
			Send(ServerMessageType.ChangeBlock, builder =>
			{
				builder.Write((byte)0);
				builder.Write(position);
				builder.Write(oldType);
				builder.Write(newType);
				PlayerClickedData click = PlayerClickedData.PoolGet();
				click.PlayerEyePosition = new Vector3(Position.x, Position.y + 1.6f, Position.z);
				click.PlayerAimDirection = new Vector3(0, -1, 0);
				click.TypeSelected = click.TypeToBuild = newType;
				click.ClickType = PlayerClickedData.EClickType.Right;
				click.WriteTo(builder);
				PlayerClickedData.PoolReturn(click);
			});
		}

		public void RequestUI(string identifier)
		{
			Send(ServerMessageType.RequestNetworkUI, builder => builder.Write(identifier));
		}

		public void PushButton(string identifier, string storage, string payload)
		{
			Send(ServerMessageType.PlayerNetworkUIAction, builder =>
			{
				builder.Write((byte)0);
				builder.Write(identifier);
				JSONHelper.SerializeTokenToMemory(builder, Newtonsoft.Json.Linq.JToken.Parse(storage));
				builder.Write(true);
				JSONHelper.SerializeTokenToMemory(builder, Newtonsoft.Json.Linq.JToken.Parse(payload));
			});
		}

		public string WaitForText(ClientMessageType type, string text, int from, double seconds = 30)
		{
			byte[] data = WaitFor(type, reader => Encoding.UTF8.GetString(reader.ReadBytes()).Contains(text), seconds, from);
			Assert.True(data != null, type + " with " + text);
			return Encoding.UTF8.GetString(data);
		}

		public static int ColonyDataValue(ByteReader reader, int kind)
		{
			if (reader.ReadVariableInt() != kind)
			{
				return -1;
			}
			reader.ReadVariableInt();
			return reader.ReadVariableInt();
		}

		public static int StockpileAmount(ByteReader reader, ushort type)
		{
			for (int i = 0; i < 9; i++)
			{
				reader.ReadVariableUShort();
				reader.ReadVariableUInt();
			}
			uint count = reader.ReadVariableUInt();
			for (int i = 0; i < count; i++)
			{
				ushort stockType = reader.ReadVariableUShort();
				uint amount = reader.ReadVariableUInt();
				if (stockType == type)
				{
					return (int)amount;
				}
			}
			return 0;
		}
	}
}
