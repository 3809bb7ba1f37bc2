/*
 * Routes the permission chat commands to one static handler each; every recognised command name
 * returns true even when its handler refuses, and unknown names return false so other commands can
 * claim them. Each handler expects "{command} {name} {player}", checks the caller's node, resolves
 * the player, and hands caller, target and name to PermissionsManager, which makes the change.
 */
using Welremex;

namespace Chatting.Commands
{
    [ChatCommandAutoLoader]
    public class Permissions : IChatCommand
    {
        public bool TryDoCommand(Players.Player player, string chatItem, System.Collections.Generic.List<string> splits)
        {
            // Only an empty list is rejected here; each handler checks its own argument count.
            if (splits.Count < 1)
            {
                return false;
            }
            switch (splits[0])
            {
                case "/addpermission":
                    AddPermission(player, splits);
                    return true;
                case "/removepermission":
                    RemovePermission(player, splits);
                    return true;
                case "/addgroup":
                    AddGroup(player, splits);
                    return true;
                case "/setgroup":
                    SetGroup(player, splits);
                    return true;
                case "/removegroup":
                    RemoveGroup(player, splits);
                    return true;
                case "/reloadpermission":
                    // Reload needs the "permissions.reload" node and ignores any extra arguments.
                    if (PermissionsManager.CheckAndWarnPermission(player, "permissions.reload", false)) {
                        PermissionsManager.Reload();
                    }
                    return true;
                default:
                    return false;
            }
        }

        public static void AddPermission(Players.Player player, System.Collections.Generic.List<string> splits)
        {
            // The required node embeds the permission being granted, so "/addpermission loot.self
            // Bob" checks "permissions.addpermission.loot.self". Fewer than three parts returns
            // silently, with no usage text.
            if (splits.Count < 3 || !PermissionsManager.CheckAndWarnPermission(player, "permissions.addpermission." + splits[1], false))
            {
                return;
            }
            // The player is resolved only after the permission check passes, so an unknown name is
            // reported only to callers allowed to run the command.
            if (!CommandManager.TryMatchKnownPlayer(player, splits[2], true, out Players.Player receiver))
            {
                return;
            }
            PermissionsManager.AddPermissionToUser(player, receiver, splits[1]);
        }

        public static void RemovePermission(Players.Player player, System.Collections.Generic.List<string> splits)
        {
            // Same shape as AddPermission, with the removed permission name appended to
            // "permissions.removepermission.".
            if (splits.Count < 3 || !PermissionsManager.CheckAndWarnPermission(player, "permissions.removepermission." + splits[1], false))
            {
                return;
            }
            if (!CommandManager.TryMatchKnownPlayer(player, splits[2], true, out Players.Player receiver))
            {
                return;
            }
            PermissionsManager.RemovePermissionOfUser(player, receiver, splits[1]);
        }

        public static void AddGroup(Players.Player player, System.Collections.Generic.List<string> splits)
        {
            // Here splits[1] is a group name, so "/addgroup admin Bob" checks
            // "permissions.addgroup.admin".
            if (splits.Count < 3 || !PermissionsManager.CheckAndWarnPermission(player, "permissions.addgroup." + splits[1], false))
            {
                return;
            }
            if (!CommandManager.TryMatchKnownPlayer(player, splits[2], true, out Players.Player receiver))
            {
                return;
            }
            PermissionsManager.AddGroupToUser(player, receiver, splits[1]);
        }

        public static void SetGroup(Players.Player player, System.Collections.Generic.List<string> splits)
        {
            // Unlike the other handlers, this node is the fixed "permissions.setgroup" and does
            // not include the group name from splits[1].
            if (splits.Count < 3 || !PermissionsManager.CheckAndWarnPermission(player, "permissions.setgroup", false))
            {
                return;
            }
            if (!CommandManager.TryMatchKnownPlayer(player, splits[2], true, out Players.Player receiver))
            {
                return;
            }
            PermissionsManager.SetGroupOfUser(player, receiver, splits[1]);
        }

        public static void RemoveGroup(Players.Player player, System.Collections.Generic.List<string> splits)
        {
            // Removal checks "permissions.removegroup." plus the group name, e.g.
            // "permissions.removegroup.admin" for "/removegroup admin Bob".
            if (splits.Count < 3 || !PermissionsManager.CheckAndWarnPermission(player, "permissions.removegroup." + splits[1], false))
            {
                return;
            }
            if (!CommandManager.TryMatchKnownPlayer(player, splits[2], true, out Players.Player receiver))
            {
                return;
            }
            PermissionsManager.RemoveGroupOfUser(player, receiver, splits[1]);
        }
    }
}
