/*
 * Adds player id lookups to the base world database by running prepared SQLite statements on its
 * DataBase handle. TryGetPlayerID maps a Steam id in the players table to its id_type value, and
 * SetSteamIDForPlayerID writes a new id for a given id_type.
 */
using SQLitePCL;

namespace Shared.WorldConverting.Internals
{
	public class WorldDB : Saving.WorldDB
	{
		public WorldDB(string path) : base(path)
		{
		}

		public bool TryGetPlayerID(ulong steamID, out int playerID)
		{
			raw.sqlite3_prepare_v2(DataBase, "SELECT \"id_type\" FROM \"players\" WHERE \"id\" = ?", out sqlite3_stmt statement);
			using (statement)
			{
				// The unsigned Steam id is stored as a signed 64-bit value; the cast keeps every
				// bit.
				raw.sqlite3_bind_int64(statement, 1, (long)steamID);
				// Only the first matching row is read; with no match the out value is 0.
				if (raw.sqlite3_step(statement) == raw.SQLITE_ROW)
				{
					playerID = raw.sqlite3_column_int(statement, 0);
					return true;
				}
				playerID = 0;
				return false;
			}
		}

		public void SetSteamIDForPlayerID(int playerID, ulong steamID)
		{
			raw.sqlite3_prepare_v2(DataBase, "UPDATE \"players\" SET \"id\" = ? WHERE \"id_type\" = ?", out sqlite3_stmt statement);
			using (statement)
			{
				raw.sqlite3_bind_int64(statement, 1, (long)steamID);
				raw.sqlite3_bind_int(statement, 2, playerID);
				raw.sqlite3_step(statement);
			}
		}
	}
}
