using Welremex;

namespace Chatting.Commands
{
    /// <summary>
    /// Handles /setspawn. Moves the world spawn to where the caller stands and faces.
    /// </summary>
    [ChatCommandAutoLoader]
    public class SetSpawn : IChatCommand
    {
        /// <summary>
        /// Try do a command based on the input
        /// </summary>
        /// <param name="player">Player who typed the command</param>
        /// <param name="splits">
        /// The list of splits, whitespace delimited
        /// You may assume >0 size, with entry[0] the command.
        /// </param>
        /// <returns>If the command is valid to the command string</returns>
        public bool TryDoCommand(Players.Player player, string chatItem, System.Collections.Generic.List<string> splits)
        {
            if (splits.Count < 1 || splits[0] != "/setspawn") {
                return false;
            }

            // Without spawn.set nothing changes, yet true is returned so no other command takes
            // the line.
            if (PermissionsManager.CheckAndWarnPermission(player, "spawn.set")) {
                ServerManager.WorldSettings.SpawnPosition = player.VoxelPosition;
                ServerManager.WorldSettings.SpawnRotation = new Vector3Int(player.Rotation.eulerAngles);
                Chat.Send(player, $"Set spawn to {player.VoxelPosition}");
            }
            return true;
        }
    }
}
