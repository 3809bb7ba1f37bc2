using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static ChunkQueue;
using Jobs.Implementations;
using Monsters;
using NetworkUI;
using NPC;
using Welremex;
using Welremex.Collections;
using Recipes;
using Science;
using Shared;
using Shared.Networking;
using Steamworks;

namespace Chatting
{
	public static class Chat
	{
		public static bool LogIncomingMessages { get; set; }
		public static bool LogIncomingCommands { get; set; }

		static Chat()
		{
			LogIncomingMessages = true;
			LogIncomingCommands = true;
		}

		public static void Receive(Players.Player player, ByteReader data)
		{
			Receive(player, data.ReadString());
		}

		/// <summary>
		/// Blank or whitespace-only text is dropped; anything else takes the same path as a message
		/// from the server player.
		/// </summary>
		public static void ReceiveServer(string message)
		{
			if (!string.IsNullOrWhiteSpace(message))
				Receive(Players.GetPlayer(Players.GetServerID()), message);
		}

		/// <summary>
		/// Commands are tried before the "/" check, so a registered command without a leading slash
		/// is still handled. Slash text that no command claims goes back only to the sender and is
		/// never broadcast.
		/// </summary>
		public static void Receive(Players.Player player, string text)
		{
			if (CommandManager.TryDoCommand(player, text))
			{
				if (LogIncomingCommands)
					Welremex.Log.Write("[" + player.Name + "]: " + text);
				return;
			}

			if (text.StartsWith("/"))
			{
				Send(player, "Unknown command: " + text, EChatSendOptions.LogInterface | EChatSendOptions.LogUnity);
				return;
			}

			// The length cap is applied only to plain chat, after command handling, so commands
			// always see the full text.
			if (text.Length > 2048) //completely arbitrary
				text = text.Substring(0, 2048);

			string filteredText = "[" + player.Name + "]: " + text;

			if (LogIncomingMessages)
				Welremex.Log.Write(filteredText);

			// None keeps SendToConnected from logging again, because the line was already logged
			// above when LogIncomingMessages is on.
			SendToConnected(filteredText, EChatSendOptions.None);
		}

		public static void Send(Players.Player player, string text, EChatSendOptions options = EChatSendOptions.Default)
		{
			// A null or not-yet-ready player gets nothing, and nothing is logged either.
			if (player == null || !player.IsConnectionReady)
				return;

			// Any Default bit turns logging on. When all Default bits are set the line goes to
			// Welremex.Log, otherwise only to the sinks whose bits are set.
			if ((options & EChatSendOptions.Default) != 0)
			{
				string logMessage = string.Format("[To {0}][{1}]", player, text);
				if ((options & EChatSendOptions.Default) == EChatSendOptions.Default)
				{
					Welremex.Log.Write(logMessage);
				}
				else
				{
					if ((options & EChatSendOptions.LogInterface) != 0)
						ServerLog.LogAsyncMessage(new Welremex.LogMessage(logMessage, UnityEngine.LogType.Log));
					if ((options & EChatSendOptions.LogUnity) != 0)
						UnityEngine.Debug.Log(logMessage);
				}
			}

			using (ByteBuilder message = ByteBuilder.Get())
			{
				message.Write(ClientMessageType.Chat);
				message.Write(text);
				NetworkWrapper.Send(message, player);
			}
		}

		/// <summary>
		/// Every player is logged separately, so default options give one log line per recipient.
		/// </summary>
		public static void Send(StructList<Players.Player> players, string text, EChatSendOptions options = EChatSendOptions.Default)
		{
			for (int i = 0; i < players.Count; i++)
				Send(players[i], text, options);
		}

		public static void Send(System.Collections.Generic.IList<Players.Player> players, string text, EChatSendOptions options = EChatSendOptions.Default)
		{
			for (int i = 0; i < players.Count; i++)
				Send(players[i], text, options);
		}

		/// <summary>
		/// Logging happens once, without a recipient prefix, even if no player is connected.
		/// </summary>
		public static void SendToConnected(string text, EChatSendOptions options = EChatSendOptions.Default)
		{
			if ((options & EChatSendOptions.Default) == EChatSendOptions.Default)
			{
				Welremex.Log.Write(text);
			}
			else
			{
				if ((options & EChatSendOptions.LogInterface) != 0)
					ServerLog.LogAsyncMessage(new Welremex.LogMessage(text, UnityEngine.LogType.Log));
				if ((options & EChatSendOptions.LogUnity) != 0)
					UnityEngine.Debug.Log(text);
			}

			using (ByteBuilder message = ByteBuilder.Get())
			{
				message.Write(ClientMessageType.Chat);
				message.Write(text);
				Players.SendToAll(message);
			}
		}


		public static void SendToConnectedBut(Players.Player exception, string text, EChatSendOptions options = EChatSendOptions.Default)
		{
			if ((options & EChatSendOptions.Default) == EChatSendOptions.Default)
			{
				Welremex.Log.Write(text);
			}
			else
			{
				if ((options & EChatSendOptions.LogInterface) != 0)
					ServerLog.LogAsyncMessage(new Welremex.LogMessage(text, UnityEngine.LogType.Log));
				if ((options & EChatSendOptions.LogUnity) != 0)
					UnityEngine.Debug.Log(text);
			}

			using (ByteBuilder message = ByteBuilder.Get())
			{
				message.Write(ClientMessageType.Chat);
				message.Write(text);
				Players.SendToAllBut(message, exception);
			}
		}
	}

	[ModLoader.ModManager]
	public static class CommandManager
	{
		public static readonly List<IChatCommand> RegisteredCommands = new List<IChatCommand>();

		// add a command specification, for global and command completion
		public static void RegisterCommand(IChatCommand command)
		{
			RegisteredCommands.Add(command);
		}

		/// <summary>
		/// Matches the user name to an existing known player
		/// </summary>
		/// <param name="sendResponse">If true, automatically mentions the matched status to the caller</param>
		/// <returns>Whether a match was successful</returns>
		public static bool TryMatchKnownPlayer(Players.Player caller, string str, bool sendResponse, out Players.Player subject)
		{
			// A number that is a valid SteamID but belongs to no known player falls through to
			// name matching.
			if (ulong.TryParse(str, out ulong id))
			{
				if (new CSteamID(id).IsValid())
				{
					if (Players.TryGetPlayer(new CSteamID(id), out subject))
					{
						if (sendResponse)
							Chat.Send(caller, "Matched as steamID to player " + subject.Name, EChatSendOptions.LogInterface | EChatSendOptions.LogUnity);
						return true;
					}
				}
			}

			if (Players.TryMatchName(str, out subject))
			{
				if (sendResponse)
					Chat.Send(caller, "Matched as name to player " + subject.Name, EChatSendOptions.LogInterface | EChatSendOptions.LogUnity);
				return true;
			}

			if (sendResponse)
				Chat.Send(caller, "Could not parse " + str + " as a player or SteamID64", EChatSendOptions.LogInterface | EChatSendOptions.LogUnity);

			return false;
		}

		/// <summary>
		/// Matches an ID, connected player name or steamid64 into an valid steamID, returns false if not a valid steamID
		/// </summary>
		/// <param name="sendResponse">If true, automatically mentions the matched status to the caller</param>
		public static bool TryMatchPossibleSteamPlayer(Players.Player caller, string str, bool sendResponse, out ulong ID)
		{
			// A valid SteamID64 returns true whether or not a player with that ID is known.
			if (ulong.TryParse(str, out ID))
			{
				if (new CSteamID(ID).IsValid())
				{
					if (Players.TryGetPlayer(new CSteamID(ID), out Players.Player player))
					{
						if (sendResponse)
							if (player == null)
								Chat.Send(caller, $"Matched to steamID {ID}", EChatSendOptions.LogInterface | EChatSendOptions.LogUnity);
							else
								Chat.Send(caller, $"Matched to steamID {ID} with player {player.Name}", EChatSendOptions.LogInterface | EChatSendOptions.LogUnity);
					}
					else
					{
						Chat.Send(caller, $"Matched as steamID {ID} but did not find a player", EChatSendOptions.LogInterface | EChatSendOptions.LogUnity);
					}

					return true;
				}
			}

			if (Players.TryMatchName(str, out Players.Player subject))
			{
				// A name match without a SteamID ends the search with false; no other player is
				// tried.
				if (!subject.ID.HasSteamID)
				{
					if (sendResponse)
						Chat.Send(caller, "Matched name to player [" + subject.Name + "], but is not connected through steam", EChatSendOptions.LogInterface | EChatSendOptions.LogUnity);
					return false;
				}

				ID = subject.ID.SteamID.m_SteamID;
				if (sendResponse)
					Chat.Send(caller, "Matched to player " + subject.Name, EChatSendOptions.LogInterface | EChatSendOptions.LogUnity);
				return true;
			}

			if (sendResponse)
				Chat.Send(caller, "Could not parse " + str + " as a player or SteamID64", EChatSendOptions.LogInterface | EChatSendOptions.LogUnity);

			return false;
		}

		/// <summary>
		/// Matches an colony either by ID or name
		/// </summary>
		/// <param name="colony">Output variable for the matched colony.</param>
		/// <param name="sendResponse">If true, automatically mentions the matched status to the caller</param>
		/// <returns>Whether it found the colony with the name or ID</returns>
		public static bool TryMatchColony(Players.Player caller, string str, bool sendResponse, out Colony colony)
		{
			// A numeric string is only tried as a colony ID, never as a name.
			if (int.TryParse(str, out int id))
			{
				colony = ServerManager.ColonyTracker.Get(new ColonyID(id));
				if (colony != null)
				{
					if (sendResponse)
						Chat.Send(caller, "Matched as ID to colony " + colony.DebugName, EChatSendOptions.LogInterface | EChatSendOptions.LogUnity);
					return true;
				}
			}
			else
			{
				Hashmap<ColonyID, Colony>.ValueEnumerator enumerator = ServerManager.ColonyTracker.ColoniesByID.GetValueEnumerator();
				while (enumerator.MoveNext())
					if (System.String.Equals(enumerator.Current.Name, str, System.StringComparison.OrdinalIgnoreCase))
					{
						colony = enumerator.Current;
						if (sendResponse)
							Chat.Send(caller, "Matched as ID to colony " + colony.DebugName, EChatSendOptions.LogInterface | EChatSendOptions.LogUnity);
						return true;
					}
			}

			Chat.Send(caller, "Could not match " + str + " as colony ID", EChatSendOptions.LogInterface | EChatSendOptions.LogUnity);
			colony = null;
			return false;
		}

		/// <summary>
		/// Trys to match a string to an item type via item type ID(ushort) or item name(string)
		/// </summary>
		/// <param name="sendResponse">Automatically sends an message to the caller about the matching progress</param>
		/// <param name="type">The matched item, or null if nothing matched</param>
		public static bool TryMatchItemType(Players.Player caller, string str, bool sendResponse, out ItemTypes.ItemType type)
		{
			// Text that parses as a ushort is tried as a type index first, and only then as a
			// name.
			if (ushort.TryParse(str, out ushort id))
				if (ItemTypes.TryGetType(id, out type))
				{
					if (sendResponse)
						Chat.Send(caller, "Matched as index to itemtype " + type.Name, EChatSendOptions.LogInterface | EChatSendOptions.LogUnity);
					return true;
				}
			if (ItemTypes.IndexLookup.TryGetIndex(str, out id))
				if (ItemTypes.TryGetType(id, out type))
				{
					if (sendResponse)
						Chat.Send(caller, "Matched as name to itemtype " + type.Name, EChatSendOptions.LogInterface | EChatSendOptions.LogUnity);
					return true;
				}

			Chat.Send(caller, "Could not match " + str + " as item type index/name", EChatSendOptions.LogInterface | EChatSendOptions.LogUnity);
			type = null;
			return false;
		}

		/// <summary>
		/// Whitespace splits tokens outside quotes. A quote opens a token only at its start, and
		/// only the same quote char closes it. Example: /give "stone block" 5 gives ["/give",
		/// "stone block", "5"], and it's stays one token.
		/// </summary>
		public static void SplitCommand(string chatItem, List<string> output)
		{
			// clear output so we only return with items in it.
			output.Clear();

			// start of token.
			int lastIndex = 0;

			// loop to look at each character
			int index = 0;

			// quote char that closes the current quoted token, '\0' when outside of quotes
			char lastTokenEndChar = '\0';

			while (index < chatItem.Length)
			{
				char currentChar = chatItem[index];

				switch (currentChar)
				{
					case '\t':
					case '\n':
					case '\r':
					case ' ':
					case '\f':
					{
						// dont trigger this thing is we're in a quoted token
						if (lastTokenEndChar != '\0')
							break;

						// we know the length, and we dont care about the space
						if (index - lastIndex > 0)
							output.Add(CleanupString(chatItem.Substring(lastIndex, (index - lastIndex))));

						// next token to prime start to after this whitespace
						index++;
						lastIndex = (index);
						continue;
					}
					case '\"':
					case '\'':
					{
						// we know the length, and we dont care about the quotes.
						if (lastTokenEndChar == chatItem[index])
						{
							// An empty pair of quotes adds no token.
							if (index - lastIndex > 0)
								output.Add(CleanupString(chatItem.Substring(lastIndex, (index - lastIndex))));

							lastTokenEndChar = '\0';

							// next token to prime start to after this quote
							index++;
							lastIndex = (index);
							continue;
						}
						// dont trigger if we're in a quoted token
						else if (lastTokenEndChar == '\0' && index == lastIndex)
						{
							lastTokenEndChar = chatItem[index];
							index++;
							lastIndex = (index);

							// do not add to output yet, as we need to know where the token ends
							continue;
						}

						break;
					}
				}

				index++;
			}

			// add last token.
			if (index - lastIndex > 0)
				output.Add(CleanupString(chatItem.Substring(lastIndex, (index - lastIndex))));
		}

		/// <summary>
		/// Control whitespace can only reach a token from inside quotes. It is removed here and
		/// spaces are kept. The scan avoids the Replace calls when none is present.
		/// </summary>
		private static string CleanupString(string token)
		{
			bool toClean = false;
			for (int i = 0; i < token.Length; i++)
				if (token[i] == '\t' || token[i] == '\n' || token[i] == '\r' || token[i] == '\f')
				{
					toClean = true;
					break;
				}

			if (toClean)
			{
				token = token.Replace("\t", string.Empty);
				token = token.Replace("\n", string.Empty);
				token = token.Replace("\r", string.Empty);
				token = token.Replace("\f", string.Empty);
			}
			return token;
		}

		/// <summary>
		/// One shared list is refilled on every call, so a command that wants to keep the splits
		/// must copy them.
		/// </summary>
		private static readonly List<string> commandSplits = new List<string>();

		public static bool TryDoCommand(Players.Player player, string text)
		{
			if (player == null) return false;

			// let the elements check what they can handle and how to handle it.
			SplitCommand(text, commandSplits);

			// Empty or whitespace-only text never reaches any command.
			if (commandSplits.Count == 0) return false;

			for (int i = 0; i < RegisteredCommands.Count; i++)
				try
				{
					if (RegisteredCommands[i].TryDoCommand(player, text, commandSplits))
						return true;
				}
				catch (System.Exception exception)
				{
					Welremex.Log.WriteException(string.Format("Exception in trydocommand type: {0}", RegisteredCommands[i].GetType()), exception);
				}

			return false;
		}


		/// <summary>
		/// This runs after item types are defined. It takes every non-abstract IChatCommand type
		/// that carries the attribute itself. Each needs a parameterless constructor for Activator.
		/// </summary>
		[ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "find_auto_chatcommands")]
		public static void Initialize()
		{
			foreach (System.Type t in
				ModLoader.LoadedMods.Where(mod => mod.HasAssembly).SelectMany(mod => mod.LoadedAssemblyTypes)
					.Where(type => type != null && !type.IsAbstract && typeof(IChatCommand).IsAssignableFrom(type) && type.GetCustomAttribute<ChatCommandAutoLoader>(false) != null))
			{
				RegisterCommand(System.Activator.CreateInstance(t) as IChatCommand);
			}
		}
	}

	/// <summary>
	/// Inherited is false, so a subclass must carry the attribute itself to be loaded.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class ChatCommandAutoLoader : System.Attribute
	{
		public ChatCommandAutoLoader()
		{
		}
	}
}
