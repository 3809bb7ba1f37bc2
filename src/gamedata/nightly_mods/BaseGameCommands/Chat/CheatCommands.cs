/*
 * Handles two cheat chat commands. "/deus vult", with an optional player name or SteamID, checks
 * the self or other permission, turns off the target's achievements and kills the zombies tracked
 * for that player. "/stopserver", given alone, checks its permission and queues the application to
 * shut down. The auto-loader attribute makes CommandManager create and register this handler.
 */
using System.Collections.Generic;
using Steamworks;

namespace Chatting.Commands
{
	[ChatCommandAutoLoader]
	public class Cheats : IChatCommand
	{
		public bool TryDoCommand(Players.Player id, string chatItem, List<string> splits)
		{
			if (splits.Count >= 2)
				if (splits[0] == "/deus" && splits[1] == "vult")
				{
					ProcessDeus(id, splits);
					return true;
				}

			if (splits.Count == 1)
			{
				if (splits[0] == "/stopserver")
				{
					// Returns true even when permission is denied, so the command counts as
					// handled and is not reported as unknown.
					if (!PermissionsManager.CheckAndWarnPermission(id, (PermissionsManager.Permission)"server.stop", false))
						return true;

					Welremex.Log.WriteWarning("Stopping due to /stopserver");
					Welremex.Application.QueueKill();
					return true;
				}
			}

			return false;
		}

		static void ProcessDeus(Players.Player player, List<string> splits)
		{
			Players.Player subject;

			if (splits.Count == 3)
			{
				if (!CommandManager.TryMatchKnownPlayer(player, splits[2], true, out subject))
					return;
			}
			else
			{
				subject = player;
			}

			if (!PermissionsManager.CheckAndWarnPermission(player, (PermissionsManager.Permission)(player == subject ? "deusvult.self" : "deusvult.other"), true)) return;

			subject.SetAchievementsDisabled();
			Monsters.MonsterTracker.KillAllZombies(subject);

			Chat.Send(player, "Killed all zombies going for [" + subject.Name + "]", EChatSendOptions.LogInterface | EChatSendOptions.LogUnity);
		}
	}
}
