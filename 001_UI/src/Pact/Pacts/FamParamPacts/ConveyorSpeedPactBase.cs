/*
 * Shared base for conveyor pacts: ApplyConveyorSpeedIncrease adds a permanent base-rate modifier
 * to TransportCountPerSec on each conveyor fam type.
 */
using Fams.EditIfFamAdd;
using Fams.ParamModification;

namespace Pact.Pacts.FamParamPacts
{
    public abstract class ConveyorSpeedPactBase : PactBase
    {
        readonly FamParamsManager _famParamsManager;

        protected ConveyorSpeedPactBase(PactProperty property, FamParamsManager famParamsManager)
            : base(property)
        {
            _famParamsManager = famParamsManager;
        }

        protected void ApplyConveyorSpeedIncrease(float increaseRate)
        {
            // Does nothing without a manager. It skips any conveyor type with no
            // TransportCountPerSec parameter, because the modifier is built from that parameter.
            if (_famParamsManager == null) return;

            foreach (FamType famType in Fams.FamTypes.CONVEYOR_FAM_TYPES)
            {
                if (!_famParamsManager.TryGetParam(famType, FamParamName.TransportCountPerSec, out FamRuntimeParam baseParam)) continue;
                _famParamsManager.ApplyPermanentModifier(
                    famType,
                    FamSpeedModifierUtility.CreateBaseRateAdd(baseParam, FamParamName.TransportCountPerSec, increaseRate));
            }
        }
    }
}
