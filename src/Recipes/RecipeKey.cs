using System;
using System.Collections.Generic;

namespace Recipes
{
    // Secretly a uint
    public struct RecipeKey : IComparable<RecipeKey>, IEquatable<RecipeKey>
    {
        /// <summary> 0 is a sentinel invalid key, repusenting an invalid recipe </summary>
        public uint Index { get; private set; }
        /// <summary> Does this key refer to a valid recipe? </summary>
        public bool IsValid { get => Index != 0u; }
        /// <summary> The recipe this key refers to. Can be null in case of an invalid key. </summary>
        public Recipe Recipe { get => ServerManager.RecipeStorage.Recipes.GetValueOrDefault(this); }

        public RecipeKey(uint index)
        {
            Index = index;
        }
        /// <summary> Finds the key of a recipe with the given name, fallbacks to an invalid key. </summary>
        public RecipeKey(string key)
        {
            // An unknown name yields Index 0, so the result reports IsValid as false rather than
            // throwing.
            Index = ServerManager.RecipeStorage.RecipeKeys.GetValueOrDefault(key, new RecipeKey(0)).Index;
        }


        public int CompareTo(RecipeKey other)
        {
            // Ordering is by Index alone, so the invalid key 0 sorts before every valid key.
            return Index.CompareTo(other.Index);
        }

        public bool Equals(RecipeKey other)
        {
            return this.Index == other.Index;
        }

        public override bool Equals(object obj)
        {
            return Equals((RecipeKey)obj);
        }

        /// <summary>
        /// Hashing Index alone keeps this consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return Index.GetHashCode();
        }

        /// <summary> Finds the key of the recipe with the given name. </summary>
        public static bool TryGetKey(string name, out RecipeKey key) {
            return ServerManager.RecipeStorage.RecipeKeys.TryGetValue(name, out key);
        }

        /// <summary> Finds the recipe of the recipe with the given name. </summary>
        public static bool TryGetRecipe(string name, out Recipe recipe) {
            recipe = null;
            // Both lookups must succeed and the stored recipe must be non-null; if the name has no
            // key, recipe stays null and the call returns false.
            return TryGetKey(name, out RecipeKey key)
                && ServerManager.RecipeStorage.Recipes.TryGetValue(key, out recipe)
                && recipe != null;
        }
    }
}
