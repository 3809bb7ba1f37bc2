/*
 * Handles /lootall, which adds the same positive amount of every type in ItemTypes.NotableTypes to
 * the caller's active colony stockpile; the "loot.all" node is checked before the argument count,
 * so callers without it get the warning rather than the usage text.
 */
using Welremex;

namespace Chatting.Commands
{
    [ChatCommandAutoLoader]
    public class LootAll : IChatCommand
    {
        public bool TryDoCommand (Players.Player id, string chatItem, System.Collections.Generic.List<string> splits)
        {
            if (splits.Count < 1 || splits [0] != "/lootall") {
                return false;
            }

            if (!PermissionsManager.CheckAndWarnPermission(id, "loot.all")) {
                return true;
            }

            if (splits.Count != 2) {
                Chat.Send(id, "Possible commands:");
                Chat.Send(id, "[/lootall {amount}]");
                return true;
            }

            var amount = 1;
            // Parsing and the positive test are combined, so "/lootall 0" and "/lootall abc" both
            // get the "Could not parse" message.
            if (int.TryParse(splits [1], out amount) && amount > 0) {
                var stockpile = id.ActiveColonyGroup?.Stockpile;
                if (stockpile == null) {
                    Chat.Send(id, "No colony nearby to add items to!");
                    return true;
                }
                foreach (var itemType in ItemTypes.NotableTypes) {
                    stockpile.Add(itemType.ItemIndex, amount);
                }
                Chat.Send(id, $"Added {amount} of all notable items to your stockpile");
            } else {
                Chat.Send(id, "Could not parse [" + splits [1] + "] as amount");
            }

            return true;
        }
    }
}
