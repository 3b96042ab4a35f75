/*
 * Changes Crafter recipes, both available and inactive, by adding -5 to the "Fuel" ingredient, and
 * records 5 penalty points of the "LoseTransportSpeed" tag in the buff tag recorder. The
 * description shows both changes, the penalty line coming from the base helper.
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
    /// クラフタの作業消費燃料を減らすが汚染ポイントを付与するパクト
    /// </summary>
    public class CrafterRecipeWaterWood : RecipeParamPact
    {
        private const CrafterKind TargetCrafter = CrafterKind.Crafter;
        private const string TargetID = "Fuel";
        private const int BuffCount = -5;

        private readonly Buff.BuffManagerHelpers.BuffTagsRecorder _buffTagsRecorder;
        private const string PollutionTagID = "LoseTransportSpeed";
        private const int PollutionPointCount = 5;
        /// <summary>
        /// One TagCount instance is created per pact, and that same instance is passed on every
        /// ExecuteEffect.
        /// </summary>
        private readonly Items.ValueCountSettings.TagCount _pollutionPoints = new(PollutionTagID, PollutionPointCount);

        public CrafterRecipeWaterWood(PactProperty property, Buff.BuffManagerHelpers.BuffTagsRecorder buffTagsRecorder) : base(property, TargetCrafter)
        {
            _buffTagsRecorder = buffTagsRecorder;
        }

        public override UniTask ExecuteEffect()
        {
            var availableRecipes = GetAvailableRecipes(TargetCrafter);
            var unavailableRecipes = GetUnavailableRecipes(TargetCrafter);

            // The penalty points are recorded before the recipes are changed.
            _buffTagsRecorder.AddRecord(_pollutionPoints);

            // 作業にかかる素材の量を減らす
            RecipeMath.AddIngredientCount(availableRecipes, BuffCount, new List<string> { TargetID }, unavailableRecipes);

            return UniTask.CompletedTask;
        }

        protected override string CreateDescBody()
        {
            var lineTarget = "(" + LocalizedTextGetter.GetTagData(TargetID) + ")";

            var ingredientDesc = LocalizedTextGetter.GetPactData("DecreaseIngredientConsume")
                .Replace("<ingredient_target>", lineTarget)
                .Replace("<ingredient_count>", BuffCount.ToString(CultureInfo.InvariantCulture));

            var penaltyPointsDesc = CreatePenaltyPointsDescription(PollutionTagID, PollutionPointCount);

            return $"{ingredientDesc}\n{penaltyPointsDesc}";
        }
    }
}
