/*
 * Changes Smelter recipes, both available and inactive: ingredient amounts are multiplied by 10
 * and result amounts by 5. NerfCount is the ingredient factor and BuffCount the result factor, and
 * both also fill the description.
 */
#nullable enable
using System.Globalization;
using Cysharp.Threading.Tasks;
using Items;
using Items.Craft;
using Utility.Localization;

namespace Pact.Pacts.RecipeParamPacts
{
    //　精錬レシピの素材消費量と精錬量を増やすパクト
    public class SmelterRecipeCountByIngredient : RecipeParamPact
    {
        private const CrafterKind TargetCrafter = CrafterKind.Smelter;
        private const float BuffCount = 5f;
        private const float NerfCount = 10f;

        public SmelterRecipeCountByIngredient(PactProperty property) : base(property, TargetCrafter)
        {
        }

        public override UniTask ExecuteEffect()
        {
            var availableRecipes = GetAvailableRecipes(TargetCrafter);
            var unavailableRecipes = GetUnavailableRecipes(TargetCrafter);

            // 調合量を増やす
            RecipeMath.MultiplyIngredientCount(availableRecipes, NerfCount, unavailableRecipes: unavailableRecipes);

            // 精錬量を増やす
            RecipeMath.MultiplyResultCount(availableRecipes, BuffCount, unavailableRecipes: unavailableRecipes);

            return UniTask.CompletedTask;
        }

        protected override string CreateDescBody()
        {
            // The target placeholder is replaced with an empty string, because no single
            // ingredient is named.
            var ingredientDesc = LocalizedTextGetter.GetPactData("IncreaseIngredientConsume")
                .Replace("<ingredient_target>", string.Empty)
                .Replace("<ingredient_count>", NerfCount.ToString(CultureInfo.InvariantCulture));

            var resultDesc = LocalizedTextGetter.GetPactData("IncreaseResultCount")
                .Replace("<result_count>", BuffCount.ToString(CultureInfo.InvariantCulture));

            return $"{ingredientDesc}\n{resultDesc}";
        }
    }
}
