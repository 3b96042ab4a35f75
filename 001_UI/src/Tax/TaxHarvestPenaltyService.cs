/*
 * Keeps two process-wide toughness multipliers, one for rock harvestables and one for plant
 * harvestables, and applies them when GetEffectiveToughness is asked for a toughness. The Apply
 * methods store a sanitized multiplier. The Clear methods, including ClearAll, put it back to 1.
 * Other harvestable types are returned unscaled.
 */
using Harvestable;

namespace Tax
{
    public static class TaxHarvestPenaltyService
    {
        private static float _rockToughnessMultiplier = 1f;
        private static float _treeToughnessMultiplier = 1f;
        public static void ApplyRockToughnessMultiplier(float multiplier)
        {
            _rockToughnessMultiplier = SanitizeToughnessMultiplier(multiplier);
        }

        public static void ClearRockToughnessMultiplier()
        {
            _rockToughnessMultiplier = 1f;
        }

        public static void ApplyTreeToughnessMultiplier(float multiplier)
        {
            _treeToughnessMultiplier = SanitizeToughnessMultiplier(multiplier);
        }

        public static void ClearTreeToughnessMultiplier()
        {
            _treeToughnessMultiplier = 1f;
        }

        public static void ClearAll()
        {
            _rockToughnessMultiplier = 1f;
            _treeToughnessMultiplier = 1f;
        }

        /// <summary>
        /// Rock is tested before plant, so a type matching both would take the rock multiplier.
        /// Example: toughness 7 with multiplier 2.5 gives 17.5, floored to 17. For a rock or plant,
        /// toughness 0 gives 0 even at multiplier 1, and is raised to 1.
        /// </summary>
        public static int GetEffectiveToughness(HarvestableType type, int currentToughness)
        {
            float multiplier;
            if (HarvestableDB.IsTypeRock(type))
            {
                multiplier = _rockToughnessMultiplier;
            }
            else if (HarvestableDB.IsTypePlant(type))
            {
                multiplier = _treeToughnessMultiplier;
            }
            else
            {
                return currentToughness;
            }

            var rawToughness = currentToughness * (double)multiplier;
            // NaN と上限超過は伝播させず、切捨て後も 1 以上を保つ。
            if (double.IsNaN(rawToughness) || rawToughness <= 1.0)
            {
                return 1;
            }
            if (rawToughness >= int.MaxValue)
            {
                return int.MaxValue;
            }
            return (int)System.Math.Floor(rawToughness);
        }

        /// <summary>
        /// NaN and values below 1 become 1, so a stored multiplier can only raise toughness.
        /// Positive infinity passes through and turns any positive toughness into int.MaxValue.
        /// </summary>
        private static float SanitizeToughnessMultiplier(float multiplier)
        {
            return float.IsNaN(multiplier) || multiplier < 1f ? 1f : multiplier;
        }
    }
}
