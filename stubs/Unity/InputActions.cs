// Stand-in for the Unity API (UnityEngine.InputSystem): actions, their maps and assets, bindings and their overrides.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        internal Guid id;
        internal string name, action, overridePath;

        public string path { get; internal set; }
        public string effectivePath => overridePath ?? path;
        public bool isComposite { get; internal set; }
        internal bool isPartOfComposite;
    }

    public class InputAction
    {
        internal readonly List<InputBinding> list = new List<InputBinding>();
        bool _held, _down;

        public string name { get; }
        public InputActionMap actionMap { get; internal set; }
        public IReadOnlyList<InputBinding> bindings => list.AsReadOnly();
        public bool enabled { get; private set; }

        internal InputAction(string name)
        {
            this.name = name;
        }

        /// <summary>The bound control pushed furthest now, or null.</summary>
        public InputControl activeControl
        {
            // It is worked out again on every read, even while the action is disabled; Unity's
            // gives the control that last drove an enabled action, and null while the action is
            // not in progress.
            get
            {
                Read(out _, out var control);
                return control;
            }
        }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            // A button already held when the action comes on is not a press.
            _held = Strength() >= 0.5f;
            _down = false;
            InputHost.actions.Add(this);
        }

        public void Disable()
        {
            enabled = false;
            _held = _down = false;
            InputHost.actions.Remove(this);
        }

        public bool IsPressed() => enabled && Strength() >= 0.5f;
        public bool WasPressedThisFrame() => enabled && _down;

        public TValue ReadValue<TValue>() where TValue : struct
        {
            var value = enabled ? Read(out _, out _) : new Vector2(0f, 0f);
            // Any action gives a float here, the length of its strongest binding, and a button
            // reads as a Vector2 with its value on x; Unity throws when the type asked for does
            // not match the value type of the bound control.
            if (typeof(TValue) == typeof(Vector2)) return (TValue)(object)value;
            if (typeof(TValue) == typeof(float)) return (TValue)(object)(enabled ? Strength() : 0f);
            throw new InvalidOperationException("Cannot read a " + typeof(TValue).Name + " from action '" + name + "'.");
        }

        public void ApplyBindingOverride(int bindingIndex, string path)
        {
            var binding = list[bindingIndex];
            binding.overridePath = path;
            list[bindingIndex] = binding;
        }

        public void RemoveBindingOverride(int bindingIndex) => ApplyBindingOverride(bindingIndex, null);

        /// <summary>At the start of a frame: did the action go down since the last one.</summary>
        internal void Latch()
        {
            bool held = Strength() >= 0.5f, tapped = false;
            foreach (var binding in list)
                if (!binding.isComposite && InputHost.Find(binding.effectivePath) is ButtonControl button && button.wasPressedThisFrame)
                    tapped = true;
            _down = tapped || held && !_held;
            _held = held;
        }

        float Strength()
        {
            Read(out float strength, out _);
            return strength;
        }

        /// <summary>The value of the bound control (or composite) pushed furthest.</summary>
        Vector2 Read(out float strength, out InputControl control)
        {
            var best = new Vector2(0f, 0f);
            strength = 0f;
            control = null;
            for (int i = 0; i < list.Count; i++)
            {
                var binding = list[i];
                if (binding.isPartOfComposite) continue;
                InputControl by;
                Vector2 value;
                if (binding.isComposite) value = Composite(i, out by);
                else
                {
                    by = InputHost.Find(binding.effectivePath);
                    if (by == null) continue;
                    value = by.Vector;
                }
                float s = MathF.Sqrt(value.x * value.x + value.y * value.y);
                if (s > strength)
                {
                    strength = s;
                    best = value;
                    control = by;
                }
            }
            return best;
        }

        /// <summary>A 2D vector made of four buttons, its diagonals cut to length one.</summary>
        Vector2 Composite(int at, out InputControl control)
        {
            control = null;
            float x = 0f, y = 0f;
            string kind = list[at].path ?? "";
            // Composites other than 2DVector and Dpad, such as Unity's 1DAxis or
            // button-with-modifier ones, always give a zero vector and no control here.
            if (!kind.StartsWith("2DVector", StringComparison.OrdinalIgnoreCase) && !kind.StartsWith("Dpad", StringComparison.OrdinalIgnoreCase))
                return new Vector2(0f, 0f);
            for (int i = at + 1; i < list.Count && list[i].isPartOfComposite; i++)
            {
                if (!(InputHost.Find(list[i].effectivePath) is ButtonControl button) || !button.isPressed) continue;
                control ??= button;
                switch ((list[i].name ?? "").ToLowerInvariant())
                {
                    case "up": y += 1f; break;
                    case "down": y -= 1f; break;
                    case "left": x -= 1f; break;
                    case "right": x += 1f; break;
                }
            }
            float length = MathF.Sqrt(x * x + y * y);
            return length > 1f ? new Vector2(x / length, y / length) : new Vector2(x, y);
        }
    }

    public class InputActionMap
    {
        internal readonly List<InputAction> list = new List<InputAction>();

        public string name { get; }
        public IReadOnlyList<InputAction> actions => list.AsReadOnly();

        internal InputActionMap(string name)
        {
            this.name = name;
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> _maps = new List<InputActionMap>();

        /// <summary>Reads Unity's .inputactions JSON: its maps, their actions and bindings.</summary>
        public static InputActionAsset FromJson(string json)
        {
            var asset = new InputActionAsset();
            using var document = JsonDocument.Parse(json, Options);
            var root = document.RootElement;
            asset.name = Text(root, "name");
            foreach (var m in Items(root, "maps"))
            {
                var map = new InputActionMap(Text(m, "name"));
                asset._maps.Add(map);
                foreach (var a in Items(m, "actions"))
                {
                    map.list.Add(new InputAction(Text(a, "name")) { actionMap = map });
                }
                foreach (var b in Items(m, "bindings"))
                {
                    // The groups, interactions and processors in the file are not read, so control
                    // schemes, hold or tap interactions and processors such as invert or deadzone
                    // have no effect here.
                    var binding = new InputBinding
                    {
                        id = Guid.TryParse(Text(b, "id"), out var id) ? id : Guid.NewGuid(),
                        name = Text(b, "name"),
                        path = Text(b, "path"),
                        action = Text(b, "action"),
                        isComposite = Flag(b, "isComposite"),
                        isPartOfComposite = Flag(b, "isPartOfComposite"),
                    };
                    // A binding whose action name matches no action in its map is dropped here;
                    // Unity keeps it among the map's bindings.
                    map.list.Find(x => string.Equals(x.name, binding.action, StringComparison.OrdinalIgnoreCase))?.list.Add(binding);
                }
            }
            return asset;
        }

        /// <summary>An action by its name, or by "Map/Action".</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Only names are matched here; Unity's FindAction also finds an action by its id.
            int slash = actionNameOrId?.IndexOf('/') ?? -1;
            string mapName = slash >= 0 ? actionNameOrId.Substring(0, slash) : null;
            string actionName = slash >= 0 ? actionNameOrId.Substring(slash + 1) : actionNameOrId;
            foreach (var map in _maps)
            {
                if (mapName != null && !string.Equals(map.name, mapName, StringComparison.OrdinalIgnoreCase)) continue;
                var found = map.list.Find(a => string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase));
                if (found != null) return found;
            }
            if (throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in '" + name + "'.");
            return null;
        }

        public void Enable()
        {
            foreach (var map in _maps)
                foreach (var action in map.list) action.Enable();
        }

        public void RemoveAllBindingOverrides()
        {
            foreach (var map in _maps)
                foreach (var action in map.list)
                    for (int i = 0; i < action.list.Count; i++) action.RemoveBindingOverride(i);
        }

        /// <summary>The overrides, as Unity writes them: {"bindings":[{"action":"Map/Action","id":..,"path":..,"interactions":"","processors":""}]}.</summary>
        public string SaveBindingOverridesAsJson()
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                writer.WriteStartObject();
                writer.WriteStartArray("bindings");
                foreach (var map in _maps)
                    foreach (var action in map.list)
                        foreach (var binding in action.list)
                        {
                            if (binding.overridePath == null) continue;
                            writer.WriteStartObject();
                            writer.WriteString("action", map.name + "/" + action.name);
                            writer.WriteString("id", binding.id.ToString());
                            writer.WriteString("path", binding.overridePath);
                            writer.WriteString("interactions", "");
                            writer.WriteString("processors", "");
                            writer.WriteEndObject();
                        }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>Lays the overrides written by SaveBindingOverridesAsJson over the bindings, found by their id.</summary>
        public void LoadBindingOverridesFromJson(string json)
        {
            RemoveAllBindingOverrides();
            using var document = JsonDocument.Parse(json, Options);
            foreach (var entry in Items(document.RootElement, "bindings"))
            {
                if (!Guid.TryParse(Text(entry, "id"), out var id)) continue;
                var path = entry.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
                var named = FindAction(Text(entry, "action"));
                foreach (var map in _maps)
                    foreach (var action in map.list)
                    {
                        if (named != null && action != named) continue;
                        for (int i = 0; i < action.list.Count; i++)
                            if (action.list[i].id == id) action.ApplyBindingOverride(i, path);
                    }
            }
        }

        static readonly JsonDocumentOptions Options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

        static string Text(JsonElement e, string property) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";

        static bool Flag(JsonElement e, string property) =>
            e.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.True;

        static IEnumerable<JsonElement> Items(JsonElement e, string property) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.Array
                ? v.EnumerateArray() : (IEnumerable<JsonElement>)Array.Empty<JsonElement>();
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }

        public static InputActionReference Create(InputAction action) => new InputActionReference { action = action };
    }
}
