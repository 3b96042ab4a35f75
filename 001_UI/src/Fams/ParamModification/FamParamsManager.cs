/*
 * Global registry mapping each family type to its parameter bundle. The constructor publishes
 * itself as Instance, FamParamInstanceCreator fills it through RegisterNewFam, and callers read
 * values or apply permanent and temporary modifiers by type. Methods that index the dictionary
 * throw for an unregistered type, while TryGetParam returns false instead.
 */
using Fams.EditIfFamAdd;
using System.Collections.Generic;

namespace Fams.ParamModification
{
    public class FamParamsManager
    {
        public static FamParamsManager Instance { get; private set; }
        private readonly Dictionary<FamType, FamRuntimeParamBundle> _paramsByFamType = new();

        public FamParamsManager()
        {
            Instance = this;
        }

        public bool TryGetParam(FamType famType, FamParamName paramName, out FamRuntimeParam param)
        {
            param = null;
            if (!_paramsByFamType.TryGetValue(famType, out var paramBundle)) return false;
            return paramBundle.TryGetParam(paramName, out param);
        }

        //補正がきく、FamParamModifierStructの使用
        public bool ApplyPermanentModifier(FamType famType, FamParamModifierStruct modifierStruct)
        {
            // Only Add and Multiply can apply permanently. Other MathTypes, or a missing
            // parameter, return false.
            return _paramsByFamType[famType].TryApplyPermanentParamModifier(modifierStruct);
        }

        public int ApplyTemporaryModifier(FamType famType, FamParamModifierStruct modifierStruct)
        {
            // Returns the ID that RemoveTemporaryModifier needs, or int.MinValue when this type
            // has no such parameter.
            return _paramsByFamType[famType].TryApplyTemporaryParamModifier(modifierStruct);
        }

        public bool RemoveTemporaryModifier(FamType famType, FamParamName paramName, int modifierID)
        {
            // Returns true even for an unknown ID. Only a missing parameter gives false.
            if (!_paramsByFamType[famType].TryGetParam(paramName, out var param)) return false;
            param.RemoveTemporaryModifier(modifierID);
            return true;
        }

        public void RegisterNewFam(FamType famType, FamRuntimeParamBundle famParams)
        {
            // Registering a type twice throws, because Dictionary.Add rejects duplicate keys.
            _paramsByFamType.Add(famType, famParams);
        }

        public FamRuntimeParamBundle GetBundle(FamType famType)
        {
            return _paramsByFamType[famType];
        }
    }
}
