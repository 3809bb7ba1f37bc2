/*
 * Byte-backed list of UI fonts; AverageSans, value 0, is the only entry.
 */
namespace colonyshared.NetworkUI
{
	public enum FontType : byte
	{
		AverageSans
	}
}
