/*
 * Returns true only for a non-empty ingredient list in which every entry is a TagCount with a
 * non-empty tag ID whose tag type is Resource. Any item ingredient, null entry or empty list gives
 * false.
 */
using Items.Tag;
using Items.ValueCountSettings;

namespace Items.Craft
{
    public static class RecipeIngredientPolicy
    {
        public static bool HasOnlyResourceIngredients(Recipe recipe)
        {
            if (recipe?.Ingredients == null || recipe.Ingredients.Count == 0)
            {
                return false;
            }

            foreach (var ingredient in recipe.Ingredients)
            {
                if (ingredient is not TagCount tagCount ||
                    string.IsNullOrEmpty(tagCount.TagID) ||
                    TagParamGetter.GetType(tagCount.TagID) != ItemTag.Type.Resource)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
