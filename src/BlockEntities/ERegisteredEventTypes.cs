/*
 * Bit flags for block event kinds, combinable with bitwise OR.
 */
using System;

namespace BlockEntities
{
	[Flags]
	public enum ERegisteredEventTypes : byte
	{
		None = 0,
		OnChanged = 1,
		OnLoadWithData = 2,
		OnUnload = 4,
		OnUpdateAdjacent = 8
	}
}
