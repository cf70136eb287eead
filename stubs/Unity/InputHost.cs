// Stand-in for the Unity API (UnityEngine.InputSystem): the devices' state, set by the host (not a Unity type), and control paths.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Not a Unity type: the host's hands on the keyboard, the mouse and the gamepad. Paths are the
    /// ones bindings use: "&lt;Keyboard&gt;/w", "&lt;Mouse&gt;/leftButton", "&lt;Gamepad&gt;/dpad/up". What is
    /// pressed or released between two frames shows as pressed or released "this frame" in the next.
    /// </summary>
    public static class InputHost
    {
        internal static readonly Keyboard keyboard = new Keyboard();
        internal static readonly Mouse mouse = new Mouse();
        internal static Gamepad gamepad;
        internal static readonly List<InputAction> actions = new List<InputAction>();
        static Gamepad s_layout;

        static InputHost()
        {
            Engine.FrameStarting += Latch;
            Engine.Resetting += () =>
            {
                Reset();
                foreach (var action in actions.ToArray()) action.Disable();
            };
        }

        /// <summary>Holds a button or key down. Shift, Ctrl and Alt press the left one. A gamepad
        /// path connects a gamepad when none is.</summary>
        public static void Press(string controlPath) => Set(controlPath, 1f);

        public static void Release(string controlPath) => Set(controlPath, 0f);

        /// <summary>A stick or the D-pad stays where it is put; the mouse's delta and scroll count
        /// for the next frame only (several before one frame add up); the position stays.</summary>
        public static void SetVector(string controlPath, Vector2 value)
        {
            if (!(Control(controlPath) is Vector2Control control))
                throw new ArgumentException("Not a vector control: " + controlPath);
            control.Set(value);
            control.device.Changed();
        }

        /// <summary>Lets go of everything and unplugs the gamepad.</summary>
        static void Reset()
        {
            keyboard.Clear();
            mouse.Clear();
            gamepad = null;
        }

        static void Set(string controlPath, float value)
        {
            if (!(Control(controlPath) is ButtonControl button))
                throw new ArgumentException("Not a button: " + controlPath);
            // Ctrl, Shift, Alt and any key are pressed through the first key they stand for.
            if (button.parts != null) button = button.parts[0];
            button.Set(value);
            button.device.Changed();
        }

        static InputControl Control(string controlPath)
        {
            if (gamepad == null && Layout(controlPath) == "gamepad") gamepad = new Gamepad();
            return Find(controlPath) ?? throw new ArgumentException("No such control: " + controlPath);
        }

        static string Layout(string path)
        {
            int slash = path == null ? -1 : path.IndexOf('/', 1);
            return slash < 0 ? "" : path.Substring(0, slash).Trim('<', '>', '/').ToLowerInvariant();
        }

        /// <summary>The control a path names, on the devices there are; null when there is none.</summary>
        internal static InputControl Find(string path, bool anyGamepad = false)
        {
            if (string.IsNullOrEmpty(path)) return null;
            InputDevice device;
            switch (Layout(path))
            {
                case "keyboard": device = keyboard; break;
                case "mouse": case "pointer": device = mouse; break;
                case "gamepad": device = gamepad ?? (anyGamepad ? s_layout ??= new Gamepad() : null); break;
                default: return null;
            }
            return device?.Find(path.Substring(path.IndexOf('/', 1) + 1));
        }

        static void Latch()
        {
            keyboard.Latch();
            mouse.Latch();
            gamepad?.Latch();
            foreach (var action in actions.ToArray()) action.Latch();
        }
    }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 2 }

        /// <summary>"&lt;Keyboard&gt;/space" as "Space [Keyboard]", or "Space" without the device.</summary>
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options)
        {
            if (string.IsNullOrEmpty(path)) return "";
            var control = InputHost.Find(path, anyGamepad: true);
            int slash = path.IndexOf('/', 1);
            string text = control != null ? control.displayName : slash >= 0 ? path.Substring(slash + 1) : path;
            if ((options & HumanReadableStringOptions.OmitDevice) != 0 || slash < 0) return text;
            return text + " [" + (control != null ? control.device.name : path.Substring(0, slash).Trim('<', '>', '/')) + "]";
        }
    }
}
