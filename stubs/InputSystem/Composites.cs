// Stand-in for Unity Input System (UnityEngine.InputSystem): binding composites (2DVector, OneModifier and the game's own).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputBindingComposite
    {
        internal abstract Type valueType { get; }
        internal abstract object ReadValueAsObject(ref InputBindingCompositeContext context);
        public virtual float EvaluateMagnitude(ref InputBindingCompositeContext context) => -1f;

        // Builds a composite from a name such as "2DVector(mode=2)"; parts are numbered from 1 in the order first seen.
        internal static InputBindingComposite Create(string nameAndParameters, IEnumerable<string> partNames, out Dictionary<string, int> partNumbers)
        {
            partNumbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in partNames)
                if (part != null && !partNumbers.ContainsKey(part)) partNumbers[part] = partNumbers.Count + 1;
            if (string.IsNullOrEmpty(nameAndParameters)) return null;
            var open = nameAndParameters.IndexOf('(');
            var compositeName = (open >= 0 ? nameAndParameters.Substring(0, open) : nameAndParameters).Trim();
            var type = InputSystem.TryGetBindingComposite(compositeName);
            // An unregistered composite name is logged and yields null in this stub, unlike Unity,
            // which throws an InvalidOperationException when it resolves the bindings.
            if (type == null)
            {
                Debug.LogError($"No binding composite with name '{compositeName}' has been registered");
                return null;
            }
            var composite = (InputBindingComposite)Activator.CreateInstance(type);
            var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (var (part, number) in partNumbers)
            {
                var field = fields.FirstOrDefault(f => string.Equals(f.Name, part, StringComparison.OrdinalIgnoreCase) && f.FieldType == typeof(int));
                field?.SetValue(composite, number);
            }
            if (open >= 0)
            {
                var close = nameAndParameters.LastIndexOf(')');
                var parameters = nameAndParameters.Substring(open + 1, (close > open ? close : nameAndParameters.Length) - open - 1);
                foreach (var pair in parameters.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var eq = pair.IndexOf('=');
                    var key = (eq >= 0 ? pair.Substring(0, eq) : pair).Trim();
                    var text = eq >= 0 ? pair.Substring(eq + 1).Trim() : "true";
                    var field = fields.FirstOrDefault(f => string.Equals(f.Name, key, StringComparison.OrdinalIgnoreCase));
                    if (field == null) continue;
                    var ft = field.FieldType;
                    object value = ft == typeof(bool) ? text is "1" or "true" or "True"
                        : ft.IsEnum ? (int.TryParse(text, out var n) ? Enum.ToObject(ft, n) : Enum.Parse(ft, text, true))
                        : Convert.ChangeType(text, ft, CultureInfo.InvariantCulture);
                    field.SetValue(composite, value);
                }
            }
            return composite;
        }
    }

    public abstract class InputBindingComposite<TValue> : InputBindingComposite where TValue : struct
    {
        internal override Type valueType => typeof(TValue);
        public abstract TValue ReadValue(ref InputBindingCompositeContext context);
        internal override object ReadValueAsObject(ref InputBindingCompositeContext context) => ReadValue(ref context);
    }

    public struct InputBindingCompositeContext
    {
        internal Dictionary<int, List<InputControl>> Parts;

        private IEnumerable<InputControl> Controls(int partNumber)
            => Parts != null && Parts.TryGetValue(partNumber, out var list) ? list : Enumerable.Empty<InputControl>();

        // The part's value is the value of its most actuated control.
        public TValue ReadValue<TValue>(int partNumber) where TValue : struct
        {
            InputControl best = null;
            foreach (var c in Controls(partNumber))
                if (c is InputControl<TValue> && (best == null || c.Magnitude > best.Magnitude)) best = c;
            return best is InputControl<TValue> typed ? typed.ReadValue() : default;
        }

        internal bool ReadValueAsButton(int partNumber)
            => Controls(partNumber).Any(c => c is ButtonControl b ? b.isPressed : c.Magnitude >= ButtonControl.PressPoint);

        // Time the part's pressed control went down (the latest such time when several are held).
        public double GetPressTime(int partNumber)
        {
            var time = 0d;
            foreach (var c in Controls(partNumber))
                if (c is ButtonControl b && b.isPressed && b.PressTime > time) time = b.PressTime;
            return time;
        }

        internal InputControl MostActuated()
        {
            InputControl best = null;
            if (Parts == null) return null;
            foreach (var list in Parts.Values)
                foreach (var c in list)
                    if (best == null || c.Magnitude > best.Magnitude) best = c;
            return best;
        }
    }

    internal sealed class Vector2Composite : InputBindingComposite<Vector2>
    {
        public int up, down, left, right;
        public int mode;

        public override Vector2 ReadValue(ref InputBindingCompositeContext context)
        {
            if (mode == 2)
                return new Vector2(context.ReadValue<float>(right) - context.ReadValue<float>(left), context.ReadValue<float>(up) - context.ReadValue<float>(down));
            var v = new Vector2((context.ReadValueAsButton(right) ? 1f : 0f) - (context.ReadValueAsButton(left) ? 1f : 0f),
                (context.ReadValueAsButton(up) ? 1f : 0f) - (context.ReadValueAsButton(down) ? 1f : 0f));
            return mode == 0 && v.sqrMagnitude > 0f ? v.normalized : v;
        }

        public override float EvaluateMagnitude(ref InputBindingCompositeContext context) => ReadValue(ref context).magnitude;
    }

    internal sealed class OneModifierComposite : InputBindingComposite<float>
    {
        public int binding, modifier;
        public bool overrideModifiersNeedToBePressedFirst;

        public override float ReadValue(ref InputBindingCompositeContext context)
        {
            if (!context.ReadValueAsButton(modifier)) return 0f;
            if (!overrideModifiersNeedToBePressedFirst && context.ReadValueAsButton(binding)
                && context.GetPressTime(modifier) > context.GetPressTime(binding)) return 0f;
            return context.ReadValue<float>(binding);
        }

        public override float EvaluateMagnitude(ref InputBindingCompositeContext context) => Math.Abs(ReadValue(ref context));
    }
}
