/*
 * Flags a block entity returns to keep its chunk loaded.
 */
using System;

namespace BlockEntities
{
	[Flags]
	public enum EKeepChunkLoadedResult : byte
	{
		No = 0,
		Yes = 1,
		YesLong = 2
	}
}
