/*
 * At game start, every runtime recipe of the Crafter kind is passed to ApplyLineRecipe. For each
 * recipe, that method builds a complete replacement ingredient list from cloned counts before
 * touching the recipe, so a recipe that fails any check is left exactly as it was. The recipe is
 * written only at the end, through SetIngredients and SetResult. CloneValueCount keeps the new
 * lists and the doubled result from sharing ItemCount or TagCount instances with the originals.
 */
using System.Collections.Generic;
using GameRule.Interface;
using Items;
using Items.Craft;
using Items.ValueCountSettings;
using static Items.Craft.CrafterKind;

namespace GameRule.SpecialMission.MissionInstance
{
    /// <summary>
    /// Fuel タグ5単位を木材1個に置き換え、成果物数を2倍にする。
    /// Crafter の実行時レシピへ適用する。
    /// </summary>
    public sealed class MissionRuleLineMaster : IMissionRule, IOnStartGame
    {
        /// <summary>
        /// May be null, in which case ExecuteOnStart does nothing.
        /// </summary>
        private readonly RecipeManagers _recipeManagers;

        public MissionType Type => MissionType.LineMaster;

        public MissionRuleLineMaster(RecipeManagers recipeManagers)
        {
            _recipeManagers = recipeManagers;
        }

        public void ExecuteOnStart()
        {
            if (_recipeManagers == null) return;

            foreach (var recipe in _recipeManagers.GetAllRuntimeRecipes(CrafterKind.Crafter))
            {
                ApplyLineRecipe(recipe);
            }
        }

        /// <summary>
        /// Returns true only when at least one Fuel ingredient was converted. It returns false
        /// without changes when the result is missing or "None", when a Fuel count is not a
        /// multiple of 5, or when there is no Fuel ingredient. Example: Fuel 10 + Iron 2 → result 3
        /// becomes Wood 2 + Iron 2 → result 6.
        /// </summary>
        internal static bool ApplyLineRecipe(Recipe sourceRecipe)
        {
            if (sourceRecipe?.Result?.Key == null || sourceRecipe.Result.Key.GetID() == "None") return false;

            var replacedAnyIngredient = false;
            var replacedIngredients = new List<ValueCount>(sourceRecipe.Ingredients.Count);
            foreach (var ingredient in sourceRecipe.Ingredients)
            {
                if (ingredient is TagCount { TagID: "Fuel" } fuel)
                {
                    // The method exits before any mutation, so a recipe needing Fuel 7 keeps its
                    // original ingredients and result.
                    if (fuel.Count % 5 != 0) return false;
                    var woodCount = fuel.Count / 5;
                    replacedIngredients.Add(new ItemCount("Wood", woodCount));
                    replacedAnyIngredient = true;
                }
                else
                {
                    // Non-Fuel ingredients are copied in their original order.
                    replacedIngredients.Add(CloneValueCount(ingredient));
                }
            }

            if (!replacedAnyIngredient) return false;

            // The clone is taken before SetCount so the original result instance is not changed.
            // For a ValueCount that is neither ItemCount nor TagCount, the same instance comes
            // back and its count changes in place.
            var doubledResult = CloneValueCount(sourceRecipe.Result);
            doubledResult.SetCount(doubledResult.Count * 2);
            sourceRecipe.SetIngredients(replacedIngredients);
            sourceRecipe.SetResult(doubledResult);

            return true;
        }

        private static ValueCount CloneValueCount(ValueCount valueCount)
        {
            ValueCount clone;
            if (valueCount is ItemCount item)
            {
                clone = new ItemCount(item.ItemID, item.Count);
            }
            else if (valueCount is TagCount tag)
            {
                clone = new TagCount(tag.TagID, tag.Count);
            }
            else
            {
                // Other ValueCount subtypes are returned as they are, not copied.
                clone = valueCount;
            }

            return clone;
        }
    }
}
