/*
 * Handles /time: with no argument it shows the current game day and time, and with add, day or
 * night it shifts game time through TimeCycle.AddTime. Each subcommand has its own permission
 * node, checked before its arguments, so a caller without it gets the warning even for malformed
 * input.
 */
using System;
using Welremex;

namespace Chatting.Commands
{
    [ChatCommandAutoLoader]
    public class Time : IChatCommand
    {
        public bool TryDoCommand(Players.Player player, string chat, System.Collections.Generic.List<string> splits)
        {
            if (splits.Count == 0) {
                return false;
            }
            if (splits[0] != "/time") {
                return false;
            }

            if (splits.Count == 1) {
                var span = TimeCycle.TotalTime.Value;
                // E.g. a total of 3 days, 5 hours, 7 minutes and 9 seconds prints "Day 3,
                // 05:07:09"; the day count isn't offset by one.
                Chat.Send(player, $"Day {span.Days}, {span.Hours:D2}:{span.Minutes:D2}:{span.Seconds:D2}");
                return true;
            }

            switch (splits[1]) {
                case "add":
                    if (!PermissionsManager.CheckAndWarnPermission(player, "time.add")) {
                        return true;
                    }
                    if (splits.Count < 3) {
                        SendHelp(player);
                        return true;
                    }
                    if (float.TryParse(splits[2], out float additionalHours)) {
                        // The shift is limited to ten game days either way, so "/time add 300"
                        // adds 240 hours and the message shows the clamped value; negative values
                        // within the range are passed on unchanged.
                        additionalHours = Welremex.Math.Clamp(additionalHours, -240f, 240f);
                        Chat.Send(player, $"Adding {additionalHours} hours to game time.");
                        TimeCycle.AddTime(TimeCycle.GameTimeSpan.FromGameHours(additionalHours));
                    }
                    else {
                        Chat.Send(player, "Could not parse [" + splits[2] + "] as a number.");
                    }
                    break;
                case "day":
                    if (!PermissionsManager.CheckAndWarnPermission(player, "time.day")) {
                        return true;
                    }
                    // day and night take no further argument; anything extra shows help and skips
                    // nothing.
                    if (splits.Count > 2) {
                        SendHelp(player);
                        return true;
                    }
                    Chat.Send(player, "Skipping to next morning.");
                    // The whole span until the next sunrise is added in one step; night does the
                    // same with the span until sunset.
                    TimeCycle.AddTime(TimeCycle.TimeTillSunRise);
                    break;
                case "night":
                    if (!PermissionsManager.CheckAndWarnPermission(player, "time.night")) {
                        return true;
                    }
                    if (splits.Count > 2) {
                        SendHelp(player);
                        return true;
                    }
                    Chat.Send(player, "Skipping to next night.");
                    TimeCycle.AddTime(TimeCycle.TimeTillSunSet);
                    break;
                default:
                    SendHelp(player);
                    break;
            }

            return true;
        }

        private static void SendHelp(Players.Player player)
        {
            Chat.Send(player, "Possible commands:");
            Chat.Send(player, "[add xxx] Skip time by xxx (float) hours.");
            Chat.Send(player, "[day] Skip to next sunrise");
            Chat.Send(player, "[night] Skip to next sunset");
        }
    }
}
