// Stand-in for Unity Input System (UnityEngine.InputSystem): Keyboard, Mouse, Pointer and Gamepad devices (no hardware).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice : InputControl
    {
        private static int s_nextId = 1;
        private InputControl[] _all;

        protected InputDevice(string deviceName)
        {
            name = deviceName;
            // The id is handed out here, when the device is constructed, in this stub. In Unity a
            // device has InputDevice.InvalidDeviceId until the input system adds it.
            deviceId = s_nextId++;
            device = this;
        }

        public int deviceId { get; }
        public bool added { get; internal set; }
        public bool enabled { get; internal set; } = true;

        public ReadOnlyArray<InputControl> allControls => new ReadOnlyArray<InputControl>(_all ??= Descendants().ToArray());

        internal override float Magnitude => 0f;
        internal override object ValueObject => null;
        internal override System.Type ValueType => typeof(byte[]);

        internal T Control<T>(string controlName, T control, string display = null, bool isSynthetic = false, params string[] aliases) where T : InputControl
        {
            AddChild(control, controlName);
            control.SetDevice(this);
            if (display != null) control.displayName = display;
            control.synthetic = isSynthetic;
            control.Aliases = aliases;
            _all = null;
            return control;
        }

        internal IEnumerable<ButtonControl> Buttons => Descendants().OfType<ButtonControl>();
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<string, KeyControl> _keys = new();

        private static Keyboard s_current;
        public static Keyboard current { get { InputSystem.EnsureInitialized(); return s_current; } internal set => s_current = value; }

        public Keyboard() : base("Keyboard")
        {
            var anyKey = Control("anyKey", new KeyControl(), "Any Key", true);
            foreach (var c in "abcdefghijklmnopqrstuvwxyz") Key(c.ToString(), char.ToUpperInvariant(c).ToString());
            for (var d = 1; d <= 10; d++) Key((d % 10).ToString(), (d % 10).ToString(), "digit" + (d % 10));
            foreach (var n in new[] { "space", "enter", "tab", "backquote", "quote", "semicolon", "comma", "period", "slash", "backslash",
                         "leftBracket", "rightBracket", "minus", "equals", "upArrow", "downArrow", "leftArrow", "rightArrow",
                         "leftShift", "rightShift", "leftAlt", "rightAlt", "leftCtrl", "rightCtrl", "leftMeta", "rightMeta", "contextMenu",
                         "escape", "backspace", "pageDown", "pageUp", "home", "end", "insert", "delete", "capsLock", "numLock",
                         "printScreen", "scrollLock", "pause", "numpadEnter", "numpadDivide", "numpadMultiply", "numpadPlus",
                         "numpadMinus", "numpadPeriod", "numpadEquals" })
                Key(n, null);
            for (var d = 0; d <= 9; d++) Key("numpad" + d, "Numpad " + d);
            for (var f = 1; f <= 12; f++) Key("f" + f, "F" + f);
            _keys["leftCtrl"].Aliases = new[] { "leftControl" };
            _keys["rightCtrl"].Aliases = new[] { "rightControl" };
            shiftKey = Combined("shift", "Shift", leftShiftKey, rightShiftKey);
            ctrlKey = Combined("ctrl", "Ctrl", leftCtrlKey, rightCtrlKey, "control");
            altKey = Combined("alt", "Alt", leftAltKey, rightAltKey);
            var keys = _keys.Values.ToArray();
            anyKey.Source = () => keys.Any(k => k.isPressed) ? 1f : 0f;
            anyKey.Sink = _ => { };
        }

        private KeyControl Key(string keyName, string display, params string[] aliases) => _keys[keyName] = Control(keyName, new KeyControl(), display, false, aliases);

        private KeyControl Combined(string keyName, string display, KeyControl a, KeyControl b, params string[] aliases)
        {
            var key = Control(keyName, new KeyControl(), display, true, aliases);
            key.Source = () => System.Math.Max(a.ReadValue(), b.ReadValue());
            key.Sink = v => { a.Apply(v); };
            return key;
        }

        public KeyControl spaceKey => _keys["space"];
        public KeyControl escapeKey => _keys["escape"];
        public KeyControl cKey => _keys["c"];
        public KeyControl pageDownKey => _keys["pageDown"];
        public KeyControl pageUpKey => _keys["pageUp"];
        public KeyControl leftShiftKey => _keys["leftShift"];
        public KeyControl rightShiftKey => _keys["rightShift"];
        public KeyControl leftCtrlKey => _keys["leftCtrl"];
        public KeyControl rightCtrlKey => _keys["rightCtrl"];
        public KeyControl leftAltKey => _keys["leftAlt"];
        public KeyControl rightAltKey => _keys["rightAlt"];
        public KeyControl shiftKey { get; }
        public KeyControl ctrlKey { get; }
        public KeyControl altKey { get; }
    }

    public class Pointer : InputDevice
    {
        private static Pointer s_current;
        public static Pointer current { get { InputSystem.EnsureInitialized(); return s_current; } internal set => s_current = value; }

        protected Pointer(string deviceName) : base(deviceName)
        {
            position = Control("position", new Vector2Control());
            // Pointer in this stub has only position and displayIndex, unlike Unity, whose Pointer
            // also has delta, press, pressure and radius.
            displayIndex = Control("displayIndex", new IntegerControl());
        }

        public Vector2Control position { get; }
        public IntegerControl displayIndex { get; }
    }

    public class Mouse : Pointer
    {
        private static Mouse s_current;
        public static new Mouse current { get { InputSystem.EnsureInitialized(); return s_current; } internal set => s_current = value; }

        public Mouse() : base("Mouse")
        {
            leftButton = Control("leftButton", new ButtonControl(), "Left Button");
            rightButton = Control("rightButton", new ButtonControl(), "Right Button");
            middleButton = Control("middleButton", new ButtonControl(), "Middle Button");
            forwardButton = Control("forwardButton", new ButtonControl(), "Forward");
            backButton = Control("backButton", new ButtonControl(), "Back");
            scroll = Control("scroll", new Vector2Control { IsDelta = true }, "Scroll");
        }

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        public Vector2Control scroll { get; }
    }

    public class Gamepad : InputDevice
    {
        private static Gamepad s_current;
        public static Gamepad current { get { InputSystem.EnsureInitialized(); return s_current; } internal set => s_current = value; }

        public Gamepad() : base("Gamepad")
        {
            buttonSouth = Control("buttonSouth", new ButtonControl(), "A", false, "a", "cross");
            buttonEast = Control("buttonEast", new ButtonControl(), "B", false, "b", "circle");
            // Unity's Gamepad exposes buttonWest, buttonNorth, the shoulders, triggers, stick
            // presses, start and select as properties. This stub exposes none of them as
            // properties, so they can be reached only as child controls, by path.
            Control("buttonWest", new ButtonControl(), "X", false, "x", "square");
            Control("buttonNorth", new ButtonControl(), "Y", false, "y", "triangle");
            Control("leftShoulder", new ButtonControl(), "Left Shoulder");
            Control("rightShoulder", new ButtonControl(), "Right Shoulder");
            Control("leftTrigger", new ButtonControl(), "Left Trigger");
            Control("rightTrigger", new ButtonControl(), "Right Trigger");
            Control("leftStickButton", new ButtonControl(), "Left Stick Press");
            Control("rightStickButton", new ButtonControl(), "Right Stick Press");
            Control("start", new ButtonControl(), "Start");
            Control("select", new ButtonControl(), "Select");
            dpad = Control("dpad", new Vector2Control(), "D-Pad");
            // Unity's sticks are StickControls with a default deadzone processor, and its dpad is
            // a DpadControl. Here all three are plain Vector2Controls, so values are read back
            // with no deadzone applied.
            leftStick = Control("leftStick", new Vector2Control(), "Left Stick");
            rightStick = Control("rightStick", new Vector2Control(), "Right Stick");
        }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public Vector2Control dpad { get; }
        public Vector2Control leftStick { get; }
        public Vector2Control rightStick { get; }
    }
}
