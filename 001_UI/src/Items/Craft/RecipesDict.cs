/*
 * Indexes runtime Recipe objects by recipe ID and crafter. The constructor copies the recipe map
 * with ordinal keys and creates empty buckets for CrafterKind values 0 to 4. It then checks every
 * definition against the map and its bucket, records each recipe's crafter once, and files the
 * recipe under InitialRecipes or UnavailableRecipes according to IsInitial. TryGetRuntimeRecipe
 * and GetAllRuntimeRecipes only return recipes whose ID had a definition, so map entries without
 * one are unreachable.
 */
using System;
using System.Collections.Generic;
using Items.Craft;

namespace Items.Craft
{
public class RecipesDict
{
    private readonly Dictionary<string, Recipe> _runtimeRecipes;

    public Dictionary<CrafterKind, List<Recipe>> InitialRecipes { get; } = new();

    public Dictionary<CrafterKind, Dictionary<string, Recipe>> UnavailableRecipes { get; } = new();
    private readonly Dictionary<string, CrafterKind> _recipeCrafters =
        new(StringComparer.Ordinal);

    public RecipesDict(
        IReadOnlyList<RecipeDefinition> definitions,
        IReadOnlyDictionary<string, Recipe> recipes)
    {
        if (definitions == null) throw new ArgumentNullException(nameof(definitions));
        if (recipes == null) throw new ArgumentNullException(nameof(recipes));
        _runtimeRecipes = new Dictionary<string, Recipe>(recipes, StringComparer.Ordinal);
        // Buckets exist only for the enum values 0 to 4. A definition naming any other crafter
        // fails the ContainsKey check below with ArgumentOutOfRangeException.
        for (int index = 0; index < 5; index++)
        {
            var kind = (CrafterKind)index;
            InitialRecipes.Add(kind, new List<Recipe>());
            UnavailableRecipes.Add(kind, new Dictionary<string, Recipe>(StringComparer.Ordinal));
        }

        foreach (var definition in definitions)
        {
            if (!_runtimeRecipes.TryGetValue(definition.RecipeID, out var recipe) || recipe == null)
                throw new KeyNotFoundException("RecipeDefinition is not found: " + definition.RecipeID);
            if (!InitialRecipes.ContainsKey(definition.Crafter))
                throw new ArgumentOutOfRangeException(
                    nameof(definition.Crafter),
                    definition.Crafter,
                    "RecipeDefinition Crafter must be concrete.");
            // Add throws ArgumentException on a repeated RecipeID, so each ID may be defined only
            // once.
            _recipeCrafters.Add(definition.RecipeID, definition.Crafter);
            // A "None" result is allowed only on an initial recipe; otherwise construction fails.
            if (definition.Result?.Key == "None" && !definition.IsInitial)
                throw new InvalidOperationException(
                    "RecipeDefinition[" + definition.RecipeID + "] None placeholder must be initial.");

            if (definition.IsInitial)
            {
                InitialRecipes[definition.Crafter].Add(recipe);
            }
            else
            {
                UnavailableRecipes[definition.Crafter].Add(definition.RecipeID, recipe);
            }
        }
    }

    public bool TryGetRuntimeRecipe(CrafterKind kind, string recipeID, out Recipe recipe)
    {
        recipe = null;
        if (string.IsNullOrWhiteSpace(recipeID))
            return false;

        // A lookup succeeds only when the ID's recorded crafter equals the requested kind, even if
        // the recipe exists in the map.
        if (!_recipeCrafters.TryGetValue(recipeID, out var recipeCrafter) || recipeCrafter != kind)
            return false;

        return _runtimeRecipes.TryGetValue(recipeID, out recipe) && recipe != null;
    }

    /// <summary>
    /// Undefined means no crafter filter. The same Recipe object stored under two IDs is returned
    /// once, in the order of the map's enumeration.
    /// </summary>
    public List<Recipe> GetAllRuntimeRecipes(CrafterKind targetCrafter = CrafterKind.Undefined)
    {
        var result = new List<Recipe>();
        var seenRecipes = new HashSet<Recipe>();

        foreach (var (recipeID, recipe) in _runtimeRecipes)
        {
            if (recipe == null || !_recipeCrafters.TryGetValue(recipeID, out var recipeCrafter))
                continue;

            if (targetCrafter != CrafterKind.Undefined && recipeCrafter != targetCrafter)
                continue;

            if (!seenRecipes.Add(recipe))
                continue;

            result.Add(recipe);
        }

        return result;
    }
}
}
