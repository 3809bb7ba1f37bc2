/*
 * Declares a static class in the Recipes namespace with no members.
 */
namespace Recipes
{
	public static class RecipeTimeCost
	{
	}
}
