/*
 * Remembers, per NPC, a server time until which it counts as affected; both methods lock the same
 * dictionary, and expired entries are removed only when IsEffected looks them up.
 */
using System.Collections.Generic;
using ModLoaderInterfaces;
using NPC;

public class EffectsTracker : IModCallbackConsumer
{
	private readonly Dictionary<NPCID, ServerTimeStamp> effectedUntil = new Dictionary<NPCID, ServerTimeStamp>();

	public void SetEffected(NPCID id, ServerTimeSpan duration)
	{
		lock (effectedUntil)
		{
			// The end time from the latest call replaces any earlier one, even one that ended
			// later.
			effectedUntil[id] = duration.ToTimeStamp();
		}
	}

	public bool IsEffected(NPCID id)
	{
		lock (effectedUntil)
		{
			if (!effectedUntil.TryGetValue(id, out ServerTimeStamp until))
			{
				return false;
			}
			if (until.IsPassed)
			{
				effectedUntil.Remove(id);
				return false;
			}
			return true;
		}
	}
}
