/*
 * Byte tags for network UI blocks; End is zero, and the explicit values match the implicit
 * sequence up to SliderInt at 16.
 */
namespace NetworkUI;

public enum ENetworkBlockType : byte
{
	End,
	LocalStorage,
	HorizontalSplit = 2,
	Label = 3,
	Toggle,
	EmptySpace,
	Line,
	DropDown = 7,
	DropdownNoLabel = 8,
	ToggleNoLabel,
	ItemIcon,
	HorizontalRow,
	ButtonCallback,
	InputField,
	Table,
	BackgroundColor,
	SliderInt
}
