// Stand-in for the Unity API (UnityEngine.InputSystem): controls, the parts of a device that hold a state.
using System;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        public string name { get; }
        public string displayName { get; }
        public InputDevice device { get; internal set; }

        internal InputControl(string name, string displayName)
        {
            this.name = name;
            this.displayName = displayName;
        }

        /// <summary>The control's value as a vector: a button's on x.</summary>
        internal virtual Vector2 Vector => new Vector2(0f, 0f);
        internal virtual void Latch() { }
        internal virtual void Clear() { }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        float _value;
        bool _wentDown, _wentUp, _down, _up;
        /// <summary>For a button that stands for others (Ctrl for both, any key for all): those.</summary>
        internal ButtonControl[] parts;

        internal ButtonControl(string name, string displayName) : base(name, displayName) { }

        public bool isPressed => _value >= 0.5f;
        public bool wasPressedThisFrame => _down;
        public bool wasReleasedThisFrame => _up;
        public float ReadValue() => _value;

        internal override Vector2 Vector => new Vector2(_value, 0f);

        internal void Set(float value)
        {
            bool was = isPressed;
            _value = value;
            if (!was && isPressed) _wentDown = true;
            if (was && !isPressed) _wentUp = true;
        }

        internal override void Latch()
        {
            _down = _wentDown;
            _up = _wentUp;
            _wentDown = _wentUp = false;
        }

        internal override void Clear()
        {
            _value = 0f;
            _wentDown = _wentUp = _down = _up = false;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }

        internal KeyControl(Key key, string name, string displayName) : base(name, displayName)
        {
            keyCode = key;
        }
    }

    public class Vector2Control : InputControl
    {
        Vector2 _value, _next;
        // A delta or a scroll: what the host gives counts for the next frame only.
        readonly bool _perFrame;

        internal Vector2Control(string name, string displayName, bool perFrame = false) : base(name, displayName)
        {
            _perFrame = perFrame;
        }

        public Vector2 ReadValue() => Vector;
        internal override Vector2 Vector => _value;

        internal virtual void Set(Vector2 value)
        {
            if (_perFrame) _next = new Vector2(_next.x + value.x, _next.y + value.y);
            else _value = value;
        }

        internal override void Latch()
        {
            if (!_perFrame) return;
            _value = _next;
            _next = new Vector2(0f, 0f);
        }

        internal override void Clear()
        {
            _value = _next = new Vector2(0f, 0f);
        }
    }

    /// <summary>
    /// No deadzone is applied here, and the stick has no up, down, left or right sub-buttons;
    /// Unity's gamepad sticks apply a stick deadzone and expose those buttons.
    /// </summary>
    public class StickControl : Vector2Control
    {
        internal StickControl(string name, string displayName) : base(name, displayName) { }
    }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; internal set; }
        public ButtonControl down { get; internal set; }
        public ButtonControl left { get; internal set; }
        public ButtonControl right { get; internal set; }

        internal DpadControl(string name, string displayName) : base(name, displayName) { }

        internal override Vector2 Vector
        {
            get
            {
                float x = right.ReadValue() - left.ReadValue(), y = up.ReadValue() - down.ReadValue();
                float length = MathF.Sqrt(x * x + y * y);
                return length > 1f ? new Vector2(x / length, y / length) : new Vector2(x, y);
            }
        }

        internal override void Set(Vector2 value)
        {
            right.Set(value.x >= 0.5f ? 1f : 0f);
            left.Set(value.x <= -0.5f ? 1f : 0f);
            up.Set(value.y >= 0.5f ? 1f : 0f);
            down.Set(value.y <= -0.5f ? 1f : 0f);
        }
    }
}
