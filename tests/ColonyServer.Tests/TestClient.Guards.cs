/*
 * Drives and reads item and monster traffic. One method sends an inventory-to-stockpile action,
 * and another scans an inventory update for a slot. Monsters first waits for the NPC type table to
 * learn which types are monsters. It then replays the packets in Received under its lock, with
 * NPCStreamRecords decoding the delta-coded stream into records. From those it tracks last
 * positions, deaths and health readings per id.
 */
using System.Collections.Generic;
using Shared;
using Shared.Networking;
using Welremex;

namespace ColonyServer.Tests
{
	public sealed partial class TestClient
	{
		/// <summary>
		/// The field order must match what the server reads for PlayerItemAction. The type and
		/// amount appear three times, and the action enum goes last.
		/// </summary>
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

		/// <summary>
		/// Reads exactly eight (type, amount) pairs, so the reader must sit at the first pair.
		/// Every pair is consumed even after a match, leaving the reader past all eight. Returns
		/// the first index with a positive amount and the requested type, or -1. Example: pairs
		/// (5,0), (7,3), (7,1) for type 7 give 1.
		/// </summary>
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

		public sealed class SeenMonsters
		{
			public readonly Dictionary<int, Vector3Int> Positions = new Dictionary<int, Vector3Int>();

			public readonly Dictionary<int, Vector3Int> Died = new Dictionary<int, Vector3Int>();

			public readonly Dictionary<int, List<float>> Health = new Dictionary<int, List<float>>();
		}

		public SeenMonsters Monsters(int from)
		{
			HashSet<ushort> monsterTypes = new HashSet<ushort>();
			using (ByteReader packet = ByteReader.Get(WaitFor(ClientMessageType.ReceiveNPCTypes)))
			{
				packet.ReadClientMessageType();
				using (ByteReader reader = packet.ReadCompressed())
				{
					reader.ReadVariableInt();
					reader.ReadVariableInt();
					reader.ReadVariableInt();
					int count = reader.ReadS32();
					for (int i = 0; i < count; i++)
					{
						ushort type = reader.ReadU16();
						reader.ReadString();
						// A zero flag byte means a non-monster entry with a longer layout. Any
						// other value marks a monster. Each entry is parsed fully even when
						// skipped, because the next entry starts after it.
						if (reader.ReadU8() == 0)
						{
							reader.ReadF32();
							reader.ReadU32();
							reader.ReadU32();
							reader.ReadVariableUInt();
						}
						else
						{
							monsterTypes.Add(type);
							reader.ReadF32();
							reader.ReadVariableUInt();
						}
						reader.ReadF32();
					}
				}
			}
			SeenMonsters seen = new SeenMonsters();
			lock (Received)
			{
				// The scan starts at 0, not at from, so monsters first seen before from are still
				// known. Only deaths and health readings are limited to packets at or after from.
				for (int i = 0; i < Received.Count; i++)
				{
					using (ByteReader reader = ByteReader.Get(Received[i].Value))
					{
						reader.ReadClientMessageType();
						if (Received[i].Key == ClientMessageType.NPCStream)
						{
							foreach ((int kind, int id, ushort type, Vector3Int position) in NPCStreamRecords(reader))
							{
								// Kinds below 16 carry a type and position. A later record of kind
								// 24 or more for an id already seen is logged as a death at its
								// last known position.
								if (kind < 16 && monsterTypes.Contains(type))
								{
									seen.Positions[id] = position;
								}
								else if (kind >= 24 && i >= from && seen.Positions.TryGetValue(id, out Vector3Int last))
								{
									seen.Died[id] = last;
								}
							}
						}
						else if (i >= from && Received[i].Key == ClientMessageType.NPCIndicator && reader.ReadU8() == 2)
						{
							// The indicator byte 2 was consumed by the condition above. One float
							// is skipped, and the next is appended as a health reading, but only
							// for ids already seen as monsters.
							int id = reader.ReadVariableInt();
							reader.ReadF32();
							if (seen.Positions.ContainsKey(id))
							{
								if (!seen.Health.TryGetValue(id, out List<float> health))
								{
									seen.Health[id] = health = new List<float>();
								}
								health.Add(reader.ReadF32());
							}
						}
					}
				}
			}
			return seen;
		}

		/// <summary>
		/// Decodes records until a header whose upper five bits are all set. Ids are delta-coded,
		/// so each record adds to the running id. Kind-0 records reuse the last type unless the
		/// header's 2 bit carries a new one. Example: central (100,10,100) and a kind-0 record with
		/// id delta 3 and offset (1,0,-2) yield id 3 at (101,10,98).
		/// </summary>
		public static List<(int kind, int id, ushort type, Vector3Int position)> NPCStreamRecords(ByteReader reader)
		{
			List<(int kind, int id, ushort type, Vector3Int position)> records = new List<(int kind, int id, ushort type, Vector3Int position)>();
			Vector3Int central = reader.ReadVariableVector3Int();
			int id = 0;
			ushort type = 0;
			while (true)
			{
				byte header = reader.ReadU8();
				// The low three bits are flags, and the upper five give the kind, so kinds step by
				// 8.
				int kind = header & 0xF8;
				if (kind == 0xF8)
				{
					return records;
				}
				if (kind == 0)
				{
					if ((header & 2) != 0)
					{
						type = reader.ReadVariableUShort();
					}
					id += reader.ReadVariableInt();
					Vector3Int offset = reader.ReadVariableVector3Int();
					if ((header & 1) != 0)
					{
						reader.ReadS8();
					}
					if ((header & 4) != 0)
					{
						reader.ReadU8();
					}
					records.Add((kind, id, type, central + offset));
				}
				else if (kind == 8)
				{
					ushort fullType = reader.ReadVariableUShort();
					id += reader.ReadVariableInt();
					// Kind-8 records carry an absolute float position and their own type. That
					// type does not replace the running type used by kind-0 records.
					Vector3Int position = new Vector3Int(reader.ReadVector3Single());
					reader.ReadU32();
					reader.ReadU8();
					records.Add((kind, id, fullType, position));
				}
				else
				{
					// All other kinds keep only the id. Kind 32 has an extra position, which is
					// skipped. The record gets type 0 and an invalid position.
					id += reader.ReadVariableInt();
					if (kind == 32)
					{
						reader.ReadVariableVector3Int();
					}
					records.Add((kind, id, 0, Vector3Int.invalidPos));
				}
			}
		}
	}
}
