/*
 * A reusable Rare Mammon pact granting the "Smuggling" buff through GetBuffPact, passing 1 as the
 * second base argument. This class only builds a description that previews owned land count times
 * 5.
 */
using System.Globalization;
using Buff.BuffManagerHelpers;
using BaseSystem;
using Map.Ownership;
using Items.Tag;
using Utility.Localization;

namespace Pact.Pacts.GetBuffPacts
{
    public class SmugglingPact : GetBuffPact
    {
        public const int Multiplier = 5;
        /// <summary>
        /// Used only in the description text here.
        /// </summary>
        public const int IntervalSec = 60;

        readonly LandPurchaseManager _landPurchaseManager;

        public SmugglingPact(BuffTagsRecorder buffTagsRecorder, LandPurchaseManager landPurchaseManager)
            : this(buffTagsRecorder, landPurchaseManager, new PactProperty(
                nameKey: "Smuggling",
                Reusable: true,
                Patron: Patron.Mammon,
                SpriteAddress: "SmugglingPact",
                Rarity: Rarity.Rare))
        {

        }

        public SmugglingPact(BuffTagsRecorder buffTagsRecorder, LandPurchaseManager landPurchaseManager, PactProperty property)
            : base("Smuggling", 1, buffTagsRecorder, property)
        {
            _landPurchaseManager = landPurchaseManager;
        }

        int CalcWillGet()
        {
            // Four owned plots give 4 × 5 = 20.
            int landCount = _landPurchaseManager.OwnCount;

            return landCount * Multiplier;
        }

        protected override string GenerateDescription()
        {
            return LocalizedTextGetter.GetPactData("SmugglingD")
                .Replace("<interval_sec>", IntervalSec.ToString(CultureInfo.InvariantCulture))
                .Replace("<get_multiplier>", Multiplier.ToString(CultureInfo.InvariantCulture))
                .Replace(
                    "<count_will_get>",
                    GetRuntimeDescriptionValue(
                        "<count_will_get>",
                        () => CalcWillGet().ToString(CultureInfo.InvariantCulture)));
        }
    }
}
