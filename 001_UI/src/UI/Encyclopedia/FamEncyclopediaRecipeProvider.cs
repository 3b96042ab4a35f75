/*
 * Builds the recipe list shown for a fam in the encyclopedia by mapping its FamType to a
 * CrafterKind. TryCreate uses one of two sources. The runtime source is the live recipe set from
 * RecipeManagers.instance. The other source is the initial recipes from RecipeDatabase, with the
 * active patrons' perk modifiers applied. Both paths drop recipes without a usable result and wrap
 * the rest in RecipeDisplayPresentation. TryGetRuntimeRecipes returns the live observable list
 * itself instead of presentations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;
using Fams;
using Fams.EditIfFamAdd;
using ObservableCollections;
using Items;
using Items.Craft;
using Pact;
using UnityEngine;
using Unlocks.Perks;

namespace UI.Encyclopedia
{
    public sealed class FamEncyclopediaRecipeProvider
    {
        public bool TryCreate(
            FamType famType,
            bool useRuntimeRecipes,
            IEnumerable<Patron> activePatrons,
            out IReadOnlyList<RecipeDisplayPresentation> presentations)
        {
            // Presentations start empty, so callers always get a non-null list. A fam with no
            // crafter kind still counts as success and gets that empty list.
            presentations = Array.Empty<RecipeDisplayPresentation>();
            if (!TryGetCrafterKind(famType, out CrafterKind crafterKind))
            {
                return true;
            }

            try
            {
                presentations = useRuntimeRecipes
                    ? CreateRuntimePresentations(crafterKind)
                    : CreateInitialPresentations(crafterKind, activePatrons);
                return true;
            }
            catch (InvalidOperationException exception)
            {
                Debug.LogException(exception);
                return false;
            }
        }

        public bool TryGetRuntimeRecipes(
            FamType famType,
            out ObservableList<Recipe> recipes)
        {
            recipes = null;
            if (!TryGetCrafterKind(famType, out CrafterKind crafterKind))
            {
                return false;
            }

            RecipeManagers recipeManagers = RecipeManagers.instance;
            if (recipeManagers == null)
            {
                return false;
            }

            recipes = recipeManagers.GetAllAvailableRecipes(crafterKind);
            // Returns false when the manager gives back null, even though the fam maps to a
            // crafter.
            return recipes != null;
        }

        public static bool TryGetCrafterKind(FamType famType, out CrafterKind crafterKind)
        {
            // Tries CrafterKind values 0 to 4 in order and takes the first one that maps back to
            // the given FamType. If none matches, the result is Undefined and false.
            for (int candidate = 0; candidate < 5; candidate++)
            {
                CrafterKind candidateKind = (CrafterKind)candidate;
                if (FamTypes.GetFamTypeFromCrafterKind(candidateKind) != famType) continue;
                crafterKind = candidateKind;
                return true;
            }

            crafterKind = CrafterKind.Undefined;
            return false;
        }

        private static IReadOnlyList<RecipeDisplayPresentation> CreateRuntimePresentations(
            CrafterKind crafterKind)
        {
            RecipeManagers recipeManagers = RecipeManagers.instance;
            if (recipeManagers == null)
            {
                throw new InvalidOperationException(
                    "RecipeManagers is not available for PageFam runtime mode.");
            }

            var recipes = recipeManagers.GetAllAvailableRecipes(crafterKind);
            // ToArray takes a snapshot, so the returned list does not follow later changes to the
            // live recipe collection.
            return recipes
                .Where(IsDisplayableRecipe)
                .Select(recipe => RecipeDisplayPresentation.Create(recipe, crafterKind))
                .ToArray();
        }

        private static IReadOnlyList<RecipeDisplayPresentation> CreateInitialPresentations(
            CrafterKind crafterKind,
            IEnumerable<Patron> activePatrons)
        {
            // The perk effect context is built once from the active patrons and reused for every
            // recipe in the loop.
            var effectContext = PerkEffectService.BuildEnabledEffectContext(activePatrons);
            var createdRecipes = RecipeDatabase.CreateRecipes();
            var presentations = new List<RecipeDisplayPresentation>();
            foreach (RecipeDefinition definition in RecipeDatabase.GetAll())
            {
                // Skips definitions for other crafters, definitions not marked initial, and
                // definitions with no created recipe or a null one.
                if (definition.Crafter != crafterKind
                    || !definition.IsInitial
                    || !createdRecipes.TryGetValue(definition.RecipeID, out Recipe recipe)
                    || recipe == null)
                {
                    continue;
                }

                // Modifiers are applied before the displayability check, so that check sees the
                // modified recipe.
                PerkRuntimeEffectApplier.ApplyInitialRecipeModifiers(
                    crafterKind,
                    recipe,
                    effectContext);
                if (IsDisplayableRecipe(recipe))
                {
                    presentations.Add(
                        RecipeDisplayPresentation.Create(recipe, crafterKind));
                }
            }

            return presentations;
        }

        private static bool IsDisplayableRecipe(Recipe recipe)
        {
            // A recipe is displayable only when the recipe, its Result and the Result's Key are
            // all non-null and the key's ID is not "None". The null-conditional chain makes a null
            // recipe return false.
            return recipe?.Result?.Key != null && recipe.Result.Key.GetID() != "None";
        }
    }
}
