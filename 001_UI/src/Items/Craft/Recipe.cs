/*
 * Serializable crafting recipe made of an ID, a result, an ingredient list and a craft time, each
 * kept inside the player parameter limits by the constructor and setters. Setters and multipliers
 * clamp and then raise OnChanged so observers can refresh; the constructor clamps the same way but
 * raises nothing. Ingredients that share a type and key are merged in place. GetDemandItems and
 * GetDemandTags split the list by runtime type.
 */
using System;
using System.Collections.Generic;
using Items.ValueCountSettings;
using R3;

namespace Items.Craft
{
    [Serializable]
    public class Recipe
    {
        /// <summary>
        /// Excluded from serialization and created on first use, so deserialized instances still
        /// get a working subject.
        /// </summary>
        [NonSerialized] private Subject<Unit> _onChanged;

        public string RecipeID;
        public Observable<Unit> OnChanged => _onChanged ??= new Subject<Unit>();
        public ValueCount Result { get; private set; }

        /// <summary>
        /// Clamps the passed object's count in place before storing it, so the caller's instance
        /// changes too; a null result is stored and still notifies.
        /// </summary>
        public void SetResult(ValueCount r)
        {
            r?.SetCount(r.Count, Player.ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MIN, Player.ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MAX);
            Result = r;
            NotifyContentsChanged();
        }

        public List<ValueCount> Ingredients { get; private set; }

        /// <summary>
        /// The caller's list is compacted and merged in place, then stored by reference.
        /// </summary>
        public void SetIngredients(List<ValueCount> i)
        {
            NormalizeIngredients(i);
            Ingredients = i;
            NotifyContentsChanged();
        }

        public float RequireTime { get; private set; }

        public void SetRequireTime(float requireTime)
        {
            var normalizedRequireTime = ClampRequireTime(requireTime);
            // Skips the notification when the clamped value is effectively unchanged.
            if (UnityEngine.Mathf.Approximately(RequireTime, normalizedRequireTime))
            {
                return;
            }

            RequireTime = normalizedRequireTime;
            NotifyContentsChanged();
        }

        /// <summary>
        /// Goes through SetRequireTime, so the product is clamped, and a NaN product lands on the
        /// placeholder time.
        /// </summary>
        public void MultiplyRequireTime(float multiplier)
        {
            SetRequireTime(RequireTime * multiplier);
        }

        /// <summary>
        /// Notifies even when Result is null and nothing changed.
        /// </summary>
        public void MultiplyResultCount(float multiplier)
        {
            Result?.MultiplyCount(
                multiplier,
                Player.ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MIN,
                Player.ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MAX);
            NotifyContentsChanged();
        }

        public void NotifyContentsChanged()
        {
            (_onChanged ??= new Subject<Unit>()).OnNext(Unit.Default);
        }

        /// <summary>
        /// Unlike the setters, construction raises no OnChanged event.
        /// </summary>
        public Recipe(string recipeID, ValueCount result, List<ValueCount> ingredients,
            float requireTime = 3.0f)
        {
            RecipeID = recipeID;
            Result = result;
            Ingredients = ingredients;
            Result?.SetCount(Result.Count, Player.ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MIN, Player.ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MAX);
            NormalizeIngredients(Ingredients);
            RequireTime = ClampRequireTime(requireTime);
        }

        private static float ClampRequireTime(float requireTime)
        {
            // NaN and any value at or below the placeholder return the placeholder itself and skip
            // the min/max clamp; only larger values are clamped.
            if (float.IsNaN(requireTime) || requireTime <= Player.ZALRALIAParamLimits.RECIPE_REQUIRE_TIME_PLACEHOLDER)
            {
                return Player.ZALRALIAParamLimits.RECIPE_REQUIRE_TIME_PLACEHOLDER;
            }

            return Player.ZALRALIAParamLimits.ClampFloat(
                requireTime,
                Player.ZALRALIAParamLimits.RECIPE_REQUIRE_TIME_MIN,
                Player.ZALRALIAParamLimits.RECIPE_REQUIRE_TIME_MAX);
        }

        /// <summary>
        /// Merges ingredients with the same runtime type and key ID into the first occurrence,
        /// keeps their order, and trims the leftover tail. Example: [ItemCount A×2, TagCount B×1,
        /// ItemCount A×3] becomes [ItemCount A×5, TagCount B×1], with the first A object's count
        /// raised, provided 5 is inside the ingredient limits.
        /// </summary>
        private static void NormalizeIngredients(List<ValueCount> ingredients)
        {
            if (ingredients == null)
            {
                return;
            }

            var merged = new Dictionary<(Type Type, string Key), ValueCount>();
            var writeIndex = 0;
            for (var i = 0; i < ingredients.Count; i++)
            {
                var ingredient = ingredients[i];
                // Each count is clamped before merging, and AddCount clamps the merged sum again.
                ingredient?.SetCount(
                    ingredient.Count,
                    Player.ZALRALIAParamLimits.RECIPE_INGREDIENT_COUNT_MIN,
                    Player.ZALRALIAParamLimits.RECIPE_INGREDIENT_COUNT_MAX);

                // Null entries and entries without a key are kept as they are and are never
                // merged.
                if (ingredient?.Key == null)
                {
                    ingredients[writeIndex++] = ingredient;
                    continue;
                }

                // The type is part of the key, so an item and a tag that share an ID stay
                // separate.
                var key = (ingredient.GetType(), ingredient.Key.GetID());
                if (merged.TryGetValue(key, out var existing))
                {
                    existing.AddCount(
                        ingredient.Count,
                        Player.ZALRALIAParamLimits.RECIPE_INGREDIENT_COUNT_MIN,
                        Player.ZALRALIAParamLimits.RECIPE_INGREDIENT_COUNT_MAX);
                }
                else
                {
                    merged.Add(key, ingredient);
                    ingredients[writeIndex++] = ingredient;
                }
            }

            if (writeIndex < ingredients.Count)
            {
                ingredients.RemoveRange(writeIndex, ingredients.Count - writeIndex);
            }
        }

        /// <summary>
        /// Filters by runtime type and returns a new list holding the same ingredient objects.
        /// </summary>
        public List<ItemCount> GetDemandItems()
        {
            var items = new List<ItemCount>();
            foreach (var i in Ingredients)
            {
                if (i is ItemCount demandItem)
                {
                    items.Add(demandItem);
                }
            }

            return items;
        }
        public List<TagCount> GetDemandTags()
        {
            var tags = new List<TagCount>();
            foreach (var i in Ingredients)
            {
                if (i is TagCount demandTag)
                {
                    tags.Add(demandTag);
                }
            }

            return tags;
        }
    }
}
