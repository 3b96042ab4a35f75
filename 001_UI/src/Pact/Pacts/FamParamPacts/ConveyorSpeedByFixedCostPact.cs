/*
 * Permanently adds 2 to the base transport rate of each conveyor fam type and charges a
 * "RepaymentLoseCash" buff tag whose count grows with the current conveyor count.
 * GetCurrentConveyorCount feeds CalculateFixedCost for both the description preview and
 * ExecuteEffect. The speed change goes through ConveyorSpeedPactBase.
 */
using System.Globalization;
using Cysharp.Threading.Tasks;
using Fams;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Items;
using Items.ValueCountSettings;
using Player;
using Inventory = Items.Inventory.InventoryManager;
using MapObjectDictionary = Map.GridManagerHelpers.MapObjectDictionary;
using LocalizedTextGetter = Utility.Localization.LocalizedTextGetter;
using Buff.BuffManagerHelpers;

namespace Pact.Pacts.FamParamPacts
{
    public sealed class ConveyorSpeedByFixedCostPact : ConveyorSpeedPactBase
    {
        public const string PactID = "ConveyorSpeedByFixedCostPact";
        public const float SpeedIncreaseRate = 2f;
        public const int BaseFixedCost = 200;
        public const int ConveyorCountPerCostStep = 50;
        public const int FixedCostPerStep = 200;

        private const string DescriptionKey = "ConveyorSpeedByFixedCostPactD";
        private readonly MapObjectDictionary _mapObjectDictionary;
        private readonly BuffTagsRecorder _buffTagsRecorder;

        public ConveyorSpeedByFixedCostPact(
            PactProperty property,
            FamParamsManager famParamsManager,
            MapObjectDictionary mapObjectDictionary,
            BuffTagsRecorder buffTagsRecorder)
            : base(property, famParamsManager)
        {
            _mapObjectDictionary = mapObjectDictionary;
            _buffTagsRecorder = buffTagsRecorder;
        }

        protected override string GenerateDescription()
        {
            // 取引画面では現在のベルトコンベア数から加算される固定コストを明示する。
            string conveyorCount = GetRuntimeDescriptionValue(
                "<current_conveyor_count>",
                () => GetCurrentConveyorCount().ToString(CultureInfo.InvariantCulture));
            string fixedCost = GetRuntimeDescriptionValue(
                "<current_fixed_cost>",
                () => CalculateFixedCost(GetCurrentConveyorCount()).ToString(CultureInfo.InvariantCulture));

            // "0.#%" turns the rate 2 into "200%".
            return LocalizedTextGetter.GetPactData(DescriptionKey)
                .Replace("<speed_increase>", SpeedIncreaseRate.ToString("0.#%", CultureInfo.InvariantCulture))
                .Replace("<current_fixed_cost>", fixedCost)
                .Replace("<base_fixed_cost>", BaseFixedCost.ToString(CultureInfo.InvariantCulture))
                .Replace("<conveyor_count_per_step>", ConveyorCountPerCostStep.ToString(CultureInfo.InvariantCulture))
                .Replace("<fixed_cost_per_step>", FixedCostPerStep.ToString(CultureInfo.InvariantCulture))
                .Replace("<current_conveyor_count>", conveyorCount);
        }

        public override UniTask ExecuteEffect()
        {
            // The cost is taken from the conveyor count before the speed bonus is applied. With no
            // buff recorder the cost is not recorded, but the speed bonus still is.
            int fixedCost = CalculateFixedCost(GetCurrentConveyorCount());
            ApplyConveyorSpeedIncrease(SpeedIncreaseRate);
            _buffTagsRecorder?.AddRecord(new TagCount("RepaymentLoseCash", fixedCost));

            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Integer division counts only full steps of 50: 0 or 49 conveyors cost 200, 50 cost 400,
        /// and 120 cost 600. Negative counts are treated as 0, and the sum is computed as a long
        /// and clamped to 0 through ZALRALIAParamLimits.RECORD_MAX.
        /// </summary>
        public static int CalculateFixedCost(int conveyorCount)
        {
            int safeCount = UnityEngine.Mathf.Max(0, conveyorCount);
            long cost = BaseFixedCost + safeCount / ConveyorCountPerCostStep * (long)FixedCostPerStep;
            return ZALRALIAParamLimits.ClampInt(cost, 0, ZALRALIAParamLimits.RECORD_MAX);
        }

        private int GetCurrentConveyorCount()
        {
            // Passes both the map object dictionary and the player inventory database, or null for
            // the database when there is no player inventory.
            return FamStockCounter.GetCurrentCount(
                FamTypes.CONVEYOR_FAM_TYPES,
                _mapObjectDictionary,
                Inventory.playerInventory?.GetDB());
        }
    }
}
