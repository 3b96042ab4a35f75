/*
 * Recipe-altering pacts that rescale crafting recipes when executed and build the localized text
 * that describes the change. Each pact's ExecuteEffect fetches recipes for its crafter kind
 * through the base class and hands them to RecipeMath with fixed factors. CreateDescBody fills
 * localized templates with the same constants, so the text tracks the effect. One pact also adds
 * penalty tag points through an injected BuffTagsRecorder, and another scales the tags of each
 * distinct item its recipes produce.
 */
using Cysharp.Threading.Tasks;
using ObservableCollections;
using Items.Craft;
using System;
using System.Collections.Generic;
using Utility.Localization;
using System.Text;
using Buff.BuffManagerHelpers;
using Items.ValueCountSettings;
using System.Globalization;

namespace Pact.Pacts.RecipeParamPacts
{
    public class AllRecipeMoreIngredient : RecipeParamPact
    {
	        /// <summary>
	        /// P is the factor given to the result-count multiplier and N the factor for ingredient
	        /// count. Both also feed the description, so changing one changes the effect and the
	        /// text together.
	        /// </summary>
	        const float P = 2f;
	        const float N = 2f;

        public AllRecipeMoreIngredient(
            PactProperty property) : base(property, CrafterKind.Undefined)
        {
        }

        public override UniTask ExecuteEffect()
        {
            var recipes = GetAvailableRecipes(CrafterKind.Undefined);
            var missed = GetUnavailableRecipes(CrafterKind.Undefined);
            RecipeMath.MultiplyResultCount(recipes, P, null, missed);
            RecipeMath.MultiplyIngredientCount(recipes, N, null, missed);
            return UniTask.CompletedTask;
        }

        protected override string CreateDescBody()
        {
            var rItemPre = LocalizedTextGetter.GetPactData("IncreaseIngredientConsume");
            // The <ingredient_target> slot is filled with an empty string, so the template renders
            // with no target named.
            rItemPre = rItemPre.Replace("<ingredient_target>", string.Empty);
            // The factor is rounded to one decimal and formatted with the invariant culture. N =
            // 2f becomes "2", and a value such as 1.5 would print "1.5" with a period in every
            // locale.
            rItemPre = rItemPre.Replace("<ingredient_count>", MathF.Round(N, 1).ToString(CultureInfo.InvariantCulture));

            var rRewardPre = LocalizedTextGetter.GetPactData("IncreaseResultCount");
            rRewardPre = rRewardPre.Replace("<result_count>", MathF.Round(P, 1).ToString(CultureInfo.InvariantCulture));

            return new StringBuilder()
                .Append(rItemPre)
                .Append("\n")
                .Append(rRewardPre)
                .ToString();
        }
    }

    public class AllRecipeMoreTime : RecipeParamPact
    {
	        const float P = 2f;
	        const float N = 2f;
	        /// <summary>
	        /// The tag ID and point count are constants shared by ExecuteEffect and CreateDescBody,
	        /// so the penalty text matches what is recorded. PollutionPointCount is public, so
	        /// other code can read the same value.
	        /// </summary>
	        const string PollutionTagID = "LoseTransportSpeed";
	        public const int PollutionPointCount = 15;
        readonly BuffTagsRecorder _buffTagsRecorder;


        /// <summary>
        /// This is built once per pact and reused: each ExecuteEffect call passes this same
        /// TagCount of 15 points to AddRecord again.
        /// </summary>
        readonly TagCount _pollutionPoints = new (PollutionTagID, PollutionPointCount);

        public AllRecipeMoreTime(
            PactProperty property, BuffTagsRecorder buffTagsRecorder) : base(property, CrafterKind.Undefined)
        {
            _buffTagsRecorder = buffTagsRecorder;
        }

        public override UniTask ExecuteEffect()
        {
            var available = GetAvailableRecipes(CrafterKind.Undefined);
            var missed = GetUnavailableRecipes(CrafterKind.Undefined);

            RecipeMath.MultiplyResultCount(available, P, null, missed);
            // Result count and required time are both scaled by 2 here; unlike
            // AllRecipeMoreIngredient, ingredient counts are not touched.
            RecipeMath.MultiplyRequireTime(available, N, missed);
            _buffTagsRecorder.AddRecord(_pollutionPoints);

            // A stat is recorded through SteamStatsRecorder each time the effect runs, after the
            // recipe changes and the tag record.
            Telemetry.SteamStatsRecorder.RecordCarefulOrder();
            return UniTask.CompletedTask;
        }

        protected override string CreateDescBody()
        {
            var rItemPre = LocalizedTextGetter.GetPactData("IncreaseRequireTime");
            rItemPre = rItemPre.Replace("<require_time_multiplier>", MathF.Round(N, 1).ToString(CultureInfo.InvariantCulture));

            var rRewardPre = LocalizedTextGetter.GetPactData("IncreaseResultCount");
            rRewardPre = rRewardPre.Replace("<result_count>", MathF.Round(P, 1).ToString(CultureInfo.InvariantCulture));

            var rTagPre = RecipeParamPact.CreatePenaltyPointsDescription(
                PollutionTagID, PollutionPointCount);

            return new StringBuilder()
                .Append(rItemPre)
                .Append("\n")
                .Append(rRewardPre)
                .Append("\n")
                .Append(rTagPre)
                .ToString();
        }
    }

    public class CrafterItemStatsByTime : RecipeParamPact
    {
        /// <summary>
        /// This is the same kind passed to the base constructor, so the recipe lookup and the
        /// pact's crafter scope agree.
        /// </summary>
        const CrafterKind TargetCrafter = CrafterKind.Crafter;
	        const float P = 3.0f;
	        const float N = 2f;//変更前レシピの制作時間に対するN倍の時間が設定される
	        const float IngredientConsumeMultiplier = 2f;

        public CrafterItemStatsByTime(PactProperty property) : base(property, CrafterKind.Crafter)
        {
        }

        public override UniTask ExecuteEffect()
        {
            var availableRecipes = GetAvailableRecipes(TargetCrafter);
            // Time and ingredient scaling apply to every available Crafter recipe before the item
            // pass below. Neither call is given an unavailable-recipe list.
            RecipeMath.MultiplyRequireTime(availableRecipes, N);
            RecipeMath.MultiplyIngredientCount(availableRecipes, IngredientConsumeMultiplier);

            // Items already in the list, by Contains, are skipped. When two recipes yield the same
            // item, it gets MultiplyAllTag(3) once rather than twice, which would be 3 × 3 = 9.
            var targetItems = new List<Items.Item>();
            foreach (var recipe in availableRecipes)
            {
                // Recipes whose Result is not an ItemCount are skipped here. Their time and
                // ingredients are still scaled, but no item tags are.
                if (recipe.Result is not Items.ValueCountSettings.ItemCount itemRoutine) continue;
                var targetItem = Items.ItemDB.GetItemByID(itemRoutine.ItemID);
                
                if (!targetItems.Contains(targetItem)) targetItems.Add(targetItem);
            }
            foreach (var item in targetItems)
            {
                item.MultiplyAllTag(P);
            }

            return UniTask.CompletedTask;
        }

        protected override string CreateDescBody()
        {
            var requireTimeBody = LocalizedTextGetter.GetPactData("IncreaseRequireTime");
            requireTimeBody = requireTimeBody.Replace("<require_time_multiplier>", IngredientConsumeMultiplier.ToString(CultureInfo.InvariantCulture));

            var ingredientBody = LocalizedTextGetter.GetPactData("IncreaseIngredientConsume");
            ingredientBody = ingredientBody.Replace("<ingredient_target>", string.Empty);
            ingredientBody = ingredientBody.Replace("<ingredient_count>", IngredientConsumeMultiplier.ToString(CultureInfo.InvariantCulture));

            var sb =  new StringBuilder();
            // Two newlines put a blank line between the recipe-cost lines and the item line. That
            // line reads as the localized ModifyItemParamCrafter text followed by " x3", since
            // 3.0f formats as "3".
            sb.Append(requireTimeBody)
                .Append("\n")
                .Append(ingredientBody)
                .Append("\n")
                .Append("\n")
                .Append(LocalizedTextGetter.GetPactData("ModifyItemParamCrafter"))
                .Append(" x")
                .Append(P.ToString(CultureInfo.InvariantCulture));

            return sb.ToString();
        }
    }
}
