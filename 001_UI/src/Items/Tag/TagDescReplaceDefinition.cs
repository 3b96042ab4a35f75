/*
 * Supplies, for each tag ID, parallel arrays of placeholder tokens and the text that replaces them
 * in a tag description. The i-th token pairs with the i-th value. Most entries sit in a static map
 * whose values are built once, on first use of the class. TryGet answers four tag IDs with arrays
 * built on each call instead, and two of those depend on the description value mode and the
 * current patron.
 */
using System.Collections.Generic;
using System.Globalization;
using Utility.Localization;

namespace Items.Tag
{
    /// <summary>
    /// 説明文に埋め込む実行時の値定義。
    /// シートには <token> だけ書き、初期値・プレハブ値をここで解決する。
    /// </summary>
    public static class TagDescReplaceDefinition
    {
        /// <summary>
        /// Built by the static initializer, so the localized Cash name and the base value lookup
        /// used here are read once and then kept as fixed strings.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, (string[] from, string[] to)> _map =
            new Dictionary<string, (string[], string[])>
            {
                // Values given as tag IDs such as Cash, Chemical or Luxury, or as another token in
                // angle brackets, are inserted as that literal text. RelicJade's 0.03 formatted
                // with P0 under invariant culture becomes "3 %".
                [TagIDs.OnPurchaseTag1] = (new[] { "<min_rate>", "<sell_price>" },
                    new[]
                    {
                        GemSellPrice.MIN_SELL_RATE.ToString(),
                        CurrencyBaseValueAccess.GetBaseValue(CurrencyIDs.DebtorResources).ToString()
                    }),
                [TagIDs.OnPurchaseTag6] = (new[] { "<tag4_target_rate>", "<repayment_rate>", "<target_resources>" },
                    new[] { TagIDs.Cash, TagIDs.Cash, "<OnDeliveryPatronResourcesPactCatalogTarget>" }),
                [TagIDs.OnDeliveryPatronResources] = (new[] { "<minimum_cash_price>", "<target_resources>", "<reward_count>" },
                    new[]
                    {
                        LocalizedTextGetter.GetTagData(TagIDs.Cash) + GemSellPrice.MIN_SELL_RATE.ToString(),
                        "<OnDeliveryPatronResourcesPactCatalogTarget>", "30"
                    }),
                [TagIDs.Charcoal] = (new[] { "<ratio_time>", "<ratio_fuel>", "<ratio_stamp>" },
                    new[] { "25", "100", "65" }),
                [TagIDs.RelicTag2X10] = (new[] { "<repayment_target>", "<repayment_value>" },
                    new[] { TagIDs.Chemical, "10" }),
                [TagIDs.RelicTag6X10] = (new[] { "<repayment_target>", "<repayment_value>" },
                    new[] { TagIDs.Luxury, "10" }),
                [TagIDs.RelicRepaymentTag4] = (new[] { "<repayment_target>", "<repayment_value>" },
                    new[] { TagIDs.Cash, "4" }),
                [TagIDs.RelicOrderTag6] = (new[] { "<repayment_target>" }, new[] { TagIDs.Cash }),
                [TagIDs.CashByLandTime] = (new[] { "<interval_sec>", "<get_count>" }, new[] { "60", "5" }),
                [TagIDs.AddAllResource] = (new[] { "<count>" }, new[] { "4" }),
                [TagIDs.WorkerIncome] = (new[] { "<harvest_count>", "<resource_count>" }, new[] { "1", "2" }),
                [TagIDs.FamIncome] = (new[] { "<increased_produce>" }, new[] { "1" }),
                [TagIDs.FamExpense] = (new[] { "<depreciate_amount>" }, new[] { "3" }),
                [TagIDs.RelicCobalt] = (new[] { "<buff_percent>" }, new[] { "10" }),
                [TagIDs.RelicRuby] = (new[] { "<buff_percent>" }, new[] { "10" }),
                [TagIDs.RelicJade] = (new[] { "<percent>" }, new[] { 0.03.ToString("P0", CultureInfo.InvariantCulture) }),
                [TagIDs.BuffGemMagic] = (new[] { "<consume_count>", "<magic_count>" }, new[] { "1", "2" }),
                [TagIDs.ReduceSkillCost] = (new[] { "<skill_buff_cost>" }, new[] { "-1" }),
                [TagIDs.CancelGetFam] = (new[] { "<interval_sec>" }, new[] { "30" }),
                [TagIDs.FasterOrder] = (new[] { "<duration_mins>" }, new[] { "3" }),
                [TagIDs.IntervalFuel] = CreateIntervalReplace(20f, 1),
                [TagIDs.IntervalChemical] = CreateIntervalReplace(2f, 1),
                [TagIDs.IntervalMagic] = CreateIntervalReplace(60f, 1),
                [TagIDs.IntervalGrocery] = CreateIntervalReplace(1f, 1),
                [TagIDs.IntervalWorker] = CreateIntervalReplace(2f, 1),
                [TagIDs.IntervalTransporter] = CreateIntervalReplace(1f, 1),
                [TagIDs.IntervalSmelter] = CreateIntervalReplace(5f, 1),
                [TagIDs.IntervalCrafter] = CreateIntervalReplace(10f, 1),
                [TagIDs.IntervalSummoner] = CreateIntervalReplace(1f, 1),
            };

        /// <summary>
        /// Invariant culture fixes number formatting. For example 20f gives "20", and a fractional
        /// 1.5f would give "1.5" in any locale.
        /// </summary>
        private static (string[] from, string[] to) CreateIntervalReplace(float intervalSec, int getCount)
            => (new[] { "<interval_sec>", "<get_count>" },
                new[]
                {
                    intervalSec.ToString(CultureInfo.InvariantCulture),
                    getCount.ToString(CultureInfo.InvariantCulture)
                });

        /// <summary>
        /// Checks the four explicit keys first and the map last. For an unknown key both arrays
        /// come back null with false, so callers must test the result before using them.
        /// </summary>
        public static bool TryGet(string key, TagDescriptionValueMode valueMode, out string[] replaceFrom,
            out string[] replaceTo)
        {
            if (key == TagIDs.OnPurchaseTag6)
            {
                replaceFrom = new[] { "<percent>", "<target_resources>" };
                // P0 here follows the current culture. For example 0.5f gives "50%" under en-US.
                replaceTo = new[] { 0.5f.ToString("P0"), GetDevelopmentSponsorResourceDisplay(valueMode) };
                return true;
            }

            if (key == TagIDs.OnDeliveryPatronResources)
            {
                replaceFrom = new[] { "<minimum_cash_price>", "<target_resources>", "<reward_count>" };
                // The first value is the localized Cash name followed by "1".
                replaceTo = new[]
                {
                    LocalizedTextGetter.GetTagData(TagIDs.Cash) + 1.ToString(CultureInfo.InvariantCulture),
                    GetDevelopmentSponsorResourceDisplay(valueMode),
                    30.ToString(CultureInfo.InvariantCulture)
                };
                return true;
            }

            if (key == TagIDs.WorkerIncome)
            {
                replaceFrom = new[] { "<harvest_count>", "<resource_count>" };
                replaceTo = new[] { 1.ToString(CultureInfo.InvariantCulture), 2.ToString(CultureInfo.InvariantCulture) };
                return true;
            }

            if (key == TagIDs.BuffGemMagic)
            {
                replaceFrom = new[] { "<consume_count>", "<magic_count>" };
                replaceTo = new[] { 1.ToString(CultureInfo.InvariantCulture), 2.ToString(CultureInfo.InvariantCulture) };
                return true;
            }

            if (_map.TryGetValue(key, out var pair))
            {
                replaceFrom = pair.from;
                replaceTo = pair.to;
                return true;
            }

            replaceFrom = null;
            replaceTo = null;
            return false;
        }

        /// <summary>
        /// Generic mode always shows the localized pact-catalog text. Other modes try the sprite
        /// for the current game mode's patron and use the same text when the sprite is null, empty
        /// or whitespace.
        /// </summary>
        private static string GetDevelopmentSponsorResourceDisplay(TagDescriptionValueMode valueMode)
        {
            if (valueMode == TagDescriptionValueMode.Generic)
            {
                return LocalizedTextGetter.GetPactData("OnDeliveryPatronResourcesPactCatalogTarget");
            }

            var sprite = DevelopmentSponsorResources.GetSpriteDisplay(
                GameState.StaticStateHolders.CurrentPatrons.Get(GameState.StaticStateHolders.CurrentGameMode.Get));
            if (!string.IsNullOrWhiteSpace(sprite))
            {
                return sprite;
            }

            return LocalizedTextGetter.GetPactData("OnDeliveryPatronResourcesPactCatalogTarget");
        }
    }
}
