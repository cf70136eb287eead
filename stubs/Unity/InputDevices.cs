// Stand-in for the Unity API (UnityEngine.InputSystem): the keyboard, the mouse and the gamepad.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;

namespace UnityEngine.InputSystem.Layouts
{
    public struct InputDeviceDescription
    {
        /// <summary>
        /// Product and manufacturer are always empty here, while Unity reports the strings the
        /// device describes itself with.
        /// </summary>
        public string product => "";
        public string manufacturer => "";
    }
}

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        readonly Dictionary<string, InputControl> _controls = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);
        bool _touched, _updated;

        public string layout => name;
        public InputDeviceDescription description => default;
        public bool wasUpdatedThisFrame => _updated;

        internal InputDevice(string name) : base(name, name)
        {
            device = this;
        }

        /// <summary>Adds a control, found by its path below the device ("w", "dpad/up").</summary>
        internal T Add<T>(T control, string path = null) where T : InputControl
        {
            control.device = this;
            _controls[path ?? control.name] = control;
            return control;
        }

        internal InputControl Find(string path) => _controls.TryGetValue(path, out var control) ? control : null;

        /// <summary>The host changed something on the device.</summary>
        internal virtual void Changed() => _touched = true;

        internal override void Latch()
        {
            _updated = _touched;
            _touched = false;
            foreach (var control in _controls.Values) control.Latch();
        }

        internal override void Clear()
        {
            _updated = _touched = false;
            foreach (var control in _controls.Values) control.Clear();
        }

        /// <summary>"leftShift" as "Left Shift".</summary>
        internal static string Words(string name)
        {
            var words = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (i == 0) c = char.ToUpperInvariant(c);
                else if (char.IsUpper(c) || char.IsDigit(c) && !char.IsDigit(name[i - 1])) words.Append(' ');
                words.Append(c);
            }
            return words.ToString();
        }
    }

    /// <summary>
    /// The keys run in the same order as Unity's Key up to F12, but Unity's enum goes on with
    /// further keys that are not here.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard : InputDevice
    {
        readonly KeyControl[] _keys;
        readonly ButtonControl[] _joined;

        public static Keyboard current => InputHost.keyboard;

        public IReadOnlyList<KeyControl> allKeys => _keys;
        public ButtonControl anyKey { get; }
        /// <summary>
        /// Unity's Keyboard has a property for every key and an indexer by Key; here only these
        /// keys have one, and the others are read through allKeys.
        /// </summary>
        public KeyControl escapeKey => Get(Key.Escape);
        public KeyControl leftCtrlKey => Get(Key.LeftCtrl);
        public KeyControl rightCtrlKey => Get(Key.RightCtrl);
        public KeyControl sKey => Get(Key.S);
        public KeyControl oKey => Get(Key.O);
        public KeyControl digit1Key => Get(Key.Digit1);
        public KeyControl digit2Key => Get(Key.Digit2);
        public KeyControl digit3Key => Get(Key.Digit3);
        public KeyControl digit4Key => Get(Key.Digit4);
        public KeyControl digit5Key => Get(Key.Digit5);
        public KeyControl digit6Key => Get(Key.Digit6);

        internal Keyboard() : base("Keyboard")
        {
            var keys = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[keys.Length - 1];
            for (int i = 1; i < keys.Length; i++)
            {
                string name = keys[i].ToString();
                name = name.StartsWith("Digit") ? name.Substring(5) : char.ToLowerInvariant(name[0]) + name.Substring(1);
                _keys[i - 1] = Add(new KeyControl(keys[i], name, Display(name)));
            }
            anyKey = Add(new ButtonControl("anyKey", "Any Key") { parts = _keys });
            // Shift, Ctrl and Alt stand for the keys on both sides.
            _joined = new[]
            {
                Add(new ButtonControl("shift", "Shift") { parts = new ButtonControl[] { Get(Key.LeftShift), Get(Key.RightShift) } }),
                Add(new ButtonControl("ctrl", "Ctrl") { parts = new ButtonControl[] { Get(Key.LeftCtrl), Get(Key.RightCtrl) } }),
                Add(new ButtonControl("alt", "Alt") { parts = new ButtonControl[] { Get(Key.LeftAlt), Get(Key.RightAlt) } }),
                anyKey,
            };
        }

        KeyControl Get(Key key) => _keys[(int)key - 1];

        internal override void Changed()
        {
            base.Changed();
            foreach (var joined in _joined)
                joined.Set(Array.Exists(joined.parts, p => p.isPressed) ? 1f : 0f);
        }

        /// <summary>
        /// These display names are fixed here; Unity takes a key's display name from the system
        /// keyboard layout, so it can differ from one layout to another.
        /// </summary>
        static string Display(string name)
        {
            switch (name)
            {
                case "backquote": return "`";
                case "quote": return "'";
                case "semicolon": return ";";
                case "comma": return ",";
                case "period": return ".";
                case "slash": return "/";
                case "backslash": return "\\";
                case "leftBracket": return "[";
                case "rightBracket": return "]";
                case "minus": return "-";
                case "equals": return "=";
                case "escape": return "Esc";
                case "leftCtrl": return "Left Ctrl";
                case "rightCtrl": return "Right Ctrl";
                case "numpadDivide": return "Numpad /";
                case "numpadMultiply": return "Numpad *";
                case "numpadPlus": return "Numpad +";
                case "numpadMinus": return "Numpad -";
                case "numpadPeriod": return "Numpad .";
                case "numpadEquals": return "Numpad =";
            }
            // Letters as printed on the keys, F keys in capitals.
            if (name.Length == 1 || name[0] == 'f' && char.IsDigit(name[1])) return name.ToUpperInvariant();
            return Words(name);
        }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control delta { get; }

        internal Pointer(string name) : base(name)
        {
            // The position control gets no property here; Unity's Pointer exposes it as position.
            Add(new Vector2Control("position", "Position"));
            delta = Add(new Vector2Control("delta", "Delta", perFrame: true));
        }
    }

    public class Mouse : Pointer
    {
        public static Mouse current => InputHost.mouse;

        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl backButton { get; }
        public ButtonControl forwardButton { get; }

        internal Mouse() : base("Mouse")
        {
            scroll = Add(new Vector2Control("scroll", "Scroll", perFrame: true));
            leftButton = Button("leftButton");
            rightButton = Button("rightButton");
            middleButton = Button("middleButton");
            backButton = Button("backButton");
            forwardButton = Button("forwardButton");
        }

        ButtonControl Button(string name) => Add(new ButtonControl(name, Words(name)));
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current => InputHost.gamepad;

        /// <summary>
        /// Unity's Gamepad also names these buttons by letter and by symbol, for example aButton
        /// and crossButton; only the compass names are here.
        /// </summary>
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }

        internal Gamepad() : base("Gamepad")
        {
            buttonSouth = Button("buttonSouth");
            buttonEast = Button("buttonEast");
            buttonWest = Button("buttonWest");
            buttonNorth = Button("buttonNorth");
            startButton = Button("start");
            selectButton = Button("select");
            leftShoulder = Button("leftShoulder");
            rightShoulder = Button("rightShoulder");
            leftTrigger = Button("leftTrigger");
            rightTrigger = Button("rightTrigger");
            leftStickButton = Button("leftStickPress");
            rightStickButton = Button("rightStickPress");
            leftStick = Add(new StickControl("leftStick", "Left Stick"));
            rightStick = Add(new StickControl("rightStick", "Right Stick"));
            dpad = Add(new DpadControl("dpad", "D-Pad"));
            dpad.up = Add(new ButtonControl("up", "D-Pad Up"), "dpad/up");
            dpad.down = Add(new ButtonControl("down", "D-Pad Down"), "dpad/down");
            dpad.left = Add(new ButtonControl("left", "D-Pad Left"), "dpad/left");
            dpad.right = Add(new ButtonControl("right", "D-Pad Right"), "dpad/right");
        }

        ButtonControl Button(string name) => Add(new ButtonControl(name, Words(name)));
    }
}
