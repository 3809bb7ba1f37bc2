/*
 * Byte server area kinds; Default is zero, and ConstructionArea carries ModDocumentation attribute
 * text.
 */
using static ModLoader;
namespace Shared;

public enum EServerAreaType : byte
{
	Default,
	[ModDocumentation("Indicates it should be rendered as a construction area to the client.", "Also marks it to work with the construction job.")]
	ConstructionArea
}
