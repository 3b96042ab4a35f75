/*
 * Static helpers that turn a recipe's item count and time into per-second rates for display. Raw
 * rates divide a count by the recipe's RequireTime. Crafter rates multiply by a work speed and
 * divide by the effective require time from TaxRecipeCraftTimeService. Each method checks null
 * input, a non-positive require time and a work speed that is not finite and above zero before
 * computing. On failure, numbers come back as 0 and text as "-". The text variants also give "-"
 * when either item ID is "None".
 */
using Items.ValueCountSettings;

namespace Items.Craft
{
    public static class RecipeParam
    {
        public const int IngredientGatherSlope = 2;
        private const float MinimumWorkSpeed = 0f;

        public static float GetCountPerSec(ValueCount valueCount, Recipe recipe)
        {
            if (valueCount == null || recipe == null || recipe.RequireTime <= 0f)
                return 0f;

            // Example: Count 6 with RequireTime 3 gives 2 per second; the float divisor makes this
            // a floating-point division.
            return valueCount.Count / recipe.RequireTime;
        }

        public static string GetCountPerSecText(ValueCount valueCount, Recipe recipe)
        {
            // Nulls flatten into null keys and zero values, so the overload below answers "-" for
            // any missing piece.
            return GetCountPerSecText(
                valueCount?.Key,
                valueCount?.Count ?? 0,
                recipe?.Result?.Key,
                recipe?.RequireTime ?? 0f
            );
        }

        public static string GetCountPerSecText(
            IItemKey valueKey,
            int valueCount,
            IItemKey resultKey,
            float requireTime
        )
        {
            if (valueKey == null ||
                resultKey == null ||
                requireTime <= 0f ||
                resultKey.GetID() == "None" ||
                valueKey.GetID() == "None")
                return "-";

            return Utility.StringFormatter.NumberFormatter.FormatPerSec(valueCount / requireTime);
        }

        public static float GetEffectiveRequireTime(Recipe recipe, float workSpeed)
        {
            if (recipe == null || recipe.RequireTime <= 0f)
                return 0f;

            // Because of the guard above, the tax service is only reached with a positive
            // RequireTime.
            return Tax.TaxRecipeCraftTimeService.GetEffectiveRequireTime(recipe, workSpeed);
        }

        public static float GetEffectiveCraftTime(Recipe recipe, float workSpeed)
        {
            if (recipe == null ||
                recipe.RequireTime <= 0f ||
                workSpeed <= MinimumWorkSpeed ||
                float.IsNaN(workSpeed) ||
                float.IsInfinity(workSpeed))
                return 0f;

            // Example: an effective require time of 4 at work speed 2 gives 2 seconds per craft.
            return GetEffectiveRequireTime(recipe, workSpeed) / workSpeed;
        }

        public static float GetCrafterCountPerSec(ValueCount valueCount, Recipe recipe, float workSpeed)
        {
            if (valueCount == null ||
                recipe == null ||
                recipe.RequireTime <= 0f ||
                workSpeed <= MinimumWorkSpeed ||
                float.IsNaN(workSpeed) ||
                float.IsInfinity(workSpeed))
                return 0f;

            // Example: Count 3 at work speed 2 with an effective require time of 4 gives 3 * 2 / 4
            // = 1.5 per second.
            return valueCount.Count * workSpeed / GetEffectiveRequireTime(recipe, workSpeed);
        }

        public static string GetCrafterCountPerSecText(ValueCount valueCount, Recipe recipe, float workSpeed)
        {
            if (valueCount == null ||
                valueCount.Key == null ||
                recipe == null ||
                recipe.Result?.Key == null ||
                recipe.RequireTime <= 0f ||
                workSpeed <= MinimumWorkSpeed ||
                float.IsNaN(workSpeed) ||
                float.IsInfinity(workSpeed) ||
                recipe.Result.Key.GetID() == "None" ||
                valueCount.Key.GetID() == "None")
                return "-";

            return Utility.StringFormatter.NumberFormatter.FormatPerSec(
                GetCrafterCountPerSec(valueCount, recipe, workSpeed)
            );
        }
    }
}
