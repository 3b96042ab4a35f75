// Stand-in for Unity Input System (UnityEngine.InputSystem, .Controls): controls whose state is set through the stand-in.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal readonly List<InputControl> Children = new();
        private string _displayName;

        public string name { get; internal set; }
        public string displayName { get => _displayName ?? DefaultDisplayName(name); internal set => _displayName = value; }
        public InputControl parent { get; internal set; }
        public InputDevice device { get; internal set; }
        public bool synthetic { get; internal set; }
        internal string[] Aliases = Array.Empty<string>();

        public string path => parent == null ? "/" + name : parent.path + "/" + name;

        // Actuation of the control (0 = at rest); buttons compare it with the press point.
        internal abstract float Magnitude { get; }
        internal abstract object ValueObject { get; }
        internal abstract Type ValueType { get; }
        internal virtual double PressTime => 0;

        internal T AddChild<T>(T child, string childName) where T : InputControl
        {
            child.name = childName;
            child.parent = this;
            Children.Add(child);
            return child;
        }

        internal void SetDevice(InputDevice d)
        {
            device = d;
            foreach (var c in Children) c.SetDevice(d);
        }

        internal IEnumerable<InputControl> Descendants()
        {
            foreach (var c in Children)
            {
                yield return c;
                foreach (var d in c.Descendants()) yield return d;
            }
        }

        internal static string DefaultDisplayName(string n)
        {
            if (string.IsNullOrEmpty(n)) return n;
            var sb = new StringBuilder();
            for (var i = 0; i < n.Length; i++)
            {
                var ch = n[i];
                if (i == 0) sb.Append(char.ToUpperInvariant(ch));
                else if (char.IsUpper(ch) && !char.IsUpper(n[i - 1])) sb.Append(' ').Append(ch);
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        public override string ToString() => $"{GetType().Name}:{path}";
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        internal override object ValueObject => ReadValue();
        internal override Type ValueType => typeof(TValue);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        /// <summary>
        /// The press point is fixed at 0.5 for every button in this stub, unlike Unity, which takes
        /// each control's pressPoint or, where that is unset,
        /// InputSystem.settings.defaultButtonPressPoint (0.5 by default).
        /// </summary>
        internal const float PressPoint = 0.5f;
        private float _value;
        private int _pressedUpdate = -1;
        private int _releasedUpdate = -1;
        private double _pressTime;
        internal Func<float> Source;
        internal Action<float> Sink;

        public override float ReadValue() => Source != null ? Source() : _value;
        internal override float Magnitude => Math.Abs(ReadValue());
        internal override double PressTime => _pressTime;

        public bool isPressed => ReadValue() >= PressPoint;
        public bool wasPressedThisFrame => _pressedUpdate == InputState.UpdateCount && InputState.UpdateCount > 0;
        public bool wasReleasedThisFrame => _releasedUpdate == InputState.UpdateCount && InputState.UpdateCount > 0;

        // Sets the button's state (the stand-in has no hardware); it takes effect at the next input update.
        public void SetPressed(bool pressed) => SetValue(pressed ? 1f : 0f);
        public void SetValue(float value) => InputState.Queue(this, () => Apply(value));

        internal void Apply(float value)
        {
            if (Sink != null) Sink(value);
            else _value = value;
        }

        // Called once per input update with the value before the update, to record press and release edges.
        internal void Observe(bool wasPressed)
        {
            var now = isPressed;
            if (now && !wasPressed)
            {
                _pressedUpdate = InputState.UpdateCount;
                _pressTime = InputState.CurrentTime;
            }
            else if (!now && wasPressed) _releasedUpdate = InputState.UpdateCount;
        }

        internal void ResetState()
        {
            _value = 0;
            _pressedUpdate = _releasedUpdate = -1;
            _pressTime = 0;
        }
    }

    public class KeyControl : ButtonControl
    {
    }

    internal class AxisControl : InputControl<float>
    {
        internal Func<float> Source;
        public override float ReadValue() => Source();
        internal override float Magnitude => Math.Abs(ReadValue());
    }

    public class IntegerControl : InputControl<int>
    {
        private int _value;
        public override int ReadValue() => _value;
        internal override float Magnitude => Math.Abs(_value);
        public void SetValue(int value) => InputState.Queue(this, () => _value = value);
        internal void ResetState() => _value = 0;
    }

    // A 2D value held as four directional parts (up/down/left/right), with x and y read from them.
    public class Vector2Control : InputControl<Vector2>
    {
        private float _up, _down, _left, _right;
        // A delta (mouse scroll) goes back to zero at the next input update unless it is set again.
        internal bool IsDelta;

        /// <summary>
        /// In Unity a plain Vector2Control has only x and y children, and the up, down, left and
        /// right buttons belong to StickControl and DpadControl. In this stub every Vector2Control
        /// carries all six.
        /// </summary>
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        internal ButtonControl left { get; }
        internal ButtonControl right { get; }
        internal AxisControl x { get; }
        internal AxisControl y { get; }

        public Vector2Control()
        {
            up = AddChild(new ButtonControl { Source = () => _up, Sink = v => _up = v }, "up");
            down = AddChild(new ButtonControl { Source = () => _down, Sink = v => _down = v }, "down");
            left = AddChild(new ButtonControl { Source = () => _left, Sink = v => _left = v }, "left");
            right = AddChild(new ButtonControl { Source = () => _right, Sink = v => _right = v }, "right");
            x = AddChild(new AxisControl { Source = () => _right - _left }, "x");
            y = AddChild(new AxisControl { Source = () => _up - _down }, "y");
        }

        public override Vector2 ReadValue() => new Vector2(_right - _left, _up - _down);
        internal override float Magnitude => ReadValue().magnitude;

        // Sets the 2D value (the stand-in has no hardware); it takes effect at the next input update.
        public void SetValue(Vector2 value) => InputState.Queue(this, () => Apply(value));

        internal void Apply(Vector2 value)
        {
            _right = Math.Max(0f, value.x);
            _left = Math.Max(0f, -value.x);
            _up = Math.Max(0f, value.y);
            _down = Math.Max(0f, -value.y);
        }

        internal void ResetState() => _up = _down = _left = _right = 0;
    }
}
