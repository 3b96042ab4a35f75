// Stand-in for Unity Input System (UnityEngine.InputSystem): bindings, binding setup syntax and control-path resolution.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        internal string interactions { get; set; }
        internal string processors { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }

        public string effectivePath => overridePath ?? path;

        public static InputBinding MaskByGroups(params string[] groups)
            => new InputBinding { groups = string.Join(";", groups.Where(g => !string.IsNullOrEmpty(g))) };

        internal string[] GroupList => string.IsNullOrEmpty(groups) ? Array.Empty<string>() : groups.Split(';', StringSplitOptions.RemoveEmptyEntries);

        // A mask with groups lets through bindings in any of those groups, and bindings that have no group at all.
        internal static bool PassesMask(InputBinding? mask, InputBinding binding)
        {
            if (mask == null) return true;
            var maskGroups = mask.Value.GroupList;
            if (maskGroups.Length == 0) return true;
            var bindingGroups = binding.GroupList;
            return bindingGroups.Length == 0 || bindingGroups.Any(g => maskGroups.Contains(g, StringComparer.OrdinalIgnoreCase));
        }

        public override string ToString() => $"{action}:{effectivePath}";
    }

    public static class InputActionSetupExtensions
    {
        public struct BindingSyntax
        {
            private readonly InputAction _action;
            internal readonly int Index;

            internal BindingSyntax(InputAction action, int index) { _action = action; Index = index; }

            private bool valid => _action != null && Index >= 0 && Index < _action.BindingList.Count;

            private BindingSyntax Modify(Func<InputBinding, InputBinding> change)
            {
                if (!valid) throw new InvalidOperationException("Accessor is not valid");
                _action.BindingList[Index] = change(_action.BindingList[Index]);
                _action.BindingsChanged();
                return this;
            }

            public BindingSyntax WithGroup(string group)
                => Modify(b => { b.groups = string.IsNullOrEmpty(b.groups) ? group : b.groups + ";" + group; return b; });

            // Removes the binding; a composite is removed together with its parts.
            public void Erase()
            {
                if (!valid) throw new InvalidOperationException("Accessor is not valid");
                var list = _action.BindingList;
                var count = 1;
                if (list[Index].isComposite)
                    while (Index + count < list.Count && list[Index + count].isPartOfComposite) count++;
                list.RemoveRange(Index, count);
                _action.BindingsChanged();
            }
        }

        public struct CompositeSyntax
        {
            private readonly InputAction _action;
            private readonly int _index;

            internal CompositeSyntax(InputAction action, int index) { _action = action; _index = index; }

            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                var list = _action.BindingList;
                var at = _index + 1;
                while (at < list.Count && list[at].isPartOfComposite) at++;
                list.Insert(at, new InputBinding
                {
                    id = Guid.NewGuid(), name = name, path = binding, groups = groups, processors = processors,
                    action = _action.name, isPartOfComposite = true,
                });
                _action.BindingsChanged();
                return this;
            }
        }
    }

    // Finds the controls a path such as "<Keyboard>/a", "<Gamepad>/leftStick/up", "<Gamepad>/*" or "/Mouse/scroll/y" names.
    internal static class ControlPath
    {
        internal static List<InputControl> Resolve(string path)
        {
            var result = new List<InputControl>();
            if (string.IsNullOrWhiteSpace(path)) return result;
            var parts = path.Trim().TrimStart('/').Split('/');
            if (parts.Length == 0) return result;
            var head = parts[0];
            foreach (var device in InputSystem.DeviceList)
            {
                if (!device.added || !DeviceMatches(device, head)) continue;
                IEnumerable<InputControl> level = new InputControl[] { device };
                for (var i = 1; i < parts.Length; i++)
                {
                    var part = parts[i];
                    level = level.SelectMany(c => c.Children.Where(child => NameMatches(child, part))).ToList();
                }
                // A path with only a device part, such as "<Keyboard>", gives an empty list in
                // this stub, unlike Unity, which resolves it to the device itself.
                if (parts.Length > 1) result.AddRange(level);
            }
            return result;
        }

        private static bool DeviceMatches(InputDevice device, string head)
        {
            if (head.StartsWith("<") && head.EndsWith(">"))
            {
                var layout = head.Substring(1, head.Length - 2);
                for (var t = device.GetType(); t != null && t != typeof(InputControl); t = t.BaseType)
                    if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            return head == "*" || string.Equals(device.name, head, StringComparison.OrdinalIgnoreCase);
        }

        private static bool NameMatches(InputControl control, string part)
        {
            if (part == "*") return true;
            if (string.Equals(control.name, part, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var alias in control.Aliases)
                if (string.Equals(alias, part, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
