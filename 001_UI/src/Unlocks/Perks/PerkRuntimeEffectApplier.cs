/*
 * Applies perk-gated changes to game settings: a permanent work speed increase for transporters,
 * and scaled Chemical input and output on smelter recipes that yield Compost or GemPowder. It also
 * scales Wood input and output on the crafter's Fuel recipe. Apply checks each feature through
 * PerkEffectService and works on the live FamParamsManager and RecipeManagers, while
 * ApplyInitialRecipeModifiers checks a PerkEffectContext and edits one recipe. Both recipe paths
 * end in the Recipe overload of ApplyRecipeModifier, which scales the named ingredient and then
 * the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;
using Fams;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Items;
using Items.Craft;
using Items.ValueCountSettings;
using Map.Biome;
using Player;

namespace Unlocks.Perks
{
    /// <summary>
    /// Perk獲得由来のゲーム内設定適用を一箇所にまとめたアプリケーション。
    /// </summary>
    public static class PerkRuntimeEffectApplier
    {
        /// <summary>
        /// Worked example, ignoring the clamp limits: a smelter recipe of 1 Chemical to 1 Compost
        /// becomes 2 Chemical to 2 Compost. A Fuel recipe of 1 Wood becomes 2 Wood with three times
        /// the Fuel. The transporter value is passed to a base-rate add, not used as a multiplier.
        /// </summary>
        public const float TransporterSpeedIncreaseRate = 1.0f;
        public const float SmelterChemicalConsumeMultiplier = 2.0f;
        public const float SmelterResultMultiplier = 2.0f;
        public const float CrafterWoodConsumeMultiplier = 2.0f;
        public const float CrafterResultMultiplier = 3.0f;

        /// <summary>
        /// The three features are checked independently, so any subset may apply. Nothing here
        /// records that a recipe was already scaled.
        /// </summary>
        public static void Apply(FamParamsManager famParamsManager, RecipeManagers recipeManagers)
        {
            if (PerkEffectService.IsFeatureEnabled("UnlockTransporterModifierSpeed"))
            {
                ApplyTransporterSpeed(famParamsManager);
            }

            if (PerkEffectService.IsFeatureEnabled("UnlockSmelterModifierInitialRecipe"))
            {
                ApplySmelterRecipes(recipeManagers);
            }

            if (PerkEffectService.IsFeatureEnabled("UnlockCrafterModifierInitialRecipe"))
            {
                ApplyCrafterInitialRecipe(recipeManagers);
            }
        }

        /// <summary>
        /// Builds the context from the currently enabled perk effects and defers to the overload
        /// below.
        /// </summary>
        public static void ApplyInitialRecipeModifiers(CrafterKind crafterKind, Recipe recipe)
        {
            ApplyInitialRecipeModifiers(
                crafterKind,
                recipe,
                PerkEffectService.BuildEnabledEffectContext());
        }

        /// <summary>
        /// Works on a single recipe rather than the managers' runtime set, and a null recipe or
        /// context does nothing. No RecipeManagers is passed, so the result is scaled directly on
        /// the recipe and NotifyContentsChanged runs. Smelter recipes must pass the same target
        /// test that Apply uses. On the crafter, only the recipe with ID Fuel qualifies.
        /// </summary>
        public static void ApplyInitialRecipeModifiers(
            CrafterKind crafterKind,
            Recipe recipe,
            PerkEffectContext effectContext)
        {
            if (recipe == null)
            {
                return;
            }

            if (effectContext == null)
            {
                return;
            }

            if (crafterKind == CrafterKind.Smelter &&
                effectContext.EnabledFeatures.Contains("UnlockSmelterModifierInitialRecipe") &&
                IsSmelterModifierTarget(recipe))
            {
                ApplyRecipeModifier(
                    null,
                    recipe,
                    "Chemical",
                    SmelterChemicalConsumeMultiplier,
                    SmelterResultMultiplier);
            }

            if (crafterKind == CrafterKind.Crafter &&
                recipe.RecipeID == "Fuel" &&
                effectContext.EnabledFeatures.Contains("UnlockCrafterModifierInitialRecipe"))
            {
                ApplyRecipeModifier(
                    null,
                    recipe,
                    "Wood",
                    CrafterWoodConsumeMultiplier,
                    CrafterResultMultiplier);
            }
        }

        private static void ApplyTransporterSpeed(FamParamsManager famParamsManager)
        {
            // The Try result is ignored, so a failed application is silent.
            FamSpeedModifierUtility.TryApplyPermanentBaseRateAdd(
                famParamsManager,
                FamType.Transporter,
                FamParamName.WorkSpeed,
                TransporterSpeedIncreaseRate);
        }

        private static void ApplySmelterRecipes(RecipeManagers recipeManagers)
        {
            if (recipeManagers == null)
            {
                return;
            }

            // Every runtime smelter recipe is checked, so each one that turns Chemical into
            // Compost or GemPowder is scaled.
            foreach (Recipe recipe in recipeManagers.GetAllRuntimeRecipes(CrafterKind.Smelter))
            {
                if (!IsSmelterModifierTarget(recipe))
                {
                    continue;
                }

                ApplyRecipeModifier(
                    recipeManagers,
                    recipe,
                    "Chemical",
                    SmelterChemicalConsumeMultiplier,
                    SmelterResultMultiplier);
            }
        }

        private static bool IsSmelterModifierTarget(Recipe recipe)
        {
            // True only when the result key exists, its ID is in the target set, and at least one
            // ingredient has ID Chemical. A null recipe, result, key or ingredient list gives
            // false.
            return recipe?.Result?.Key != null &&
                   SMELTER_MODIFIER_TARGET_RESULT_IDS.Contains(recipe.Result.Key.GetID()) &&
                   recipe.Ingredients?.Any(ingredient => ingredient?.Key?.GetID() == "Chemical") == true;
        }

        private static void ApplyCrafterInitialRecipe(RecipeManagers recipeManagers)
        {
            ApplyRecipeModifier(
                recipeManagers,
                "Fuel",
                "Wood",
                CrafterWoodConsumeMultiplier,
                CrafterResultMultiplier);
        }

        private static void ApplyRecipeModifier(
            RecipeManagers recipeManagers,
            string recipeID,
            string ingredientID,
            float ingredientMultiplier,
            float resultMultiplier)
        {
            if (recipeManagers == null)
            {
                return;
            }

            // The crafter kind comes from the database definition for the ID. If the managers have
            // no runtime recipe of that kind and ID, nothing changes.
            CrafterKind crafterKind = RecipeDatabase.GetRequiredDefinition(recipeID).Crafter;
            if (!recipeManagers.TryGetRuntimeRecipe(crafterKind, recipeID, out Recipe recipe))
            {
                return;
            }

            ApplyRecipeModifier(
                recipeManagers,
                recipe,
                ingredientID,
                ingredientMultiplier,
                resultMultiplier);
        }

        private static void ApplyRecipeModifier(
            RecipeManagers recipeManagers,
            Recipe recipe,
            string ingredientID,
            float ingredientMultiplier,
            float resultMultiplier)
        {
            // Every ingredient whose ID matches is scaled and clamped to the ingredient count
            // limits. Other ingredients and null entries are left alone.
            foreach (ValueCount ingredient in recipe.Ingredients)
            {
                if (ingredient?.Key?.GetID() != ingredientID)
                {
                    continue;
                }

                ingredient.MultiplyCount(
                    ingredientMultiplier,
                    ZALRALIAParamLimits.RECIPE_INGREDIENT_COUNT_MIN,
                    ZALRALIAParamLimits.RECIPE_INGREDIENT_COUNT_MAX);
            }

            // When a RecipeModifiers object is present, the result goes through its base-count
            // multiply and the method returns early, skipping the direct result change and
            // notification below.
            if (recipeManagers?.RecipeModifiers != null)
            {
                recipeManagers.RecipeModifiers.MultiplyBaseResultCount(recipe, resultMultiplier);
                return;
            }

            recipe.Result?.MultiplyCount(
                resultMultiplier,
                ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MIN,
                ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MAX);
            // Runs only on the direct path, after both the ingredients and the result have been
            // edited.
            recipe.NotifyContentsChanged();
        }

        /// <summary>
        /// Result IDs that IsSmelterModifierTarget accepts. A smelter recipe that produces anything
        /// else is never modified.
        /// </summary>
        private static readonly HashSet<string> SMELTER_MODIFIER_TARGET_RESULT_IDS = new HashSet<string>
        {
            "Compost",
            "GemPowder"
        };
    }

    /// <summary>
    /// Carries a perk ID, a biome and a required currency amount, all set only by the constructor.
    /// </summary>
    public readonly struct FixedInitialBiomeRequest
    {
        public FixedInitialBiomeRequest(
            string perkID,
            BiomeType biome,
            int requiredCurrencyAmount)
        {
            PerkID = perkID;
            Biome = biome;
            RequiredCurrencyAmount = requiredCurrencyAmount;
        }

        public string PerkID { get; }
        public BiomeType Biome { get; }
        public int RequiredCurrencyAmount { get; }
    }

    public readonly struct PerkUnlockCandidateBiomeEffectStatus
    {
        public PerkUnlockCandidateBiomeEffectStatus(
            string perkID,
            BiomeType biome,
            int requiredCurrencyAmount,
            PerkUnlockCandidateBiomeEffectState state)
        {
            PerkID = perkID;
            Biome = biome;
            RequiredCurrencyAmount = requiredCurrencyAmount;
            State = state;
        }

        public string PerkID { get; }
        public BiomeType Biome { get; }
        public int RequiredCurrencyAmount { get; }
        public PerkUnlockCandidateBiomeEffectState State { get; }
        /// <summary>
        /// Counts toward a slot only in the Active state. Every other state returns false.
        /// </summary>
        public bool OccupiesSlot => State == PerkUnlockCandidateBiomeEffectState.Active;
    }
}
