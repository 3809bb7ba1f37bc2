/*
 * Mod callback contract receiving the job, the recipe and its result list, which is a mutable
 * List.
 */
using System.Collections.Generic;
using Jobs;
using Recipes;
namespace ModLoaderInterfaces;

public interface IOnNPCCraftedRecipe : IModCallbackConsumer
{
	void OnNPCCraftedRecipe(IJob job, Recipe recipe, List<RecipeResult> results);
}
