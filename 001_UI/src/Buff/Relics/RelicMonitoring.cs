/*
 * Relic that speeds up fams while active, through a ParentGridFamParamModifierController built for
 * "DeliveryBox" under the id "Monitoring". The controller calls CreateModifier for each fam with
 * the current strength. Activate sets the strength from the relic count, and Inactivate sets it
 * back to 0.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Fams;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Map;
using Map.MapObjects;
using Map.MapObjects.PureClass;

namespace Buff.Relics
{
    public sealed class RelicMonitoring : BuffOverZeroActivateBase, IRelic
    {
        public const float SpeedIncreaseRatePerCount = 0.5f;

        private readonly ParentGridFamParamModifierController _modifierController;

        public RelicMonitoring(GridManager gridManager, BuffTagsRecorder recorder)
            : base("Monitoring", recorder)
        {
            _modifierController = new ParentGridFamParamModifierController(
                gridManager,
                "DeliveryBox",
                "Monitoring",
                CreateModifier);
        }

        public override void Activate()
        {
            base.Activate();
            // The strength is SpeedIncreaseRatePerCount times the relic count, so 3 relics give
            // 0.5 × 3 = 1.5.
            _modifierController.SetStrength(SpeedIncreaseRatePerCount * GetCurrentBuffCount());
        }

        public override void Inactivate()
        {
            base.Inactivate();
            _modifierController.SetStrength(0f);
        }

        /// <summary>
        /// Conveyor fams get the strength added to TransportCountPerSec, and character fams get it
        /// added to WorkSpeed. Conveyor types are checked first. A fam in neither set, or one where
        /// TryCreateBaseRateAdd fails, gets null and so receives no modifier.
        /// </summary>
        private static FamParamModifierStruct? CreateModifier(FamObject famObject, float strength)
        {
            FamType famType = famObject.GetFamType();
            if (FamTypes.CONVEYOR_FAM_TYPES.Contains(famType))
            {
                return FamSpeedModifierUtility.TryCreateBaseRateAdd(
                    FamParamsManager.Instance,
                    famType,
                    FamParamName.TransportCountPerSec,
                    strength,
                    out FamParamModifierStruct conveyorModifier)
                    ? conveyorModifier
                    : null;
            }

            if (FamTypes.ALL_CHARACTER_FAM.Contains(famType))
            {
                return FamSpeedModifierUtility.TryCreateBaseRateAdd(
                    FamParamsManager.Instance,
                    famType,
                    FamParamName.WorkSpeed,
                    strength,
                    out FamParamModifierStruct characterModifier)
                    ? characterModifier
                    : null;
            }

            return null;
        }
    }
}
