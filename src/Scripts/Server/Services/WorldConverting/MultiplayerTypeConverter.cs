using Shared.WorldConverting.Internals;
using Steamworks;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;


namespace Shared.WorldConverting
{
	/// <summary>
	/// Switches a world between multiplayer and singleplayer, keeping the player's ID under a world
	/// key.
	/// </summary>
	public class MultiplayerTypeConverter
	{
		const string MAGIC_SP_ID_KEY = "singleplayer_playerid";

		string worldPath;

		public MultiplayerTypeConverter(string worldName)
		{
			worldPath = "gamedata/savegames/" + worldName;
		}

		public MultiplayerTypeConverter(string fullPath, int trash)
		{
			this.worldPath = fullPath;
		}

		public void PlayMultiplayerAsSingleplayer(CSteamID playerSteamID)
		{
			JToken worldConfigToken = JSONHelper.DeserializeToToken(worldPath + "/worldconfig.json");
			// A missing key or a config that is not an object counts as singleplayer here, so
			// nothing gets stored.
			int worldType = WorldConfigFile.WorldTypeSingleplayer;
			JObject worldConfigObject = worldConfigToken as JObject;
			if (worldConfigObject != null &&
				worldConfigObject.TryGetValue("WorldType", out JToken worldTypeToken))
			{
				worldType = worldTypeToken.Value<int>();
			}
			if (worldType == WorldConfigFile.WorldTypeSingleplayer)
			{
				//worldtype already singleplayer; no conversion needed
				return;
			}

			//get the playerid that is assigned to this steamID and store it so we can 
			//  look it up later when we're converted back to multiplayer
			using (WorldDB db = new WorldDB(worldPath + "/world.sqlite3"))
			{
				db.BeginTransaction();
				// If the steam ID has no player, no key is written, and the reverse conversion
				// then lets the game generate new IDs.
				if (db.TryGetPlayerID(playerSteamID.m_SteamID, out int playerID))
				{
					db.SetWorldKeyValue(MAGIC_SP_ID_KEY, new JValue(playerID));
				}
				db.CommitTransaction();
			}
		}

		public void ConvertSinglePlayerToMultiplayer(CSteamID playerSteamID)
		{
			//get the playerid that we remembered earlier, and set it to the current SteamID so we just get the
			//  same role again on top of our colony
			using (WorldDB db = new WorldDB(worldPath + "/world.sqlite3"))
			{
				db.BeginTransaction();
				if (db.TryGetWorldKeyValue(MAGIC_SP_ID_KEY, out JToken playerIDToken))
				{
					int playerID = playerIDToken.Value<int>();
					Log.Write($"[Converter] Found singleplayer ID {playerID}, setting it to use steamID {playerSteamID.m_SteamID}");
					db.SetSteamIDForPlayerID(playerID, playerSteamID.m_SteamID);
				}
				else
				{
					Log.Write($"[Converter] Found no singleplayer ID; so we'll let the game generate new IDs");
				}
				db.CommitTransaction();
			}

			// Player IDs are remapped before the world type is rewritten.
			JToken worldConfigToken = JSONHelper.DeserializeToToken(worldPath + "/worldconfig.json");
			JObject worldConfigObject = worldConfigToken as JObject;
			if (worldConfigObject != null)
			{
				// Here a missing key counts as Either, which leaves the file untouched.
				int worldType = WorldConfigFile.WorldTypeEither;
				if (worldConfigObject.TryGetValue("WorldType", out JToken worldTypeToken))
				{
					worldType = worldTypeToken.Value<int>();
				}

				Log.Write($"[Converter] Current worldconfig type: {worldType}");
				// Only Singleplayer is rewritten; Either and Multiplayer stay as they are.
				if (worldType == WorldConfigFile.WorldTypeSingleplayer)
				{
					//worldtype still singleplayer, so we overwrite it to multiplayer
					worldConfigObject["WorldType"] = new JValue(WorldConfigFile.WorldTypeMultiplayer);
					JSONHelper.SerializeToken(worldPath + "/worldconfig.json", worldConfigToken);
				}
			}
		}
	}
}
