namespace Science
{
    /// <summary>
    /// A science key which leads to the unlocking of a recipe.
    /// </summary>
    public struct RecipeUnlock
    {
        /// <summary>
        /// Holds a recipe key for Recipe, or an NPC type key name for RecipeGroup.
        /// </summary>
        public string Identifier { get; }
        public ERecipeUnlockType UnlockType { get; }

        public RecipeUnlock(string identifier, ERecipeUnlockType unlockType) => (Identifier, UnlockType) = (identifier, unlockType);
    }
}
