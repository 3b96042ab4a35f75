/*
 * Withdraws every Conveyor summon item the player holds and permanently raises the Smelter
 * work-speed base rate by 0.5 percent per conveyor. The total is applied once as a single combined
 * rate. The description previews both the per-conveyor and the current total percentage from the
 * same inventory count.
 */
using System;
using System.Globalization;
using System.Text;
using Cysharp.Threading.Tasks;
using Fams;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Items.Inventory;
using Utility.Localization;

namespace Pact.Pacts.AllFamPact
{
    /// <summary>
    /// 所持コンベアを全て消費し、その数に応じて精錬機の作業速度を恒久的に増やすPact。
    /// </summary>
    public class GetSmelterByConveyorSpeedPact : PactBase
    {
        private const float ConveyorEffectPercent = 1f;
        private const float SmelterEffectPercent = 0.5f;
        private readonly StringBuilder _descBuilder = new StringBuilder();

        public GetSmelterByConveyorSpeedPact(PactProperty property) : base(property) { }

        protected override string GenerateDescription()
        {
            _descBuilder.Clear();
            // SmelterEffectPercent / 100 is 0.005, which "0.#%" prints as 0.5%. With 12 conveyors
            // the current value is 0.06, printed as 6%. Invariant culture keeps the decimal point
            // fixed.
            return _descBuilder
                .Append(LocalizedTextGetter.GetPactData("GetSmelterByConveyorSpeedD"))
                .Replace("<current_count>", GetRuntimeDescriptionValue("<current_count>", () => GetCurrentCount().ToString()))
                .Replace("<effect_percent_2>", (SmelterEffectPercent / 100f).ToString("0.#%", CultureInfo.InvariantCulture))
                .Replace("<current_percent_2>", GetRuntimeDescriptionValue("<current_percent_2>", () => (GetCurrentCount() * SmelterEffectPercent / 100f).ToString("0.#%", CultureInfo.InvariantCulture)))
                .ToString();
        }

        public override UniTask ExecuteEffect()
        {
            int conveyorCount = GetCurrentCount();
            // Nothing is withdrawn or applied when the player has no conveyors or no inventory.
            if (conveyorCount <= 0) return UniTask.CompletedTask;

            FamParamsManager famManager = FamParamsManager.Instance;
            // The manager is checked before withdrawing, so conveyors are kept when no speed
            // change can be applied.
            if (famManager == null) return UniTask.CompletedTask;

            // The whole count is withdrawn in one call; if that fails, no rate is applied.
            if (!InventoryManager.playerInventory.GetWithdrawer().Withdraw("Summon-Conveyor", conveyorCount))
            {
                return UniTask.CompletedTask;
            }

            // The rate is a fraction: 40 conveyors give 40 × 0.5 / 100 = 0.2.
            float smelterSpeedIncreaseRate = conveyorCount * SmelterEffectPercent / 100f;
            FamSpeedModifierUtility.TryApplyPermanentBaseRateAdd(
                famManager,
                FamType.Smelter,
                FamParamName.WorkSpeed,
                smelterSpeedIncreaseRate);

            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Returns 0 when there is no player inventory.
        /// </summary>
        private static int GetCurrentCount() => InventoryManager.playerInventory?.GetDB().GetCount("Summon-Conveyor") ?? 0;

        private static float GetConveyorIncreaseRate(int currentCount)
        {
            return Math.Min(currentCount * ConveyorEffectPercent / 100f, GetMaxConveyorIncreaseRate());
        }

        private static float GetMaxConveyorIncreaseRate() => 3f;
    }
}
