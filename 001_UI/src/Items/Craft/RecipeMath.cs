/*
 * Applies numeric modifiers to Recipe objects in place: scaling the required time, scaling or
 * adding to result counts, and scaling or adding to ingredient counts. Each public method walks
 * the given observable list and then the optional unavailable list, calls a private per-recipe
 * helper, and collects into a new ObservableList only the recipes the helper reports as changed,
 * so callers can see which recipes were affected. Optional ID lists limit the change to matching
 * keys, with null meaning every recipe. Result changes go through the RecipeManagers modifier
 * service when one exists; otherwise they edit the result directly and raise the change
 * notification.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using ObservableCollections;

namespace Items.Craft
{
    public static class RecipeMath
    {
        /// <summary>
        /// 所要時間を倍率で変更する
        /// </summary>
        /// <param name="targetRecipes">対象レシピ</param>
        /// <param name="multiplier">乗算する値</param>
        public static ObservableList<Recipe> MultiplyRequireTime(ObservableList<Recipe> targetRecipes, float multiplier, List<Recipe> unavailableRecipes = null)
        {
            // A new list is built on each call, but it holds the same recipe instances that were
            // changed, not copies.
            ObservableList<Recipe> recipeList = new ObservableList<Recipe>();
            foreach (Recipe recipe in targetRecipes)
            {
                //条件を満たしている場合は乗算する
                Recipe culcRecipe = MultiplyRequireTime(recipe, multiplier);
                if (culcRecipe != null) recipeList.Add(culcRecipe);
            }
            //未所持レシピも計算
            if (unavailableRecipes != null)
            {
                foreach (Recipe recipe in unavailableRecipes)
                {
                    //条件を満たしている場合は乗算する
                    Recipe culcRecipe = MultiplyRequireTime(recipe, multiplier);
                    if (culcRecipe != null) recipeList.Add(culcRecipe);
                }
            }
            return recipeList;
        }

        /// <summary>
        /// 所要時間を倍率で変更する
        /// </summary>
        /// <param name="targetRecipe">対象レシピ</param>
        /// <param name="multiplier">乗算する値</param>
        private static Recipe MultiplyRequireTime(Recipe targetRecipe, float multiplier)
        {
            targetRecipe.MultiplyRequireTime(multiplier);
            return targetRecipe;
        }

        /// <summary>
        /// 結果個数を倍率で変更する（Itemのみ）
        /// </summary>
        /// <param name="targetRecipes">対象レシピ</param>
        /// <param name="multiplier">乗算する値</param>
        /// <param name="targetIDs">対象ID(nullなら全部)</param>
        public static ObservableList<Recipe> MultiplyResultCount(ObservableList<Recipe> targetRecipes, float multiplier, List<string> targetIDs = null, List<Recipe> unavailableRecipes = null)
        {
            ObservableList<Recipe> recipeList = new ObservableList<Recipe>();
            foreach (Recipe recipe in targetRecipes)
            {
                //条件を満たしている場合は乗算する
                Recipe culcRecipe = MultiplyResultCountInternal(recipe, multiplier, targetIDs);
                if (culcRecipe != null) recipeList.Add(culcRecipe);
            }
            //未所持レシピも計算
            if (unavailableRecipes != null)
            {
                foreach (Recipe recipe in unavailableRecipes)
                {
                    //条件を満たしている場合は乗算する
                    Recipe culcRecipe = MultiplyResultCountInternal(recipe, multiplier, targetIDs);
                    if (culcRecipe != null) recipeList.Add(culcRecipe);
                }
            }
            return recipeList;
        }

        /// <summary>
        /// 結果個数を倍率で変更する（Itemのみ）
        /// </summary>
        /// <param name="targetRecipe">対象レシピ</param>
        /// <param name="multiplier">乗算する値</param>
        /// <param name="targetIDs">対象ID(nullなら全部)</param>
        private static Recipe MultiplyResultCountInternal(Recipe targetRecipe, float multiplier, List<string> targetIDs = null)
        {
            //結果にアイテムを持っている場合のみ処理を進める
            bool modifiedContents = false;
            // Matching uses the result key's GetID(). With targetIDs null every recipe qualifies;
            // with an empty list none do.
            if (targetIDs == null || targetIDs.Contains(targetRecipe.Result.Key.GetID()))
            {
                // When RecipeManagers.instance exists and exposes a modifier service, the
                // multiplication goes to its MultiplyBaseResultCount. Otherwise the result count
                // is multiplied directly, within RECIPE_RESULT_COUNT_MIN and
                // RECIPE_RESULT_COUNT_MAX, and listeners are notified here.
                RecipeTemporaryModifierService modifiers = RecipeManagers.instance?.RecipeModifiers;
                if (modifiers != null)
                {
                    modifiers.MultiplyBaseResultCount(targetRecipe, multiplier);
                }
                else
                {
                    targetRecipe.Result.MultiplyCount(
                        multiplier,
                        Player.ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MIN,
                        Player.ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MAX);
                    targetRecipe.NotifyContentsChanged();
                }

                modifiedContents = true;
            }

            if (!modifiedContents)
            {
                return null;
            }
            return targetRecipe;
        }

        /// <summary>
        /// 素材個数を倍率で変更する
        /// </summary>
        /// <param name="targetRecipes">対象レシピ</param>
        /// <param name="multiplier">乗算する値</param>
        /// <param name="targetIDs">対象ID(nullなら全部)</param>
        public static ObservableList<Recipe> MultiplyIngredientCount(ObservableList<Recipe> targetRecipes, float multiplier, List<string> targetIDs = null, List<Recipe> unavailableRecipes = null)
        {
            ObservableList<Recipe> recipeList = new ObservableList<Recipe>();
            foreach (Recipe recipe in targetRecipes)
            {
                //条件を満たしている場合は乗算する
                Recipe culcRecipe = MultiplyIngredientCountInternal(recipe, multiplier, targetIDs);
                if (culcRecipe != null) recipeList.Add(culcRecipe);
            }
            //未所持レシピも計算
            if (unavailableRecipes != null)
            {
                foreach (Recipe recipe in unavailableRecipes)
                {
                    //条件を満たしている場合は乗算する
                    Recipe culcRecipe = MultiplyIngredientCountInternal(recipe, multiplier, targetIDs);
                    if (culcRecipe != null) recipeList.Add(culcRecipe);
                }
            }
            return recipeList;
        }

        /// <summary>
        /// 素材個数を倍率で変更する
        /// </summary>
        /// <param name="targetRecipe">対象レシピ</param>
        /// <param name="multiplier">乗算する値</param>
        /// <param name="targetIDs">対象ID(nullなら全部)</param>
        private static Recipe MultiplyIngredientCountInternal(Recipe targetRecipe, float multiplier, List<string> targetIDs = null)
        {
            //素材にアイテムを持っている場合のみ処理を進める
            bool modified = false;
            // Each matching ingredient is multiplied within the ingredient limits. One
            // notification is raised per recipe after the loop, and only if some ingredient
            // matched. Example: with ingredients A and B and targetIDs [A], only A changes and the
            // recipe is still returned.
            foreach (Items.ValueCountSettings.ValueCount ingredient in targetRecipe.Ingredients)
            {
                if (targetIDs == null || targetIDs.Contains(ingredient.Key.GetID()))
                {
                    ingredient.MultiplyCount(
                        multiplier,
                        Player.ZALRALIAParamLimits.RECIPE_INGREDIENT_COUNT_MIN,
                        Player.ZALRALIAParamLimits.RECIPE_INGREDIENT_COUNT_MAX);
                    modified = true;
                }
            }
            if (modified == false) return null;
            targetRecipe.NotifyContentsChanged();
            return targetRecipe;
        }

        /// <summary>
        /// 素材個数に値を加算する
        /// </summary>
        /// <param name="targetRecipes">対象レシピ</param>
        /// <param name="addCount">加算する個数</param>
        /// <param name="targetIDs">対象ID(nullなら全部)</param>
        public static ObservableList<Recipe> AddIngredientCount(ObservableList<Recipe> targetRecipes, int addCount, List<string> targetIDs = null, List<Recipe> unavailableRecipes = null)
        {
            ObservableList<Recipe> recipeList = new ObservableList<Recipe>();
            foreach (Recipe recipe in targetRecipes)
            {
                Recipe culcRecipe = AddIngredientCountInternal(recipe, addCount, targetIDs);
                if (culcRecipe != null) recipeList.Add(culcRecipe);
            }
            if (unavailableRecipes != null)
            {
                foreach (Recipe recipe in unavailableRecipes)
                {
                    Recipe culcRecipe = AddIngredientCountInternal(recipe, addCount, targetIDs);
                    if (culcRecipe != null) recipeList.Add(culcRecipe);
                }
            }
            return recipeList;
        }

        /// <summary>
        /// 素材個数に値を加算する(内部)
        /// </summary>
        /// <param name="targetRecipe">対象レシピ</param>
        /// <param name="addCount">加算する個数</param>
        /// <param name="targetIDs">対象ID(nullなら全部)</param>
        private static Recipe AddIngredientCountInternal(Recipe targetRecipe, int addCount, List<string> targetIDs = null)
        {
            bool modified = false;
            foreach (Items.ValueCountSettings.ValueCount ingredient in targetRecipe.Ingredients)
            {
                if (targetIDs == null || targetIDs.Contains(ingredient.Key.GetID()))
                {
                    ingredient.AddCount(addCount, Player.ZALRALIAParamLimits.RECIPE_INGREDIENT_COUNT_MIN, Player.ZALRALIAParamLimits.RECIPE_INGREDIENT_COUNT_MAX);
                    modified = true;
                }
            }
            if (modified == false) return null;
            targetRecipe.NotifyContentsChanged();
            return targetRecipe;
        }

        /// <summary>
        /// 結果個数に値を加算する
        /// </summary>
        /// <param name="targetRecipes">対象レシピ</param>
        /// <param name="addCount">加算する個数</param>
        /// <param name="targetResultIDs">対象ID(nullなら全部)</param>
        public static ObservableList<Recipe> AddResultCount(ObservableList<Recipe> targetRecipes, int addCount, List<string> targetResultIDs = null, List<Recipe> unavailableRecipes = null)
        {
            ObservableList<Recipe> recipeList = new ObservableList<Recipe>();
            foreach (Recipe recipe in targetRecipes)
            {
                Recipe culcRecipe = AddResultCountInternal(recipe, addCount, targetResultIDs);
                if (culcRecipe != null) recipeList.Add(culcRecipe);
            }
            if (unavailableRecipes != null)
            {
                foreach (Recipe recipe in unavailableRecipes)
                {
                    Recipe culcRecipe = AddResultCountInternal(recipe, addCount, targetResultIDs);
                    if (culcRecipe != null) recipeList.Add(culcRecipe);
                }
            }
            return recipeList;
        }

        /// <summary>
        /// 結果個数に値を加算する(内部)
        /// </summary>
        /// <param name="targetRecipe">対象レシピ</param>
        /// <param name="addCount">加算する個数</param>
        /// <param name="targetResultIDs">対象ID(nullなら全部)</param>
        private static Recipe AddResultCountInternal(Recipe targetRecipe, int addCount, List<string> targetResultIDs = null)
        {
            bool modified = false;
            //結果にアイテムを持っている場合のみ処理を進める
            if (targetResultIDs == null || targetResultIDs.Contains(targetRecipe.Result.Key.GetID()))
            {
                RecipeTemporaryModifierService modifiers = RecipeManagers.instance?.RecipeModifiers;
                if (modifiers != null)
                {
                    modifiers.AddBaseResultCount(targetRecipe, addCount);
                }
                else
                {
                    targetRecipe.Result.AddCount(
                        addCount,
                        Player.ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MIN,
                        Player.ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MAX);
                    targetRecipe.NotifyContentsChanged();
                }

                modified = true;
            }
            if (modified == false) return null;
            return targetRecipe;
        }
    }
}
