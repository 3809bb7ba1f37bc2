/*
 * Adds joining, UI and stockpile helpers to TestClient. JoinLan performs the connection handshake
 * in a fixed order. Other methods send network UI requests and button presses, wait for UI text,
 * or read values from received colony and stockpile messages.
 */
using System.Text;
using Shared.Networking;
using Welremex;
using Xunit;

namespace ColonyServer.Tests
{
	public sealed partial class TestClient
	{
		/// <summary>
		/// The handshake must run in order: send the initial packet and wait for ConnectionMade,
		/// send the ticket and wait for ConnectionAccepted, join, and only then set the player
		/// name.
		/// </summary>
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
			// Sends -1 in place of a real Steam ticket.
			Send(ServerMessageType.SteamTicket, builder => builder.Write(-1));
			Assert.NotNull(WaitFor(ClientMessageType.ConnectionAccepted));
			Join();
			Send(ServerMessageType.SetName, builder => builder.Write(name));
		}

		public void RequestUI(string identifier)
		{
			Send(ServerMessageType.RequestNetworkUI, builder => builder.Write(identifier));
		}

		public void PushButton(string identifier, string storage, string payload)
		{
			Send(ServerMessageType.PlayerNetworkUIAction, builder =>
			{
				// A leading 0 byte, then the button identifier, the storage JSON, a true flag and
				// the payload JSON.
				builder.Write((byte)0);
				builder.Write(identifier);
				JSONHelper.SerializeTokenToMemory(builder, Newtonsoft.Json.Linq.JToken.Parse(storage));
				builder.Write(true);
				JSONHelper.SerializeTokenToMemory(builder, Newtonsoft.Json.Linq.JToken.Parse(payload));
			});
		}

		public string WaitForText(ClientMessageType type, string text, int from, double seconds = 30)
		{
			// The predicate decodes the rest of each message as UTF-8 to search for the text. The
			// returned string decodes the whole stored message.
			byte[] data = WaitFor(type, reader => Encoding.UTF8.GetString(reader.ReadBytes()).Contains(text), seconds, from);
			Assert.True(data != null, type + " with " + text);
			return Encoding.UTF8.GetString(data);
		}

		/// <summary>
		/// Returns -1 when the first value is not the requested kind. Otherwise it skips one value
		/// and returns the next.
		/// </summary>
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
			// Skips nine fixed type and amount pairs before the counted list of stockpile entries.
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
			// A type missing from the list reads as 0.
			return 0;
		}
	}
}
