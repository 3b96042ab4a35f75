/*
 * Boosts Transporter fams permanently: adds 1 to their WorkSpeed base rate and doubles their
 * CarryingRange with a multiply modifier.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Text;
using LocalizedTextGetter = Utility.Localization.LocalizedTextGetter;
using Fams.ParamModification;
using Fams.EditIfFamAdd;

namespace Pact.Pacts.FamParamPacts
{
    public class TransporterParamMultiplyPact : PactBase
    {
        public const float WorkSpeedIncreaseRate = 1f;
        public const float CarryingRangeMultiplier = 2f;

        public TransporterParamMultiplyPact(PactProperty property) : base(property)
        {
        }

        protected override string GenerateDescription()
        {
            // The description key is the pact's name key with "D" appended.
            var key = new StringBuilder().Append(GetNameKey()).Append("D").ToString();
            // "P0" shows the rate 1 as one hundred percent, and "N0" shows the multiplier 2 as
            // "2", both in the current culture.
            var workSpeedMultiplyStr = WorkSpeedIncreaseRate.ToString("P0");
            var rangeValueMultiplyStr = CarryingRangeMultiplier.ToString("N0");

            return LocalizedTextGetter.GetPactData(key)
                .Replace("<speed_increase>", workSpeedMultiplyStr)
                .Replace("<range_multiplier>", rangeValueMultiplyStr);
        }

        public override UniTask ExecuteEffect()
        {
            var mgr = FamParamsManager.Instance;
            // The speed goes through the base-rate helper, while the range uses a direct Multiply
            // modifier, so the range is scaled rather than added to.
            FamSpeedModifierUtility.TryApplyPermanentBaseRateAdd(
                mgr,
                FamType.Transporter,
                FamParamName.WorkSpeed,
                WorkSpeedIncreaseRate);
            mgr.ApplyPermanentModifier(
                FamType.Transporter,
                new FamParamModifierStruct(
                    FamParamName.CarryingRange,
                    Utility.ZALRALIAApp.MathType.Multiply,
                    CarryingRangeMultiplier));

            return UniTask.CompletedTask;
        }
    }
}
