/*
 * Fixed tuning tables for the tax effects. Each array holds three entries, for indices 0 to 2, the
 * same count as TaxSlotConstants.SlotCount.
 */
using Items;
using Items.Tag;
using Utility.Localization;

namespace Tax
{
    public static class TaxEffectParameters
    {
        public const int SAMPLE_PROVISION_RESULT_COUNT_OVERRIDE = 1;
        /// <summary>
        /// The thresholds fall while the next array's multipliers rise: index 0 holds 15 and 2, and
        /// index 2 holds 3 and 5.
        /// </summary>
        public static readonly float[] LONGER_CRAFT_REQUIRE_TIME_THRESHOLDS = { 15f, 5f, 3f };
        public static readonly float[] LONGER_CRAFT_REQUIRE_TIME_MULTIPLIERS = { 2f, 3f, 5f };
        public static readonly int[] SAMPLE_PROVISION_RESULT_COUNT_THRESHOLDS = { 4, 3, 2 };
        public static readonly int[] REDUCE_TAG_CRAFT_RESULT_COUNT_DELTAS = { -1, -5, -10 };
        public static readonly int[] REDUCE_ITEM_CRAFT_RESULT_COUNT_DELTAS = { -1, -5, -10 };
        public static readonly float[] SLOW_CONVEYOR_REDUCTION_RATES = { 0.5f, 0.75f, 0.9f };
        public static readonly float[] HARVEST_ROCK_TOUGHNESS_MULTIPLIERS = { 2f, 5f, 10f };
        public static readonly float[] HARVEST_TREE_TOUGHNESS_MULTIPLIERS = { 2f, 5f, 10f };
        public static readonly int[] CUT_LOCAL_TAG_CHANCE_PERCENTS = { 25, 50, 100 };
        public static readonly int[] CUT_BUFF_CASH_CHANCE_PERCENTS = { 25, 50, 100 };
        public static readonly int[] CENTRALIZATION_DELIVERY_CANCELLATION_CHANCE_PERCENTS = { 25, 50, 100 };
        public static readonly int[] FAM_COUNT_PENALTIES_PER_FAM = { 10, 40, 160 };
        public static readonly int[] LAND_COUNT_PENALTIES_PER_LAND = { 50, 200, 800 };
        public static readonly int[] ORDER_EXECUTE_PENALTIES_PER_ORDER = { 5, 50, 500 };
        public static readonly int[] NO_TAG_RANDOM_PATRON_CHANCE_PERCENTS = { 25, 50, 100 };
        /// <summary>
        /// Unlike the other multiplier tables, these values are below 1 and shrink as the index
        /// grows, from 0.9 down to 0.5.
        /// </summary>
        public static readonly float[] LOCK_RANDOM_PATRON_WORK_SPEED_MULTIPLIERS = { 0.9f, 0.75f, 0.5f };
    }
}
