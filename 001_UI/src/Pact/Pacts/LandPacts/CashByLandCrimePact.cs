/*
 * Pays cash equal to the square of the owned land count times 100, and multiplies land prices by
 * 5. One amount formula feeds both the description placeholder and the payout, and the amount the
 * recorder actually gained is reported as a stat.
 */
using System;
using Cysharp.Threading.Tasks;
using Items;
using Items.Delivery;
using Items.ValueCountSettings;
using Map.Ownership;
using Telemetry;
using Utility.Localization;
using Utility.ZALRALIAApp;

namespace Pact.Pacts.LandPacts
{
    ///<summary>
    /// 土地が現在所有している数の２乗に100を乗算して現金を得る。所有価格が５倍。
    ///</summary>
    public class CashByLandCrimePact : LandPactBase
    {
        private readonly Buff.BuffManagerHelpers.BuffTagsRecorder _buffTagsRecorder;
        private const string RewardTagID = "Cash";
        public const int CountMultiplier = 100;
        public const int PriceMultiplier = 5;
        private readonly Func<int> _getWillGetCount;

        public CashByLandCrimePact(PactProperty property, LandPurchaseManager landPurchaseManager, Buff.BuffManagerHelpers.BuffTagsRecorder r) : base(property, landPurchaseManager)
        {
            _buffTagsRecorder = r;
            // Evaluated on each call, so the amount follows the current OwnCount; for example, 7
            // owned lands give 7 × 7 × 100 = 4,900.
            _getWillGetCount = () => landPurchaseManager.OwnCount * landPurchaseManager.OwnCount * CountMultiplier;
        }


        protected override string GenerateDescription()
        {
            return LocalizedTextGetter.GetPactData(GetNameKey() + "D")
                .Replace("<multiplier>", CountMultiplier.ToString("N0"))
                .Replace("<count>", GetRuntimeDescriptionValue("<count>",
                    () => _getWillGetCount.Invoke().ToString("N0")))
                .Replace("<multiply_price>", PriceMultiplier.ToString("N0"));
        }

        public override UniTask ExecuteEffect()
        {
            // Prices are multiplied before the cash is paid, and the payout then reads OwnCount at
            // that moment.
            landPurchaseManager.MultiplyPrice(PriceMultiplier);
            //現在所有しているマスの数の2乗 * 100
            var recorder = DeliveryDepositor.MainDepositor.GetRecorder();
            // The stat gets the recorder's before and after difference for the cash tag rather
            // than the requested amount, so it reflects what AddRecord actually changed.
            var startCash = recorder.GetCount(RewardTagID);
            recorder.AddRecord(new TagCount(RewardTagID, _getWillGetCount.Invoke()), 1,
                StatsCashReason.PactEffectIncome);
            SteamStatsRecorder.RecordLandScamCash(recorder.GetCount(RewardTagID) - startCash);
            return UniTask.CompletedTask;
        }
    }
}
