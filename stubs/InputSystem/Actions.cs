// Stand-in for Unity Input System (UnityEngine.InputSystem): actions, action maps and assets, driven by the input update.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    // Every enabled action, evaluated once per input update in the order they were enabled.
    internal static class InputActionState
    {
        internal static readonly List<InputAction> Enabled = new();

        internal static void UpdateAll()
        {
            foreach (var action in Enabled.ToArray())
                if (action.enabled) action.Evaluate();
        }

        internal static void ResetAll()
        {
            foreach (var action in Enabled.ToArray()) action.ForgetState();
            Enabled.Clear();
        }
    }

    public class InputAction
    {
        internal readonly List<InputBinding> BindingList = new();
        private List<Resolved> _resolved;
        private int _resolvedUpdate = -1;
        private object _value;
        private InputControl _control;
        private bool _pressed;
        private bool _waitForRelease;
        private int _pressedUpdate = -1;
        private int _releasedUpdate = -1;

        public InputAction(string name = null, InputActionType type = default)
        {
            this.name = name;
            this.type = type;
        }

        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(BindingList.ToArray());

        public ReadOnlyArray<InputControl> controls
            => new ReadOnlyArray<InputControl>(Resolve().Where(r => r.Active).SelectMany(r => r.AllControls).Distinct().ToArray());

        public InputActionSetupExtensions.BindingSyntax AddBinding(string path, string interactions = null, string processors = null, string groups = null)
        {
            BindingList.Add(new InputBinding { id = Guid.NewGuid(), path = path, interactions = interactions, processors = processors, groups = groups, action = name });
            BindingsChanged();
            return new InputActionSetupExtensions.BindingSyntax(this, BindingList.Count - 1);
        }

        public InputActionSetupExtensions.CompositeSyntax AddCompositeBinding(string composite, string interactions = null, string processors = null)
        {
            BindingList.Add(new InputBinding { id = Guid.NewGuid(), path = composite, name = composite, interactions = interactions, processors = processors, action = name, isComposite = true });
            BindingsChanged();
            return new InputActionSetupExtensions.CompositeSyntax(this, BindingList.Count - 1);
        }

        public InputActionSetupExtensions.BindingSyntax ChangeBinding(int index) => new InputActionSetupExtensions.BindingSyntax(this, index);

        public int GetBindingIndexForControl(InputControl control)
        {
            foreach (var r in Resolve())
            {
                if (!r.Active) continue;
                if (r.Composite == null && r.Controls.Contains(control)) return r.Index;
                if (r.Composite != null)
                    foreach (var (index, list) in r.PartIndices)
                        if (list.Contains(control)) return index;
            }
            return -1;
        }

        public void Enable()
        {
            if (enabled) return;
            InputSystem.EnsureInitialized();
            enabled = true;
            phase = InputActionPhase.Waiting;
            InputActionState.Enabled.Add(this);
            // A button already held when the action is enabled does not press it; it must be released first.
            _waitForRelease = type == InputActionType.Button && Measure(out _, out _) >= ButtonControl.PressPoint;
        }

        public void Disable()
        {
            if (!enabled) return;
            if (phase == InputActionPhase.Started || phase == InputActionPhase.Performed) Raise(canceled, InputActionPhase.Canceled);
            enabled = false;
            phase = InputActionPhase.Disabled;
            InputActionState.Enabled.Remove(this);
            ClearValue();
        }

        // Cancels an action in progress and returns it to waiting; a held button has to be released before it presses again.
        public void Reset()
        {
            if (!enabled) return;
            if (phase == InputActionPhase.Started || phase == InputActionPhase.Performed) Raise(canceled, InputActionPhase.Canceled);
            phase = InputActionPhase.Waiting;
            _waitForRelease = type == InputActionType.Button && _pressed;
            ClearValue();
        }

        public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(_value, this);
        public bool IsPressed() => enabled && _pressed;
        public bool WasPressedThisFrame() => enabled && _pressedUpdate == InputState.UpdateCount && _pressedUpdate > 0;

        public override string ToString() => actionMap != null ? $"{actionMap.name}/{name}" : name;

        internal static TValue Convert<TValue>(object value, object source) where TValue : struct
        {
            if (value == null) return default;
            if (value is TValue t) return t;
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from control or composite of '{source}' (value type '{value.GetType().Name}')");
        }

        private void ClearValue()
        {
            _value = null;
            _control = null;
            _pressed = false;
        }

        internal void ForgetState()
        {
            enabled = false;
            phase = InputActionPhase.Disabled;
            ClearValue();
            _resolved = null;
        }

        internal void BindingsChanged()
        {
            _resolved = null;
        }

        private sealed class Resolved
        {
            internal int Index;
            internal bool Active;
            internal List<InputControl> Controls = new();
            internal InputBindingComposite Composite;
            internal InputBindingCompositeContext Context;
            internal List<(int index, List<InputControl> controls)> PartIndices = new();
            internal IEnumerable<InputControl> AllControls => Composite == null ? Controls : PartIndices.SelectMany(p => p.controls);
        }

        private List<Resolved> Resolve()
        {
            if (_resolved != null && _resolvedUpdate == InputActionMap.ResolveVersion) return _resolved;
            InputSystem.EnsureInitialized();
            var mask = actionMap?.bindingMask;
            var list = new List<Resolved>();
            for (var i = 0; i < BindingList.Count; i++)
            {
                var b = BindingList[i];
                if (b.isPartOfComposite) continue;
                var r = new Resolved { Index = i };
                if (b.isComposite)
                {
                    var parts = new List<(int, InputBinding)>();
                    for (var j = i + 1; j < BindingList.Count && BindingList[j].isPartOfComposite; j++) parts.Add((j, BindingList[j]));
                    r.Composite = InputBindingComposite.Create(b.effectivePath, parts.Select(p => p.Item2.name), out var numbers);
                    var byNumber = new Dictionary<int, List<InputControl>>();
                    foreach (var (j, part) in parts)
                    {
                        var controls = InputBinding.PassesMask(mask, part) ? ControlPath.Resolve(part.effectivePath) : new List<InputControl>();
                        r.PartIndices.Add((j, controls));
                        if (part.name == null || !numbers.TryGetValue(part.name, out var n)) continue;
                        if (!byNumber.TryGetValue(n, out var all)) byNumber[n] = all = new List<InputControl>();
                        all.AddRange(controls);
                    }
                    r.Context = new InputBindingCompositeContext { Parts = byNumber };
                    r.Active = r.Composite != null && InputBinding.PassesMask(mask, b) && byNumber.Values.Any(l => l.Count > 0);
                }
                else
                {
                    r.Active = InputBinding.PassesMask(mask, b);
                    if (r.Active) r.Controls = ControlPath.Resolve(b.effectivePath);
                }
                list.Add(r);
            }
            _resolved = list;
            _resolvedUpdate = InputActionMap.ResolveVersion;
            return list;
        }

        // The most actuated binding drives the action (conflict resolution): its magnitude, value and control.
        private float Measure(out object value, out InputControl control)
        {
            value = null;
            control = null;
            var best = 0f;
            foreach (var r in Resolve())
            {
                if (!r.Active) continue;
                if (r.Composite != null)
                {
                    var ctx = r.Context;
                    object v;
                    float m;
                    try
                    {
                        v = r.Composite.ReadValueAsObject(ref ctx);
                        m = r.Composite.EvaluateMagnitude(ref ctx);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        continue;
                    }
                    if (m < 0) m = v is Vector2 v2 ? v2.magnitude : v is float f ? Math.Abs(f) : 0f;
                    if (m > best || (value == null && m > 0))
                    {
                        best = m;
                        value = v;
                        control = ctx.MostActuated();
                    }
                }
                else
                {
                    foreach (var c in r.Controls)
                    {
                        var m = c.Magnitude;
                        if (m > best)
                        {
                            best = m;
                            value = c.ValueObject;
                            control = c;
                        }
                    }
                }
            }
            return best;
        }

        internal void Evaluate()
        {
            var actuation = Measure(out var value, out var control);
            var wasPressed = _pressed;
            var pressedNow = actuation >= ButtonControl.PressPoint;
            if (_waitForRelease)
            {
                if (pressedNow) return;
                _waitForRelease = false;
            }
            var changed = !Equals(value, _value);
            _value = actuation > 0 ? value : null;
            if (control != null) _control = control;
            _pressed = pressedNow;
            if (pressedNow && !wasPressed) _pressedUpdate = InputState.UpdateCount;
            if (!pressedNow && wasPressed) _releasedUpdate = InputState.UpdateCount;

            if (type == InputActionType.Button)
            {
                if (pressedNow && !wasPressed)
                {
                    Raise(started, InputActionPhase.Started);
                    if (enabled) Raise(performed, InputActionPhase.Performed);
                }
                else if (!pressedNow && wasPressed && (phase == InputActionPhase.Started || phase == InputActionPhase.Performed))
                {
                    Raise(canceled, InputActionPhase.Canceled);
                    if (enabled) phase = InputActionPhase.Waiting;
                }
            }
            else if (type == InputActionType.PassThrough)
            {
                if (changed) Raise(performed, InputActionPhase.Performed);
            }
            else
            {
                if (actuation > 0)
                {
                    if (phase == InputActionPhase.Waiting)
                    {
                        Raise(started, InputActionPhase.Started);
                        if (enabled) Raise(performed, InputActionPhase.Performed);
                    }
                    else if (changed) Raise(performed, InputActionPhase.Performed);
                }
                else if (phase == InputActionPhase.Started || phase == InputActionPhase.Performed)
                {
                    Raise(canceled, InputActionPhase.Canceled);
                    if (enabled) phase = InputActionPhase.Waiting;
                }
            }
        }

        private void Raise(Action<CallbackContext> handlers, InputActionPhase newPhase)
        {
            phase = newPhase;
            if (handlers == null) return;
            var context = new CallbackContext(this, newPhase, _control, _value);
            foreach (Action<CallbackContext> handler in handlers.GetInvocationList())
            {
                try { handler(context); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public struct CallbackContext
        {
            private readonly object _value;

            internal CallbackContext(InputAction action, InputActionPhase phase, InputControl control, object value)
            {
                this.action = action;
                this.phase = phase;
                this.control = control;
                _value = value;
            }

            public InputAction action { get; }
            public InputActionPhase phase { get; }
            public InputControl control { get; }

            public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(_value, action);
        }
    }

    public class InputActionMap
    {
        internal static int ResolveVersion;
        private readonly List<InputAction> _actions = new();
        private InputBinding? _bindingMask;

        public InputActionMap(string name = null) { this.name = name; }

        public string name { get; }
        internal InputActionAsset asset { get; set; }

        public InputBinding? bindingMask
        {
            get => _bindingMask;
            set
            {
                _bindingMask = value;
                ResolveVersion++;
            }
        }

        public InputAction AddAction(string name, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Action must have name", nameof(name));
            if (_actions.Any(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"Cannot add action with duplicate name '{name}' to set '{this.name}'");
            var action = new InputAction(name, type) { actionMap = this };
            if (!string.IsNullOrEmpty(binding)) action.AddBinding(binding, interactions, processors, groups);
            _actions.Add(action);
            return action;
        }

        internal InputAction FindAction(string nameOrId)
            => _actions.FirstOrDefault(a => string.Equals(a.name, nameOrId, StringComparison.OrdinalIgnoreCase));

        public void Disable()
        {
            foreach (var a in _actions) a.Disable();
        }

        // Applies overrides from JSON {"bindings":[{"action":"Map/Action" or "Action","id":"guid","path":"..."}]}.
        public void LoadBindingOverridesFromJson(string json, bool removeExisting = true)
        {
            if (removeExisting)
                foreach (var a in _actions)
                {
                    for (var i = 0; i < a.BindingList.Count; i++)
                    {
                        var b = a.BindingList[i];
                        b.overridePath = null;
                        a.BindingList[i] = b;
                    }
                    a.BindingsChanged();
                }
            if (string.IsNullOrEmpty(json)) return;
            var entries = JObject.Parse(json)["bindings"] as JArray;
            if (entries == null) return;
            foreach (var entry in entries.OfType<JObject>())
            {
                var actionName = (string)entry["action"] ?? "";
                var slash = actionName.LastIndexOf('/');
                if (slash >= 0) actionName = actionName.Substring(slash + 1);
                var idText = (string)entry["id"];
                var path = (string)entry["path"];
                Guid.TryParse(idText, out var id);
                foreach (var a in _actions)
                {
                    if (actionName.Length > 0 && !string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase)) continue;
                    for (var i = 0; i < a.BindingList.Count; i++)
                    {
                        var b = a.BindingList[i];
                        if (id != Guid.Empty ? b.id != id : b.path != path) continue;
                        b.overridePath = path;
                        a.BindingList[i] = b;
                        a.BindingsChanged();
                    }
                }
            }
        }

        public override string ToString() => asset != null ? $"{asset.name}:{name}" : name;
    }

    public class InputActionAsset : ScriptableObject
    {
        [SerializeField] private List<InputActionMap> m_ActionMaps = new();

        internal IReadOnlyList<InputActionMap> actionMaps => m_ActionMaps;

        public void Disable()
        {
            foreach (var m in m_ActionMaps) m.Disable();
        }
    }

    public class InputActionReference : ScriptableObject
    {
        [SerializeField] private InputAction m_Action;

        public InputAction action => m_Action;

        // Public for tests (and used by the UI module): a reference to an action built in code.
        public static InputActionReference Create(InputAction action)
        {
            var reference = CreateInstance<InputActionReference>();
            reference.m_Action = action;
            reference.name = action?.ToString();
            return reference;
        }
    }
}
