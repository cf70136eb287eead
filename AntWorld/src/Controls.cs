using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace AntWorld
{
    /// <summary>
    /// The keys and buttons the game answers to: it lays the player's own
    /// bindings over them when the game starts, and tells which device is
    /// being played — so the screens can change their prompts with it, a
    /// keyboard word or a pad word.
    /// </summary>
    public class Controls : MonoBehaviour
    {
        [Tooltip("The game's keys and buttons. The player's own choices are laid over them when the game starts.")]
        public InputActionAsset actions;

        /// <summary>True when the pad is the device being played.</summary>
        public static bool Pad { get; private set; }

        /// <summary>Run's switch like Crouch's: hold as usual, press to stay.</summary>
        public static bool RunSwitches { get; set; }

        /// <summary>Crouch's switch: hold, or press to come up.</summary>
        public static bool CrouchSwitches { get; set; }

        /// <summary>The device being played changed between the pad and the
        /// keyboard and mouse.</summary>
        public static event Action Changed;

        /// <summary>The pad button for choosing.</summary>
        public static string Choose => Name("A", "Cross", "B");
        /// <summary>The pad button for going back.</summary>
        public static string Back => Name("B", "Circle", "A");
        /// <summary>The pad button for using a thing.</summary>
        public static string UseButton => Name("X", "Square", "Y");
        /// <summary>What is at hand.</summary>
        public static string InventoryButton => Name("Y", "Triangle", "X");
        /// <summary>The right trigger.</summary>
        public static string UseTrigger => Name("RT", "R2", "ZR");
        /// <summary>Running.</summary>
        public static string RunTrigger => Name("LT", "L2", "ZL");
        /// <summary>Pressing the left stick.</summary>
        public static string StickPress => Name("LS", "L3", "L3");
        /// <summary>The book of the ways.</summary>
        public static string MapButton => Name("View", "Share", "Minus");
        /// <summary>The pages to leaf through, and the way out.</summary>
        public static string MenuButton => Name("Menu", "Options", "Plus");

        /// <summary>Any button on the pad was pressed just now — for
        /// starting the game, and for leaving any screen with a button.</summary>
        public static bool AnyButtonDown
        {
            get
            {
                var pad = Gamepad.current;
                // Only the frame a button goes down; shoulders, triggers and stick presses do not
                // count.
                return pad != null && (pad.buttonSouth.wasPressedThisFrame ||
                    pad.buttonEast.wasPressedThisFrame || pad.buttonWest.wasPressedThisFrame ||
                    pad.buttonNorth.wasPressedThisFrame || pad.startButton.wasPressedThisFrame ||
                    pad.selectButton.wasPressedThisFrame);
            }
        }

        /// <summary>The name of a pad button or stick, as the binding paths
        /// the game's commands are made of name them.</summary>
        public static string ButtonName(string control)
        {
            switch (control)
            {
                // The third word is the Nintendo one; its pads print B on the south button and A
                // on the east, so those two swap.
                case "buttonSouth": return Choose;
                case "buttonEast": return Back;
                case "buttonWest": return UseButton;
                case "buttonNorth": return InventoryButton;
                case "leftTrigger": return RunTrigger;
                case "rightTrigger": return UseTrigger;
                case "leftShoulder": return Name("LB", "L1", "L");
                case "rightShoulder": return Name("RB", "R1", "R");
                case "leftStickPress": return StickPress;
                case "rightStickPress": return Name("RS", "R3", "R3");
                case "select": return MapButton;
                case "start": return MenuButton;
                // The D-pad is named the same for every make.
                case "dpad": return "D-pad";
                case "dpad/up": return "D-pad up";
                case "dpad/down": return "D-pad down";
                case "dpad/left": return "D-pad left";
                case "dpad/right": return "D-pad right";
                // Anything not listed comes back as given.
                default: return control;
            }
        }

        private void Awake()
        {
            Bindings.Use(actions);
            GameSettings.Current.ApplyControls();
        }

        private void Update()
        {
            // The pad counts when it is touched, the keyboard or the mouse
            // when they are; shaking off a bump is not a choice — a stick has
            // to be moved, or a button pressed.
            var pad = Gamepad.current;
            // Only a pad that sent something this frame is asked, and only a real move counts, so
            // a drifting stick does not take the prompts.
            if (pad != null && pad.wasUpdatedThisFrame && InUse(pad))
                Use(true);
            var keyboard = Keyboard.current;
            var mouse = Mouse.current;
            bool typed = keyboard != null && keyboard.anyKey.wasPressedThisFrame;
            bool moved = mouse != null && (mouse.leftButton.wasPressedThisFrame ||
                mouse.rightButton.wasPressedThisFrame ||
                mouse.delta.ReadValue().sqrMagnitude > 16f ||
                mouse.scroll.ReadValue().sqrMagnitude > 0f);
            // Looked at after the pad: when both are used in one frame, the keyboard and mouse
            // win.
            if (typed || moved)
                Use(false);
        }

        private static void Use(bool pad)
        {
            // Changed fires only on a real switch. Pad starts false, so the first pad use fires
            // it.
            if (Pad == pad)
                return;
            Pad = pad;
            Changed?.Invoke();
        }

        /// <summary>A stick off its middle, or a button pressed.</summary>
        private static bool InUse(Gamepad pad)
        {
            // 0.16 squared is a stick 0.4 off its middle; a trigger counts past 0.3 of its travel.
            return pad.leftStick.ReadValue().sqrMagnitude > 0.16f ||
                pad.rightStick.ReadValue().sqrMagnitude > 0.16f ||
                pad.dpad.ReadValue().sqrMagnitude > 0.16f ||
                pad.buttonSouth.isPressed || pad.buttonEast.isPressed ||
                pad.buttonWest.isPressed || pad.buttonNorth.isPressed ||
                pad.startButton.isPressed || pad.selectButton.isPressed ||
                pad.leftShoulder.isPressed || pad.rightShoulder.isPressed ||
                pad.leftTrigger.ReadValue() > 0.3f || pad.rightTrigger.ReadValue() > 0.3f ||
                pad.leftStickButton.isPressed || pad.rightStickButton.isPressed;
        }

        /// <summary>The word of a button, as the player's pad is made:
        /// the Xbox word, or the one the makers of the pad put on theirs.</summary>
        private static string Name(string xbox, string playStation, string nintendo)
        {
            var pad = Gamepad.current;
            // With no pad, the Xbox words.
            if (pad == null)
                return xbox;
            // Layout, product and maker together, in lower case, so one word in any of them is
            // enough.
            var makes = (pad.layout + " " + pad.description.product + " " +
                pad.description.manufacturer).ToLowerInvariant();
            // PlayStation is asked first, so a name holding both makes gives its words.
            if (makes.Contains("dualshock") || makes.Contains("dualsense") ||
                makes.Contains("playstation") || makes.Contains("sony"))
                return playStation;
            if (makes.Contains("switch") || makes.Contains("nintendo"))
                return nintendo;
            return xbox;
        }
    }
}
