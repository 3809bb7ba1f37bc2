/*
 * Loads permission groups and per-player overrides from JSON on a background task, then answers
 * permission queries and applies admin changes to players. Group definitions come from a
 * world-specific permissiongroups.json, or from a shared settings file, and fill the static Groups
 * map; the group named as the default is also built separately as DefaultNormal. Per-player
 * overrides live in Users, keyed by Steam ID, and the whole map is written to permissionusers.json
 * after each change. Each static query and edit method first waits on the pending load and does
 * nothing while Users is still null. Matching is by prefix, and groups inherit from other groups
 * through named includes that are resolved at query time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Chatting;
using static ModLoader;
using Newtonsoft.Json;
using Welremex;
using static Players;
using Steamworks;

[ModLoader.ModManager]
public static class PermissionsManager
{
    /// <summary>
    /// Shape of permissiongroups.json: a defaults section that names the fallback group, and a map
    /// from group name to that group's includes and permissions.
    /// </summary>
    public class PermissionGroupsFile
    {
        public class Group
        {
            public string[] includes;
            public string[] permissions;

            /// <summary>
            /// Includes go through AddGroupLoading and not AddGroup, because this runs while Groups
            /// is still being built, so AddGroup's existence check would wrongly reject them.
            /// </summary>
            public PermissionsGroup ToPermissionGroup()
            {
                var group = new PermissionsGroup();
                
                if(includes != null)
                    foreach(var includedGroup in includes)
                        group.AddGroupLoading(includedGroup);

                if(permissions != null)
                    foreach(var permission in permissions)
                        group.AddPermission(permission);

                return group;
            }
        }

        public class Defaults
        {
            /// <summary>
            /// Used directly as a key into groups during loading, so a name that is not in groups
            /// makes the load throw.
            /// </summary>
            public string normal = "";
        }

        public Defaults defaults;
        public Dictionary<string, Group> groups;
    }

    public struct Permission : IEquatable<Permission>
    {
        string str;

        public Permission(string str)
        {
            this.str = str;
        }

        public static implicit operator Permission(string obj) 
        {
            return new Permission(obj);
        }

        /// <summary>
        /// Plain prefix test with no separator check: "mods.admin.kick" is contained by
        /// "mods.admin", by "mods" and by itself, and "ab" would also cover "abc".
        /// </summary>
        public bool IsContainedBy(Permission test)
        {
            return str.StartsWith(test.str);
        }

        public override string ToString()
        {
            return str;
        }

        public override bool Equals(object obj)
        {
            return obj is Permission permission && Equals(permission);
        }

        public bool Equals(Permission other)
        {
            return string.Equals(str, other.str, StringComparison.InvariantCulture);
        }

        public override int GetHashCode()
        {
            return str.GetHashCode();
        }
    }

    /// <summary>
    /// Serialized as a bare JSON array of permission strings through the nested Converter.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Converter))]
    public class PermissionsList
    {
        List<Permission> Permissions;

        public PermissionsList()
        {
            this.Permissions = new List<Permission>();
        }

        /// <summary>
        /// Keeps the passed list itself, so the caller and this object share it; the copy
        /// constructor below makes an independent list.
        /// </summary>
        public PermissionsList(List<Permission> list)
        {
            this.Permissions = list;
        }

        public PermissionsList(PermissionsList list)
        {
            this.Permissions = new List<Permission>(list.Permissions);
        }

        /// <summary>
        /// True when any held entry is a prefix of the request, e.g. holding "mods.admin" grants
        /// "mods.admin.kick".
        /// </summary>
        public bool HasPermission(Permission permission)
        {
            for (int i = 0; i < Permissions.Count; i++)
                if (permission.IsContainedBy(Permissions[i]))
                    return true;

            return false;
        }

        /// <summary>
        /// Only a whole-string match counts, so holding "mods" does not satisfy "mods.admin" here.
        /// </summary>
        public bool HasPermissionExact(Permission permission)
        {
            for (int i = 0; i < Permissions.Count; i++)
                if (permission.Equals(Permissions[i]))
                    return true;

            return false;
        }

        /// <summary>
        /// Removes only the first exact match. A duplicate entry leaves one copy behind, and a
        /// broader held prefix that still grants the permission is not touched.
        /// </summary>
        public bool RemovePermission(Permission permission)
        {
            for (int i = 0; i < Permissions.Count; i++)
                if (Permissions[i].Equals(permission))
                {
                    Permissions.RemoveAt(i);
                    return true;
                }

            return false;
        }

        public void Add(Permission permission)
        {
            Permissions.Add(permission);
        }

        public class Converter : JsonConverter<PermissionsList>
        {
            public override PermissionsList ReadJson(JsonReader reader, Type objectType, PermissionsList existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                var list = serializer.Deserialize<List<string>>(reader);
                return new PermissionsList(list.Select(permission => (Permission)permission).ToList());
            }

            public override void WriteJson(JsonWriter writer, PermissionsList value, JsonSerializer serializer)
            {
                serializer.Serialize(writer, value.Permissions.Select(perm => perm.ToString()).ToList());
            }
        }
    }

    /// <summary>
    /// Own permissions plus names of included groups. It is used both for named groups and for
    /// per-user overrides, and is serialized under the JsonProperty names.
    /// </summary>
    public class PermissionsGroup
    {
        [JsonProperty("permissions")]
        PermissionsList Permissions;

        [JsonProperty("includes")]
        List<string> ParentGroups;

        /// <summary>
        /// Creates new list containers so that editing a user's copy leaves DefaultNormal
        /// unchanged; either field stays null when the source's is null.
        /// </summary>
        public PermissionsGroup Copy()
        {
            var copy = new PermissionsGroup();
            if (ParentGroups != null)
            {
                copy.ParentGroups = new List<string>(ParentGroups);
            }
            if (Permissions != null)
            {
                copy.Permissions = new PermissionsList(Permissions);
            }

            return copy;
        }

        /// <summary>
        /// Checks this group's own list first, then each included name looked up in the static
        /// Groups at call time, so later RegisterGroup or reload changes take effect. An unknown
        /// name logs a warning and is skipped.
        /// </summary>
        public bool HasPermission(Permission permission)
        {
            if (Permissions != null)
                if (Permissions.HasPermission(permission))
                    return true;

            if(ParentGroups != null)
                for (int i = 0; i < ParentGroups.Count; i++)
                {
                    var group = ParentGroups[i];

                    if (Groups.TryGetValue(group, out var perm))
                    {
                        if (perm.HasPermission(permission))
                            return true;
                    }
                    else
                        Log.WriteWarning("Player/group has unregistered parent group [{0}]", group);
                }

            return false;
        }

        /// <summary>
        /// Same walk through includes as HasPermission, but each level uses whole-string matching.
        /// </summary>
        public bool HasPermissionExact(Permission permission)
        {
            if (Permissions != null)
                if (Permissions.HasPermissionExact(permission))
                    return true;

            if(ParentGroups != null)
                for (int i = 0; i < ParentGroups.Count; i++)
                {
                    var group = ParentGroups[i];

                    if (Groups.TryGetValue(group, out var perm))
                    {
                        if (perm.HasPermissionExact(permission))
                            return true;
                    }
                    else
                        Log.WriteWarning("Player/group has unregistered parent group [{0}]", group);
                }

            return false;
        }

        /// <summary>
        /// Affects only this group's own list; a permission that comes from an included group
        /// cannot be removed here.
        /// </summary>
        public bool RemovePermission(Permission permission)
        {
            return Permissions != null && Permissions.RemovePermission(permission);
        }

        public void AddPermission(Permission permission)
        {
            if (Permissions == null)
                Permissions = new PermissionsList();
            Permissions.Add(permission);
        }

        /// <summary>
        /// Unknown names are logged and ignored. Adding the same name twice lists it twice.
        /// </summary>
        public void AddGroup(string group)
        {
            if (!Groups.ContainsKey(group))
            {
                Log.WriteWarning("Adding non-existent group permission");
                return;
            }
            AddGroupLoading(group);
        }

        public void AddGroupLoading(string group)
        {
            if (ParentGroups == null)
                ParentGroups = new List<string>();
            ParentGroups.Add(group);
        }

        /// <summary>
        /// Replaces every include with the single named group but keeps the group's own
        /// permissions.
        /// </summary>
        public void SetGroup(string group)
        {
            if (!Groups.ContainsKey(group))
            {
                Log.WriteWarning("Setting to non-existent group permission");
                return;
            }
            if (ParentGroups == null)
                ParentGroups = new List<string>();
            else
                ParentGroups.Clear();
            ParentGroups.Add(group);
        }

        /// <summary>
        /// Drops only the first matching include.
        /// </summary>
        public void RemoveGroup(string group)
        {
            if (ParentGroups != null)
                for (int i = 0; i < ParentGroups.Count; i++)
                    if(ParentGroups[i] == group)
                    {
                        ParentGroups.RemoveAt(i);
                        return;
                    }
        }
    }

    /// <summary>
    /// Players that are not in this map fall back to DefaultNormal. It stays null until a load gets
    /// as far as building it.
    /// </summary>
    public static Dictionary<Steamworks.CSteamID, PermissionsGroup> Users;
    /// <summary>
    /// Lookup table for include names during permission checks.
    /// </summary>
    public static Dictionary<string, PermissionsGroup> Groups;
    public static PermissionsGroup DefaultNormal;
    /// <summary>
    /// Pending background load; EnsureLoaded clears it once the task has finished.
    /// </summary>
    private static Task LoadingTask;

    /// <summary>
    /// Waits for any earlier load before starting a new one, so two loads never run at the same
    /// time. It returns at once, and the next EnsureLoaded call blocks until the new load is done.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.asyncloadpermissions")]
    [ModDocumentation("Load permissions")]
    public static void Reload()
    {
        EnsureLoaded();
        LoadingTask = StartLoadPermissions();
    }

    static Task StartLoadPermissions()
    {
        return Task.Run(() =>
        {
            // A world-specific file takes priority; otherwise the shared settings file is used.
            var savegamePath = $"gamedata/savegames/{ServerManager.WorldName}/permissiongroups.json";
            if (!File.Exists(savegamePath))
                savegamePath = $"gamedata/settings/permissiongroups.json";
            var rawFile = JSONHelper.Deserialize<PermissionGroupsFile>(savegamePath);
            // Built from the file entry separately from Groups, so a later RegisterGroup under the
            // same name does not change DefaultNormal.
            DefaultNormal = rawFile.groups[rawFile.defaults.normal].ToPermissionGroup();

            // Groups is replaced as a whole, so groups registered before a reload are dropped.
            Groups = rawFile.groups.ToDictionary(pair => pair.Key, pair => pair.Value.ToPermissionGroup());

            // SaveUsers rewrites the whole file from this map, so an entry skipped below is gone
            // from disk after the next save.
            Users = new Dictionary<CSteamID, PermissionsGroup>();

            var usersPath = $"gamedata/savegames/{ServerManager.WorldName}/permissionusers.json";
            if (File.Exists(usersPath) &&
                JSONHelper.Deserialize(usersPath, out Dictionary<string, PermissionsGroup> userList))
            {
                foreach (var pair in userList)
                {
                    try
                    {
                        // A key is either a bare ID or a dotted form whose second segment is the
                        // ID: "a.123" and "123" both give 123. A zero is skipped. Text that is not
                        // a number, or an ID that repeats (Add throws), is logged, and the loop
                        // goes on.
                        UInt64 steamID = 0;
                        if (pair.Key.Contains('.'))
                            steamID = UInt64.Parse(pair.Key.Split('.')[1]);
                        else
                            steamID = UInt64.Parse(pair.Key);

                        if (steamID == 0)
                            continue;
                        Users.Add(new CSteamID(steamID), pair.Value);
                    }
                    catch(Exception e)
                    {
                        Log.WriteException("Probably a problem parsing [" + pair.Key + "] as a steamID", e);
                    }
                }
            }
        });
    }

    public static void EnsureLoaded()
    {
        if (LoadingTask != null)
        {
            // Task.WaitAny does not rethrow the task's exception, so a failed load is only logged.
            // Clearing the task makes later calls return at once.
            Task.WaitAny(LoadingTask);
            if (LoadingTask.IsFaulted)
                Log.WriteException("Exception reloading permissions file", LoadingTask.Exception);
            LoadingTask = null;
        }
    }

    public static bool EnsureLoadedSuccesfully()
    {
        EnsureLoaded();
        // A failed first load leaves Users null, so every caller treats the system as unavailable.
        return Users != null;
    }

    public static void RegisterGroup(string name, PermissionsGroup group)
    {
        if(!EnsureLoadedSuccesfully())
            return;
        // Overwrites any group with the same name. The change is not saved and is lost on the next
        // reload.
        Groups[name] = group;
    }

    public static void AddPermissionToUser(Player changer, Player player, Permission permission)
    {
        if (!EnsureLoadedSuccesfully())
            return;
        // Players without a Steam ID are ignored without any message.
        if (!player.ID.HasSteamID)
            return;
        // A user with no override starts from a copy of the default group, so the user keeps the
        // default permissions and gains the new one.
        if (Users.TryGetValue(player.ID.SteamID, out var group))
            group.AddPermission(permission);
        else
        {
            var newGroup = DefaultNormal.Copy();
            newGroup.AddPermission(permission);
            Users[player.ID.SteamID] = newGroup;
        }

        // Writes the full Users map to disk before either player is notified.
        SaveUsers();

        Chat.Send(player,
            string.Format("You gained permission [{0}]", permission),
            EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);
        Chat.Send(changer,
            string.Format("Added permission [{0}] to [{1}]", permission, player),
            EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);
    }

    public static void RemovePermissionOfUser(Player changer, Player player, Permission permission)
    {
        if (!EnsureLoadedSuccesfully())
            return;
        if (!player.ID.HasSteamID)
            return;
        // Only users with an override have their own list; default users cannot lose a permission
        // here.
        if (!Users.TryGetValue(player.ID.SteamID, out var group))
        {
            Chat.Send(changer, "Player does not have any specific permissions, try setting to a group with less permissions.", EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);
            return;
        }

        // Uses whole-string matching against the user's own list only.
        if (group.RemovePermission(permission))
        {
            SaveUsers();
            Chat.Send(player,
                string.Format("You lost permission [{0}]", permission),
                EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);
            Chat.Send(changer,
                string.Format("Removed permission [{0}] from [{1}]", permission, player),
                EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);
        }
        else
        {
            Chat.Send(changer,
                string.Format("<color=#ff2323>Failed to remove permission [{0}], player did not have it. Maybe you meant a more general permission, or one granted by a group.</color>", permission),
                EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);
        }
    }

    public static void AddGroupToUser(Player changer, Player player, string newGroup)
    {
        if (!EnsureLoadedSuccesfully())
            return;
        if (!player.ID.HasSteamID)
            return;
        // Checked here so the changer is told; AddGroup would only write to the log.
        if (!Groups.ContainsKey(newGroup))
        {
            Chat.Send(changer,
                string.Format("<color=#ff2323>Failed to add user to group [{0}], it does not exist.</color>", newGroup),
                EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);
            return;
        }

        // Appends to the user's includes, so groups already included stay in place.
        if (Users.TryGetValue(player.ID.SteamID, out var group))
            group.AddGroup(newGroup);
        else
        {
            var userGroup = DefaultNormal.Copy();
            userGroup.AddGroup(newGroup);
            Users[player.ID.SteamID] = userGroup;
        }

        SaveUsers();

        Chat.Send(player,
            string.Format("You were added to group [{0}]", newGroup),
            EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);
        Chat.Send(changer,
            string.Format("Added [{0}] to group [{1}]", player, newGroup),
            EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);
    }

    public static void SetGroupOfUser(Player changer, Player player, string newGroup)
    {
        if (!EnsureLoadedSuccesfully())
            return;
        if (!player.ID.HasSteamID)
            return;
        if (!Groups.ContainsKey(newGroup))
        {
            Chat.Send(changer,
                string.Format("<color=#ff2323>Failed to set user to group [{0}], it does not exist.</color>", newGroup),
                EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);
            return;
        }

        // The user ends up with exactly one include, but keeps any individually granted
        // permissions.
        if (Users.TryGetValue(player.ID.SteamID, out var group))
            group.SetGroup(newGroup);
        else
        {
            var userGroup = DefaultNormal.Copy();
            userGroup.SetGroup(newGroup);
            Users[player.ID.SteamID] = userGroup;
        }

        SaveUsers();

        Chat.Send(player,
            string.Format("You were set to group [{0}]", newGroup),
            EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);
        Chat.Send(changer,
            string.Format("Set [{0}] to group [{1}]", player, newGroup),
            EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);
    }

    public static void RemoveGroupOfUser(Player changer, Player player, string groupToRemove)
    {
        if (!EnsureLoadedSuccesfully())
            return;
        if (!player.ID.HasSteamID)
            return;
        if (!Groups.ContainsKey(groupToRemove))
        {
            Chat.Send(changer,
                string.Format("<color=#ff2323>Failed to remove user from group [{0}], it does not exist.</color>", groupToRemove),
                EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);
            return;
        }

        // Even a user with no override gets a copy of the default, minus the group. This is how a
        // user drops a group that the default includes.
        if (Users.TryGetValue(player.ID.SteamID, out var group))
            group.RemoveGroup(groupToRemove);
        else
        {
            var userGroup = DefaultNormal.Copy();
            userGroup.RemoveGroup(groupToRemove);
            Users[player.ID.SteamID] = userGroup;
        }

        SaveUsers();

        Chat.Send(player,
            string.Format("You were remove from group [{0}]", groupToRemove),
            EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);
        Chat.Send(changer,
            string.Format("Removed [{0}] from group [{1}]", player, groupToRemove),
            EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);
    }

    public static bool HasPermissionExact(Player player, Permission permission)
    {
        if (!EnsureLoadedSuccesfully())
            return false;
        // Players without a Steam ID pass every exact check.
        if (!player.ID.HasSteamID)
            return true;
        if (Users.TryGetValue(player.ID.SteamID, out var group))
            return group.HasPermissionExact(permission);

        return DefaultNormal.HasPermissionExact(permission);
    }

    public static bool HasPermission(Player player, Permission permission)
    {
        if (!EnsureLoadedSuccesfully())
            return false;
        // Players without a Steam ID and RCON-authenticated connections pass every check without
        // any lookup.
        if (!player.ID.HasSteamID || Networking.RCONHandler.CheckAuthenticatedNoKick(player.ID))
            return true;
        if (Users.TryGetValue(player.ID.SteamID, out var group))
            return group.HasPermission(permission);

        return DefaultNormal.HasPermission(permission);
    }

    /// <summary>
    /// Returns false and sends a chat message on denial. If cheats are required but off, a player
    /// who would otherwise qualify is told to disable achievements first, and any other player gets
    /// the no-permission message.
    /// </summary>
    public static bool CheckAndWarnPermission(Player player, Permission permission, bool requiresCheatsOn = false)
    {
        if (!EnsureLoadedSuccesfully())
            return false;

        if (requiresCheatsOn && !player.HasEnabledCheats)
        {
            if (HasPermission(player, permission))
                Chat.Send(player,
                    $"<color=orange>{Localization.GetSentence(player.LastKnownLocale, "commands.disableachievementsfirst")}</color>",
                    EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);
            else
                Chat.Send(player,
                    $"<color=#ff2323>{Localization.GetSentenceFormat(player.LastKnownLocale, "commands.nopermission", permission.ToString())}</color>",
                    EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);

            return false;
        }

        if (HasPermission(player, permission))
            return true;

        Chat.Send(player,
            $"<color=#ff2323>{Localization.GetSentenceFormat(player.LastKnownLocale, "commands.nopermission", permission.ToString())}</color>",
            EChatSendOptions.DontLocalize | EChatSendOptions.DontParse | EChatSendOptions.ToChat);

        return false;
    }

    public static void SaveUsers()
    {
        if (!EnsureLoadedSuccesfully())
            return;
        // Keys are written as bare decimal Steam IDs, which the loader reads back through its
        // undotted path.
        var userList =
            Users.ToDictionary(pair => pair.Key.m_SteamID.ToString(), pair => pair.Value);

        JSONHelper.Serialize($"gamedata/savegames/{ServerManager.WorldName}/permissionusers.json", userList);
    }
}
