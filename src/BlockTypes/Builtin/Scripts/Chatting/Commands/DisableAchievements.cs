/*
 * Handles /disableachievements: once the permission passes, it marks the player as having
 * achievements disabled and cheats enabled. The nested callback sends each player their cheat
 * state when they connect, late in the connect sequence.
 */
using System.Collections.Generic;
using static ModLoader;
using Welremex;

namespace Chatting.Commands {
	[ChatCommandAutoLoader]
	public class DisableAchievements : IChatCommand {
		public bool TryDoCommand(Players.Player player, string chatItem, List<string> splits) {
			if (splits[0] != "/disableachievements")
				return false;
			// The permission name is cast from a string, and the check runs without the
			// achievements-disabled requirement.
			if (!PermissionsManager.CheckAndWarnPermission(player, (PermissionsManager.Permission)"achievements.disable", false))
				return true;
			player.SetAchievementsDisabled();
			player.SetCheatsEnabled();
			return true;
		}

		private class Callbacks : ModLoaderInterfaces.IOnPlayerConnectedLate, ModLoaderInterfaces.IModCallbackConsumer {
			[ModCallbackAttribute("welremex.server.sendcheatstate")]
			public void OnPlayerConnectedLate(Players.Player player) {
				player.SendCheatState();
			}
		}
	}
}
