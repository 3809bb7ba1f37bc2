using Welremex;

namespace Chatting.Commands
{
    /// <summary>
    /// Handles /worldseed with no arguments. An extra word makes it return false. When SeedExact is
    /// set, it is shown instead of Seed.
    /// </summary>
    [ChatCommandAutoLoader]
    public class Seed : IChatCommand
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
        public bool TryDoCommand(Players.Player player, string chatItem, System.Collections.Generic.List<string> splits)
        {
            if (splits.Count == 1 && splits[0] == "/worldseed") {
                if (ServerManager.WorldSettings.SeedExact is null) {
                    Chat.Send(player, $"World Seed: {ServerManager.WorldSettings.Seed}");
                }
                else {
                    Chat.Send(player, $"World Seed: {ServerManager.WorldSettings.SeedExact.Value}");
                }
                return true;
            }
            return false;
        }
    }
}
