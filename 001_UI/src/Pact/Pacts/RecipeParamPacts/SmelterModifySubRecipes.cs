/*
 * Changes Smelter recipes whose result ID is "Lemonade", "Compost" or "GemPowder": the "Chemical"
 * ingredient amount is multiplied by 5, every other ingredient is set to 0, and the result amount
 * is multiplied by 5. Available and inactive matching recipes both go through ApplyModify. The
 * description is built directly instead of from the base header and body.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cysharp.Threading.Tasks;
using Items;
using Items.Craft;
using Items.ValueCountSettings;
using ObservableCollections;
using Player;
using Utility.Localization;

namespace Pact.Pacts.RecipeParamPacts
{
    /// <summary>
    /// 「レモネード」「コンポスト」「ジェムパウダー」のスメルターレシピで
    /// 素材を「ケミカル」のみにしてその消費量と完成品を5倍にするパクト
    /// </summary>
    public sealed class SmelterModifySubRecipes : RecipeParamPact
    {
        private static readonly List<string> TARGET_ITEM_ID = new()
        {
            "Lemonade",
            "Compost",
            "GemPowder",
        };

        private const CrafterKind TargetCrafter = CrafterKind.Smelter;
        private const float MultiplierIngredient = 5;
        private const float MultiplierResult = 5;

        public SmelterModifySubRecipes(PactProperty property) : base(property, TargetCrafter)
        {
        }

        public override UniTask ExecuteEffect()
        {
            var availableTargetRecipes = GetAvailableRecipes(TargetCrafter)
                .Where(r => TARGET_ITEM_ID.Contains(r.Result.Key.GetID()));
            var overlookTargetRecipes = GetUnavailableRecipes(TargetCrafter)
                .Where(r => TARGET_ITEM_ID.Contains(r.Result.Key.GetID())).ToList();

            ApplyModify(new ObservableList<Recipe>(availableTargetRecipes));
            ApplyModify(overlookTargetRecipes);

            return UniTask.CompletedTask;
        }

        private static void ApplyModify(IEnumerable<Recipe> recipes)
        {
            // This is null when RecipeManagers.instance is null or has no RecipeModifiers, in
            // which case the result is changed on the recipe itself.
            var modifier = RecipeManagers.instance?.RecipeModifiers;

            foreach (var recipe in recipes)
            {
                foreach (var ingredient in recipe.Ingredients)
                {
                    if (ingredient.Key.GetID() == "Chemical")
                    {
                        //ケミカルは消費量を倍増
                        ingredient.MultiplyCount(MultiplierIngredient,
                            ZALRALIAParamLimits.RECIPE_INGREDIENT_COUNT_MIN,
                            ZALRALIAParamLimits.RECIPE_INGREDIENT_COUNT_MAX);
                    }
                    else
                    {
                        //その他素材は0
                        ingredient.SetCount(0,
                            ZALRALIAParamLimits.RECIPE_INGREDIENT_COUNT_MIN,
                            ZALRALIAParamLimits.RECIPE_INGREDIENT_COUNT_MAX);
                    }
                }

                if (modifier != null)
                {
                    modifier.MultiplyBaseResultCount(recipe, MultiplierResult);
                }
                else
                {
                    // This fallback multiplies the result in place within the result limits and
                    // then calls NotifyContentsChanged so listeners see the change; the modifier
                    // path does not call it here.
                    recipe.Result.MultiplyCount(MultiplierResult,
                        ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MIN,
                        ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MAX);
                    recipe.NotifyContentsChanged();
                }
            }
        }
        
        /// <summary>
        /// This replaces the base GenerateDescription, where CreateDescBody is called, so the
        /// crafter header and CreateDescBody are not part of this text.
        /// </summary>
        protected override string GenerateDescription()
        {
            var culture = CultureInfo.InvariantCulture;
            return LocalizedTextGetter.GetPactData("SmelterModifySubRecipesD")
                .Replace("<multiplier_ingredient>", MultiplierIngredient.ToString(culture))
                .Replace("<multiplier_result>", MultiplierResult.ToString(culture));
        }
        
        protected override string CreateDescBody()
        {
            return null;
        }

    }
}
