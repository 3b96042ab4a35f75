/*
 * Defines a buff pact that records 60 of the "FasterOrder" tag through GetBuffPact. Its
 * description shows the duration and the multiplier as a percentage.
 */
using System.Globalization;
using Buff.BuffManagerHelpers;
using Items.Tag;
using Items.ValueCountSettings;
using UnityEngine;
using Utility.Localization;

namespace Pact.Pacts.GetBuffPacts
{
    public class FasterOrderPact : GetBuffPact
    {
        /// <summary>
        /// This value feeds only the description text here; it is public, so other code can read
        /// it.
        /// </summary>
        public const float Multiplier = 0.1F;
        const int Duration = 60;

        /// <summary>
        /// Unlike its sibling pacts, this class has no default-property constructor, so the caller
        /// must always supply a PactProperty.
        /// </summary>
        public FasterOrderPact(BuffTagsRecorder buffTagsRecorder, PactProperty property)
            : base("FasterOrder", Duration, buffTagsRecorder, property)
        { }
        
        
        protected override string GenerateDescription()
        {
            var duration = AddCount;
            // Multiplier * 100 turns 0.1 into 10 for <effect_multiplier>. The invariant culture
            // keeps the output free of regional separators.
            return LocalizedTextGetter.GetPactData("FasterOrderPactD")
                .Replace("<effect_duration>", duration.ToString(CultureInfo.InvariantCulture))
                .Replace("<effect_multiplier>", (Multiplier * 100).ToString(CultureInfo.InvariantCulture));
        }
    }
}
