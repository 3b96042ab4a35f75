/*
 * Holds the recipe list for one crafter kind, seeded from the initial recipes for that kind, and
 * keeps recipe IDs unique within it. Adds and replacements check IDs against the crafter's live
 * list. Each recipe actually added or inserted is passed to EncyclopediaDiscoveryService.Recipe,
 * while removals go straight to the crafter.
 */
using Items.ValueCountSettings;
using ObservableCollections;
using R3;
using UnityEngine;
using Utility.SaveData;

namespace Items.Craft
{
    public class CraftRecipeManager
    {
        private readonly Crafter _crafter;

    public CraftRecipeManager(CrafterKind kind, RecipesDict recipesDict)
        {
            _crafter = new Crafter(kind);
            // The batch scope covers every initial AddRecipe call and is disposed when the
            // constructor returns.
            using var batch = EncyclopediaDiscoveryService.BeginBatch();
            foreach (var recipe in recipesDict.InitialRecipes[kind])
            {
                AddRecipe(recipe);
            }
        }

        public ObservableList<Recipe> GetRecipes()
        {
            return _crafter.GetRecipes();
        }

        /// <summary>
        /// Ignores the result of TryAddRecipe, so null or duplicate-ID recipes are dropped
        /// silently.
        /// </summary>
        public void AddRecipe(Recipe recipe)
        {
            TryAddRecipe(recipe);
        }

        public bool TryAddRecipe(Recipe recipe)
        {
            if (recipe == null || ContainsRecipe(recipe.RecipeID))
            {
                return false;
            }
            _crafter.AddRecipe(recipe);
            EncyclopediaDiscoveryService.Recipe(recipe);
            return true;
        }

        public void RemoveRecipe(Recipe recipe)
        {
            _crafter.RemoveRecipe(recipe);
        }

        /// <summary>
        /// Replaces the first entry with the given ID, at the same index. The old entry is removed
        /// before the ID check, so replacing a recipe with one of the same ID succeeds. If another
        /// entry already has the new ID, the old one is removed without an insertion and true is
        /// still returned. False means nothing matched.
        /// </summary>
        public bool TryReplaceRecipe(string replaceRecipeID, Recipe recipe)
        {
            if (string.IsNullOrWhiteSpace(replaceRecipeID) || recipe == null)
            {
                return false;
            }

            var recipes = _crafter.GetRecipes();
            for (var i = 0; i < recipes.Count; i++)
            {
                if (recipes[i]?.RecipeID != replaceRecipeID)
                {
                    continue;
                }

                recipes.RemoveAt(i);
                if (!ContainsRecipe(recipe.RecipeID))
                {
                    recipes.Insert(i, recipe);
                    EncyclopediaDiscoveryService.Recipe(recipe);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Linear scan of the live list; null entries are skipped by the null-conditional rather
        /// than throwing.
        /// </summary>
        private bool ContainsRecipe(string recipeID)
        {
            foreach (var recipe in _crafter.GetRecipes())
            {
                if (recipe?.RecipeID == recipeID)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
