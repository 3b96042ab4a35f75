/*
 * A timed buff pact granting the "WorkerIncome" buff with duration 60 through GetBuffPact; this
 * class only fills in its description.
 */
using System;
using System.Globalization;
using Buff.BuffManagerHelpers;
using BaseSystem;
using Stats;
using Utility.Localization;

namespace Pact.Pacts.GetBuffPacts
{
    public sealed class WorkerIncomePact : GetBuffPact
    {
        public const int EffectDuration = 60;

        private readonly IRecentMinedItemCountProvider _recentMinedItemCountProvider;

        public WorkerIncomePact(
            BuffTagsRecorder buffTagsRecorder,
            IRecentMinedItemCountProvider recentMinedItemCountProvider,
            PactProperty property)
            : base(
                "WorkerIncome",
                EffectDuration,
                buffTagsRecorder,
                property)
        {
            _recentMinedItemCountProvider = recentMinedItemCountProvider;
        }

        protected override string GenerateDescription()
        {
            // Harvest count 1 and resource count 2 are fixed numbers written into the text. The
            // recent harvest figure comes from the provider and is grouped with "N0" in the
            // current culture.
            return LocalizedTextGetter.GetPactData("WorkerIncomePactD")
                .Replace("<effect_duration>", EffectDuration.ToString(CultureInfo.CurrentCulture))
                .Replace("<harvest_count>", 1.ToString(CultureInfo.CurrentCulture))
                .Replace("<resource_count>", 2.ToString(CultureInfo.CurrentCulture))
                .Replace("<recent_harvest_count>", GetRuntimeDescriptionValue(
                    "<recent_harvest_count>",
                    () => _recentMinedItemCountProvider.GetRecentMinedItemCount()
                        .ToString("N0", CultureInfo.CurrentCulture)));
        }
    }
}
