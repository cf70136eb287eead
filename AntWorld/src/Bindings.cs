using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AntWorld
{
    /// <summary>
    /// The player's own keys and buttons, laid over the ones the game gives its commands. A
    /// binding is known by its action and the path the game itself gives it ("Move" and
    /// "&lt;Keyboard&gt;/w"), whatever the player has put in its place since, so the screens can
    /// always ask for the same one.
    /// </summary>
    public static class Bindings
    {
        static InputActionAsset _actions;

        /// <summary>Takes the game's actions, and switches them on.</summary>
        public static void Use(InputActionAsset actions)
        {
            _actions = actions;
            if (actions != null) actions.Enable();
        }

        /// <summary>The name of what the binding now points to: empty when it points to nothing,
        /// or there is no such binding.</summary>
        public static string Label(string action, string usualPath)
        {
            var found = Find(action, usualPath, out int index);
            return found != null ? Name(found.bindings[index].effectivePath) : "";
        }

        /// <summary>True while the binding still points where the game put it. A binding that is
        /// not there has nothing laid over it either.</summary>
        public static bool IsUsual(string action, string path)
        {
            var found = Find(action, path, out int index);
            return found == null || Same(found.bindings[index].effectivePath, path);
        }

        /// <summary>
        /// Points the binding at a new key or button. Null once it is done; otherwise the name of
        /// the action that already has that key, which keeps it, and nothing changes. Only the
        /// actions of the same map are asked, the action's own other bindings too: W cannot walk
        /// forwards and backwards at once.
        /// </summary>
        public static string Give(string action, string usualPath, string newPath)
        {
            var found = Find(action, usualPath, out int index);
            if (found == null || string.IsNullOrEmpty(newPath)) return null;
            newPath = Plain(newPath);
            foreach (var other in found.actionMap.actions)
            {
                var bindings = other.bindings;
                for (int i = 0; i < bindings.Count; i++)
                {
                    if (bindings[i].isComposite || other == found && i == index) continue;
                    if (Same(bindings[i].effectivePath, newPath)) return other.name;
                }
            }
            // Given back the game's own key, the binding is as it came, and nothing is remembered
            // for it.
            if (Same(newPath, usualPath)) found.RemoveBindingOverride(index);
            else found.ApplyBindingOverride(index, newPath);
            return null;
        }

        /// <summary>What a key or button is called on the screens: "W", "Space", "Left click", and
        /// the controller's own word for its buttons.</summary>
        public static string Name(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            int slash = path.IndexOf('/');
            string device = slash > 0 ? path.Substring(0, slash) : "";
            string control = path.Substring(slash + 1);
            if (string.Equals(device, "<Gamepad>", StringComparison.OrdinalIgnoreCase)) return Controls.ButtonName(control);
            if (string.Equals(device, "<Mouse>", StringComparison.OrdinalIgnoreCase))
            {
                switch (control)
                {
                    case "leftButton": return "Left click";
                    case "rightButton": return "Right click";
                    case "middleButton": return "Middle click";
                    case "backButton": return "Mouse back";
                    case "forwardButton": return "Mouse forward";
                    case "delta": return "Mouse";
                    case "scroll": return "Wheel";
                }
            }
            return InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice);
        }

        /// <summary>A key of one side, Shift, Ctrl or Alt, as the one that either side presses: the
        /// player who gives Left Shift means Shift. Any other path comes back as it is.</summary>
        public static string Plain(string path)
        {
            foreach (var key in new[] { "shift", "ctrl", "alt" })
            {
                if (string.Equals(path, "<Keyboard>/left" + key, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(path, "<Keyboard>/right" + key, StringComparison.OrdinalIgnoreCase))
                    return "<Keyboard>/" + key;
            }
            return path;
        }

        /// <summary>Every key and button back as the game came.</summary>
        public static void Reset()
        {
            if (_actions != null) _actions.RemoveAllBindingOverrides();
        }

        /// <summary>The player's changes, as the Input System writes them down.</summary>
        public static string Changes => _actions != null ? _actions.SaveBindingOverridesAsJson() : "";

        /// <summary>Lays changes written by <see cref="Changes"/> over the game's keys, in place of
        /// any made before. Empty: none. Changes that cannot be read are dropped, and the game's
        /// keys stay.</summary>
        public static void Load(string changes)
        {
            if (_actions == null) return;
            _actions.RemoveAllBindingOverrides();
            if (string.IsNullOrEmpty(changes)) return;
            try { _actions.LoadBindingOverridesFromJson(changes); }
            catch (Exception e)
            {
                _actions.RemoveAllBindingOverrides();
                Debug.LogWarning("AntWorld: could not read the changed controls. " + e.Message);
            }
        }

        /// <summary>The action, and which of its bindings the game gives that path.</summary>
        static InputAction Find(string action, string usualPath, out int index)
        {
            index = -1;
            var found = _actions != null && !string.IsNullOrEmpty(action) ? _actions.FindAction(action) : null;
            if (found == null) return null;
            var bindings = found.bindings;
            for (int i = 0; i < bindings.Count; i++)
            {
                if (bindings[i].isComposite || !Same(bindings[i].path, usualPath)) continue;
                index = i;
                return found;
            }
            return null;
        }

        /// <summary>The same key: paths are read without regard to case, and a side's Shift, Ctrl
        /// or Alt is the plain one.</summary>
        static bool Same(string a, string b)
        {
            return string.Equals(Plain(a ?? ""), Plain(b ?? ""), StringComparison.OrdinalIgnoreCase);
        }
    }
}
