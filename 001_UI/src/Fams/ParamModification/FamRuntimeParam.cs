/*
 * Holds one family type's value for one parameter. It has a clamped base, permanent add and
 * multiply totals that only accumulate, and removable temporary modifiers keyed by generated IDs.
 * Every change marks the cache dirty and publishes on a shared static stream. The value is
 * recomputed lazily on the next read through an internal FamParamMath.
 */
#nullable enable

using Fams.EditIfFamAdd;
using R3;
using System.Collections.Generic;
using Utility.ZALRALIAApp;

namespace Fams.ParamModification
{
    public class FamRuntimeParam
    {
        /// <summary>
        /// Shared by all instances, so a subscriber sees every parameter of every family and can
        /// filter by ParamName or ManagingFamType.
        /// </summary>
        private static readonly Subject<FamRuntimeParam> AnyChangedSubject = new();
        private readonly Dictionary<int, FamParamModifierStruct> _temporaryModifiers = new();
        private bool _isDirty = true;
        private readonly FamParamMath _math = new(); //backing
        public FamParamName ParamName { get; private set; }
        public FamType ManagingFamType { get; private set; }
        private readonly float _basePermanent;
        private double _addPermanent;
        private double _multiplePermanent;
        private float _cachedResult;
        /// <summary>
        /// Temporary IDs start at 1 and only grow. Removed IDs are never handed out again, and the
        /// latest override always has the largest ID.
        /// </summary>
        private int _currentID;

        public static Observable<FamRuntimeParam> OnAnyChanged => AnyChangedSubject;
        public float BaseValue => _basePermanent;

        public FamRuntimeParam(FamType famType, FamParamName paramName, float baseValue, float addValue, float multipleValue = 1f)
        {
            ManagingFamType = famType;
            ParamName = paramName;
            // The base is clamped once here. Adds and multipliers are applied later without
            // changing it.
            _basePermanent = FamParamValueLimiter.Clamp(paramName, baseValue);
            _addPermanent = addValue;
            _multiplePermanent = multipleValue;
        }

        public int AddTemporaryModifier(FamParamModifierStruct modifierStruct)
        {
            _currentID++;
            var tempId = _currentID;
            _temporaryModifiers.Add(tempId, modifierStruct);
            MarkDirtyAndNotify();
            return tempId;
        }

        public void RemoveTemporaryModifier(int modifierId)
        {
            if (!_temporaryModifiers.Remove(modifierId)) return;
            MarkDirtyAndNotify();
        }

        public void ApplyPermanentAdd(float add)
        {
            _addPermanent += add;
            MarkDirtyAndNotify();
        }

        public void ApplyPermanentMultiple(float mul)
        {
            // Multipliers compound: two calls with 1.5 leave 2.25.
            _multiplePermanent *= mul;
            MarkDirtyAndNotify();
        }

        private void MarkDirtyAndNotify()
        {
            _isDirty = true;
            AnyChangedSubject.OnNext(this);
        }

        public float GetCurrentValue()
        {
            if (_isDirty)
            {
                RebuildCache();
            }
            return _cachedResult;
        }

        internal float GetCurrentValueWithLocalModifiers(FamParamMath? localMath)
        {
            if (localMath is null)
                return GetCurrentValue();

            if (_isDirty)
                RebuildCache();

            // Local adds join before the global product, and then the local product applies. For
            // example, base 10 with global add 2 and multiply 2, plus local add 3 and multiply
            // 1.5, gives (10+2+3)*2 = 30, then 30*1.5 = 45, which is then clamped. A local
            // override returns as is. A global override replaces only the first step and is still
            // multiplied by the local product.
            var withLocalAdd = _math.MathDoubleWithAdditionalAdd(_basePermanent, localMath.AddSumDouble);
            var result = localMath.MathDoubleWithoutAdd(withLocalAdd);
            return FamParamValueLimiter.Clamp(ParamName, result);
        }

        private void RebuildCache()
        {
            _math.Clear();
            // Permanent totals enter with ID 0 and only as Add and Multiply, so they never compete
            // with temporary overrides.
            _math.AddModifierDouble(MathType.Add, _addPermanent, 0);
            _math.AddModifierDouble(MathType.Multiply, _multiplePermanent, 0);

            foreach (var (tempId, mod) in _temporaryModifiers)
            {
                // Modifiers aimed at another parameter are skipped here, although
                // AddTemporaryModifier accepted them and gave them an ID.
                if (mod.paramName != ParamName) continue;
                _math.AddModifier(mod.mathType, mod.modifyValue, tempId);
            }

            _cachedResult = FamParamValueLimiter.Clamp(ParamName, _math.MathDouble(_basePermanent));
            _isDirty = false;
        }
    }
}
