/*
 * Switches a crafter's recipe and keeps CraftInventoryManager in step with it. A recipe that
 * normalizes to null clears the inventories, the same instance is a no-op, and any other recipe
 * gets a newly built inventory set that receives carried-over items before replacing the old one.
 */
using System;
using Items.Craft;

namespace Map.MapObjects.PureClass.FamObjects.CrafterHelpers
{
    public class CraftRecipeSwitcher
    {
        readonly CraftInventoryManager _inv;
        public Recipe OnGoingRecipe { get; private set; }

        public CraftRecipeSwitcher(CraftInventoryManager inv)
        {
            _inv = inv;
        }

        public RecipeChangeResult ChangeRecipe(Recipe recipe, Action beforeCommit = null)
        {
            recipe = RecipeRuntimePolicy.NormalizeForRuntime(recipe);

            if (recipe == null)
            {
                if (OnGoingRecipe == null)
                {
                    return RecipeChangeResult.NoChange;
                }

                beforeCommit?.Invoke();
                _inv.Clear();
                OnGoingRecipe = null;
                return RecipeChangeResult.Cleared;
            }

            // Uses reference comparison, so an equal but separate Recipe instance counts as a
            // change.
            if (ReferenceEquals(OnGoingRecipe, recipe))
            {
                return RecipeChangeResult.NoChange;
            }

            var nextState = _inv.CreateState(recipe);

            // Runs after the new state is built but before carry-over and the swap, so the
            // callback still sees the old inventories and OnGoingRecipe.
            beforeCommit?.Invoke();

            _inv.CarryOverCommonItems(nextState);
            _inv.ApplyState(nextState);
            OnGoingRecipe = recipe;
            return RecipeChangeResult.Applied;
        }
    }
}
