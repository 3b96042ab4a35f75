/*
 * Keeps one object's local modifiers keyed by an effect string. For each parameter name it
 * maintains a FamParamMath that folds together every modifier aimed at that parameter. Each add,
 * replace or remove rebuilds only the affected parameter's math, so Apply only has to look it up.
 * With no math for a parameter, the global value passes through unchanged. Otherwise the local
 * math is layered onto the global parameter, or onto the given value, and then clamped.
 */
#nullable enable

using System;
using System.Collections.Generic;

namespace Fams.ParamModification
{
    internal sealed class FamLocalParamModifierSet
    {
        private readonly struct ModifierEntry
        {
            /// <summary>
            /// Insertion number, kept when an entry is replaced. Among Override modifiers the
            /// highest ID wins in FamParamMath, so a replaced override keeps its original priority.
            /// </summary>
            public readonly int ID;
            public readonly FamParamModifierStruct Modifier;

            public ModifierEntry(int id, FamParamModifierStruct modifier)
            {
                ID = id;
                Modifier = modifier;
            }
        }

        private readonly Dictionary<string, ModifierEntry> _entries = new(StringComparer.Ordinal);
        private readonly Dictionary<FamParamName, FamParamMath> _mathByParam = new();
        private int _lastID;

        public bool IsEmpty => _entries.Count == 0;

        public bool AddOrReplace(string effectKey, FamParamModifierStruct modifier)
        {
            if (_entries.TryGetValue(effectKey, out var current))
            {
                // The same modifier under the same key changes nothing and returns false.
                if (current.Modifier.paramName == modifier.paramName
                    && current.Modifier.mathType == modifier.mathType
                    && current.Modifier.modifyValue == modifier.modifyValue)
                    return false;

                _entries[effectKey] = new ModifierEntry(current.ID, modifier);
                // When the modifier moves to another parameter, both parameters are rebuilt so the
                // old one loses its contribution.
                Rebuild(current.Modifier.paramName);
                if (current.Modifier.paramName != modifier.paramName)
                    Rebuild(modifier.paramName);
                return true;
            }

            // IDs start at 1 and only grow. Removed IDs are never reused.
            _lastID++;
            _entries.Add(effectKey, new ModifierEntry(_lastID, modifier));
            Rebuild(modifier.paramName);
            return true;
        }

        /// <summary>
        /// On a miss, removedParamName is the enum default and false is returned.
        /// </summary>
        public bool Remove(string effectKey, out FamParamName removedParamName)
        {
            if (!_entries.Remove(effectKey, out var current))
            {
                removedParamName = default;
                return false;
            }

            removedParamName = current.Modifier.paramName;
            Rebuild(removedParamName);
            return true;
        }

        /// <summary>
        /// Example with no global param: local Add 2 and Multiply 1.5 on globalValue 10 gives
        /// (10+2)*1.5 = 18, which is then clamped.
        /// </summary>
        public float Apply(FamParamName paramName, FamRuntimeParam? globalParam, float globalValue)
        {
            if (!_mathByParam.TryGetValue(paramName, out var math))
                return globalValue;

            // With a global param, the local adds join before the global multiplier rather than
            // being added to the finished global value.
            if (globalParam != null)
                return globalParam.GetCurrentValueWithLocalModifiers(math);
            return FamParamValueLimiter.Clamp(paramName, math.MathDouble(globalValue));
        }

        private void Rebuild(FamParamName paramName)
        {
            if (!_mathByParam.TryGetValue(paramName, out var math))
            {
                math = new FamParamMath();
                _mathByParam.Add(paramName, math);
            }
            else
            {
                math.Clear();
            }

            var hasModifier = false;
            foreach (var entry in _entries.Values)
            {
                if (entry.Modifier.paramName != paramName)
                    continue;

                hasModifier = true;
                math.AddModifier(entry.Modifier.mathType, entry.Modifier.modifyValue, entry.ID);
            }

            // Dropping the emptied math restores Apply's pass-through path for parameters with no
            // local modifier left.
            if (!hasModifier)
                _mathByParam.Remove(paramName);
        }
    }
}
