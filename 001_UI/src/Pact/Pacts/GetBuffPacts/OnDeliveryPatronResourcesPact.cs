/*
 * A timed buff pact that gives the "OnDeliveryPatronResources" buff with duration 90 through
 * GetBuffPact; this class only builds its description. The description fills in the duration, a
 * minimum cash price, the target resources of the configured patrons, a fixed reward count of 30
 * and the recent cash item sale count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BaseSystem;
using Buff.BuffManagerHelpers;
using Items;
using Items.Delivery;
using Items.Tag;
using Utility.Localization;

namespace Pact.Pacts.GetBuffPacts
{
    public sealed class OnDeliveryPatronResourcesPact : GetBuffPact
    {
        public const int EffectDuration = 90;
        public const string CatalogTargetLocalizationKey = "OnDeliveryPatronResourcesPactCatalogTarget";
        private readonly IEnumerable<Patron> _patrons;
        private readonly IRecentCashItemSaleCountProvider _recentSaleCountProvider;

        public OnDeliveryPatronResourcesPact(
            BuffTagsRecorder buffTagsRecorder,
            IEnumerable<Patron> patrons,
            IRecentCashItemSaleCountProvider recentSaleCountProvider,
            PactProperty property)
            : base(
                "OnDeliveryPatronResources",
                EffectDuration,
                buffTagsRecorder,
                property)
        {
            _patrons = patrons;
            _recentSaleCountProvider = recentSaleCountProvider;
        }

        protected override string GenerateDescription()
        {
            // The localized "Cash" tag text followed by the number 1, in the current culture.
            string cashPriceDescription = new StringBuilder()
                .Append(LocalizedTextGetter.GetTagData("Cash"))
                .Append(1.ToString(CultureInfo.CurrentCulture))
                .ToString();
            // The first factory renders the patrons' resources as sprites. The second ignores its
            // argument and returns the text stored under CatalogTargetLocalizationKey.
            string targetResourcesDescription = GetContextualDescriptionValue(
                "<target_resources>",
                () => DevelopmentSponsorResources.GetSpriteDisplay(_patrons),
                (_) => LocalizedTextGetter.GetPactData(CatalogTargetLocalizationKey));
            string recentSaleCountDescription = GetRuntimeDescriptionValue(
                "<recent_sale_count>",
                () =>
                {
                    // A missing provider shows 0. "N0" adds group separators for the current
                    // culture, so 1234 appears as "1,234" under English.
                    int recentSaleCount = _recentSaleCountProvider?.GetRecentCashItemSaleCount() ?? 0;
                    return recentSaleCount.ToString("N0", CultureInfo.CurrentCulture);
                });

            return LocalizedTextGetter.GetPactData("OnDeliveryPatronResourcesPactD")
                .Replace("<effect_duration>", EffectDuration.ToString(CultureInfo.CurrentCulture))
                .Replace("<minimum_cash_price>", cashPriceDescription)
                .Replace("<target_resources>", targetResourcesDescription)
                .Replace("<reward_count>", 30.ToString(CultureInfo.CurrentCulture))
                .Replace("<recent_sale_count>", recentSaleCountDescription);
        }
    }
}
