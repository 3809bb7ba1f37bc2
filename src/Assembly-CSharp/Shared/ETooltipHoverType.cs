/*
 * Byte tags for what a tooltip hover refers to, with Item at zero.
 */
namespace Shared;

public enum ETooltipHoverType : byte
{
	Item,
	PlayerRecipe,
	NPCRecipe,
	Science,
	ScienceCondition,
	ScienceConditionItem,
	ScienceUnlock,
	NetworkUiButton
}
