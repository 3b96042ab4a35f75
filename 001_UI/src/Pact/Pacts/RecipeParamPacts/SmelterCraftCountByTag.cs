/*
 * Triples the result amount of available Smelter recipes, then halves the "Cash" tags of each
 * distinct item those recipes produce. Only recipes whose result is an ItemCount affect item
 * values.
 */
#nullable enable
using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using Items;
using Items.Craft;
using Items.ValueCountSettings;
using Utility.Localization;

namespace Pact.Pacts.RecipeParamPacts
{
    //　精錬レシピの生産量を増やすが、
    //　生産品の現金価値を減らすパクト
    public class SmelterCraftCountByTag : RecipeParamPact
    {
        private const CrafterKind TargetCrafter = CrafterKind.Smelter;
        private const float BuffCount = 3f;
        private const float NerfCount = 0.5f;

        public SmelterCraftCountByTag(PactProperty property) : base(property, TargetCrafter)
        {
        }

        public override UniTask ExecuteEffect()
        {
            var availableRecipes = GetAvailableRecipes(TargetCrafter);

            // 生産量を増やす
            RecipeMath.MultiplyResultCount(availableRecipes, BuffCount);

            // 生産品の売却価値を減らす
            var changedItems = new List<Item>();
            foreach (var recipe in availableRecipes)
            {
                // Results that are not an ItemCount are skipped, because there is no item whose
                // tags could change.
                if (recipe.Result is not ItemCount result) continue;
                var resultItem = ItemDB.GetItemByID(result.ItemID);
                // Distinct items are collected first, so an item produced by two recipes has its
                // Cash tags multiplied by 0.5 once, not down to 0.25.
                if (!changedItems.Contains(resultItem))
                {
                    changedItems.Add(resultItem);
                }
            }

            foreach (var changedItem in changedItems)
            {
                changedItem.MultiplyAllTag(NerfCount, "Cash");
            }

            return UniTask.CompletedTask;
        }

        protected override string CreateDescBody()
        {
            var plusCountDesc = LocalizedTextGetter.GetPactData("IncreaseResultCount")
                .Replace("<result_count>", BuffCount.ToString(CultureInfo.InvariantCulture));

            var multiplierDesc = LocalizedTextGetter.GetPactData("ModifyItemParamSmelter")
                .Replace("<item_param_multiplier>", NerfCount.ToString(CultureInfo.InvariantCulture));

            // The shared builder is cleared first, and the two appended newlines leave a blank
            // line between the two description lines.
            bodyStringBuilder.Clear();
            return bodyStringBuilder
                .Append(plusCountDesc)
                .Append("\n")
                .Append("\n")
                .Append(multiplierDesc).ToString();
        }
    }
}
