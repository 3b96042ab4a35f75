/*
 * Maps a parameter name to its allowed range and clamps a double result into that range as a
 * float. Base values, cached runtime values and local results pass through here.
 */
#nullable enable

namespace Fams.ParamModification
{
    internal static class FamParamValueLimiter
    {
        public static float Clamp(FamParamName paramName, double value)
        {
            var (min, max) = GetLimits(paramName);
            return Player.ZALRALIAParamLimits.ClampFloat(value, min, max);
        }

        /// <summary>
        /// CellCapacity, AttackDamage and the remaining names fall to the default range of 0 to
        /// float.MaxValue.
        /// </summary>
        private static (float min, float max) GetLimits(FamParamName paramName)
        {
            switch (paramName)
            {
                case FamParamName.WorkSpeed:
                    return (Player.ZALRALIAParamLimits.FAM_WORK_SPEED_MIN, Player.ZALRALIAParamLimits.FAM_WORK_SPEED_MAX);
                case FamParamName.InventoryCells:
                    return (Player.ZALRALIAParamLimits.FAM_INVENTORY_CELLS_MIN, Player.ZALRALIAParamLimits.FAM_INVENTORY_CELLS_MAX);
                case FamParamName.PickUpCount:
                    return (Player.ZALRALIAParamLimits.FAM_PICK_UP_COUNT_MIN, Player.ZALRALIAParamLimits.FAM_PICK_UP_COUNT_MAX);
                case FamParamName.CarryingRange:
                    return (Player.ZALRALIAParamLimits.FAM_CARRYING_RANGE_MIN, Player.ZALRALIAParamLimits.FAM_CARRYING_RANGE_MAX);
                case FamParamName.TransportCountPerSec:
                    return (Player.ZALRALIAParamLimits.FAM_TRANSPORT_COUNT_PER_SEC_MIN, Player.ZALRALIAParamLimits.FAM_TRANSPORT_COUNT_PER_SEC_MAX);
                default:
                    return (0, float.MaxValue);
            }
        }
    }
}
