/*
 * Holds one process-wide long-craft tax, made of a threshold in seconds and a require-time
 * multiplier. Apply validates and stores both, and Clear switches the tax off.
 * GetEffectiveRequireTime lengthens a recipe's base time once its time at the given work speed
 * reaches the threshold.
 */
using Items.Craft;
using Player;
using UnityEngine;

namespace Tax
{
    public static class TaxRecipeCraftTimeService
    {
        private static bool _isActive;
        private static float _thresholdSeconds = float.PositiveInfinity;
        private static float _requireTimeMultiplier = 1f;
        public static void Apply(float thresholdSeconds, float requireTimeMultiplier)
        {
            var hasValidThreshold = !float.IsNaN(thresholdSeconds) && !float.IsInfinity(thresholdSeconds);
            // しきい値と倍率の両方を検証してから税状態を更新する。
            var hasValidMultiplier = !float.IsNaN(requireTimeMultiplier) &&
                                     !float.IsInfinity(requireTimeMultiplier) &&
                                     requireTimeMultiplier > 1f;
            // The tax is active only when the threshold is finite and the multiplier is finite and
            // above 1. An invalid part is stored as its neutral value: an infinite threshold or a
            // multiplier of 1.
            _isActive = hasValidThreshold && hasValidMultiplier;
            _thresholdSeconds = hasValidThreshold
                ? UnityEngine.Mathf.Max(0f, thresholdSeconds)
                : float.PositiveInfinity;
            _requireTimeMultiplier = hasValidMultiplier
                ? requireTimeMultiplier
                : 1f;
        }

        public static void Clear()
        {
            _isActive = false;
            _thresholdSeconds = float.PositiveInfinity;
            _requireTimeMultiplier = 1f;
        }

        public static float GetEffectiveRequireTime(Recipe recipe, float workSpeed)
        {
            if (recipe == null || recipe.RequireTime <= 0f) return 0f;
            if (!_isActive || workSpeed <= 0f || float.IsNaN(workSpeed) || float.IsInfinity(workSpeed))
            {
                return recipe.RequireTime;
            }
            // The threshold check uses time divided by work speed, but the multiplier scales the
            // plain RequireTime. Example: RequireTime 10, work speed 0.5, threshold 15. 10 / 0.5 =
            // 20 is not below 15, so the result is 10 × 2 = 20, clamped to the recipe time limits.
            // At work speed 2 the time is 5, so 10 is returned unchanged.
            if (recipe.RequireTime / workSpeed < _thresholdSeconds)
            {
                return recipe.RequireTime;
            }
            return ZALRALIAParamLimits.MultiplyAndClampFloat(
                recipe.RequireTime,
                _requireTimeMultiplier,
                ZALRALIAParamLimits.RECIPE_REQUIRE_TIME_MIN,
                ZALRALIAParamLimits.RECIPE_REQUIRE_TIME_MAX);
        }
    }
}
