/*
 * Handles the /loot chat command, which puts a number of one item type into a player's inventory,
 * or into that player's active colony stockpile when the inventory can't take them. Arguments are
 * parsed first, then the permission is checked, then the item and amount are validated, and only
 * then is anything added. Once the command name matches, every path returns true, so a refused
 * /loot still counts as handled.
 */
using Welremex;

namespace Chatting.Commands
{
    [ChatCommandAutoLoader]
    public class Loot : IChatCommand
    {
        public bool TryDoCommand (Players.Player id, string chatItem, System.Collections.Generic.List<string> splits)
        {
            if (splits.Count < 1 || splits [0] != "/loot") {
                return false;
            }

            ItemTypes.ItemType itemType = null;
            var amount = 1;
            var player = id;

            // The argument count picks the form: two parts give an item with amount 1 for the
            // caller, three add an amount, four add a target player, and any other count only
            // prints the usage lines.
            switch (splits.Count) {
                case 2:
                    if (!CommandManager.TryMatchItemType(id, splits [1], true, out itemType)) {
                        return true;
                    }
                    amount = 1; player = id;
                    break;
                case 3:
                    if (!CommandManager.TryMatchItemType(id, splits [1], true, out itemType)) {
                        return true;
                    }
                    if (!int.TryParse(splits [2], out amount)) {
                        Chat.Send(id, "Could not parse [" + splits [2] + "] as a number.");
                        return true;
                    }
                    player = id;
                    break;
                case 4:
                    if (!CommandManager.TryMatchItemType(id, splits [1], true, out itemType)) {
                        return true;
                    }
                    if (!int.TryParse(splits [2], out amount)) {
                        Chat.Send(id, "Could not parse [" + splits [2] + "] as a number.");
                        return true;
                    }
                    if (!CommandManager.TryMatchKnownPlayer(id, splits [3], true, out player)) {
                        return true;
                    }
                    break;
                default:
                    Chat.Send(id, "Possible commands:");
                    Chat.Send(id, "[/loot {type}]");
                    Chat.Send(id, "[/loot {type} {amount}]");
                    Chat.Send(id, "[/loot {type} {amount} {player}]");
                    return true;
            }

            // The permission can only be chosen after parsing, because it depends on the target:
            // "/loot stone 5" needs "loot.self", while "/loot stone 5 Bob" needs "loot.other"
            // unless Bob resolves to the caller.
            if (!PermissionsManager.CheckAndWarnPermission(
                id, player == id ? "loot.self" : "loot.other")) {
                return true;
            }

            if (itemType == null || itemType == BlockTypes.BuiltinBlocks.Types.air) {
                Chat.Send(id, "Can't loot null types or air");
                return true;
            }

            // Zero and negative amounts stop here, so "/loot stone 0" or "/loot stone -3" add
            // nothing.
            if (amount < 1) {
                Chat.Send(id, "Can't loot less than 1");
                return true;
            }

            // Achievements are disabled on the receiving player, not the caller, before the add is
            // tried, so this happens even when neither inventory nor stockpile takes the items.
            player.SetAchievementsDisabled();

            if (player.Inventory.TryAdd(itemType.ItemIndex, amount)) {
                Chat.Send(id, $"Added {amount} times {splits [1]} to {player.Name}'s inventory.");
            } 
            else {
                // The fallback adds the whole amount to the stockpile in one call; the chat
                // message echoes the raw typed name from splits[1], not the matched type.
                var stockpile = player.ActiveColonyGroup?.Stockpile;
                if (stockpile != null) {
                    stockpile.Add(itemType.ItemIndex, amount);
                    Chat.Send(id, $"Added {amount} times {splits [1]} to {player.Name}'s stockpile.");
                }
                else {
                    Chat.Send(id, "Not enough space in inventory to add requested items, no stockpile found");
                }
            }

            return true;
        }
    }
}
