/*
 * Applies temporary, key-named modifiers to recipes and undoes them while keeping each recipe's
 * unmodified values. A snapshot per tracked recipe holds base values and the values last written.
 * Every public change first tracks recipes, then folds outside edits back into the bases, then
 * changes the modifier set or bases, then rebuilds. A rebuild multiplies the base require time by
 * each matching multiplier and adds each matching count delta to the base result count. The newest
 * matching override replaces the count. The results are written into the recipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Items.Craft;
using Player;

namespace Items.Craft
{
public sealed class RecipeTemporaryModifierService
{
    private readonly RecipeManagers _recipeManagers;
    /// <summary>
    /// Base values survive here after all modifiers are removed, so Clear or RemoveModifier can
    /// restore them.
    /// </summary>
    private readonly Dictionary<Recipe, RecipeSnapshot> _snapshots = new();
    /// <summary>
    /// Registering under an existing key replaces that modifier instead of stacking a second one.
    /// </summary>
    private readonly Dictionary<string, RecipeModifier> _activeModifiers = new();
    private long _nextRegistrationOrder;

    public RecipeTemporaryModifierService(RecipeManagers recipeManagers)
    {
        _recipeManagers = recipeManagers;
    }

    public void AddOrReplaceModifier(
        string key,
        Func<Recipe, bool> predicate,
        float requireTimeMultiplier,
        int resultCountDelta
    )
    {
        // A null predicate matches every recipe, and the fixed delta becomes a resolver that
        // ignores its inputs.
        AddOrReplaceModifier(
            key,
            (recipe, _, _) => predicate?.Invoke(recipe) ?? true,
            requireTimeMultiplier,
            (_, _) => resultCountDelta
        );
    }

    public void AddOrReplaceModifier(
        string key,
        Func<Recipe, float, int, bool> predicate,
        float requireTimeMultiplier,
        Func<Recipe, int, long> resultCountDeltaResolver
    )
    {
        if (string.IsNullOrEmpty(key))
            return;

        // Tracking comes first so that recipes not seen before get snapshots of their current
        // values. The capture runs while the old modifier set is still active, because undoing
        // outside edits divides by the multipliers that were in force when the values were last
        // written.
        TrackAllRecipes();
        CaptureExternalRecipeChanges();
        _activeModifiers[key] = new RecipeModifier(
            predicate ?? ((_, _, _) => true),
            requireTimeMultiplier,
            resultCountDeltaResolver ?? ((_, _) => 0),
            null,
            GetNextRegistrationOrder()
        );
        RebuildAllRecipes();
    }

    public void AddOrReplaceSnapshotResultCountOverride(
        string key,
        Func<Recipe, float, int, bool> predicate,
        int resultCountOverride
    )
    {
        if (string.IsNullOrEmpty(key))
            return;

        TrackAllRecipes();
        CaptureExternalRecipeChanges();
        // Targets are fixed now by running the predicate on current snapshot bases. The stored
        // predicate is only a set lookup, so recipes tracked later never match.
        var targetRecipes = new HashSet<Recipe>();
        // Without managers only already-tracked recipes are candidates; otherwise every runtime
        // recipe is enumerated once.
        var trackedRecipes = _recipeManagers == null
            ? _snapshots.Keys.ToArray()
            : EnumerateAllRecipes().Distinct().ToArray();
        foreach (var recipe in trackedRecipes)
        {
            if (recipe == null ||
                !_snapshots.TryGetValue(recipe, out var snapshot) ||
                !(predicate?.Invoke(recipe, snapshot.BaseRequireTime, snapshot.BaseResultCount) ?? true))
                continue;

            targetRecipes.Add(recipe);
        }

        // The multiplier is 1 and the delta is 0, so this modifier only overrides the count,
        // clamped to the allowed range.
        _activeModifiers[key] = new RecipeModifier(
            (recipe, _, _) => targetRecipes.Contains(recipe),
            1f,
            (_, _) => 0,
            (_, _) => ZALRALIAParamLimits.ClampInt(
                resultCountOverride,
                ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MIN,
                ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MAX),
            GetNextRegistrationOrder()
        );
        RebuildAllRecipes();
    }

    public void RemoveModifier(string key)
    {
        if (string.IsNullOrEmpty(key))
            return;

        if (!_activeModifiers.ContainsKey(key))
            return;

        // The capture happens before removal for the same reason as in AddOrReplaceModifier:
        // outside edits must be undone with the modifiers that produced them.
        CaptureExternalRecipeChanges();
        _activeModifiers.Remove(key);
        RebuildAllRecipes();
    }

    public void TrackAndRebuild(Recipe recipe)
    {
        if (recipe == null)
            return;

        TrackRecipe(recipe);
        CaptureExternalRecipeChanges();
        RebuildRecipe(recipe);
    }

    public void MultiplyBaseResultCount(Recipe recipe, float multiplier)
    {
        if (recipe?.Result == null)
            return;

        TrackRecipe(recipe);
        CaptureExternalRecipeChanges();
        if (!_snapshots.TryGetValue(recipe, out var snapshot))
            return;

        // Only the base is scaled and clamped; the active modifiers are applied again on top by
        // the rebuild.
        snapshot.BaseResultCount = ZALRALIAParamLimits.MultiplyAndClampInt(
            snapshot.BaseResultCount,
            multiplier,
            ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MIN,
            ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MAX);
        RebuildRecipe(recipe);
    }

    public void AddBaseResultCount(Recipe recipe, long addCount)
    {
        if (recipe?.Result == null)
            return;

        TrackRecipe(recipe);
        CaptureExternalRecipeChanges();
        if (!_snapshots.TryGetValue(recipe, out var snapshot))
            return;

        // The base count plus addCount is clamped, so a large positive or negative addCount stays
        // in range.
        snapshot.BaseResultCount = ZALRALIAParamLimits.ClampInt(
            snapshot.BaseResultCount + addCount,
            ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MIN,
            ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MAX);
        RebuildRecipe(recipe);
    }

    public void Clear()
    {
        // Snapshots are kept; only modifiers are dropped, so the rebuild writes the base values
        // back into every tracked recipe.
        CaptureExternalRecipeChanges();
        _activeModifiers.Clear();
        RebuildAllRecipes();
    }

    private void TrackAllRecipes()
    {
        if (_recipeManagers == null)
            return;

        var allRecipes = EnumerateAllRecipes();
        foreach (var recipe in allRecipes)
            TrackRecipe(recipe);
    }

    private IEnumerable<Recipe> EnumerateAllRecipes()
    {
        var recipes = _recipeManagers.GetAllRuntimeRecipes();
        foreach (var recipe in recipes)
        {
            if (recipe != null)
                yield return recipe;
        }
    }

    private void TrackRecipe(Recipe recipe)
    {
        // The first sighting fixes the base. Values present at that moment count as unmodified
        // even if another path already altered them.
        if (recipe == null || _snapshots.ContainsKey(recipe))
            return;

        _snapshots.Add(
            recipe,
            new RecipeSnapshot(recipe.RequireTime, recipe.Result?.Count ?? 0)
        );
    }

    /// <summary>
    /// Finds edits made to a recipe by other code since the last rebuild and turns them into new
    /// base values. Require time example: base 10 with one active multiplier of 0.5 gives an
    /// applied value of 5. If the recipe is then set to 6, the base becomes 6 / 0.5 = 12, and the
    /// next rebuild writes 6 again.
    /// </summary>
    private void CaptureExternalRecipeChanges()
    {
        var snapshots = _snapshots.ToArray();
        foreach (var (recipe, snapshot) in snapshots)
        {
            if (recipe == null)
                continue;

            var actualRequireTime = recipe.RequireTime;
            var actualResultCount = recipe.Result?.Count ?? 0;
            if (!UnityEngine.Mathf.Approximately(
                    actualRequireTime,
                    snapshot.LastAppliedRequireTime))
            {
                // Predicates in the reversal are evaluated with the old base values, the same ones
                // the last rebuild used.
                snapshot.BaseRequireTime = RemoveActiveRequireTimeModifiers(
                    recipe,
                    actualRequireTime,
                    snapshot.BaseRequireTime,
                    snapshot.BaseResultCount);
            }

            if (actualResultCount != snapshot.LastAppliedResultCount)
            {
                // While an override is active, the written count does not depend on the base, so
                // no base can be derived. The edit is logged and the base count is left as it was.
                if (TryGetActiveResultCountOverride(
                        recipe,
                        snapshot.BaseRequireTime,
                        snapshot.BaseResultCount,
                        out _))
                {
                    UnityEngine.Debug.LogError(
                        "ResultCount was changed outside RecipeTemporaryModifierService " +
                        $"while an override was active: {recipe.RecipeID}");
                    continue;
                }

                // Count example: base 3 with an active delta of +2 gives 5. If the recipe is set
                // to 7, the base becomes 7 - 2 = 5, clamped.
                snapshot.BaseResultCount = ZALRALIAParamLimits.ClampInt(
                    actualResultCount - GetActiveResultCountDelta(
                        recipe,
                        snapshot.BaseRequireTime,
                        snapshot.BaseResultCount),
                    ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MIN,
                    ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MAX);
            }
        }
    }

    private void RebuildAllRecipes()
    {
        // Keys are copied to an array before rebuilding each tracked recipe.
        var recipes = _snapshots.Keys.ToArray();
        foreach (var recipe in recipes)
            RebuildRecipe(recipe);
    }

    private void RebuildRecipe(Recipe recipe)
    {
        if (recipe == null || !_snapshots.TryGetValue(recipe, out var snapshot))
            return;

        // Every modifier is evaluated against base values, never against partly modified ones, so
        // matching does not depend on dictionary order.
        var targetRequireTime = ApplyActiveRequireTimeModifiers(
            recipe,
            snapshot.BaseRequireTime,
            snapshot.BaseResultCount);
        var targetResultCount = ZALRALIAParamLimits.ClampInt(
            snapshot.BaseResultCount + GetActiveResultCountDelta(
                recipe,
                snapshot.BaseRequireTime,
                snapshot.BaseResultCount),
            ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MIN,
            ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MAX
        );
        // An override replaces the summed delta entirely instead of adding to it.
        if (TryGetActiveResultCountOverride(
                recipe,
                snapshot.BaseRequireTime,
                snapshot.BaseResultCount,
                out var resultCountOverride))
        {
            targetResultCount = resultCountOverride;
        }
        SetRequireTime(recipe, targetRequireTime);
        recipe.Result?.SetCount(
            targetResultCount,
            ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MIN,
            ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MAX);
        // Listeners are notified on every rebuild, even when the values did not change.
        recipe.NotifyContentsChanged();
        // The values are read back from the recipe rather than taken from the targets, so the next
        // capture only reacts to edits made elsewhere. With no Result, the count is recorded as 0.
        snapshot.LastAppliedRequireTime = recipe.RequireTime;
        snapshot.LastAppliedResultCount = recipe.Result?.Count ?? 0;
    }

    private float ApplyActiveRequireTimeModifiers(
        Recipe recipe,
        float baseRequireTime,
        int baseResultCount)
    {
        var targetRequireTime = baseRequireTime;
        foreach (var modifier in _activeModifiers.Values)
        {
            if (!modifier.Predicate(recipe, baseRequireTime, baseResultCount))
                continue;

            targetRequireTime *= modifier.RequireTimeMultiplier;
        }

        return targetRequireTime;
    }

    private float RemoveActiveRequireTimeModifiers(
        Recipe recipe,
        float requireTime,
        float baseRequireTime,
        int baseResultCount)
    {
        // Multipliers are divided out in the reverse of the order in which they were applied.
        var reversedModifiers = _activeModifiers.Values.Reverse();
        foreach (var modifier in reversedModifiers)
        {
            // A multiplier of about zero is skipped because dividing by it would give infinity or
            // NaN.
            if (!modifier.Predicate(recipe, baseRequireTime, baseResultCount) ||
                UnityEngine.Mathf.Approximately(modifier.RequireTimeMultiplier, 0f))
                continue;

            requireTime /= modifier.RequireTimeMultiplier;
        }

        return requireTime;
    }

    private long GetActiveResultCountDelta(
        Recipe recipe,
        float baseRequireTime,
        int baseResultCount)
    {
        long resultCountDelta = 0;
        foreach (var modifier in _activeModifiers.Values)
        {
            if (!modifier.Predicate(recipe, baseRequireTime, baseResultCount))
                continue;

            resultCountDelta += modifier.ResultCountDeltaResolver(recipe, baseResultCount);
        }

        return resultCountDelta;
    }

    private bool TryGetActiveResultCountOverride(
        Recipe recipe,
        float baseRequireTime,
        int baseResultCount,
        out int resultCountOverride)
    {
        RecipeModifier appliedModifier = null;
        resultCountOverride = 0;
        foreach (var modifier in _activeModifiers.Values)
        {
            if (modifier.ResultCountOverrideResolver == null ||
                !modifier.Predicate(recipe, baseRequireTime, baseResultCount))
                continue;

            var candidateOverride = modifier.ResultCountOverrideResolver(recipe, baseResultCount);
            if (!candidateOverride.HasValue)
                continue;

            // Every matching override after the first logs an error, whether or not it wins.
            if (appliedModifier != null)
            {
                UnityEngine.Debug.LogError(
                    "Multiple ResultCount overrides target the same Recipe. " +
                    $"The newest override is used: {recipe.RecipeID}");
            }

            // The modifier with the higher registration order, that is the one registered later,
            // wins regardless of enumeration order.
            if (appliedModifier != null && appliedModifier.RegistrationOrder > modifier.RegistrationOrder)
                continue;

            appliedModifier = modifier;
            resultCountOverride = ZALRALIAParamLimits.ClampInt(
                candidateOverride.Value,
                ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MIN,
                ZALRALIAParamLimits.RECIPE_RESULT_COUNT_MAX
            );
        }

        return appliedModifier != null;
    }

    private long GetNextRegistrationOrder()
    {
        // Pre-increment makes the first order 1. Orders strictly increase, so a modifier
        // re-registered under an old key counts as the newest.
        return ++_nextRegistrationOrder;
    }

    private static void SetRequireTime(Recipe recipe, float targetRequireTime)
    {
        recipe.SetRequireTime(targetRequireTime);
    }

    /// <summary>
    /// The base values are the recipe's values without modifiers. The last-applied values are what
    /// the last rebuild left in the recipe and are compared to detect outside edits. Both start
    /// equal because nothing has been applied yet.
    /// </summary>
    private sealed class RecipeSnapshot
    {
        public RecipeSnapshot(float baseRequireTime, int baseResultCount)
        {
            BaseRequireTime = baseRequireTime;
            BaseResultCount = baseResultCount;
            LastAppliedRequireTime = baseRequireTime;
            LastAppliedResultCount = baseResultCount;
        }

        public float BaseRequireTime { get; set; }
        public int BaseResultCount { get; set; }
        public float LastAppliedRequireTime { get; set; }
        public int LastAppliedResultCount { get; set; }
    }

    /// <summary>
    /// An immutable modifier entry. Predicate receives the recipe with its base require time and
    /// base count, and both resolvers receive the base count. An override resolver returning null
    /// means no override for that recipe.
    /// </summary>
    private sealed class RecipeModifier
    {
        public RecipeModifier(
            Func<Recipe, float, int, bool> predicate,
            float requireTimeMultiplier,
            Func<Recipe, int, long> resultCountDeltaResolver,
            Func<Recipe, int, int?> resultCountOverrideResolver,
            long registrationOrder)
        {
            Predicate = predicate;
            RequireTimeMultiplier = requireTimeMultiplier;
            ResultCountDeltaResolver = resultCountDeltaResolver;
            ResultCountOverrideResolver = resultCountOverrideResolver;
            RegistrationOrder = registrationOrder;
        }

        public Func<Recipe, float, int, bool> Predicate { get; }
        public float RequireTimeMultiplier { get; }
        public Func<Recipe, int, long> ResultCountDeltaResolver { get; }
        public Func<Recipe, int, int?> ResultCountOverrideResolver { get; }
        public long RegistrationOrder { get; }
    }
}
}
