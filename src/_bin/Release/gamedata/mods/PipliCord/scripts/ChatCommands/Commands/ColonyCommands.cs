/*
 * Handles the "/colony" chat command and its subcommands for adding or removing colony owners,
 * listing the colonies near a player and changing a colony's leader. TryDoCommand splits on the
 * second token, taking the caller's active colony unless a fourth token names another one, and
 * then hands ownership changes to the static AddOwner and RemoveOwner helpers. Setleader reuses
 * AddOwner to make the new leader an owner first. Printhere walks the banner positions around the
 * player with PrintUniqueColonies as a callback, sharing one list and a counter through a tuple
 * passed by reference.
 */
using static BlockEntities.Implementations.BannerTracker;
using System;
using System.Collections.Generic;
using System.Linq;
using Chatting;
using Chatting.Commands;
using Welremex;
using Shared;

namespace Chatting.Commands
{
	[ChatCommandAutoLoader]
	public class ColonyCommands : IChatCommand
	{
		/// <summary>
		/// Instance field reused by every printhere call to record which colonies were already
		/// printed, so each colony is listed once even when it has several banners in range.
		/// </summary>
		private List<Colony> seenColonies = new List<Colony>();
		public bool TryDoCommand(Players.Player id, string chatItem, List<string> splits)
		{
			// Returning false leaves the message unhandled: it is not this command, or it has no
			// subcommand token.
			if (splits.Count <= 1 || splits[0] != "/colony") return false;

			// This is the default target and may be null; the TryMatchColony calls below overwrite
			// it when a fourth token names a colony.
			Colony colony = id.ActiveColony;

			switch (splits[1])
			{
				case "addowner":
					// /colony addowner <player> [colony]
					if (splits.Count == 3)
					{
						AddOwner(id, colony, splits[2]);
					}
					else if (splits.Count == 4 && CommandManager.TryMatchColony(id, splits[3], true, out colony))
					{
						AddOwner(id, colony, splits[2]);
					}
					break;

				case "removeowner":
					// /colony removeowner <player> [colony]
					if (splits.Count == 3)
					{
						RemoveOwner(id, colony, splits[2]);
					}
					else if (splits.Count == 4 && CommandManager.TryMatchColony(id, splits[3], true, out colony))
					{
						RemoveOwner(id, colony, splits[2]);
					}
					break;

				case "printhere":
					// /colony printhere
					int safeRadius = ServerManager.ServerSettings.Banner.SafeRadiusMaximum;
					Vector3Int minPosition = id.VoxelPosition - safeRadius;
					Vector3Int maxPosition = id.VoxelPosition + safeRadius;

					// Clearing is needed because the list keeps the colonies from the previous
					// printhere call.
					seenColonies.Clear();
					// The tuple carries the list, the caller to reply to and a counter starting at
					// zero.
					var data = (seenColonies, id, 0);
					// The tuple is passed by ref so the callback's counter increments are still
					// visible when the walk returns.
					ServerManager.BlockEntityTracker.BannerTracker.Positions.Foreach(minPosition, maxPosition, PrintUniqueColonies, ref data);

					if (data.Item3 == 0) Chat.Send(id, "No colonies found");

					break;

				case "setleader":
					// /colony setleader <playerName> [colonyName]
					if (splits.Count < 3)
					{
						break;
					}
					// A fourth token replaces the active colony. If it does not match, the command
					// ends as handled without changing anything.
					if (splits.Count == 4)
					{
						// Get colony
						if (!CommandManager.TryMatchColony(id, splits[3], true, out Colony otherColony))
						{
							return true;
						}
						colony = otherColony;
					}

					if (colony == null)
					{
						Chat.Send(id, "No selected colony to change ownership with");
						return true;
					}

					// Get player
					if (!CommandManager.TryMatchKnownPlayer(id, splits[2], true, out Players.Player otherPlayer))
					{
						return true;
					}

					ref var owners = ref colony.ColonyGroup.Owners;
					// A leader change only happens with three or four tokens, so longer commands
					// reach the break without changing anything.
					if (splits.Count == 3 || splits.Count == 4)
					{
						// Make sure they're an owner
						if (!owners.ContainsByReference(otherPlayer))
						{
							// If they're not, try to make them an owner
							if (!AddOwner(id, colony, splits[2]))
							{
								return true;
							}
						}

						// The first entry in Owners is treated as the leader.
						if (owners[0] == otherPlayer)
						{
							// If they're already leader, nothing to do
							return true;
						}

						// Check permissions, either the current leader is making the request or they have the override permission
						bool isCurrentLeader = owners[0] == id;
						if (isCurrentLeader ||
							PermissionsManager.CheckAndWarnPermission(id, (PermissionsManager.Permission)"colony.setleader.override"))
						{
							colony.ColonyGroup.SetLeader(otherPlayer);
						}
					}
					
					break;

				default:
					Chat.Send(id, "Unexpected colony command. Supported commands:");
					Chat.Send(id, "[/colony addowner {player} [colony]");
					Chat.Send(id, "[/colony removeowner {player} [colony]");
					Chat.Send(id, "[/colony printhere");
					return false;
			}
			return true;
		}

		/// <summary>
		/// Banner is nullable, so a position without a banner contributes nothing. The list lookup
		/// is linear in the number of colonies already seen.
		/// </summary>
		private static void PrintUniqueColonies(Vector3Int position,
			BlockEntities.Implementations.BannerTracker.Banner? banner,
			ref (List<Colony>, Players.Player, int) data)
		{
			Colony? colony = banner?.Colony;
			if (colony != null && !data.Item1.Contains(colony))
			{
				data.Item1.Add(colony);
				Chat.Send(data.Item2, $"Colony [{colony.Name}] ID #{colony.ColonyID}");
				data.Item3 += 1;
			}
		}

		/// <summary>
		/// Returns true when the subject is, or already was, an owner. Returns false for a null
		/// colony, a caller who is not an owner and lacks the "colony.addowner.other" permission,
		/// or an unmatched player name.
		/// </summary>
		public static bool AddOwner(Players.Player caller, Colony colony, string subjectString)
		{
			if (colony == null)
			{
				Chat.Send(caller, "No selected colony to change ownership with");
				return false;
			}

			ref var owners = ref colony.ColonyGroup.Owners;
			if (!owners.ContainsByReference(caller) &&
				!PermissionsManager.CheckAndWarnPermission(caller, (PermissionsManager.Permission)"colony.addowner.other"))
			{
				return false;
			}

			if (!CommandManager.TryMatchKnownPlayer(caller, subjectString, true, out Players.Player subject))
			{
				return false;
			}
			if (owners.ContainsByReference(subject))
			{
				return true;
			}

			colony.ColonyGroup.AddOwner(subject);
			if (subject.IsConnectionReady) Chat.Send(subject, "You've been added as an owner of colony " + colony.Name);
			// The caller is only told separately when they added someone else.
			if (subject != caller) Chat.Send(caller, "Added player " + subject.Name + " as an owner to colony " + colony.Name);
			return true;
		}

		public static void RemoveOwner(Players.Player caller, Colony colony, string subjectString)
		{
			if (colony == null)
			{
				Chat.Send(caller, "No selected colony to change ownership with");
				return;
			}

			ref var owners = ref colony.ColonyGroup.Owners;
			if (!owners.ContainsByReference(caller) &&
				!PermissionsManager.CheckAndWarnPermission(caller, (PermissionsManager.Permission)"colony.removeowner.other"))
			{
				return;
			}

			if (!CommandManager.TryMatchKnownPlayer(caller, subjectString, true, out Players.Player subject))
			{
				return;
			}
			// This runs before the ownership test, so a colony with one owner rejects every
			// removal and is never left without an owner by this method.
			if (owners.Count <= 1)
			{
				Chat.Send(caller, "Can't remove owner from colony with only 1 owner");
				return;
			}

			if (owners.ContainsByReference(subject))
			{
				colony.ColonyGroup.RemoveOwner(subject);
				if (subject.IsConnectionReady) Chat.Send(subject, "You've been removed as an owner of colony " + colony.Name);
				Chat.Send(caller, "Removed player " + subject.Name + " as owner of colony " + colony.Name);
			}
			else
			{
				Chat.Send(caller, "Player " + subject.Name + " does not own colony " + colony.Name);
			}
		}
	}
}
