/*
 * Holds min/max bounds for game parameters, plus helpers that add or multiply and clamp the
 * result. ClampInt takes a long and returns min when value ≤ min, max when value ≥ max, and
 * otherwise the cast value; min is tested first, so a min above max yields min. AddAndClampInt
 * widens to long before adding, so 999999999 + 5 becomes 1000000004 and clamps to RECORD_MAX
 * instead of wrapping. The float helpers compute the sum or product in double and map NaN to min.
 * Most integer counts share RECORD_MAX as their ceiling.
 */
using System;

namespace Player
{
    public static class ZALRALIAParamLimits
    {
        //値の型是整数 : 3 * 9 桁
        public static readonly int RECORD_MAX = 999999999;
        /// <summary>
        /// Mirrors RECORD_MAX, so recorded values span −999,999,999 to 999,999,999.
        /// </summary>
        public static readonly int RECORD_MIN = -999999999;

        //ここから クラフトレシピ
        //クラフト成果物
        public static readonly int RECIPE_RESULT_COUNT_MAX = RECORD_MAX;
        public static readonly int RECIPE_RESULT_COUNT_MIN = 0;

        //クラフト材料
        public static readonly int RECIPE_INGREDIENT_COUNT_MAX = RECORD_MAX;
        public static readonly int RECIPE_INGREDIENT_COUNT_MIN = 0;

        //クラフトタイム(sec)
        public static readonly float RECIPE_REQUIRE_TIME_MAX = 99999;
        /// <summary>
        /// The minimum craft time is positive, so a time clamped to these bounds never reaches
        /// zero.
        /// </summary>
        public static readonly float RECIPE_REQUIRE_TIME_MIN = 0.0001F;
        public static readonly float RECIPE_REQUIRE_TIME_PLACEHOLDER = 0; //非アクティブ
        //ここまで クラフトレシピ

        //アイテム出現時のタグの出現数
        public static readonly int ITEM_TAG_COUNT_MAX = RECORD_MAX;
        public static readonly int ITEM_TAG_COUNT_MIN = 0;

        //ここから ファム
        //ファムの作り出す収穫物の効果時間倍率
        public static readonly float FAM_WORK_SPEED_MAX = 99999F;
        public static readonly float FAM_WORK_SPEED_MIN = 0F;

        //ファムの効果範囲
        public static readonly float FAM_CARRYING_RANGE_MAX = 99F;
        public static readonly float FAM_CARRYING_RANGE_MIN = 0F;

        //ファムの自動回収量
        public static readonly float FAM_PICK_UP_COUNT_MAX = 99999F;
        public static readonly float FAM_PICK_UP_COUNT_MIN = 0F;

        //ファムの自身が所有する収納セル数
        public static readonly int FAM_INVENTORY_CELLS_MAX = 1000;
        /// <summary>
        /// The only minimum of 1 here, so a clamped fam inventory always keeps at least one cell.
        /// </summary>
        public static readonly int FAM_INVENTORY_CELLS_MIN = 1;

        //ファムの物資搬送量 /s
        public static readonly float FAM_TRANSPORT_COUNT_PER_SEC_MAX = 99F;
        public static readonly float FAM_TRANSPORT_COUNT_PER_SEC_MIN = 0F;
        //ここまで ファム

        //収穫物ドロップ量
        public static readonly int HARVESTABLE_DROP_COUNT_MAX = 99999;
        public static readonly int HARVESTABLE_DROP_COUNT_MIN = 0;

        //収穫物レアドロップ率
        public static readonly float HARVESTABLE_RARE_CHANCE_MAX = 1F;
        public static readonly float HARVESTABLE_RARE_CHANCE_MIN = 0F;

        //土地の購入価格
        public static readonly int LAND_PRICE_MAX = RECORD_MAX;
        public static readonly int LAND_PRICE_MIN = 0;

        //プレイヤー
        public static readonly int INVENTORY_CELL_COUNT = 11;
        /// <summary>
        /// Equals int.MaxValue.
        /// </summary>
        public static readonly int INVENTORY_CELL_CAPACITY = 2147483647; //32bit int max

        //値をroundしてInt変換する
        public static int ClampInt(long value, int min, int max)
            => value <= min ? min : value >= max ? max : (int)value;
        //現在の値に対し、足して範囲内に丸める
        public static int AddAndClampInt(int current, int add, int min, int max)
            => ClampInt((long)current + add, min, max);
        // 現在の値に倍率をかけ、範囲内に丸めつつ小数点以下は切り捨てる
        public static int MultiplyAndClampInt(int current, float multiplier, int min, int max)
        {
            // The product is computed in float, with about seven significant digits, so large
            // counts are rounded before the comparisons. For example, 999999999 becomes 1e9 and
            // clamps to max.
            float product = current * multiplier;

            // NaN fails every comparison below and would otherwise reach the floor and cast, so it
            // is mapped to min here.
            if (float.IsNaN(product))
            {
                return min;
            }

            // Infinite products are caught by this check or the next, so ±infinity clamps to min
            // or max.
            if (product <= min)
            {
                return min;
            }

            if (product >= max)
            {
                return max;
            }

            // Math.Floor rounds toward negative infinity: 7 × 1.5 = 10.5 gives 10, and a product
            // of −3.5 gives −4 when min allows it.
            return (int)Math.Floor(product);
        }
        //値をClampFloat変換する
        public static float ClampFloat(double value, float min, float max)
            => double.IsNaN(value) ? min : value <= min ? min : value >= max ? max : (float)value;
        //現在の値に対し、足して範囲内に丸める
        public static float AddAndClampFloat(float current, float add, float min, float max)
            => ClampFloat((double)current + add, min, max);
        //現在の値に対し、掛けて範囲内に丸める
        public static float MultiplyAndClampFloat(float current, float multiplier, float min, float max)
            => ClampFloat((double)current * multiplier, min, max);
    }
}
