/*
 * Owns the observable recipe list for one crafter kind. GetRecipes returns the live list itself,
 * so callers that mutate it change this crafter's recipes directly.
 */
using System.Collections.Generic;
using ObservableCollections;

namespace Items.Craft
{
    public class Crafter
    {
        public readonly CrafterKind kind;

        private readonly ObservableList<Recipe> _recipes = new();

        public Crafter(CrafterKind kind) { this.kind = kind; }

        public ObservableList<Recipe> GetRecipes() { return _recipes; }

        public void AddRecipe(Recipe recipe) { _recipes.Add(recipe); }

        public void RemoveRecipe(Recipe recipe) { _recipes.Remove(recipe); }
    }
}
