/*
 * Turns a rate into a fixed Add modifier sized from a target parameter's base value through
 * ParamMath.FixedAddByBaseRate. It can also look that parameter up through the manager and apply
 * the result as a permanent modifier.
 */
#nullable enable

using Fams.EditIfFamAdd;
using System;
using Utility.ZALRALIAApp;

namespace Fams.ParamModification
{
    /// <summary>
    /// 速度系の絶対増分を、補正対象のベーススペックから作る共通ユーティリティ。
    /// Add方式で保持するため、対象スペックが変化しても元の固定増分を維持する。
    /// </summary>
    public static class FamSpeedModifierUtility
    {
        public static FamParamModifierStruct CreateBaseRateAdd(
            FamRuntimeParam targetParam,
            FamParamName paramName,
            float increaseRate)
        {
            if (targetParam is null) throw new ArgumentNullException(nameof(targetParam));

            // BaseValue is the clamped construction base, so earlier permanent adds and
            // multipliers do not enlarge the increment.
            var modifyValue = Utility.ZALRALIAApp.ParamMath.FixedAddByBaseRate(targetParam.BaseValue, increaseRate);
            return new FamParamModifierStruct(paramName, MathType.Add, modifyValue);
        }

        public static bool TryCreateBaseRateAdd(
            FamParamsManager? manager,
            FamType famType,
            FamParamName paramName,
            float increaseRate,
            out FamParamModifierStruct modifier)
        {
            modifier = default;
            // A null manager, an unknown type or a missing parameter returns false and leaves
            // modifier at its default.
            if (manager is null || !manager.TryGetParam(famType, paramName, out var targetParam)) return false;
            modifier = CreateBaseRateAdd(targetParam, paramName, increaseRate);
            return true;
        }

        public static bool TryApplyPermanentBaseRateAdd(
            FamParamsManager? manager,
            FamType famType,
            FamParamName paramName,
            float increaseRate)
        {
            if (!TryCreateBaseRateAdd(manager, famType, paramName, increaseRate, out var modifier)) return false;
            // manager is non-null here because the previous call returned true.
            return manager!.ApplyPermanentModifier(famType, modifier);
        }
    }
}
