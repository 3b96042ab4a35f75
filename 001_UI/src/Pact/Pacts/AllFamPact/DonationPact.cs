/*
 * Consumes every catalyst Fam the player holds and turns the total into a reward tag count on the
 * buff recorder. Each unit consumed is worth RewardMultiplier tags, clamped to the record range. A
 * reward at or above RewardThreshold also multiplies the whole stored tag count by
 * PossessionMultiplier. The description preview applies the same formula to current holdings
 * without consuming anything.
 */
using Cysharp.Threading.Tasks;
using Items.ValueCountSettings;
using Buff.BuffManagerHelpers;
using Items.Inventory;
using Utility.Localization;

namespace Pact.Pacts.AllFamPact
{
    /// <summary>
    /// 所持している触媒Famを全て消費し、消費数に応じた報酬Tagを記録するPact。
    /// </summary>
    public class DonationPact : PactBase
    {
        private const string RewardTagID = "RelicRepaymentTag4";
        private const int RewardMultiplier = 20;
        private const int RewardThreshold = 5000;
        private const int PossessionMultiplier = 4;
        private readonly BuffTagsRecorder _buffTagsRecorder;

        public DonationPact(BuffTagsRecorder buffTagsRecorder, PactProperty property) : base(property)
        {
            _buffTagsRecorder = buffTagsRecorder;
        }

        protected override string GenerateDescription()
        {
            string desc = LocalizedTextGetter.GetPactData(nameof(DonationPact) + "D");
            // Placeholders are filled from the constants. The live count for <reward_count> is
            // supplied through a lambda to the base runtime-value helper.
            return desc
                .Replace("<reward_multiplier>", RewardMultiplier.ToString())
                .Replace("<reward_count>", GetRuntimeDescriptionValue("<reward_count>", () => GetCurrentRewardCount().ToString()))
                .Replace("<reward_threshold>", RewardThreshold.ToString())
                .Replace("<possession_multiplier>", PossessionMultiplier.ToString());
        }

        public override UniTask ExecuteEffect()
        {
            // Without a recorder nothing is withdrawn, so the player keeps their catalysts.
            if (_buffTagsRecorder == null) return UniTask.CompletedTask;

            int rewardCount = ConsumeAllFamCatalysts();
            // If no catalysts were held, or every withdrawal failed, no tag is added and the
            // threshold is not checked.
            if (rewardCount <= 0) return UniTask.CompletedTask;

            _buffTagsRecorder.AddRecord(new TagCount(RewardTagID, rewardCount));
            // Example: 300 catalysts give 6000 tags, which reaches 5000. After they are added, the
            // whole stored count, including earlier tags, is multiplied by 4 and clamped. 200
            // catalysts give 4000 and stop here.
            if (rewardCount < RewardThreshold) return UniTask.CompletedTask;

            int currentCount = _buffTagsRecorder.GetCount(RewardTagID);
            _buffTagsRecorder.SetCount(
                RewardTagID,
                Player.ZALRALIAParamLimits.MultiplyAndClampInt(
                    currentCount,
                    PossessionMultiplier,
                    Player.ZALRALIAParamLimits.RECORD_MIN,
                    Player.ZALRALIAParamLimits.RECORD_MAX));
            return UniTask.CompletedTask;
        }

        private static int GetCurrentRewardCount()
        {
            InventoryManager inventoryManager = InventoryManager.playerInventory;
            if (inventoryManager == null) return 0;

            InventoryDB db = inventoryManager.GetDB();
            // A long total keeps the sum of many stacks from overflowing before the multiply and
            // clamp.
            long total = 0;
            foreach (string famID in Fams.FamTypes.CATALYST_FAM.Keys)
            {
                total += db.GetCount(famID);
            }
            return CalculateRewardCount(total);
        }

        private static int ConsumeAllFamCatalysts()
        {
            InventoryManager inventoryManager = InventoryManager.playerInventory;
            if (inventoryManager == null) return 0;

            InventoryDB db = inventoryManager.GetDB();
            InventoryWithdrawer withdrawer = inventoryManager.GetWithdrawer();
            long consumedTotal = 0;
            foreach (string famID in Fams.FamTypes.CATALYST_FAM.Keys)
            {
                int amount = db.GetCount(famID);
                if (amount <= 0) continue;
                // A failed withdrawal skips that Fam, so only withdrawn amounts are recorded and
                // rewarded.
                if (!withdrawer.Withdraw(famID, amount)) continue;

                Stats.StatsItemFlowRecorder.RecordConsumed(famID, amount);
                consumedTotal += amount;
            }
            return CalculateRewardCount(consumedTotal);
        }

        private static int CalculateRewardCount(long consumedCount)
        {
            // The product is computed in long and clamped to between 0 and RECORD_MAX.
            return Player.ZALRALIAParamLimits.ClampInt(
                consumedCount * RewardMultiplier,
                0,
                Player.ZALRALIAParamLimits.RECORD_MAX);
        }
    }
}
