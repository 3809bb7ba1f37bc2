/*
 * Kinds of area selection, stored as ushort values starting at 0.
 */
namespace Shared
{
	public enum SelectionType : ushort
	{
		MakeArea,
		MakeAreaWithSubArgument,
		AreaDeletion
	}
}
