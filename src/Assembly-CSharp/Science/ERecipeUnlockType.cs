/*
 * Byte tag that says whether an unlock targets one Recipe or a RecipeGroup.
 */
namespace Science;

public enum ERecipeUnlockType : byte
{
	Recipe,
	RecipeGroup
}
