// Stand-in for Unity Input System (UnityEngine.InputSystem, .LowLevel, .Utilities, .Layouts): the input update on the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        private static readonly List<InputDevice> s_devices = new();
        private static readonly Dictionary<string, Type> s_composites = new(StringComparer.OrdinalIgnoreCase);
        private static bool s_initialized;

        internal static void EnsureInitialized()
        {
            if (s_initialized) return;
            s_initialized = true;
            // Only these three composite names are registered in this stub, so any other name
            // gives null from TryGetBindingComposite unless it is registered explicitly. Unity's
            // Input System also registers built-in composites such as 1DAxis, 3DVector and
            // TwoModifiers.
            s_composites["2DVector"] = typeof(Vector2Composite);
            s_composites["Dpad"] = typeof(Vector2Composite);
            s_composites["OneModifier"] = typeof(OneModifierComposite);
            CreateDevices();
            EngineLoop.Register(EngineLoop.Phase.EarlyUpdate, InputState.RunUpdate);
            EngineLoop.Resetting += () =>
            {
                InputState.Clear();
                CreateDevices();
                InputActionState.ResetAll();
            };
        }

        private static void CreateDevices()
        {
            foreach (var d in s_devices) d.added = false;
            s_devices.Clear();
            // This stub always creates exactly one keyboard, one mouse and one gamepad, and makes
            // them current, whatever hardware is present. Unity's Input System adds devices as
            // hardware is found.
            var keyboard = new Keyboard();
            var mouse = new Mouse();
            var gamepad = new Gamepad();
            s_devices.Add(keyboard);
            s_devices.Add(mouse);
            s_devices.Add(gamepad);
            foreach (var d in s_devices) d.added = true;
            Keyboard.current = keyboard;
            Mouse.current = mouse;
            Pointer.current = mouse;
            Gamepad.current = gamepad;
            InputActionMap.ResolveVersion++;
        }

        public static ReadOnlyArray<InputDevice> devices
        {
            get
            {
                EnsureInitialized();
                return new ReadOnlyArray<InputDevice>(s_devices.ToArray());
            }
        }

        internal static IReadOnlyList<InputDevice> DeviceList
        {
            get
            {
                EnsureInitialized();
                return s_devices;
            }
        }

        public static event Action onAfterUpdate;

        internal static void RaiseAfterUpdate() => onAfterUpdate?.Invoke();

        public static void RegisterBindingComposite<T>(string name) => RegisterBindingComposite(typeof(T), name);

        public static void RegisterBindingComposite(Type type, string name)
        {
            EnsureInitialized();
            s_composites[name ?? type.Name] = type;
        }

        public static Type TryGetBindingComposite(string name)
        {
            EnsureInitialized();
            return name != null && s_composites.TryGetValue(name, out var type) ? type : null;
        }
    }

    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] _array;

        public ReadOnlyArray(TValue[] array) { _array = array; }

        public int Count => _array?.Length ?? 0;
        public TValue this[int index] => _array != null && index >= 0 && index < _array.Length ? _array[index] : throw new ArgumentOutOfRangeException(nameof(index));

        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_array ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>
    /// Unlike Unity's InputUpdateType, this enum has no BeforeRender (1 &lt;&lt; 2) or Editor (1
    /// &lt;&lt; 3) members.
    /// </summary>
    [Flags]
    public enum InputUpdateType
    {
        None = 0,
        Dynamic = 1 << 0,
        Fixed = 1 << 1,
        Manual = 1 << 4,
    }

    // The input update: queued control changes are applied at the start of the next frame (EarlyUpdate),
    // then every enabled action is evaluated and onAfterUpdate is raised.
    public static class InputState
    {
        private static readonly List<Action> s_queue = new();

        public static InputUpdateType currentUpdateType { get; private set; }

        internal static int UpdateCount { get; private set; }
        internal static double CurrentTime { get; private set; }

        internal static void Queue(InputControl control, Action apply)
        {
            InputSystem.EnsureInitialized();
            s_queue.Add(apply);
        }

        internal static void Clear()
        {
            s_queue.Clear();
            UpdateCount = 0;
            CurrentTime = 0;
            currentUpdateType = InputUpdateType.None;
        }

        internal static void RunUpdate()
        {
            UpdateCount++;
            CurrentTime = Time.realtimeSinceStartupAsDouble;
            currentUpdateType = InputUpdateType.Dynamic;
            try
            {
                var buttons = InputSystem.DeviceList.SelectMany(d => d.Buttons).ToArray();
                var before = buttons.Select(b => b.isPressed).ToArray();
                var queued = s_queue.ToArray();
                s_queue.Clear();
                foreach (var delta in InputSystem.DeviceList.SelectMany(d => d.Descendants()).OfType<Vector2Control>())
                    if (delta.IsDelta) delta.ResetState();
                foreach (var apply in queued) apply();
                for (var i = 0; i < buttons.Length; i++) buttons[i].Observe(before[i]);
                InputActionState.UpdateAll();
                InputSystem.RaiseAfterUpdate();
            }
            finally
            {
                currentUpdateType = InputUpdateType.None;
            }
        }
    }
}

namespace UnityEngine.InputSystem.Layouts
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class, AllowMultiple = true)]
    public sealed class InputControlAttribute : Attribute
    {
        public InputControlAttribute() { }
        /// <summary>
        /// Only layout is kept in this stub. Unity's attribute also has properties such as name,
        /// usage and offset that shape the control.
        /// </summary>
        public string layout { get; set; }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisplayStringFormatAttribute : Attribute
    {
        public DisplayStringFormatAttribute(string formatString) { this.formatString = formatString; }
        public string formatString { get; set; }
    }
}
