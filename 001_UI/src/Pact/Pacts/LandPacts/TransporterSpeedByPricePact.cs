/*
 * Raises land prices by a flat amount and permanently strengthens Transporter fams: an addition to
 * the base work-speed rate, plus ×10 on pick-up count and on inventory cells. The same constants
 * fill the description placeholders, so changing one changes both the text and the effect.
 */
#nullable enable

using Cysharp.Threading.Tasks;
using Fams;
using Fams.ParamModification;
using Map.Ownership;
using Utility.Localization;
using ArithmeticType = Utility.ZALRALIAApp.MathType;

namespace Pact.Pacts.LandPacts
{
    ///<summary>
    /// 作業速度とライン上輸送量が増えるが情報料金が上昇するパクト
    ///</summary>
    public class TransporterSpeedByPricePact : LandPactBase
    {
        /// <summary>
        /// This value is added to the base work-speed rate, not multiplied in; the "P0" format
        /// shows 9 as 900 percent.
        /// </summary>
        public const float WorkSpeedIncreaseRate = 9f;
        public const float TransportCapacityMultiplier = 10;

        /// <summary>
        /// 100_00 is 10000, which "N0" prints as "10,000" in cultures that group digits with
        /// commas.
        /// </summary>
        private const int AddPrice = 100_00;

        public TransporterSpeedByPricePact(PactProperty property, LandPurchaseManager landPurchaseManager) : base(
            property, landPurchaseManager)
        {
        }

        protected override string GenerateDescription()
        {
            return LocalizedTextGetter.GetPactData(GetNameKey() + "D")
                .Replace("<speed_increase>", WorkSpeedIncreaseRate.ToString("P0"))
                .Replace("<count_multiplier>", TransportCapacityMultiplier.ToString("N0"))
                .Replace("<add_price>", AddPrice.ToString("N0"));
        }

        public override UniTask ExecuteEffect()
        {
            landPurchaseManager.AddPrice(AddPrice);

            var manager = FamParamsManager.Instance;
            // The two multipliers below are applied whatever this call does.
            FamSpeedModifierUtility.TryApplyPermanentBaseRateAdd(
                manager,
                EditIfFamAdd.FamType.Transporter,
                FamParamName.WorkSpeed,
                WorkSpeedIncreaseRate);
            manager.ApplyPermanentModifier(EditIfFamAdd.FamType.Transporter,
                new FamParamModifierStruct(FamParamName.PickUpCount, ArithmeticType.Multiply,
                    TransportCapacityMultiplier));
            manager.ApplyPermanentModifier(EditIfFamAdd.FamType.Transporter,
                new FamParamModifierStruct(FamParamName.InventoryCells, ArithmeticType.Multiply,
                    TransportCapacityMultiplier));
            return UniTask.CompletedTask;
        }
    }
}
