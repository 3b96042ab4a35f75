/*
 * Defines a buff pact that records 90 of the "ConvertOnRAllFuel" buff tag through GetBuffPact. Its
 * description shows that count as the duration and shows a fixed multiplier of 2.
 */
using System.Globalization;
using Buff.BuffManagerHelpers;
using Utility.Localization;

namespace Pact.Pacts.GetBuffPacts
{
    public class ConvertOnRAllFuelPact : GetBuffPact
    {
        /// <summary>
        /// The default property uses Satan as patron and Common as rarity.
        /// </summary>
        public ConvertOnRAllFuelPact(BuffTagsRecorder buffTagsRecorder) : this(buffTagsRecorder, new(
            "ConvertOnRAllFuel", true, BaseSystem.Patron.Satan, "ConvertOnRAllFuel", BaseSystem.Rarity.Common))
        {
        }
        
        public ConvertOnRAllFuelPact(BuffTagsRecorder buffTagsRecorder, PactProperty property) : base("ConvertOnRAllFuel",
            90, buffTagsRecorder, property)
        {
        }

        protected override string GenerateDescription()
        {
            // <EffectDuration> becomes "90". <multiplier> becomes "2", because the invariant
            // culture prints 2F with no decimals.
            return LocalizedTextGetter.GetPactData("ConvertOnRAllFuelD")
                .Replace("<EffectDuration>", AddCount.ToString())
                .Replace("<multiplier>", 2F.ToString(CultureInfo.InvariantCulture));
        }
    }
}
