/*
 * Defines the server-side Player record and the two ID structs that key it. A Player holds
 * identity, position, health, inventory, owned colony groups and cheat flags. Its setters raise
 * IsDirty so autosave writes only changed players, and setting Position recomputes the voxel
 * position and the active colony. Saved players are rebuilt through the constructor from the JSON
 * blob that GetJSON produces, while new ones come from CreatePlayer. Most packet methods send only
 * to the player itself, and UpdatePosition relays movement to nearby others.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using UnityEngine;
using System.Linq;
using static ModLoader;
using MeshedObjects;
using Chatting;
using NPC;
using Shared.Networking;
using Chatting.Commands;
using static Players;
using Steamworks;
using BlockEntities.Implementations;
using Shared;
using Monsters;

/// supports LAN/server/offline singleplayer.
[ModLoader.ModManager]
public static partial class Players
{


    /// <summary>
    /// Connect sets Connecting and Disconnect sets Disconnected. Only Connected counts as
    /// IsConnectionReady, while HasConnection is also true for Connecting and Disconnecting.
    /// </summary>
    public enum EConnectionState : byte
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }

    public class Player : IComparable<Player>
    {
        /// <summary>
        /// A single shared empty array used as the no-priorities value. GetJSON writes "prio" only
        /// when the array is non-empty.
        /// </summary>
        public static readonly ColonyID[] EmptyActiveColonyPriorities = new ColonyID[] { };

        /// <summary>
        /// Allocated on the first InternalAddColony call, and holds the groups this player owns.
        /// </summary>
        public Welremex.Collections.StructList<ColonyGroup> ColonyGroups;

        public Inventory Inventory { get; private set; }
        public int DrawDistance { get; set; }
        public EConnectionState ConnectionState { get; set; }

        public ColonyGroup ActiveColonyGroup
        {
            get { return ActiveColony?.ColonyGroup; }
        }

        public Colony ActiveColony { get; set; }
        public double LastNetworkActivity { get; set; }
        public string LastKnownLocale { get; set; }

        private ColonyID[] _ActiveColonyPriorities = EmptyActiveColonyPriorities;

        public ColonyID[] ActiveColonyPriorities => _ActiveColonyPriorities;

        public bool PauseRequestState { get; set; }

        /// <summary>
        /// Set by the mutating setters and methods, cleared by SavePlayers just before saving, and
        /// reset at the end of the loading constructor.
        /// </summary>
        public bool IsDirty { get; set; }

        private string name;
        private Players.PlayerID _ID;
        private Welremex.Vector3Int _VoxelPosition;
        private Quaternion _Rotation;
        private UnityEngine.Vector3 position;
        private float health;
        private bool hasEnabledCheats;
        private bool areAchievementsDisabled;
        private bool hasFlightMode;

        public Players.PlayerID ID => _ID;
        public Welremex.Vector3Int VoxelPosition => _VoxelPosition;
        public Quaternion Rotation => _Rotation;
        public bool HasEnabledCheats => hasEnabledCheats;
        public bool AreAchievementsDisabled => areAchievementsDisabled;
        public bool HasFlightMode => hasFlightMode;
        public bool IsConnectionReady => ConnectionState == EConnectionState.Connected;
        public bool HasConnection => ConnectionState != EConnectionState.Disconnected;
        /// <summary>
        /// True while Connecting as well, unlike IsConnectionReady.
        /// </summary>
        public bool ShouldSendData => HasConnection;

        public UnityEngine.Vector3 Forward => Rotation * UnityEngine.Vector3.forward;

        /// <summary>
        /// Recomputed on every read from server settings and owned colony groups, so it follows
        /// colony changes without being stored.
        /// </summary>
        public float HealthMax
        {
            get
            {
                GetHealthVars(out float healthMax, out _, out _);
                return healthMax;
            }
        }

        /// <summary>
        /// Used only by CreatePlayer, which fills every field itself.
        /// </summary>
        private Player() { }

        public Player(int playerID, ulong steamID, string name, float health, UnityEngine.Vector3 position, Quaternion rotation, JObject miscJSON)
        {
            // A Steam ID of 0 leaves HasSteamID false.
            _ID = new PlayerID(new PlayerIDShort(playerID), new CSteamID(steamID));
            this.name = name ?? "<missing_name>";
            this.health = health;
            _Rotation = rotation;
            // Going through the Position setter also derives VoxelPosition and runs
            // RecalculateActiveColony.
            Position = position;
            Inventory = Inventory.Load(this, miscJSON.GetValue("inv") as JArray);

            // "prio" holds colony IDs as ints in priority order, with index 0 ranked highest by
            // RecalculateActiveColony.
            if (miscJSON.ContainsKey("prio"))
            {
                var json = miscJSON.Value<JArray>("prio");
                _ActiveColonyPriorities = new ColonyID[json.Count];
                for (int i = 0; i < json.Count; i++)
                {
                    _ActiveColonyPriorities[i] = new ColonyID(json[i].Value<int>());
                }
            }
            // "ch" is stored inverted: GetJSON writes it only when cheats were never enabled. A
            // missing key reads as false and so loads as cheats enabled.
            if (!miscJSON.Value<bool>("ch"))
            {
                hasEnabledCheats = true;
            }

            if (miscJSON.Value<bool>("flight_cheat"))
            {
                hasFlightMode = true;
            }

            // Mods read their own keys from miscJSON here. IsDirty is cleared afterwards because
            // the Position setter, and possibly handlers, set it during loading.
            ModLoader.Callbacks.OnLoadingPlayer.Invoke(miscJSON, this);
            IsDirty = false;
        }

        public void SetActiveColonyPriorities(ColonyID[] priorities)
        {
            // The caller's array is stored directly, so later changes to it affect this player
            // without marking it dirty.
            _ActiveColonyPriorities = priorities;
            IsDirty = true;
        }

        public void ResetActiveColonyPriorities()
        {
            _ActiveColonyPriorities = EmptyActiveColonyPriorities;
            IsDirty = true;
        }

        public UnityEngine.Vector3 Position
        {
            get { return position; }

            set
            {
                position = value;
                // X and Z are rounded while Y is truncated toward zero. Example: (2.6, 5.9, -1.4)
                // gives (3, 5, -1).
                _VoxelPosition = new Welremex.Vector3Int(
                    Welremex.Math.RoundToInt(position.x),
                    (int)position.y,
                    Welremex.Math.RoundToInt(position.z));
                // This runs on every set, even with an unchanged value, so each movement can
                // change the active colony and marks the player dirty.
                RecalculateActiveColony();
                IsDirty = true;
            }
        }

        public string Name
        {
            // A null name reads as empty; the setter marks the player dirty even when the value is
            // unchanged.
            get { return name ?? ""; }

            set { name = value; IsDirty = true; }
        }

        public float Health
        {
            get { return health; }

            set
            {
                // Only a real change marks the player dirty. No clamping happens here, since
                // SetHealth and TakeHit clamp before assigning.
                if (health != value)
                {
                    IsDirty = true;
                    health = value;
                }
            }
        }

        /// <summary>
        /// Resolved lazily on the first position update; a value of 0 means not yet looked up.
        /// </summary>
        static ushort playerNPCType = 0;

        public void UpdatePosition(ByteReader data)
        {
            // Reads the packet in a fixed order: position, three variable-length rotation values,
            // then an optional RGB marker whose alpha is forced to 255.
            UnityEngine.Vector3 position = data.ReadVector3Single();
            uint rotationX = data.ReadVariableUInt();
            uint rotationY = data.ReadVariableUInt();
            uint rotationZ = data.ReadVariableUInt();

            UnityEngine.Color32? coloredMarker = null;
            if (data.ReadBool())
            {
                coloredMarker = new UnityEngine.Color32(data.ReadU8(), data.ReadU8(), data.ReadU8(), 255);
            }

            // The old position is captured before the setter runs, so OnPlayerMoved receives both
            // positions.
            var oldPosition = Position;
            this.Position = position;//this recalculates VoxelPosition, doing it before this is not possible
            // The rotation values are treated as Euler angles in degrees.
            this._Rotation = UnityEngine.Quaternion.Euler(rotationX, rotationY, rotationZ);
            ModLoader.Callbacks.OnPlayerMoved.Invoke(this, oldPosition);

            if (playerNPCType == 0)
            {
                playerNPCType = NPC.NPCType.GetByKeyNameOrDefault("welremex.networkplayer").Type;
            }

            // Builds the relay in the same order, inserting the NPC type and an optional vehicle
            // description, and sends it to everyone within 150 except this player.
            using (var packet = ByteBuilder.Get())
            {
                packet.Write(ClientMessageType.PlayerUpdate);
                packet.WriteVariable(ID.ID.ID);
                packet.Write(playerNPCType);
                packet.Write(position);
                packet.WriteVariable(rotationX);
                packet.WriteVariable(rotationY);
                packet.WriteVariable(rotationZ);
                if (MeshedObjects.MeshedObjectManager.TryGetVehicle(this, out var desc))
                {
                    packet.Write(true);
                    desc.WriteTo(packet);
                }
                else
                {
                    packet.Write(false);
                }
                packet.Write(coloredMarker.HasValue);
                if (coloredMarker.HasValue)
                {
                    var color = coloredMarker.Value;
                    packet.Write(color.r);
                    packet.Write(color.g);
                    packet.Write(color.b);
                }

                Players.SendToNearbyBut(new Welremex.Vector3Int(position), packet, this, 150);
            }
        }

        public bool OwnsColony(ColonyGroupID groupID)
        {
            return OwnsColony(groupID, out ColonyGroup _);
        }

        /// <summary>
        /// Linear scan over the owned groups, comparing group IDs.
        /// </summary>
        public bool OwnsColony(ColonyGroupID ID, out ColonyGroup group)
        {
            for (int i = 0; i < ColonyGroups.Count; i++)
            {
                ColonyGroup groupatindex = ColonyGroups[i];
                if (groupatindex.ColonyGroupID == ID)
                {
                    group = groupatindex;
                    return true;
                }
            }
            group = null;
            return false;
        }

        public bool OwnsColony(ColonyID ID)
        {
            return OwnsColony(ID, out Colony _);
        }

        /// <summary>
        /// Searches every colony of every owned group, returning the first with a matching ID.
        /// </summary>
        public bool OwnsColony(ColonyID ID, out Colony colony)
        {
            for (int i = 0; i < ColonyGroups.Count; i++)
            {
                ColonyGroup group = ColonyGroups[i];
                for (int j = 0; j < group.Colonies.Count; j++)
                {
                    Colony colonytest = group.Colonies.GetAt(j);
                    if (colonytest.ColonyID == ID)
                    {
                        colony = colonytest;
                        return true;
                    }
                }
            }
            colony = null;
            return false;
        }

        public bool OwnsColony(Colony colony)
        {
            // Ownership of a colony means ownership of its group; a null colony throws when its
            // group is read.
            return OwnsColony(colony.ColonyGroup);
        }

        public bool OwnsColony(ColonyGroup colonyGroup)
        {
            for (int i = 0; i < ColonyGroups.Count; i++)
            {
                if (ColonyGroups.GetAt(i) == colonyGroup)
                {
                    return true;
                }
            }
            return false;
        }

        public void InternalAddColony(ColonyGroup colony)
        {
            // No duplicate check is made, and this neither recalculates the active colony nor
            // marks the player dirty.
            if (!ColonyGroups.IsAllocated) ColonyGroups = new StructList<ColonyGroup>(1);
            ColonyGroups.Add(colony);
        }

        /// <summary>
        /// Starts from the server's starting values, and each non-null owned group can only raise
        /// each value. Example: a start of 100 with groups at 120 and 90 gives 120.
        /// </summary>
        public void GetHealthVars(out float healthMax, out float healthRegenMax, out float healthRegenSpeed)
        {
            healthMax = ServerManager.ServerSettings.Colony.HealthMaxStart;
            healthRegenMax = ServerManager.ServerSettings.Colony.HealthRegenMaxStart;
            healthRegenSpeed = ServerManager.ServerSettings.Colony.HealthRegenSpeedStart;

            for (int i = 0; i < ColonyGroups.Count; i++)
            {
                ColonyGroup col = ColonyGroups[i];
                if (col != null)
                {
                    healthMax = Welremex.Math.Max(col.HealthMax, healthMax);
                    healthRegenMax = Welremex.Math.Max(col.HealthRegenMax, healthRegenMax);
                    healthRegenSpeed = Welremex.Math.Max(col.HealthRegenSpeed, healthRegenSpeed);
                }
            }
        }

        public static Player CreatePlayer(PlayerID id)
        {
            Player player = new(){	
                _ID = id,
                health = ServerManager.ServerSettings.Colony.HealthMaxStart,
            };
            // The server player gets an empty inventory and the spawn position but keeps the
            // default rotation. Other players get the spawn rotation and the startup inventory.
            if (Players.IsServerID(id))
            {
                player.Inventory = new Inventory(player);
                player.Position = ServerManager.GetSpawnPoint().Position.Vector;
            }
            else
            {
                ServerManager.PositionRotation pos = ServerManager.GetSpawnPoint();
                player.Position = pos.Position.Vector;
                player._Rotation = Quaternion.Euler(pos.Rotation);
                player.Inventory = Inventory.GetStartupInventory(player);
            }
            player.name = "";
            // Marked dirty so the first autosave writes the new record.
            player.IsDirty = true;
            return player;
        }

        public JObject GetJSON()
        {
            // Mirrors the keys the loading constructor reads, then lets mods add their own through
            // OnSavingPlayer.
            JObject miscJSON = new JObject();

            if (ActiveColonyPriorities.Length > 0)
            {
                JArray array = new JArray();
                for (int i = 0; i < ActiveColonyPriorities.Length; i++)
                {
                    array.Add(new JValue(ActiveColonyPriorities[i].Value));
                }
                miscJSON["prio"] = array;
            }

            Inventory.SaveJSON(miscJSON);
            if (!HasEnabledCheats)
            {
                miscJSON["ch"] = true;
            }

            if (hasFlightMode)
            {
                miscJSON["flight_cheat"] = true;
            }

            ModLoader.Callbacks.OnSavingPlayer.Invoke(miscJSON, this);
            return miscJSON;
        }

        public void UpdateScore()
        {
            // Reports the summed follower counts of all owned groups to the Steam game server, and
            // only for a ready player with a Steam ID while Steam is initialized.
            if (IsConnectionReady)
            {
                if (ID.HasSteamID && SteamManager.IsInitialized)
                {
                    uint score = 0u;

                    for (int i = 0; i < ColonyGroups.Count; i++)
                    {
                        score += (uint)ColonyGroups[i].FollowerCountSum;
                    }

                    SteamGameServer.BUpdateUserData(ID.SteamID, Name, score);
                }
            }
        }

        public IEnumerable<Colony> PossibleActiveColonies()
        {
            // Lazily yields each owned colony whose closest banner lies within ExclusiveRadius of
            // the voxel position.
            if (ColonyGroups.Count == 0)
            {
                yield break;
            }

            int exclusiveRadius = ServerManager.ServerSettings.Colony.ExclusiveRadius;

            for (int i = 0; i < ColonyGroups.Count; i += 1)
            {
                ColonyGroup group = ColonyGroups.GetAt(i);
                for (int j = 0; j < group.Colonies.Count; j++)
                {
                    var col = group.Colonies.GetAt(j);
                    if (col.Banners.GetClosestDistance(VoxelPosition) <= exclusiveRadius)
                    {
                        yield return col;
                    }
                }
            }
        }

        public void RecalculateActiveColony()
        {
            // With no groups, the active colony is cleared.
            if (ColonyGroups.Count == 0)
            {
                if (ActiveColony != null)
                {
                    ChangeActiveColony(null);
                }
                return;
            }
            Colony newActive = null;
            int bestDistance = int.MaxValue;
            int bestPriority = int.MaxValue;
            int exclusiveRadius = ServerManager.ServerSettings.Colony.ExclusiveRadius;
            for (int i = 0; i < ColonyGroups.Count; i++)
            {
                ColonyGroup group = ColonyGroups[i];
                for (int j = 0; j < group.Colonies.Count; j++)
                {
                    ref Colony colony = ref group.Colonies.GetAt(j);
                    if (colony != null && colony.Banners.Count > 0)
                    {
                        int distance = colony.Banners.GetClosestDistance(VoxelPosition);
                        if (distance <= exclusiveRadius)
                        {
                            // The priority is the colony's index in ActiveColonyPriorities, and a
                            // lower index wins.
                            int thisPlayersPriority = -1;
                            for (int pI = 0; pI < ActiveColonyPriorities.Length; pI++)
                            {
                                if (colony.ColonyID == ActiveColonyPriorities[pI])
                                {
                                    thisPlayersPriority = pI;
                                    break;
                                }
                            }
                            if (thisPlayersPriority == -1)
                            {
                                // Unlisted colonies rank just below int.MaxValue, so they still
                                // beat the initial best and any listed colony beats them.
                                thisPlayersPriority = int.MaxValue - 1;// integer overflow is a wretched thing.
                            }
                            // A lower priority wins, and equal priorities fall back to a strictly
                            // smaller distance. Example: with priorities [7, 3], colony 3 at
                            // distance 10 beats unlisted colony 5 at distance 2. On a full tie the
                            // first colony found is kept.
                            if ((thisPlayersPriority < bestPriority) || ((thisPlayersPriority == bestPriority) && distance < bestDistance))
                            {
                                newActive = colony;
                                bestDistance = distance;
                                bestPriority = thisPlayersPriority;
                            }
                        }
                    }
                }
            }
            // Only colonies with banners within radius are considered, so when none qualify the
            // active colony becomes null.
            if (ActiveColony != newActive)
            {
                ChangeActiveColony(newActive);
            }
        }

        /// Use this instead of setting the value directly
        public void ChangeActiveColony(Colony newColony)
        {
            // Returns without firing the callback when nothing changes; otherwise the handlers
            // receive both the old and the new colony.
            Colony oldColony = ActiveColony;
            if (oldColony == newColony)
            {
                return;
            }
            ActiveColony = newColony;
            ModLoader.Callbacks.OnActiveColonyChanges.Invoke(this, oldColony, newColony);
        }

        public void SendColonies()
        {
            // Packet layout: message type, version, group count, each group's data, total colony
            // count, each colony's bytes, then the active colony ID.
            if (!IsConnectionReady)
            {
                return;
            }
            using (var packet = ByteBuilder.Get())
            {
                packet.Write(ClientMessageType.ColonyData);

                packet.WriteVariable(8);// data version number
                packet.WriteVariable(ColonyGroups.Count);
                int totalCount = 0;
                for (int i = 0; i < ColonyGroups.Count; i++)
                {
                    ref ColonyGroup group = ref ColonyGroups.GetAt(i);
                    group.GetFullData(packet, player: this);
                    totalCount += group.Colonies.Count;
                }
                packet.WriteVariable(totalCount);
                for (int i = 0; i < ColonyGroups.Count; i++)
                {
                    ref ColonyGroup group = ref ColonyGroups.GetAt(i);
                    for (int j = 0; j < group.Colonies.Count; j++)
                    {
                        ref Colony col = ref group.Colonies.GetAt(j);
                        col.GetFullBytes(packet);
                    }
                }

                // Written as 0 when there is no active colony.
                packet.WriteVariable(this.ActiveColony?.ColonyID.Value ?? 0);

                NetworkWrapper.Send(packet, this);
            }
        }

        public void SendStockpileInventory(Stockpile stockpile)
        {
            using (var packet = ByteBuilder.Get())
            {
                packet.Write(ClientMessageType.StockpileInventoryUpdate);
                Inventory.GetBytes(packet);

                // A null stockpile is written as a single 0 in place of its data. This method does
                // not check the connection state.
                if (stockpile == null)
                {
                    packet.WriteVariable(0u);
                }
                else
                {
                    stockpile.GetBytes(packet);
                }
                NetworkWrapper.Send(packet, this);
            }
        }

        public void SendHealthPacket()
        {
            // Sends the current health followed by the recomputed HealthMax.
            if (ConnectionState == EConnectionState.Connected)
            {
                using (var packet = ByteBuilder.Get())
                {
                    packet.Write(ClientMessageType.SetPlayerHealth);
                    packet.Write(health);
                    packet.Write(HealthMax);
                    NetworkWrapper.Send(packet, this);
                }
            }
        }

        public override string ToString()
        {
            // Only a null name falls back to the readable ID, so the empty name that CreatePlayer
            // sets prints as empty.
            return name ?? ID.ToStringReadable();
        }

        public int CompareTo(Player other)
        {
            // Orders players by numeric short ID; a null other throws.
            return this.ID.ID.ID.CompareTo(other.ID.ID.ID);
        }

        public void SetFlightMode(bool state)
        {
            // Marks the player dirty and notifies the client only when the state actually changes.
            if (hasFlightMode != state)
            {
                hasFlightMode = state;
                IsDirty = true;
                SendCheatState();
            }
        }

        public void SetCheatsEnabled()
        {
            // One-way switch: nothing here turns cheats off again.
            if (!hasEnabledCheats)
            {
                hasEnabledCheats = true;
                IsDirty = true;
                SendCheatState();
            }
        }

        public void SetAchievementsDisabled()
        {
            // One-way as well; the flag is pushed to every owned group, and the chat notice goes
            // only to a ready player.
            if (!areAchievementsDisabled)
            {
                areAchievementsDisabled = true;
                if (IsConnectionReady)
                {
                    Chat.Send(
                        this,
                        Localization.GetSentence(LastKnownLocale, "commands.disableachievements"),
                        EChatSendOptions.Default | EChatSendOptions.Parse);
                }
                IsDirty = true;

                for (int i = 0; i < ColonyGroups.Count; i++)
                {
                    ColonyGroups.GetAt(i).SetAchievementsDisabled();
                }
                SendCheatState();
            }
        }

        public void SendCheatState()
        {
            if (IsConnectionReady)
            {
                // Packet order is achievements disabled, cheats enabled, then flight mode.
                using (var packet = ByteBuilder.Get())
                {
                    packet.Write(ClientMessageType.SetCheatState);
                    packet.Write(areAchievementsDisabled);
                    packet.Write(hasEnabledCheats);
                    packet.Write(hasFlightMode);
                    NetworkWrapper.Send(packet, this);
                }
            }
        }
    }

    public struct PlayerID : IEquatable<PlayerID>
    {
        /// <summary>
        /// Equality and hashing use only the short ID, so two PlayerIDs with the same short ID but
        /// different Steam IDs compare equal.
        /// </summary>
        public PlayerIDShort ID;
        public CSteamID SteamID;
        /// <summary>
        /// A Steam ID of 0 is the no-Steam marker; internal server and singleplayer IDs use the
        /// default value.
        /// </summary>
        public bool HasSteamID => SteamID.m_SteamID != 0;

        public PlayerID(PlayerIDShort playerID, CSteamID networkID)
        {
            this.ID = playerID;
            this.SteamID = networkID;
        }

        public override bool Equals(object obj)
        {
            if (obj is PlayerID id)
            {
                return Equals(id);
            }
            return false;
        }

        public bool Equals(PlayerID other)
        {
            return this.ID.Equals(other.ID);
        }

        public override int GetHashCode()
        {
            return 1851931685 + ID.GetHashCode();
        }

        public string ToStringReadable()
        {
            // Prints the short ID alone, for example "5", or follows it with the Steam ID in
            // parentheses.
            return HasSteamID ? $"{ID.ID} ({SteamID.m_SteamID})" : $"{ID.ID}";
        }

        public static bool operator ==(PlayerID left, PlayerID right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(PlayerID left, PlayerID right)
        {
            return !(left == right);
        }
    }

    /// used in save data and networking
    public struct PlayerIDShort : IEquatable<PlayerIDShort>
    {
        /// <summary>
        /// A public mutable field, which lets nextFreeID.ID++ advance the ID in place.
        /// </summary>
        public int ID;

        public PlayerIDShort(int iD)
        {
            ID = iD;
        }

        public override bool Equals(object obj)
        {
            if (obj is PlayerIDShort shortid)
            {
                return Equals(shortid);
            }
            return false;
        }

        public bool Equals(PlayerIDShort other)
        {
            return ID == other.ID;
        }

        public override int GetHashCode()
        {
            return 1213502048 + ID.GetHashCode();
        }

        public static bool operator ==(PlayerIDShort left, PlayerIDShort right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(PlayerIDShort left, PlayerIDShort right)
        {
            return !(left == right);
        }
    }
}
