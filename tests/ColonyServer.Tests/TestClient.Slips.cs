using Shared;
using Shared.Networking;
using UnityEngine;
using Welremex;
using Xunit;
using Vector3Int = Welremex.Vector3Int;

namespace ColonyServer.Tests
{
	public sealed partial class TestClient
	{
		public Vector3Int Position()
		{
			using (ByteReader reader = ByteReader.Get(WaitFor(ClientMessageType.SetPositionRotationHealth)))
			{
				reader.ReadClientMessageType();
				return new Vector3Int(reader.ReadVector3Single());
			}
		}

		public bool ChangeBlock(Vector3Int position, ushort oldType, ushort newType)
		{
			int from = Mark();
			Send(ServerMessageType.ChangeBlock, builder =>
			{
				builder.Write((byte)0);
				builder.Write(position);
				builder.Write(oldType);
				builder.Write(newType);
				PlayerClickedData click = PlayerClickedData.PoolGet();
				click.TypeSelected = click.TypeToBuild = newType;
				click.WriteTo(builder);
				PlayerClickedData.PoolReturn(click);
			});
			byte[] answer = WaitFor(ClientMessageType.ServerBlockChangeAccepted, null, 30, from);
			Assert.NotNull(answer);
			using (ByteReader reader = ByteReader.Get(answer))
			{
				reader.ReadU16();
				return reader.ReadBool();
			}
		}

		public string Chat(string line, string answerStart)
		{
			int from = Mark();
			Send(ServerMessageType.Chat, builder => builder.Write(line));
			string answer = null;
			return WaitFor(ClientMessageType.Chat, reader => (answer = reader.ReadString()).StartsWith(answerStart), 30, from) == null ? null : answer;
		}

		public string ClickHolding(ushort type)
		{
			int from = Mark();
			Send(ServerMessageType.PlayerClicked, builder =>
			{
				PlayerClickedData click = PlayerClickedData.PoolGet();
				click.TypeSelected = click.TypeToBuild = type;
				click.SetHit(null);
				click.ClickType = PlayerClickedData.EClickType.Right;
				click.ConsumedType = PlayerClickedData.EConsumedType.Not;
				click.WriteTo(builder);
				PlayerClickedData.PoolReturn(click);
			});
			byte[] menu = WaitFor(ClientMessageType.SetNetworkUI, null, 30, from);
			Assert.NotNull(menu);
			using (ByteReader reader = ByteReader.Get(menu))
			{
				reader.ReadClientMessageType();
				reader.ReadU8();
				return reader.ReadString();
			}
		}
	}
}
