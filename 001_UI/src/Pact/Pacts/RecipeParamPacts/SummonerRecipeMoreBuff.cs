/*
 * Adds to the result amount of every Summoner recipe, available or inactive, whose result is a tag
 * of Buff type. The amount is the result count of the "RelicCobalt" recipe definition, and the
 * description shows it after "+".
 */
#nullable enable

using System.Linq;
using Cysharp.Threading.Tasks;
using Items;
using Items.Craft;
using Items.Tag;
using Items.ValueCountSettings;
using Utility.Localization;

namespace Pact.Pacts.RecipeParamPacts
{
    /// <summary>
    /// サモナーのバフが増える
    /// </summary>
    public class SummonerRecipeMoreBuff : RecipeParamPact
    {
        private const CrafterKind TargetCrafter = CrafterKind.Summoner;
        private const ItemTag.Type TargetResultType = ItemTag.Type.Buff;

        /// <summary>
        /// Read again on each access, so the effect and the description both follow the current
        /// definition.
        /// </summary>
        private static int BuffCount => RecipeDatabase.GetRequiredDefinition("RelicCobalt").Result.Count;

        /// <summary>
        /// The constructor argument only sets the crafter named in the description header;
        /// ExecuteEffect always uses Summoner.
        /// </summary>
        public SummonerRecipeMoreBuff(PactProperty property, CrafterKind targetCrafter = TargetCrafter) : base(
            property, targetCrafter)
        {
        }

        public override UniTask ExecuteEffect()
        {
            bool IsTarget(Recipe recipe)
            {
                // Recipes with an item result, or with a tag of any other type, are left out.
                return recipe.Result is TagCount result &&
                       TagParamGetter.GetType(result.TagID) == TargetResultType;
            }

            var availableRecipes =
                new ObservableCollections.ObservableList<Recipe>(
                    GetAvailableRecipes(CrafterKind.Summoner).Where(IsTarget));
            var unavailableRecipes = GetUnavailableRecipes(CrafterKind.Summoner).Where(IsTarget).ToList();

            // 成果物を増やす
            RecipeMath.AddResultCount(availableRecipes, BuffCount, unavailableRecipes: unavailableRecipes);

            return UniTask.CompletedTask;
        }

        protected override string CreateDescBody()
        {
            bodyStringBuilder.Clear();
            // StringBuilder.Replace acts on the whole builder, which after Clear holds only the
            // localized text; for example, a BuffCount of 3 ends the text with " +3".
            return bodyStringBuilder.Append(LocalizedTextGetter.GetPactData("IncreaseResultCountTarget"))
                .Replace("<craft_target>", "<Message/Buff>").Append(" +")
                .Append(BuffCount)
                .ToString();
        }
    }
}
