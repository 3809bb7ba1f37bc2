/*
 * Chat command given player, raw text and split words, returning bool.
 */
using System.Collections.Generic;

namespace Chatting
{
	public interface IChatCommand
	{
		bool TryDoCommand(Players.Player player, string chat, List<string> splits);
	}
}
