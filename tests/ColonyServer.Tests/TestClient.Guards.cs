using System;
using Shared;
using Shared.Networking;
using Welremex;

namespace ColonyServer.Tests
{
	public sealed partial class TestClient
	{
		public void InventoryToStockpile(int slot, ushort type, int amount)
		{
			Send(ServerMessageType.PlayerItemAction, builder =>
			{
				builder.WriteVariable(0u);
				builder.WriteVariable(slot);
				builder.WriteVariable(type);
				builder.WriteVariable(amount);
				builder.WriteVariable(0);
				builder.WriteVariable(type);
				builder.WriteVariable(amount);
				builder.WriteVariable(1u);
				builder.WriteVariable(type);
				builder.WriteVariable(amount);
				builder.WriteVariable((int)ItemManagementAction.EAction.InventoryToStockpile);
			});
		}

		public byte[] WaitForWithHeartBeats(ClientMessageType type, Func<ByteReader, bool> match, double seconds, int from)
		{
			for (double waited = 0; waited < seconds; waited += 5)
			{
				Send(ServerMessageType.ReceiveHeartBeat, builder => builder.Write(Environment.TickCount64 / 1000.0));
				byte[] data = WaitFor(type, match, 5, from);
				if (data != null)
				{
					return data;
				}
			}
			return null;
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
	}
}
