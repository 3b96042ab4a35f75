/*
 * Defines a buff pact that records 60 of the "CashByLandTime" tag. Its description also previews a
 * payout equal to the player's owned land count times 5. The land count is read through a delegate
 * when the text is built, not when the pact is created.
 */
using Buff.BuffManagerHelpers;
using Cysharp.Threading.Tasks;
using Items.ValueCountSettings;
using Map.Ownership;
using Utility.Localization;

namespace Pact.Pacts.GetBuffPacts
{
    public class GetBuffCashByLandTime : GetBuffPact
    {
        /// <summary>
        /// Captures the LandPurchaseManager in a lambda, so each call reads the current OwnCount.
        /// </summary>
        readonly System.Func<int> _getOwnLandCount;
        
        public GetBuffCashByLandTime(BuffTagsRecorder buffTagsRecorder, LandPurchaseManager landPurchaseManager) : 
            this(buffTagsRecorder, landPurchaseManager, new("CashByLandTime", true, BaseSystem.Patron.Mammon, 
                "CashByLandTime", BaseSystem.Rarity.Uncommon))
        { }

        public GetBuffCashByLandTime(BuffTagsRecorder buffTagsRecorder, LandPurchaseManager landPurchaseManager,
            PactProperty property) : base("CashByLandTime", 60, buffTagsRecorder, property)
        {
            _getOwnLandCount = () => landPurchaseManager.OwnCount;
        }

        protected override string GenerateDescription()
        {
            // For example, 7 owned lands give 7 × 5 = 35 as <will_get_count>.
            int rewardMultiplier = 5;
            // The "60" written here must match the 60 passed to the base constructor. "N0" formats
            // with the current culture's group separators and no decimals.
            return LocalizedTextGetter.GetPactData("CashByLandTimeD")
                .Replace("<duration>", 60.ToString("N0"))
                .Replace("<multiplier_value>", rewardMultiplier.ToString("N0"))
                .Replace("<will_get_count>",
                GetRuntimeDescriptionValue(
                    "<will_get_count>", 
                    () => (_getOwnLandCount.Invoke() * rewardMultiplier).ToString("N0")));
        }
    }
}
