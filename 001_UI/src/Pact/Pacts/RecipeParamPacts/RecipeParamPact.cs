/*
 * Base class for pacts that change crafter recipes. It builds the description as a header naming
 * the target crafter, or all crafters when the target is Undefined, followed by the body each
 * subclass returns from CreateDescBody. It also gives subclasses helpers to fetch available and
 * inactive recipes and to phrase penalty points.
 */
#nullable enable

using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Items;
using Items.Craft;
using Utility.Localization;

namespace Pact.Pacts.RecipeParamPacts
{
    public abstract class RecipeParamPact : PactBase
    {
        private const string ApplyPenaltyPointsDescriptionKey = "ApplyPenaltyPoints";

        protected abstract string CreateDescBody();

        /// <summary>
        /// 説明文の本体部分に適用する場合はコレを使ってね
        /// </summary>
        protected StringBuilder bodyStringBuilder = new();
        /// <summary>
        /// Undefined stands for every crafter, which changes both the header text and the default
        /// recipe lookups.
        /// </summary>
        private readonly CrafterKind _targetCrafter;

        protected RecipeParamPact(PactProperty property, CrafterKind targetCrafter = CrafterKind.Undefined) : base(
            property)
        {
            _targetCrafter = targetCrafter;
        }

        /// <summary>
        /// Undefined selects the recipes of every crafter; any other kind restricts the result to
        /// that crafter.
        /// </summary>
        protected ObservableCollections.ObservableList<Recipe> GetAvailableRecipes(CrafterKind targetCrafter =
            CrafterKind.Undefined)
        {
            if (targetCrafter != CrafterKind.Undefined)
            {
                return RecipeManagers.instance.GetAllAvailableRecipes(targetCrafter);
            }

            return RecipeManagers.instance.GetAllAvailableRecipes();
        }

        protected List<Recipe> GetUnavailableRecipes(CrafterKind targetCrafter = CrafterKind.Undefined)
        {
            // The kind is forwarded as it is, Undefined included, whereas GetAvailableRecipes
            // picks a different overload for Undefined.
            return RecipeManagers.instance.GetAllInactiveRuntimeRecipes(targetCrafter);
        }

        protected override string GenerateDescription()
        {
            var craftKind = _targetCrafter == CrafterKind.Undefined
                ? LocalizedTextGetter.GetPactData("CrafterKindAll")
                : LocalizedTextGetter.GetCharacterData(_targetCrafter);

            // The result is the localized header, then "(crafter name) : ", a newline and the
            // subclass body.
            var startText = $"{LocalizedTextGetter.GetPactData("RecipeParamPactD")}({craftKind}) : ";

            return $"{startText}\n{CreateDescBody()}";
        }

        /// <summary>
        /// ペナルティポイント付与の説明文を作成する
        /// </summary>
        protected static string CreatePenaltyPointsDescription(string tagID, int count)
        {
            // The tag ID is wrapped as "<Tag/ID>" markup for the "<penalty>" placeholder, and the
            // count is printed with the invariant culture.
            var parsedTag = $"<Tag/{tagID}>";
            return LocalizedTextGetter.GetPactData(ApplyPenaltyPointsDescriptionKey)
                .Replace("<penalty>", parsedTag)
                .Replace("<penalty_count>", count.ToString(CultureInfo.InvariantCulture));
        }
    }
}
