/*
 * An AddRecipePact that supplies the recipe key "SmelterSpeedByTime" and exposes its pact ID as a
 * public constant.
 */
#nullable enable

namespace Pact.Pacts.RecipeParamPacts
{
    public sealed class SmelterRecipeSpeedByIngredient : AddRecipePacts.AddRecipePact
    {
        public const string PactID = "SmelterRecipeSpeedByIngredient";

        public SmelterRecipeSpeedByIngredient(PactProperty property) : base(property, "SmelterSpeedByTime")
        {
        }
    }
}
