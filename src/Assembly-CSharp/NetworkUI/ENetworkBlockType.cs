namespace NetworkUI;

public enum ENetworkBlockType : byte
{
	End,
	LocalStorage,
	Label = 3,
	Toggle,
	EmptySpace,
	Line,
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
