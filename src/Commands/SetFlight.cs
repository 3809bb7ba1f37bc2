using Welremex;

namespace Chatting.Commands
{
    [ModLoader.ModManager]
    [ChatCommandAutoLoader]
    public class SetFlight : IChatCommand
    {
        /// <summary>
        /// Try do a command based on the input
        /// </summary>
        /// <param name="player">Player who typed the command</param>
        /// <param name="splits">
        /// The list of splits, whitespace delimited
        /// You may assume >0 size, with entry [0] the command.
        /// </param>
        /// <returns>If the command is valid to the command string</returns>
        public bool TryDoCommand (Players.Player player, string chatItem, System.Collections.Generic.List<string> splits)
        {
            // Reads splits[0] without a count check, relying on the non-empty list the summary
            // promises.
            if (splits [0] != "/setflight") {
                return false;
            }

            if (splits.Count < 2) {
                Chat.Send(player, "Possible commands:");
                Chat.Send(player, "[/setflight {bool}] Enable/disable flight");
                return true;
            }
            if (!bool.TryParse(splits[1], out bool flight)) {
                Chat.Send(player, "Could not parse [" + splits [1] + "] as true or false.");
                return true;
            }

            // Only turning flight on needs the flight permission. Anyone may turn it off.
            if (flight && !PermissionsManager.CheckAndWarnPermission(player, "flight")) {
                return true;
            }

            // Achievements are disabled on either switch, including turning flight off.
            player.SetAchievementsDisabled();
            player.SetFlightMode(flight);
            return true;
        }
    }
}
