/*
 * Holds one family type's parameters by name and routes modifiers to them. Permanent Add and
 * Multiply change a parameter's permanent totals, while temporary modifiers become removable
 * entries on that parameter.
 */
using Fams.EditIfFamAdd;
using System.Collections.Generic;

namespace Fams.ParamModification
{
    public class FamRuntimeParamBundle
    {
        private FamType _managingFamType;
        private readonly Dictionary<FamParamName, FamRuntimeParam> _params = new();
        public FamRuntimeParamBundle(FamType famType)
        {
            _managingFamType = famType;
        }

        public bool TryGetParam(FamParamName paramName, out FamRuntimeParam param)
        {
            return _params.TryGetValue(paramName, out param);
        }

        public void SetParam(FamRuntimeParam param)
        {
            // A param built for another family type is dropped without error. A second param with
            // the same name throws from Dictionary.Add.
            if (param.ManagingFamType != _managingFamType) return;
            _params.Add(param.ParamName, param);
        }

        public bool TryApplyPermanentParamModifier(FamParamModifierStruct modifierStruct)
        {
            if (!TryGetParam(modifierStruct.paramName, out var param)) return false;
            switch (modifierStruct.mathType)
            {
                case Utility.ZALRALIAApp.MathType.Add:
                    param.ApplyPermanentAdd(modifierStruct.modifyValue);
                    break;
                case Utility.ZALRALIAApp.MathType.Multiply:
                    param.ApplyPermanentMultiple(modifierStruct.modifyValue);
                    break;
                // Override and any other MathType cannot be permanent here, so they return false
                // and change nothing.
                default:
                    return false;
            }
            return true;
        }

        public int TryApplyTemporaryParamModifier(FamParamModifierStruct modifierStruct)
        {
            // int.MinValue marks failure, because real IDs start at 1.
            if (!TryGetParam(modifierStruct.paramName, out var param)) return int.MinValue;
            return param.AddTemporaryModifier(modifierStruct);
        }

        public bool HasParam(FamParamName paramName)
        {
            return _params.ContainsKey(paramName);
        }
    }
}
