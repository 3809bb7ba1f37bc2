/*
 * Bookcase-search states: none active, search queued, bookcase found, or search failed.
 */
namespace Jobs.Implementations.Researcher
{
	public enum EResearcherTarget : byte
	{
		Default,
		Searching,
		Found,
		NoneFound
	}
}
