/*
 * Byte-sized state of a target lookup: Default, Searching or Found.
 */
namespace Jobs.Implementations.Wisteria
{
	public enum ETarget : byte
	{
		Default,
		Searching,
		Found
	}
}
