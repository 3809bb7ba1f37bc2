/*
 * Keeps the server's registry of known players, keyed by short ID and by Steam ID, plus the list
 * of players currently connected. Packets, health, death, pausing and punching are all routed
 * through this registry. On load, EndInitializePlayerData fills both dictionaries from the world
 * database, moves the next free ID past the largest stored one, and then fixes the server and
 * singleplayer IDs. Connect and Disconnect add to and remove from the connected list and
 * invalidate the cached pause state, and the Send helpers walk that same list. Update runs through
 * the Callbacks update hook and regenerates health on a timer, while autosave writes only players
 * flagged dirty.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;
using Chatting;
using static Players;
using Steamworks;
using MeshedObjects;
using Welremex.Collections;
using Chatting.Commands;
using static ModLoader;
using NPC;
using BlockEntities.Implementations;
using Shared;
using Shared.Networking;
using Monsters;

public static partial class Players
{

    /// <summary>
    /// Cached result of GetPauseState, where null means it must be recomputed. Anything that
    /// changes a connected player's PauseRequestState or ConnectionState has to call
    /// SetPauseStateDirty, or the old answer stays in use.
    /// </summary>
    private static bool? PauseState = null;

    /// <summary>
    /// The server counts as paused only when pausing is enabled and every player in the Connected
    /// state has requested a pause. Players still Connecting do not block it, and with nobody
    /// connected the result is true. Example: two Connected players, only one requesting a pause,
    /// gives false.
    /// </summary>
    public static bool GetPauseState()
    {
        if (PauseState != null)
        {
            return (bool)PauseState;
        }
        // A false result is cached as well, so a later change to this setting only takes effect
        // once the cache is cleared.
        if (!ServerManager.ServerSettings.Time.UseServerPausing)
        {
            PauseState = false;
            return false;
        }
        bool newState = true;
        foreach (Players.Player player in playersConnected)
        {
            if (!player.PauseRequestState && player.ConnectionState == EConnectionState.Connected)
            {
                newState = false;
            }
        }
        PauseState = newState;
        return newState;
    }

    public static void SetPauseStateDirty()
    {
        PauseState = null;
    }

    /// <summary>
    /// Holds every known player by short ID, whether loaded or created. GetPlayer can add entries
    /// here that never reach the Steam-ID dictionary; only loading and Connect fill that one, and
    /// only for IDs that carry a Steam ID.
    /// </summary>
    static Dictionary<PlayerIDShort, Player> playerDatabaseDict = new Dictionary<PlayerIDShort, Player>(15);
    static Dictionary<CSteamID, Player> playerDatabaseDictBySteamID = new Dictionary<CSteamID, Player>(15);
    /// <summary>
    /// Holds only players between Connect and Disconnect. Every broadcast and regeneration loop
    /// below iterates this list by index.
    /// </summary>
    static List<Player> playersConnected = new List<Player>();

    /// <summary>
    /// These properties return the live collections themselves, so a caller that modifies them
    /// bypasses the bookkeeping done in Connect and Disconnect.
    /// </summary>
    public static List<Player> ConnectedPlayers => playersConnected;
    public static Dictionary<PlayerIDShort, Player> PlayerDatabase => playerDatabaseDict;
    public static Dictionary<CSteamID, Player> PlayerDatabaseBySteamID => playerDatabaseDictBySteamID;

    /// <summary>
    /// Lower bound for the next ID handed out. The claim methods still skip any value already in
    /// the dictionary, then step one past the value they return.
    /// </summary>
    private static PlayerIDShort nextFreeID;
    /// <summary>
    /// Both start unset and are filled at load or lazily by the Get methods. Their values are
    /// stored in the world key-value store, so they stay the same across restarts.
    /// </summary>
    private static PlayerID? Singleplayer = null;
    private static PlayerID? Server = null;

    private const float PUNCHFORCE = 10;

    private static ServerTimeStamp LastHealthRegenUpdate;

    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.endloadplayers")]
    private static void EndInitializePlayerData()
    {
        // Players are loaded first so that nextFreeID is past every stored ID before any internal
        // ID is claimed. Example: stored IDs 0, 3 and 7 leave nextFreeID at 8.
        foreach (Player player in ServerManager.SaveManager.WorldDataBase.LoadPlayers())
        {
            playerDatabaseDict[player.ID.ID] = player;
            if (player.ID.HasSteamID)
            {
                playerDatabaseDictBySteamID[player.ID.SteamID] = player;
            }
            nextFreeID.ID = Welremex.Math.Max(nextFreeID.ID, player.ID.ID.ID + 1);
        }
        // The server ID is assigned before the singleplayer one, so on a world with neither key
        // stored the server gets the lower claimed ID. A failure here is only logged, and the Get
        // methods retry the assignment lazily.
        try
        {
            AssignServerID();
            AssignSingleplayerID();
        }
        catch (Exception e)
        {
            Log.WriteException("Problem reading singleplayer/server playerIDs from the worldDB", e);
        }
    }

    private static void AssignSingleplayerID()
    {

        // A stored singleplayer ID is used as is, and no Player record is created for it.
        // Otherwise a fresh internal ID is claimed and written back to the world store.
        if (ServerManager.SaveManager.WorldDataBase.TryGetWorldKeyValue("singleplayer_playerid", out JToken value))
        {
            Singleplayer = new PlayerID(new PlayerIDShort(value.Value<int>()), default);
        }
        else
        {
            Singleplayer = ClaimInternalID();
            ServerManager.SaveManager.WorldDataBase.SetWorldKeyValue("singleplayer_playerid", Singleplayer!.Value.ID.ID);
        }
    }

    private static void AssignServerID()
    {

        // A stored server ID is reused only if no player has it or its player has no Steam ID. An
        // ID that now maps to a Steam player is replaced with a newly claimed one.
        if (ServerManager.SaveManager.WorldDataBase.TryGetWorldKeyValue("server_playerid", out JToken value))
        {
            PlayerIDShort serverPlayerID = new(value.Value<int>());
            if (playerDatabaseDict.TryGetValue(serverPlayerID, out var serverPlayer) && serverPlayer.ID.HasSteamID)
            {
                Log.WriteWarning("server_playerid player had a steamid; creating a new server_playerid");
            }
            else
            {
                Server = new PlayerID(serverPlayerID, default);
                return;
            }
        }
        // Server is set before GetPlayer runs, so CreatePlayer's IsServerID check already matches
        // and gives this record the empty inventory. GetPlayer also registers the record in the
        // main dictionary, which marks the ID as taken.
        Server = ClaimInternalID();
        _ = GetPlayer(Server.Value);
        ServerManager.SaveManager.WorldDataBase.SetWorldKeyValue("server_playerid", Server.Value.ID.ID);
    }

    public static PlayerID GetSingleplayerID()
    {
        if (!Singleplayer.HasValue) AssignSingleplayerID();
        return Singleplayer!.Value;
    }

    public static bool IsSingleplayerID(PlayerID id) => GetSingleplayerID() == id;

    public static bool IsSingleplayerID(PlayerIDShort id) => GetSingleplayerID().ID == id;

    public static bool IsServerID(PlayerID id) => GetServerID() == id;

    public static bool IsServerID(PlayerIDShort id) => GetServerID().ID == id;

    public static PlayerID GetServerID()
    {
        if (!Server.HasValue) AssignServerID();
        return Server!.Value;
    }

    /// <summary>
    /// Names compare case-insensitively using the invariant culture. In singleplayer the local
    /// record wins over any other match. On a server any Steam player is preferred and the local
    /// singleplayer record is only the fallback. Among several matches, the first in dictionary
    /// enumeration order is returned.
    /// </summary>
    public static bool TryMatchName(string name, out Player player)
    {
        PlayerIDShort selfID = Players.GetSingleplayerID().ID;
        if (NetworkWrapper.IsSinglePlayer)
        {
            if (playerDatabaseDict.TryGetValue(selfID, out player!) && string.Equals(name, player.Name, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            foreach (Players.Player mayme in playerDatabaseDict.Values)
            {
                if (string.Equals(name, mayme.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    player = mayme;
                    return true;
                }
            }
        }
        else
        {
            foreach (Players.Player mayme in playerDatabaseDict.Values)
            {
                if (mayme.ID.HasSteamID && string.Equals(name, mayme.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    player = mayme;
                    return true;
                }
            }
            if (playerDatabaseDict.TryGetValue(selfID, out player!) && string.Equals(name, player.Name, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
        }
        player = default!;
        return false;
    }

    /// <summary>
    /// Builds one packet that lists the ID and name of every other connected player in list order,
    /// and sends it only to sendToPlayer. A null name is written as an empty string.
    /// </summary>
    public static void SendNames(Player sendToPlayer)
    {
        using var packet = ByteBuilder.Get();
        packet.Write(ClientMessageType.SetNetworkedName);
        for (int i = 0; i < playersConnected.Count; i++)
        {
            var player = playersConnected[i];
            if (player != sendToPlayer)
            {
                packet.WriteVariable(player.ID.ID.ID);
                packet.Write(player.Name ?? "");
            }
        }
        NetworkWrapper.Send(packet, sendToPlayer);
    }

    public static void SendToNearby(Vector3Int position, ByteBuilder data, int range)
    {
        SendToNearbyBut(position, data, null, range);
    }

    public static void SendToNearby(Welremex.Vector3Int position, byte[] data, int range)
    {
        SendToNearbyBut(position, data, null, range);
    }

    /// <summary>
    /// Distance is the MaxPartAbs of the voxel offset, checked inclusively against range. The
    /// object casts force a reference comparison, and a null exception means no player is skipped.
    /// </summary>
    public static void SendToNearbyBut(Vector3Int position, ByteBuilder data, Player exception, int range)
    {
        for (int i = 0; i < playersConnected.Count; i++)
        {
            var player = playersConnected[i];
            if ((object)player != (object)exception)
            {
                if ((player.VoxelPosition - position).MaxPartAbs <= range)
                {
                    NetworkWrapper.Send(data, player);
                }
            }
        }
    }

    public static void SendToNearbyBut(Welremex.Vector3Int position, byte[] data, Player exception, int range)
    {
        for (int i = 0; i < playersConnected.Count; i++)
        {
            Player player = playersConnected[i];
            if ((object)player != (object)exception)
            {
                if ((player.VoxelPosition - position).MaxPartAbs <= range)
                {
                    NetworkWrapper.Send(data, player);
                }
            }
        }
    }

    public static void SendToNearbyDrawDistance(Vector3Int position, ByteBuilder data, int range)
    {
        SendToNearbyDrawDistanceBut(position, data, null, range);
    }

    public static void SendToNearbyDrawDistance(Welremex.Vector3Int position, byte[] data, int range)
    {
        SendToNearbyDrawDistanceBut(position, data, null, range);
    }

    /// <summary>
    /// A player receives the data only if the distance is within range and also below its
    /// DrawDistance plus 24. Example: with DrawDistance 100 and range 200, a distance of 123 is
    /// sent and 124 is not.
    /// </summary>
    public static void SendToNearbyDrawDistanceBut(Vector3Int position, ByteBuilder data, Player exception, int range)
    {
        for (int i = 0; i < playersConnected.Count; i++)
        {
            var player = playersConnected[i];
            if ((object)player != (object)exception)
            {
                int distance = (player.VoxelPosition - position).MaxPartAbs;
                if (distance <= range && distance < (player.DrawDistance + 24))
                {
                    NetworkWrapper.Send(data, player);
                }
            }
        }
    }

    public static void SendToNearbyDrawDistanceBut(Welremex.Vector3Int position, byte[] data, Player exception, int range)
    {
        for (int i = 0; i < playersConnected.Count; i++)
        {
            Player player = playersConnected[i];
            if ((object)player != (object)exception)
            {
                int distance = (player.VoxelPosition - position).MaxPartAbs;
                if (distance <= range && distance < (player.DrawDistance + 24))
                {
                    NetworkWrapper.Send(data, player);
                }
            }
        }
    }

    public static void SendToAll(ByteBuilder data)
    {
        SendToAllBut(data, null);
    }

    public static void SendToAll(byte[] data)
    {
        SendToAllBut(data, null);
    }

    /// <summary>
    /// Sends to every connected player, including ones still Connecting. Unlike the StructList
    /// helpers further down, there is no IsConnectionReady check here.
    /// </summary>
    public static void SendToAllBut(ByteBuilder data, Player exception)
    {
        for (int i = 0; i < playersConnected.Count; i++)
        {
            Player player = playersConnected[i];
            if ((object)player != (object)exception)
            {
                NetworkWrapper.Send(data, player);
            }
        }
    }

    public static void SendToAllBut(byte[] data, Player exception)
    {
        for (int i = 0; i < playersConnected.Count; i++)
        {
            Player player = playersConnected[i];
            if ((object)player != (object)exception)
            {
                NetworkWrapper.Send(data, player);
            }
        }
    }

    /// <summary>
    /// Only players with health above zero count. When none qualify, the result is false, player is
    /// null and distanceSqr stays at double.MaxValue. On equal distances the earlier player in the
    /// list is kept.
    /// </summary>
    public static bool FindClosestAlive(UnityEngine.Vector3 pos, out Player player, out double distanceSqr)
    {
        distanceSqr = double.MaxValue;
        player = null;
        for (long i = 0; i < playersConnected.Count; i++)
        {
            Player potentialplayer = playersConnected[(int)i];
            if (potentialplayer.Health > 0)//only check for living players
            {
                double testsqrDist = (potentialplayer.Position - pos).sqrMagnitude;
                if (testsqrDist < distanceSqr)
                {
                    player = potentialplayer;
                    distanceSqr = testsqrDist;
                }
            }
        }
        return player != null;
    }

    /// <summary>
    /// Runs the same search as FindClosestAlive but counts dead players too, so it returns false
    /// only when nobody is connected.
    /// </summary>
    public static bool TryFindClosest(UnityEngine.Vector3 pos, out Player player)
    {
        player = null;
        double distanceSqr = double.MaxValue;
        for (long i = 0; i < playersConnected.Count; i++)
        {
            Player potentialplayer = playersConnected[(int)i];
            double testsqrDist = (potentialplayer.Position - pos).sqrMagnitude;
            if (testsqrDist < distanceSqr)
            {
                player = potentialplayer;
                distanceSqr = testsqrDist;
            }
        }
        return player != null;
    }

    /// <summary>
    /// A chunk stays loaded when it lies within PlayerLoadedMaxRange plus 20 of the server player
    /// or of any connected player. The server player is checked only once Server has been assigned,
    /// and this read does not trigger the assignment.
    /// </summary>
    public static bool ShouldKeepChunkAlive(Vector3Int chunk)
    {
        int range = ChunkUpdating.PlayerLoadedMaxRange + 20;
        if (Server.HasValue && (GetPlayer(Server.Value).VoxelPosition - chunk).MaxPartAbs <= range)
        {
            return true;
        }
        for (int i = 0; i < playersConnected.Count; i++)
        {
            if ((playersConnected[i].VoxelPosition - chunk).MaxPartAbs <= range)
            {
                return true;
            }
        }
        return false;
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnShouldKeepChunkLoaded, "welremex.server.playercheck")]
    [ModLoader.ModCallbackDependsOn("bannercheck")]
    [ModLoader.ModDocumentation("Keeps chunks near player alive")]
    private static void ShouldKeepChunkAlive(ChunkUpdating.KeepChunkLoadedData data)
    {
        // The result is only ever raised to true, so a true set by an earlier handler such as
        // bannercheck is never undone.
        if (!data.Result)
        {
            if (ShouldKeepChunkAlive(data.CheckedChunk.Position))
            {
                data.Result = true;
            }
        }
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.autosaveplayers")]
    [ModLoader.ModDocumentation("Starts saving all dirty-marked players")]
    private static void SavePlayers()
    {
        // Only dirty players are written. The flag is cleared before the save call, so any later
        // change marks the player dirty again for the next autosave.
        foreach (Player player in playerDatabaseDict.Values)
        {
            if (player.IsDirty)
            {
                player.IsDirty = false;
                ServerManager.SaveManager.WorldDataBase.SavePlayer(player);
            }
        }
    }


    public static void SetName(Player player, ByteReader data)
    {
        // The new name is the only value read from data. The score refresh and the Connected
        // announcement to the other players run even when the name did not change.
        string newname = data.ReadString();
        if (!string.Equals(player.Name, newname, StringComparison.Ordinal))
        {
            player.Name = newname;
            Log.Write("Set name of " + player.ID.ToStringReadable() + " to [" + newname + "]");
        }
        player.UpdateScore();
        Chat.SendToConnectedBut(player, "Connected " + newname, EChatSendOptions.Default);
    }

    [ModCallback(EModCallbackType.OnPlayerDeath, "welremex.server.onplayerdeath")]
    [ModDocumentation("Sets health to 0, sends audio, clears inventory")]
    public static void OnDeath(Player player)
    {
        // Health is forced to zero first, so later steps and handlers see a dead player. The grunt
        // sound skips the dying player, the inventory is emptied with an update to the client, and
        // each connected player gets the death sentence in its own locale.
        player.Health = 0;
        AudioManager.SendAudioToNearbyExcept(player.Position, "grunt", player);

        player.Inventory.Clear(sendUpdate: true);

        for (int i = 0; i < playersConnected.Count; i += 1)
        {
            Player onlineplayer = playersConnected[i];
            Chat.Send(onlineplayer, string.Format(Localization.GetSentence(onlineplayer.LastKnownLocale, "chat.playerdied"), player.Name), EChatSendOptions.None);
        }

        MeshedObjectManager.Detach(player);

        Log.Write("Player {0} died.", player);
    }

    [ModCallback(EModCallbackType.OnPlayerRespawn, "welremex.server.onplayerrespawn")]
    [ModDocumentation("Teleports the player to their banner, resets health")]
    public static void OnDeathReset(Player player)
    {
        // The teleport happens first, then health is reset to the current HealthMax and the new
        // value is sent to the client.
        Chatting.Commands.Teleport.TeleportToBase(player);
        SetHealth(player, player.HealthMax, true);

        Log.Write("Player {0} respawned.", player);
    }

    public static Player GetPlayer(PlayerID sender)
    {
        // An unknown ID gets a default player, stored under the short ID only; the Steam-ID
        // dictionary is not updated here.
        if (!playerDatabaseDict.TryGetValue(sender.ID, out Player player))
        {// player not registered
            player = Player.CreatePlayer(sender);
            playerDatabaseDict[sender.ID] = player;
        }
        return player;
    }

    public static bool TryGetPlayer(CSteamID steamID, out Player result)
    {
        return playerDatabaseDictBySteamID.TryGetValue(steamID, out result);
    }

    public static bool TryGetPlayer(PlayerIDShort goal, out Player result)
    {
        return playerDatabaseDict.TryGetValue(goal, out result);
    }

    public static void TakeHit(Player player, float damage, object hitSource = null, OnHitData.EHitSourceType hitSourceType = OnHitData.EHitSourceType.None)
    {
        // The pooled OnHitData starts with ResultDamage equal to the raw damage, and OnPlayerHit
        // handlers may change it before it is subtracted. Health is then clamped to 0..HealthMax,
        // so a negative result heals no higher than the maximum. Example: health 50, HealthMax 100
        // and a result of 70 give 0.
        OnHitData onHitData = OnHitData.ObjectPool.Get();
        try
        {
            onHitData.HitDamage = damage;
            onHitData.HitSourceType = hitSourceType;
            onHitData.HitSourceObject = hitSource;
            onHitData.ResultDamage = damage;
            ModLoader.Callbacks.OnPlayerHit.Invoke(player, onHitData);
            player.Health = Welremex.Math.Clamp(player.Health - onHitData.ResultDamage, 0, player.HealthMax);
        }
        finally
        {
            OnHitData.ObjectPool.Return(onHitData);
        }

        if (onHitData.ResultDamage != 0f)
        {
            if (onHitData.ResultDamage > ServerManager.ServerSettings.Player.HealthAudioThreshold)
            {
                AudioManager.SendAudio(player.Position, "grunt");
            }
            player.SendHealthPacket();
        }
    }

    public static void SetHealth(Player player, float health, bool sendToPlayer = false)
    {
        // Health is clamped to 0..HealthMax. The client is told only when sendToPlayer is true,
        // and SendHealthPacket sends it only to a Connected player.
        player.Health = Welremex.Math.Clamp(health, 0, player.HealthMax);
        if (sendToPlayer)
        {
            player.SendHealthPacket();
        }
    }
    public static PlayerID ClaimPlayerID(CSteamID steamID)
    {
        // A known Steam ID gets its existing ID back. Otherwise an ID is reserved only by moving
        // nextFreeID; nothing is added to either dictionary here, so the caller must register the
        // player itself.
        if (playerDatabaseDictBySteamID.TryGetValue(steamID, out Player player))
        {
            return player.ID;
        }
        while (playerDatabaseDict.ContainsKey(nextFreeID))
        {
            nextFreeID.ID++;
        }
        PlayerIDShort newFreeID = nextFreeID;
        nextFreeID.ID++;
        return new PlayerID(newFreeID, steamID);
    }

    /// <summary>
    /// Runs the same scan as ClaimPlayerID, but the returned ID has no Steam ID. Example: with
    /// nextFreeID at 4 and IDs 4 and 5 taken, it returns 6 and leaves nextFreeID at 7.
    /// </summary>
    public static PlayerID ClaimInternalID()
    {
        while (playerDatabaseDict.ContainsKey(nextFreeID))
        {
            nextFreeID.ID++;
        }
        PlayerIDShort newFreeID = nextFreeID;
        nextFreeID.ID++;
        return new PlayerID(newFreeID, default);
    }

    public static Player Connect(PlayerID id)
    {
        // A first-time player is created and registered in both dictionaries, the Steam one only
        // when a Steam ID exists, while a returning player keeps its saved state. Either way its
        // active colony is cleared and it starts as Connecting with no pause request. The pause
        // cache is invalidated before OnPlayerConnectedEarly runs.
        Player player;
        if (!TryGetPlayer(id.ID, out player))
        {// The player does not exist in PlayerDatabase
            Log.Write("First time connecting player {0}", id.ToStringReadable());

            player = Player.CreatePlayer(id);
            playerDatabaseDict[id.ID] = player;
            if (id.HasSteamID)
            {
                playerDatabaseDictBySteamID[id.SteamID] = player;
            }
        }
        else
        {
            Log.Write("Connected player: {0} ({1})", player.Name, id.ToStringReadable());
        }
        player.LastNetworkActivity = Welremex.Time.SecondsSinceStartDoubleThisFrame;

        player.ChangeActiveColony(null);
        player.ConnectionState = EConnectionState.Connecting;
        player.PauseRequestState = false;
        playersConnected.Add(player);
        SetPauseStateDirty();

        ModLoader.Callbacks.OnPlayerConnectedEarly.Invoke(player);

        return player;
    }

    public static bool Disconnect(Player player)
    {
        // The disconnect packet goes only to a ready connection.
        if (player.IsConnectionReady)
        {
            using (var packet = ByteBuilder.Get())
            {
                packet.Write(ClientMessageType.OnDisconnect);
                NetworkWrapper.Send(packet.ToArray(), player);
            }
        }
        player.ChangeActiveColony(null);
        // Removal from the connected list gates everything after it, so a second call returns
        // false and the chat message and disconnect callback happen only once per connection.
        if (playersConnected.Remove(player))
        {
            SetPauseStateDirty();
            player.ConnectionState = EConnectionState.Disconnected;
            Log.Write("Disconnected player: {0} (named {1})", player.ID.ToStringReadable(), player.Name);
            Chat.SendToConnected("Disconnected " + player.Name);

            ModLoader.Callbacks.OnPlayerDisconnected.Invoke(player);
            return true;
        }
        return false;
    }

    public static void Update()
    {
        // Runs at most once per HealthUpdateTimerMS. Living players below their maximum are healed
        // toward healthRegenMax, not healthMax, by at most healthRegenMultiplier per pass.
        // Example: health 40, regen cap 60 and speed 5 give 45, and once health reaches 60 no more
        // is added. Players at zero health are never regenerated.
        if (LastHealthRegenUpdate.TimeSinceThis >= ServerManager.ServerSettings.Player.HealthUpdateTimerMS)
        {
            LastHealthRegenUpdate = ServerTimeStamp.Now;
            for (int i = 0; i < playersConnected.Count; i++)
            {
                var player = playersConnected[i];
                player.GetHealthVars(out float healthMax, out float healthRegenMax, out float healthRegenMultiplier);
                if (!(player.Health >= healthMax))
                {
                    float healthToHealRegen = healthRegenMax - player.Health;
                    if (player.Health > 0 && healthToHealRegen > 0)
                    {
                        healthToHealRegen = Welremex.Math.Min(healthToHealRegen, healthRegenMultiplier);
                        SetHealth(player, player.Health + healthToHealRegen, true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// These extension helpers work over any StructList of players. Unlike the Players broadcast
    /// methods, they skip anyone not yet Connected, and the colony variants return false or send
    /// nothing when given a null colony.
    /// </summary>
    public static bool ShouldSendAny(this StructList<Player> players)
    {
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].IsConnectionReady)
            {
                return true;
            }
        }
        return false;
    }

    public static bool ShouldSendAny(this StructList<Player> players, ColonyGroup colonyAsActive)
    {
        if (colonyAsActive == null)
        {
            return false;
        }
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].IsConnectionReady && players[i].ActiveColonyGroup == colonyAsActive)
            {
                return true;
            }
        }
        return false;
    }

    public static bool ShouldSendAny(this StructList<Player> players, Colony colonyAsActive)
    {
        if (colonyAsActive == null)
        {
            return false;
        }
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].IsConnectionReady && players[i].ActiveColony == colonyAsActive)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only ready players whose active colony group is the given group receive the data.
    /// </summary>
    public static void SendToActive(this StructList<Player> players, ColonyGroup colonyAsActive, byte[] data)
    {
        if (colonyAsActive == null)
        {
            return;
        }
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].IsConnectionReady && players[i].ActiveColonyGroup == colonyAsActive)
            {
                NetworkWrapper.Send(data, players[i]);
            }
        }
    }

    public static void SendToActive(this StructList<Player> players, Colony colonyAsActive, byte[] data)
    {
        if (colonyAsActive == null)
        {
            return;
        }
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].IsConnectionReady && players[i].ActiveColony == colonyAsActive)
            {
                NetworkWrapper.Send(data, players[i]);
            }
        }
    }

    public static void SendToActive(this StructList<Player> players, ColonyGroup colonyAsActive, ByteBuilder data)
    {
        if (colonyAsActive == null)
        {
            return;
        }
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].IsConnectionReady && players[i].ActiveColonyGroup == colonyAsActive)
            {
                NetworkWrapper.Send(data, players[i]);
            }
        }
    }

    public static void SendToActive(this StructList<Player> players, Colony colonyAsActive, ByteBuilder data)
    {
        if (colonyAsActive == null)
        {
            return;
        }
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].IsConnectionReady && players[i].ActiveColony == colonyAsActive)
            {
                NetworkWrapper.Send(data, players[i]);
            }
        }
    }

    public static void Send(this StructList<Player> players, byte[] data)
    {
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].IsConnectionReady)
            {
                NetworkWrapper.Send(data, players[i]);
            }
        }
    }

    /// <summary>
    /// Bridges the mod loader's update hook to Players.Update.
    /// </summary>
    public class Callbacks : ModLoaderInterfaces.IOnUpdate, ModLoaderInterfaces.IModCallbackConsumer
    {
        [ModLoader.ModCallback("players.update")]
        public void OnUpdate()
        {
            Players.Update();
        }
    }

    /// <summary>
    /// The damage and cooldown are shared by all players. LastPunches keeps one timestamp per
    /// player that has ever landed an accepted punch.
    /// </summary>
    public static float PlayerPunchDamage = 35f;
    public static long PlayerPunchCooldownMS = 500;
    public static Dictionary<Player, ServerTimeStamp> LastPunches = new();

    public static void PunchNPC(Player player, PlayerClickedData data)
    {
        // The cooldown is checked first, and a punch inside it returns without consuming the
        // click. Example: with 500 ms, a punch 300 ms after the last one is ignored and one 500 ms
        // after is accepted.
        if (LastPunches.TryGetValue(player, out var last))
            if (last.TimeSinceThis < PlayerPunchCooldownMS)
                return;
        LastPunches[player] = ServerTimeStamp.Now;

        // An accepted punch consumes the click even when the hit ID matches neither a monster nor
        // an NPC. Monsters are looked up before NPCs.
        data.ConsumedType = PlayerClickedData.EConsumedType.UsedByMod;
        NPCID hit = data.GetNPCHit().NPCID;
        float damage = PlayerPunchDamage;
        // The knockback is the aim direction scaled to a length of PUNCHFORCE.
        UnityEngine.Vector3 force = data.PlayerAimDirection.normalized * PUNCHFORCE;
        if (MonsterTracker.TryGetMonsterByID(hit, out var monster))
        {
            monster.OnHit(damage, force, player, OnHitData.EHitSourceType.PlayerClick);
            AudioManager.SendAudio(monster.PositionToAimFor, "punch");
        }
        else if (NPCTracker.TryGetNPC(hit, out var npc))
        {
            npc.OnHit(damage, force, player, OnHitData.EHitSourceType.PlayerClick);
            AudioManager.SendAudio(npc.Position.Vector, "punch");
        }
    }
}
