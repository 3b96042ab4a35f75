/*
 * Demand that is satisfied while a given recipe is available to a crafter kind. On completion it
 * records the recipe as consumed and removes it from that crafter's recipe manager. Progress is
 * shown as 0 or 1 out of a fixed goal of 1. The check runs live against the global recipe managers
 * on every call.
 */
using System.Collections.Generic;
using System.Linq;
using GameState;
using Items.Craft;

namespace Items.IDemands
{
    /// <summary>
    /// 指定レシピの有無を判定し、完了時にレシピ管理から削除する。
    /// </summary>
    public class RecipeRemoveDemand : IDemand
    {
        private readonly CrafterKind _crafterKind;
        private readonly string _recipeID;
        private readonly string _descriptionKey;

        public RecipeRemoveDemand(CrafterKind crafterKind, string recipeID, string descriptionKey = null)
        {
            _crafterKind = crafterKind;
            _recipeID = recipeID;
            _descriptionKey = descriptionKey;
        }

        public string GetDescription()
        {
            // Without a key the description is empty; with one, it is formatted with no
            // placeholders.
            if (!string.IsNullOrWhiteSpace(_descriptionKey))
            {
                return DemandDescriptionFormatter.Format(_descriptionKey, new Dictionary<string, string>());
            }

            return string.Empty;
        }

        public int GetCurrentCount()
        {
            if (!HasRecipe())
            {
                return 0;
            }
            return 1;
        }

        public int GetGoalCount()
        {
            return 1;
        }

        /// <summary>
        /// The goal is fixed at 1, so new values are ignored.
        /// </summary>
        public void SetGoalCount(int newGoalCount)
        {

        }

        public bool IsSatisfied()
        {
            // レシピありならTrue
            return HasRecipe();
        }

        public void OnComplete()
        {
            // The record is made before the lookup, so it happens even when the recipe is then not
            // found in the manager.
            GameStateManager.Instance?.RecordConsumedDemandRecipe(_recipeID);

            // 指定されたレシピをレシピ管理から削除
            CraftRecipeManager manager = RecipeManagers.instance?.GetManager(_crafterKind);
            // Only the first recipe whose ID matches is removed.
            Recipe recipe = manager?.GetRecipes().FirstOrDefault(current => current?.RecipeID == _recipeID);
            if (recipe == null)
            {
                return;
            }

            manager.RemoveRecipe(recipe);
        }

        public IDemand Clone()
        {
            return new RecipeRemoveDemand(_crafterKind, _recipeID, _descriptionKey);
        }

        public string GetDemandedID()
        {
            return _recipeID;
        }

        private bool HasRecipe()
        {
            return ContainsRecipe(RecipeManagers.instance?.GetAllAvailableRecipes(_crafterKind), _recipeID);
        }

        internal static bool ContainsRecipe(IEnumerable<Recipe> recipes, string recipeID)
        {
            // A null list, null entries and no match all give false.
            return recipes?.Any(recipe => recipe?.RecipeID == recipeID) == true;
        }
    }
}
