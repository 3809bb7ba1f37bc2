using Shared;
using Shared.Networking;
using Welremex;
using Xunit;

namespace ColonyServer.Tests
{
	public sealed partial class TestClient
	{
		public Vector3Int Position()
		{
			byte[] data = WaitFor(ClientMessageType.SetPositionRotationHealth);
			Assert.NotNull(data);
			using (ByteReader reader = ByteReader.Get(data))
			{
				reader.ReadClientMessageType();
				return new Vector3Int(reader.ReadVector3Single());
			}
		}

		public void ChangeBlock(Vector3Int position, string typeOld, string typeNew)
		{
			Send(ServerMessageType.ChangeBlock, builder =>
			{
				builder.Write((byte)0);
				builder.Write(position);
				builder.Write(TypeByName[typeOld]);
				builder.Write(TypeByName[typeNew]);
				PlayerClickedData click = PlayerClickedData.PoolGet();
				click.TypeSelected = click.TypeToBuild = TypeByName[typeNew];
				click.ClickType = PlayerClickedData.EClickType.Right;
				click.WriteTo(builder);
				PlayerClickedData.PoolReturn(click);
			});
		}

		public void InventoryToStockpile(int slot, string type, int amount)
		{
			ushort index = TypeByName[type];
			Send(ServerMessageType.PlayerItemAction, builder =>
			{
				builder.WriteVariable(0u);
				builder.WriteVariable(slot);
				builder.WriteVariable(index);
				builder.WriteVariable(amount);
				builder.WriteVariable(0);
				builder.WriteVariable(index);
				builder.WriteVariable(amount);
				builder.WriteVariable(1u);
				builder.WriteVariable(index);
				builder.WriteVariable(amount);
				builder.WriteVariable((int)ItemManagementAction.EAction.InventoryToStockpile);
			});
		}

		public static int InventorySlot(ByteReader update, ushort type)
		{
			int found = -1;
			for (int i = 0; i < 8; i++)
			{
				ushort stored = update.ReadVariableUShort();
				if (update.ReadVariableUInt() > 0 && stored == type && found < 0)
				{
					found = i;
				}
			}
			return found;
		}

		public static int StockpileAmount(ByteReader update, ushort type)
		{
			InventorySlot(update, 0);
			update.ReadVariableUShort();
			update.ReadVariableUInt();
			uint count = update.ReadVariableUInt();
			for (int i = 0; i < count; i++)
			{
				ushort stored = update.ReadVariableUShort();
				uint amount = update.ReadVariableUInt();
				if (stored == type)
				{
					return (int)amount;
				}
			}
			return 0;
		}
	}
}
