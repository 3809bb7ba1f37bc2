/*
 * Adds construction-area helpers to TestClient. Areas are created and deleted through
 * SelectionMade messages whose leading ushort selects the form, and types are chosen through the
 * type popup. Area data and stockpile amounts are read back from received messages.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Shared.Networking;
using Welremex;

namespace ColonyServer.Tests
{
	public sealed partial class TestClient
	{
		public void MakeArea(string job, Vector3Int min, Vector3Int max, string arguments = null)
		{
			Send(ServerMessageType.SelectionMade, builder =>
			{
				// The leading ushort is 1 when JSON arguments follow the job name, or 0 when they
				// do not.
				builder.Write((ushort)(arguments == null ? 0 : 1));
				builder.Write(job);
				if (arguments != null)
				{
					JSONHelper.SerializeTokenToMemory(builder, JToken.Parse(arguments));
				}
				builder.Write(min);
				builder.Write(max);
				// The minimum and maximum corners are written after the optional arguments,
				// followed by a false flag.
				builder.Write(false);
			});
		}

		public void DeleteArea(int id)
		{
			Send(ServerMessageType.SelectionMade, builder =>
			{
				// Mode 2 deletes an area: only its id follows.
				builder.Write((ushort)2);
				builder.WriteVariable(id);
			});
		}

		public void SelectType(string type, string payload = "{}")
		{
			Send(ServerMessageType.SelectedTypePopup, builder =>
			{
				// Throws if the type name is unknown to TypeByName.
				builder.Write(TypeByName[type]);
				JSONHelper.SerializeTokenToMemory(builder, JToken.Parse(payload));
			});
		}

		/// <summary>
		/// Reads area records as minimum corner, id and NPC type. The leading list of ushorts is
		/// skipped.
		/// </summary>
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
				// Each record is read as: id, minimum corner, maximum corner (skipped), two bytes,
				// a bool, the NPC type and two more bytes.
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
			// Only the newest StockpileInventoryUpdate counts, so the result reflects the latest
			// stock the client has received.
			byte[] last = null;
			lock (Received)
			{
				foreach (KeyValuePair<ClientMessageType, byte[]> message in Received)
				{
					if (message.Key == ClientMessageType.StockpileInventoryUpdate)
					{
						last = message.Value;
					}
				}
			}
			using (ByteReader reader = ByteReader.Get(last))
			{
				reader.ReadClientMessageType();
				return StockpileAmount(reader, TypeByName[type]);
			}
		}
	}
}
