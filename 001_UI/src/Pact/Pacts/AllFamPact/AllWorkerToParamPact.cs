/*
 * Spends all "Summon-Worker" items in the player inventory to permanently raise the Worker
 * WorkSpeed base rate by 10% per worker. GetCount supplies the count to both the description
 * preview and ExecuteEffect, which withdraws every worker before applying the bonus and recording
 * telemetry.
 */
using System;
using System.Globalization;
using System.Text;
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Items.Inventory;
using Telemetry;

namespace Pact.Pacts.AllFamPact
{
    /// <summary>
    /// 全労働力爆上げ
    /// </summary>
    public class AllWorkerToParamPact : PactBase
    {
        private const float EffectPercent = 10f;

        public AllWorkerToParamPact()
            : this(new PactProperty("AllWorkerToParamPact", false,
                BaseSystem.Patron.Lucifer, "AllWorkerToParam", BaseSystem.Rarity.Epic))
        {
        }

        /// <summary>
        /// Reused for each description build and cleared at the start of GenerateDescription.
        /// </summary>
        readonly StringBuilder _descBuilder = new();
        public AllWorkerToParamPact(PactProperty property) : base(property)
        {
        }

        protected override string GenerateDescription()
        {
            _descBuilder.Clear();
            // Seven workers give 7 × 10 / 100 = 0.7, shown as "70%"; 25 give 2.5, shown as "250%".
            var sumPercent = GetRuntimeDescriptionValue("<sum_percent>", () =>
            {
                return (GetCount() * EffectPercent / 100f).ToString("0.#%",
                    CultureInfo.InvariantCulture);
            });
            return _descBuilder.Append(Utility.Localization.LocalizedTextGetter.GetPactData("AllWorkerToParamPactD"))
                .Replace("<effect_percent>", (EffectPercent / 100f).ToString("0.#%", CultureInfo.InvariantCulture))
                .Replace("<sum_percent>", sumPercent)
                .ToString();
        }    

        public override UniTask ExecuteEffect()
        {
            var count = GetCount();
            if (count <= 0)
            {
                return UniTask.CompletedTask;
            }

            var manager = FamParamsManager.Instance;
            if (manager == null)
            {
                return UniTask.CompletedTask;
            }

            // The withdrawal comes first, so if it fails no speed bonus is applied and no
            // telemetry is recorded.
            if (!InventoryManager.playerInventory.GetWithdrawer().Withdraw("Summon-Worker", count))
            {
                return UniTask.CompletedTask;
            }

            FamSpeedModifierUtility.TryApplyPermanentBaseRateAdd(
                manager,
                FamType.Worker,
                FamParamName.WorkSpeed,
                count * EffectPercent / 100f);

            SteamStatsRecorder.RecordEarlyLeaveWorkers(count);

            return UniTask.CompletedTask;
        }

        private static int GetCount()
        {
            // Returns 0 when there is no player inventory.
            return InventoryManager.playerInventory?.GetDB().GetCount("Summon-Worker") ?? 0;
        }
    }
}
