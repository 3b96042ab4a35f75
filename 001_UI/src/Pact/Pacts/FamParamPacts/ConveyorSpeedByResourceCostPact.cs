/*
 * Permanently adds 1 to the base transport rate of each conveyor fam type. It then deducts 1000
 * from each resource tag in RecordableTags.COMMON and charges 200 in the "RepaymentLoseCash" buff
 * tag for every such resource that is below zero. The description previews that charge by applying
 * WillBeNegativeAfterCost to current counts. ExecuteEffect instead counts negative resources after
 * its deductions.
 */
using System.Globalization;
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Player;
using Item = Items.Item;
using ValueCountSettings = Items.ValueCountSettings;
using Inventory = Items.Inventory.InventoryManager;
using StatsCashReason = Items.Delivery.StatsCashReason;
using RecordableTags = Items.Tag.RecordableTags;
using LocalizedTextGetter = Utility.Localization.LocalizedTextGetter;
using Buff.BuffManagerHelpers;

namespace Pact.Pacts.FamParamPacts
{
    public sealed class ConveyorSpeedByResourceCostPact : ConveyorSpeedPactBase
    {
        public const string PactID = "ConveyorSpeedByResourceCostPact";
        public const float SpeedIncreaseRate = 1f;
        public const int ResourceCost = 1000;
        public const int FixedCostPerNegativeResourceType = 200;

        private const string DescriptionKey = "ConveyorSpeedByResourceCostPactD";
        private readonly Items.Delivery.ResourceTagsRecorder _resourcesTagsRecorder;
        private readonly BuffTagsRecorder _buffTagsRecorder;

        public ConveyorSpeedByResourceCostPact(
            PactProperty property,
            FamParamsManager famParamsManager,
            Items.Delivery.ResourceTagsRecorder resourcesTagsRecorder,
            BuffTagsRecorder buffTagsRecorder)
            : base(property, famParamsManager)
        {
            _resourcesTagsRecorder = resourcesTagsRecorder;
            _buffTagsRecorder = buffTagsRecorder;
        }

        protected override string GenerateDescription()
        {
            // 実行後にどれだけ固定資源コストが掛かるかを、取引前に正確に示す。
            string resourceTypeCount = GetRuntimeDescriptionValue(
                "<current_resource_type_count>",
                () => CountResourceTypesNegativeAfterCost().ToString(CultureInfo.InvariantCulture));
            // For example, current counts of 1500, 800 and -50 give after-cost values of 500, -200
            // and -1050, so two types are counted and the preview shows 400.
            string fixedCost = GetRuntimeDescriptionValue(
                "<current_fixed_cost>",
                () => CalculateFixedCost(CountResourceTypesNegativeAfterCost())
                    .ToString(CultureInfo.InvariantCulture));

            return LocalizedTextGetter.GetPactData(DescriptionKey)
                .Replace("<speed_increase>", SpeedIncreaseRate.ToString("0.#%", CultureInfo.InvariantCulture))
                .Replace("<resource_cost>", ResourceCost.ToString(CultureInfo.InvariantCulture))
                .Replace("<fixed_cost_per_type>", FixedCostPerNegativeResourceType.ToString(CultureInfo.InvariantCulture))
                .Replace("<current_fixed_cost>", fixedCost)
                .Replace("<current_resource_type_count>", resourceTypeCount);
        }

        public override UniTask ExecuteEffect()
        {
            // The speed bonus is applied before the resource checks, so it still takes effect when
            // no resource recorder is present.
            ApplyConveyorSpeedIncrease(SpeedIncreaseRate);

            if (_resourcesTagsRecorder == null)
            {
                return UniTask.CompletedTask;
            }

            // Each deduction is recorded with count 1, reason Other and a null last argument.
            foreach (string tagID in RecordableTags.COMMON)
            {
                _resourcesTagsRecorder.AddRecord(
                    new ValueCountSettings.TagCount(tagID, -ResourceCost),
                    1,
                    StatsCashReason.Other,
                    null);
            }

            // Counted after all deductions, so a type that was already negative before the pact is
            // charged too.
            int fixedCost = CalculateFixedCost(CountNegativeResourceTypes());
            // With no negative type the cost is 0 and no tag is recorded.
            if (fixedCost > 0)
            {
                _buffTagsRecorder?.AddRecord(new ValueCountSettings.TagCount("RepaymentLoseCash", fixedCost));
            }

            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Three negative types give 600. The product is computed as a long and clamped to 0
        /// through RECORD_MAX, so a negative input yields 0.
        /// </summary>
        public static int CalculateFixedCost(int negativeResourceTypeCount)
        {
            long cost = (long)negativeResourceTypeCount * FixedCostPerNegativeResourceType;
            return ZALRALIAParamLimits.ClampInt(cost, 0, ZALRALIAParamLimits.RECORD_MAX);
        }

        /// <summary>
        /// True for any count under 1000, including counts already negative; the long subtraction
        /// keeps values near int.MinValue from wrapping.
        /// </summary>
        public static bool WillBeNegativeAfterCost(int currentCount)
        {
            return (long)currentCount - ResourceCost < 0;
        }

        private int CountResourceTypesNegativeAfterCost()
        {
            if (_resourcesTagsRecorder == null)
            {
                return 0;
            }

            int count = 0;
            foreach (string tagID in RecordableTags.COMMON)
            {
                if (WillBeNegativeAfterCost(_resourcesTagsRecorder.GetCount(tagID)))
                {
                    count++;
                }
            }
            return count;
        }

        private int CountNegativeResourceTypes()
        {
            if (_resourcesTagsRecorder == null)
            {
                return 0;
            }

            int count = 0;
            foreach (string tagID in RecordableTags.COMMON)
            {
                if (_resourcesTagsRecorder.GetCount(tagID) < 0)
                {
                    count++;
                }
            }
            return count;
        }
    }
}
