/*
 * Handles /sethealth: it checks permission, prints usage when no value is given, and rejects text
 * that is not a number. Otherwise it clamps the value to 0..HealthMax, applies it and confirms it
 * in chat.
 */
using System.Collections.Generic;
using Welremex;

namespace Chatting.Commands {
	[ChatCommandAutoLoader]
	public class Health : IChatCommand {
		public bool TryDoCommand(Players.Player player, string chatItem, List<string> splits) {
			if (splits.Count < 1 || splits[0] != "/sethealth")
				return false;
			// The permission check passes true as its needsAchievementsDisabled flag.
			if (!PermissionsManager.CheckAndWarnPermission(player, (PermissionsManager.Permission)"health.set", true))
				return true;
			if (splits.Count == 1) {
				Chat.Send(player, $"Possible commands:");
				Chat.Send(player, $"[/sethealth xxx] Sets health to xxx");
				return true;
			}

			if (!float.TryParse(splits[1], out var hp)) {
				Chat.Send(player, $"Failed to set health, couldn't parse {splits[1]} as number.");
				return true;
			}

			// Values out of range are clamped rather than rejected: with HealthMax 100, an input
			// of 500 sets 100 and -5 sets 0.
			hp = Math.Clamp(hp, 0, player.HealthMax);

			Players.SetHealth(player, hp, true);
			Chat.Send(player, $"Set health to {hp}.");
			return true;
		}
	}
}
