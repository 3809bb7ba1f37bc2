/*
 * Handles /teleport, which moves the caller, and /teleportother, which moves another player, to a
 * banner, the spawn point, a player, a colony, an NPC or typed coordinates. Every move ends in one
 * of the two TeleportTo overloads, which detach the player through MeshedObjectManager and send
 * the new position to that player's client as a network message. Other command names return false;
 * every other path returns true, failures included.
 */
using System;
using BlockEntities.Implementations;
using MeshedObjects;
using NPC;
using Welremex;
using Welremex.Helpers;
using UnityEngine;

namespace Chatting.Commands
{
    [ChatCommandAutoLoader]
    public class Teleport : IChatCommand
    {
        public bool TryDoCommand(Players.Player player, string chat, System.Collections.Generic.List<string> splits)
        {
            switch (splits[0]) {
                case "/teleport":
                    // The "teleport.self" node is checked before the arguments, so it guards every
                    // /teleport form, even malformed ones that only print help.
                    if (!PermissionsManager.CheckAndWarnPermission(player, "teleport.self")) {
                        return true;
                    }
                    // Two parts name a fixed target, three name a target kind and value, and four
                    // are x y z coordinates.
                    switch (splits.Count) {
                        case 2:
                            switch (splits[1]) {
                                case "banner":
                                    TeleportToBase(player);
                                    break;
                                case "spawn":
                                    // The spawn point's own rotation is sent, so the caller also
                                    // turns to face the spawn direction.
                                    var spawnPoint = ServerManager.GetSpawnPoint();
                                    TeleportTo(player, spawnPoint.Position.Vector, spawnPoint.Rotation);
                                    break;
                                default:
                                    SendHelp(player);
                                    break;
                            }
                            break;
                        case 3:
                            switch(splits[1]) {
                                case "player":
                                    // If no known player matches, this branch ends without a
                                    // message of its own.
                                    if (!CommandManager.TryMatchKnownPlayer(player, splits[2], true, out Players.Player target)) {
                                        break;
                                    }
                                    // The caller takes both the target's position and facing.
                                    TeleportTo(player, target.Position, target.Rotation.eulerAngles);
                                    break;
                                case "colony":
                                    if (!TeleportToColony(player, splits[2]))
                                        Chat.Send(player, $"Could not find colony [{splits[2]}]");
                                    break;
                                case "npc":
                                    // A non-numeric id shows help, while a valid number with no
                                    // tracked NPC reports that id.
                                    if (int.TryParse(splits[2], out int npcID)) {
                                        if (NPCTracker.TryGetNPC(new NPCID(npcID), out NPCBase npc)) {
                                            // Only a position is sent, so the caller keeps their
                                            // current facing.
                                            TeleportTo(player, npc.Position.Vector);
                                        }
                                        else Chat.Send(player, $"Could not find npc id {npcID}");
                                    }
                                    else SendHelp(player);
                                    break;
                                default:
                                    SendHelp(player);
                                    break;
                            }
                            break;
                        case 4:
                            UnityEngine.Vector3 point = new UnityEngine.Vector3();
                            // Any exception from any of the three parses cancels the whole move,
                            // e.g. "/teleport 10 abc 20" moves nothing.
                            try {
                                point.x = Helper.ParseAs<float>(splits[1]);
                                point.y = Helper.ParseAs<float>(splits[2]);
                                point.z = Helper.ParseAs<float>(splits[3]);
                            }
                            catch (Exception) {
                                Chat.Send(player, "Failed to parse arguments as position");
                                return true;
                            }
                            TeleportTo(player, point);
                            break;
                        default:
                            SendHelp(player);
                            break;
                    }
                    break;
                case "/teleportother":
                    if (splits.Count < 3) {
                        SendHelp(player);
                        return true;
                    }
                    // The target name is resolved before the "teleport.other" check.
                    if (!CommandManager.TryMatchKnownPlayer(player, splits[1], true, out Players.Player targetPlayer)) {
                        return true;
                    }
                    if (!PermissionsManager.CheckAndWarnPermission(player, "teleport.other")) {
                        return true;
                    }

                    // Each successful /teleportother form disables the target's achievements and
                    // tells both caller and target the destination.
                    if (splits.Count == 3 && splits[2] == "banner") {
                        targetPlayer.SetAchievementsDisabled();
                        var point = TeleportToBase(targetPlayer);
                        Chat.Send(player, $"Teleported {targetPlayer.Name} to {point}");
                        Chat.Send(targetPlayer, $"You were teleported to {point}");
                    }
                    else if (splits.Count == 3 && splits[2] == "here") {
                        targetPlayer.SetAchievementsDisabled();
                        // "here" moves the target to the caller's position with the caller's
                        // facing.
                        TeleportTo(targetPlayer, player.Position, player.Rotation.eulerAngles);
                        Chat.Send(player, $"Teleported {targetPlayer.Name} to {player.Position}");
                        Chat.Send(targetPlayer, $"You were teleported to {player.Position}");
                    }
                    else if (splits.Count == 5) { // we have an actual position
                        // Achievements are disabled before the coordinates are parsed, so a parse
                        // failure still leaves them disabled.
                        targetPlayer.SetAchievementsDisabled();
                        UnityEngine.Vector3 point = new UnityEngine.Vector3();
                        try {
                            point.x = Helper.ParseAs<float>(splits[2]);
                            point.y = Helper.ParseAs<float>(splits[3]);
                            point.z = Helper.ParseAs<float>(splits[4]);
                        }
                        catch (Exception) {
                            Chat.Send(player, "Failed to parse arguments as position");
                            return true;
                        }
                        TeleportTo(targetPlayer, point);
                        Chat.Send(player, $"Teleported {targetPlayer.Name} to {point}");
                        Chat.Send(targetPlayer, $"You were teleported to {point}");
                    }
                    else {
                        SendHelp(player);
                    }
                    break;
                default:
                    return false;
            }
            return true;
        }

        private static void SendHelp(Players.Player player)
        {
            Chat.Send(player, "Possible commands:");
            Chat.Send(player, "/teleport [banner/{x} {y} {z}/colony colonyname]");
            Chat.Send(player, "/teleport npc {npcid}");
            Chat.Send(player, "/teleportother {player} [banner/here/{x} {y} {z}]");
        }

        /// <summary>
        /// Teleport a player to their closest banner or the spawnpoint, if none is found
        /// </summary>
        public static UnityEngine.Vector3 TeleportToBase(Players.Player player)
        {
            // Starting at int.MaxValue lets any real distance win the first comparison; the strict
            // less-than keeps the first banner found when two are equally close.
            int closestDistance = int.MaxValue;
            BlockEntities.Implementations.BannerTracker.Banner? closestBanner = null;
            for (int i = 0; i < player.ColonyGroups.Count; i++) {
                var colonyGroup = player.ColonyGroups[i];
                for (int j = 0; j < colonyGroup.Colonies.Count; j++) {
                    var colony = colonyGroup.Colonies[j];
                    // Each colony reports its own nearest banner to the player's voxel position,
                    // and the smallest distance across all colonies of all the player's colony
                    // groups wins.
                    var distance = colony.Banners.GetClosestDistance(player.VoxelPosition, out BlockEntities.Implementations.BannerTracker.Banner? banner);
                    if (distance < closestDistance) {
                        closestDistance = distance;
                        closestBanner = banner;
                    }
                }
            }

            UnityEngine.Vector3 position = new UnityEngine.Vector3();
            UnityEngine.Vector3 rotation = new UnityEngine.Vector3();
            // With no banner in any colony, the spawn point's position and rotation are used; with
            // a banner, the player keeps their current facing.
            if (closestBanner is null) {
                var spawnPoint = ServerManager.GetSpawnPoint();
                position = spawnPoint.Position.Vector;
                rotation = spawnPoint.Rotation;
            }
            else {
                position = closestBanner.Position.Vector;
                rotation = player.Rotation.eulerAngles;
            }
            TeleportTo(player, position, rotation);
            // The destination is returned so /teleportother can tell both players where the target
            // went.
            return position;

        }

        /// <summary>
        /// Teleport a specified player to a position.
        /// Keeps their current rotation.
        /// </summary>
        /// <param name="player">Player to teleport</param>
        /// <param name="position">New player position</param>
        public static void TeleportTo(Players.Player player, UnityEngine.Vector3 position)
        {
            // The payload is just the ReceivePosition type and the position, sent to this player
            // only; the builder is disposed by the using block after sending.
            MeshedObjectManager.Detach(player);
            using (var builder = ByteBuilder.Get()) {
                builder.Write(Shared.Networking.ClientMessageType.ReceivePosition);
                builder.Write(position);
                NetworkWrapper.Send(builder, player);
            }
        }

        /// <summary>
        /// Teleport a specified player to a position.
        /// </summary>
        /// <param name="player">Player to teleport</param>
        /// <param name="position">New player position</param>
        /// <param name="rotation">New facing direction</param>
        public static void TeleportTo(Players.Player player, UnityEngine.Vector3 position, UnityEngine.Vector3 rotation)
        {
            MeshedObjectManager.Detach(player);
            using (var builder = ByteBuilder.Get()) {
                // Written in the order type, position, rotation; rotation is in Euler angles, as
                // callers pass Rotation.eulerAngles or a spawn rotation.
                builder.Write(Shared.Networking.ClientMessageType.ReceivePositionRotation);
                builder.Write(position);
                builder.Write(rotation);
                NetworkWrapper.Send(builder, player);
            }
        }

        /// <summary>
        /// Teleport player to the first banner of a colony
        /// </summary>
        /// <param name="player">Player to teleport</param>
        /// <param name="colonyName">Name of the target colony</param>
        public static bool TeleportToColony(Players.Player player, string colonyName)
        {
            // A colony that exists but has no banners also returns false, so the caller sees the
            // same "Could not find colony" message.
            if (ServerManager.ColonyTracker.TryGet(colonyName, out var colony) 
            && colony.Banners.Count > 0) {
                TeleportTo(player, colony.Banners[0].Position.Vector);
                return true;
            }
            return false;
        }
    }
}
