/*
 * Changes Crafter recipes, both available and inactive: the "Fuel" ingredient amount is multiplied
 * by 4 and the result amount by 2. NerfCount is the ingredient factor and BuffCount the result
 * factor, and the same constants fill the description.
 */
#nullable enable

using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using Items;
using Items.Craft;
using Utility.Localization;

namespace Pact.Pacts.RecipeParamPacts
{
    /// <summary>
    /// クラフター(作業員)の作業にかかる素材の消費量を定められた量増加させるが、
    /// 作業量も決まった率で増えるパクト
    /// </summary>
    public class CrafterRecipeMoreWood : RecipeParamPact
    {
        private const CrafterKind TargetCrafter = CrafterKind.Crafter;
        private const string TargetID = "Fuel";
        private const float BuffCount = 2f;
        private const float NerfCount = 4f;

        public CrafterRecipeMoreWood(PactProperty property) : base(property, TargetCrafter)
        {
        }

        public override UniTask ExecuteEffect()
        {
            var availableRecipes = GetAvailableRecipes(TargetCrafter);
            var unavailableRecipes = GetUnavailableRecipes(TargetCrafter);

            // 作業にかかる素材の量を増やす
            RecipeMath.MultiplyIngredientCount(availableRecipes, NerfCount, new List<string> { TargetID }, unavailableRecipes);

            // 作業量を増やす
            RecipeMath.MultiplyResultCount(availableRecipes, BuffCount, unavailableRecipes: unavailableRecipes);

            return UniTask.CompletedTask;
        }

        protected override string CreateDescBody()
        {
            // The tag's localized name is wrapped in parentheses for the ingredient placeholder;
            // floats print with the invariant culture, so 4f appears as "4".
            var lineTarget = "(" + LocalizedTextGetter.GetTagData(TargetID) + ")";

            var ingredientDesc = LocalizedTextGetter.GetPactData("IncreaseIngredientConsume")
                .Replace("<ingredient_target>", lineTarget)
                .Replace("<ingredient_count>", NerfCount.ToString(CultureInfo.InvariantCulture));

            var resultDesc = LocalizedTextGetter.GetPactData("IncreaseResultCount")
                .Replace("<result_count>", BuffCount.ToString(CultureInfo.InvariantCulture));

            // The two description lines are joined with a single newline.
            return $"{ingredientDesc}\n{resultDesc}";
        }
    }
}
