/*
 * Mod callback contract receiving a player, a List of AreaJobTracker.AreaHighlight and a List of
 * ushort types, both mutable.
 */
using System.Collections.Generic;
using Jobs;
using static Players;
namespace ModLoaderInterfaces;

public interface IOnSendAreaHighlights : IModCallbackConsumer
{
	void OnSendAreaHighlights(Player player, List<AreaJobTracker.AreaHighlight> highlights, List<ushort> showWhileHoldingTypes);
}
