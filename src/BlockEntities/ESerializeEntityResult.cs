/*
 * Serialization outcome flags: data written, and chunk loading at startup.
 */
using System;

namespace BlockEntities
{
	[Flags]
	public enum ESerializeEntityResult : byte
	{
		None = 0,
		WroteData = 1,
		LoadChunkOnStartup = 2
	}
}
