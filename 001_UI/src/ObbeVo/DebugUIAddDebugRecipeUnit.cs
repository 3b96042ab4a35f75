/*
 * A debug button that unlocks every recipe whose ID contains "Debug". It counts how many of them
 * unlocked and how many did not, and reports both counts.
 */
using System;
using Items;
using Items.Craft;

namespace ObbeVo
{
    public sealed class DebugUIAddDebugRecipeUnit : DebugUISyncExecutionUnit
    {
        public override string ButtonText => "AddDebugRecipe";

        protected override DebugUIExecutionResult Execute()
        {
            var recipeManagers = RecipeManagers.instance;
            // Without the RecipeManagers singleton nothing can be unlocked, so the button reports
            // that and stops.
            if (recipeManagers == null)
            {
                return new DebugUIExecutionResult("RecipeManagers is missing.");
            }

            var unlockCount = 0;
            var skipCount = 0;
            foreach (var recipe in RecipeDatabase.GetAll())
            {
                // The match is ordinal and case-sensitive, so an ID such as "TestDebugA" is picked
                // up while "debugA" is not.
                if (!recipe.RecipeID.Contains("Debug", StringComparison.Ordinal))
                {
                    continue;
                }

                // A false result, for example when the recipe is already unlocked, counts as
                // skipped and not as an error.
                if (recipeManagers.TryUnlockRecipe(recipe.Crafter, recipe.RecipeID))
                {
                    unlockCount++;
                    continue;
                }

                skipCount++;
            }

            return new DebugUIExecutionResult($"AddDebugRecipe added: {unlockCount}, skipped: {skipCount}.");
        }
    }
}
