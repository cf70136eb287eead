using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace AntWorld
{
    /// <summary>
    /// The controls guide, shown when the game begins and from the menu any time after.
    ///
    /// Every key on it is a button. From the menu, clicking one and then pressing another key, or
    /// controller button, rebinds that action. Running and crouching can be switched between hold
    /// and press, and everything can be put back as the game came. Each change is saved at once.
    /// </summary>
    public class ControlsScreen : MonoBehaviour
    {
        /// <summary>One key of the guide, with the key it names beside it.</summary>
        [Serializable]
        public class Cap
        {
            [Tooltip("What it does, in a word, for the lines of advice: Jump, Run, Bag.")] public string does;
            [Tooltip("The action, and the path the game itself gives the binding. The player's choice is laid over that.")]
            public string action;
            [Tooltip("The action, and the path the game itself gives the binding. The player's choice is laid over that.")]
            public string path;
            [Tooltip("A button of a controller, on the controller's page.")] public bool pad;
            public Button button;
            public TMP_Text label;
        }
        public Cap[] caps = new Cap[0];

        /// <summary>The keyboard's page and the controller's page. Only one shows at a time.</summary>
        public GameObject keyboardPage, controllerPage;

        /// <summary>Beside the four keys for walking: which of them walks which way.</summary>
        [Tooltip("Beside the four keys for walking: which of them walks which way.")]
        public TMP_Text directions;

        /// <summary>Esc, or the controller's Menu button. It stays what it is.</summary>
        [Tooltip("Esc, or the controller's Menu button. It stays what it is.")]
        public TMP_Text menuKey;

        /// <summary>One way of running or crouching, and whether it is pressed or held.</summary>
        [Serializable]
        public class Way
        {
            public bool crouch;

            /// <summary>"Hold to run", or "Press to run".</summary>
            [Tooltip("\"Hold to run\", or \"Press to run\".")]
            public TMP_Text words;

            /// <summary>The tick under the words. Only the menu shows it.</summary>
            [Tooltip("The tick under the words. Only the menu shows it.")]
            public Toggle tick;

            /// <summary>Where the words stand with the tick under them, and where without.</summary>
            [Tooltip("Where the words stand with the tick under them, and where without.")]
            public Vector2 withTick, alone;
        }
        public Way[] ways = new Way[0];

        public CanvasGroup group;
        public RectTransform box;
        public Button beginButton;
        public TMP_Text hint;
        public TMP_Text title;
        public TMP_Text beginLabel;

        /// <summary>The line under the title: a welcome, or in the menu what to do and what has just
        /// happened.</summary>
        [Tooltip("The line under the title: a welcome, or in the menu what to do and what has just happened.")]
        public TMP_Text words;

        /// <summary>Puts every key and button, and the two ticks, back as the game came. Only the
        /// menu shows it.</summary>
        [Tooltip("Puts every key and button, and the two ticks, back as the game came. Only the menu shows it.")]
        public Button resetButton;

        public float popTime = 0.22f;

        public const string KeysHint = "Click the button or press Enter";
        public const string MenuKeysHint = "Click the button or press Esc";
        public const string Welcome = "A little help before a big adventure.";

        /// <summary>Raised when the screen closes.</summary>
        public event Action Dismissed;
        public bool IsOpen { get; private set; }

        /// <summary>True while this screen is asking for a key, waiting for every key to be let go,
        /// or has just stopped asking, so other code should not read those presses.</summary>
        public bool Busy => _hearing != null || _settling || Time.frameCount <= _heardLast + 1;

        void Awake()
        {
            beginButton.onClick.AddListener(Close);
            foreach (var c in caps)
            {
                var asked = c;
                c.button.onClick.AddListener(() => Hear(asked));
            }
            foreach (var w in ways)
            {
                var changed = w;
                // Each tick's listener carries its own Way, so Switch knows which of running or
                // crouching changed.
                w.tick.onValueChanged.AddListener(on => Switch(changed, on));
            }
            if (resetButton != null) resetButton.onClick.AddListener(PutBack);
            // Starts hidden and not interactable until Open is called.
            Show(false);
            Tell();
        }

        void OnEnable() => Controls.Changed += Tell;
        void OnDisable() => Controls.Changed -= Tell;

        /// <summary>Shows the screen. From the menu the keys and ticks can be changed.</summary>
        public void Open(bool fromMenu = false)
        {
            _fromMenu = fromMenu;
            // A key asked for, a message or a settling wait from an earlier opening does not carry
            // over.
            _hearing = _last = null;
            _settling = false;
            _saidUntil = 0f;
            Show(true);
            // Show keeps the alpha when making the screen visible; resetting _shown lets Pop start
            // the fade and growth from zero.
            _shown = 0f;
            // A press arriving within 0.3 seconds of opening, such as the one that opened the
            // screen, cannot close it again.
            _canCloseAfter = Time.unscaledTime + 0.3f;
            Pop();
            Tell();
            ChooseButton();
        }

        public void Close()
        {
            // Closing is ignored while closed or within 0.3 seconds of opening, so Dismissed is
            // raised only once per real close.
            if (!IsOpen || Time.unscaledTime < _canCloseAfter) return;
            _hearing = null;
            _settling = false;
            Show(false);
            Dismissed?.Invoke();
        }

        void Update()
        {
            if (!IsOpen) return;
            // Runs on unscaled time, so it still animates while game time is stopped. Each frame
            // counts as at most 0.05 s: with popTime 0.22 at 60 fps the step is about 0.076, about
            // 13 frames in all, and a half-second hitch moves it by 0.227 rather than finishing at
            // once.
            _shown = Mathf.MoveTowards(_shown, 1f, Mathf.Min(Time.unscaledDeltaTime, 0.05f) / Mathf.Max(popTime, 0.01f));
            Pop();
            // The controller's button names may have changed.
            if (Controls.Pad && _choose != Controls.Choose) Tell();

            // While a key is asked for, listen for it; afterwards wait until everything is let go
            // before a button is selected again.
            if (_hearing != null) Listen();
            else if (_settling && !AnythingDown())
            {
                _settling = false;
                // After a mouse click, or with no key asked for yet, the begin button; otherwise the
                // button of the key that was just asked for.
                var hand = _byMouse || _last == null ? beginButton : _last.button;
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(hand.gameObject);
            }

            // The standing line comes back once a message has been shown long enough.
            if (_saidUntil > 0f && Time.unscaledTime >= _saidUntil)
            {
                _saidUntil = 0f;
                if (words != null) words.text = Standing();
            }
            KeepChosen();
        }

        /// <summary>Selects the begin button.</summary>
        void ChooseButton()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(beginButton.gameObject);
        }

        /// <summary>Keeps a usable button of this screen selected. Outside the menu that is always
        /// the begin button.</summary>
        void KeepChosen()
        {
            var es = EventSystem.current;
            // Nothing is reselected while a key is asked for or being let go, so the press meant
            // as the new key cannot click a button.
            if (es == null || _hearing != null || _settling) return;
            var sel = es.currentSelectedGameObject;
            if (!_fromMenu)
            {
                if (sel != beginButton.gameObject) ChooseButton();
                return;
            }
            // The pattern match skips Unity's own null test; the extra check also rejects a
            // selectable whose object has been destroyed.
            var ok = sel != null && sel.GetComponent<Selectable>() is { } s && s != null && s.IsActive() && s.IsInteractable()
                && sel.transform.IsChildOf(transform);
            if (!ok) ChooseButton();
        }

        /// <summary>Starts asking for the key that goes on a button, or stops with null.</summary>
        void Hear(Cap cap)
        {
            // Keys can only be changed from the menu, while the screen is open.
            if (cap != null && (!_fromMenu || !IsOpen)) return;
            // Clicking the button that is already asking calls the change off.
            if (cap != null && ReferenceEquals(cap, _hearing))
            {
                Hear(null);
                Say("Nothing changed.");
                return;
            }
            if (cap != null)
            {
                _last = cap;
                _heardFrom = Time.frameCount;
                // Remembered now so that, once everything is let go, a mouse user gets the begin
                // button rather than the key's button.
                _byMouse = ByMouse();
                _saidUntil = 0f;
                _settling = false;
                // With nothing selected, Enter or a controller's submit button pressed as the new
                // key reaches only Listen.
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            }
            // Stopping waits for every key to be let go before anything is selected again.
            else if (_hearing != null) { _settling = true; _heardLast = Time.frameCount; }
            // Calling Hear(null) when nothing is asked for only refreshes the texts.
            _hearing = cap;
            Tell();
        }

        void Listen()
        {
            // The press that chose the button is not the new key.
            if (Time.frameCount <= _heardFrom) return;

            // The player switched between keyboard and controller.
            if (_hearing.pad != Controls.Pad)
            {
                Hear(null);
                return;
            }

            var keyboard = Keyboard.current;
            var pad = Gamepad.current;

            // Esc / Menu gives up on the key being asked for.
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame || pad != null && pad.startButton.wasPressedThisFrame)
            {
                Hear(null);
                Say("Nothing changed.");
                return;
            }

            // The first key or button pressed this frame becomes the new one.
            var path = _hearing.pad ? PressedButton(pad) : PressedKey(keyboard, Mouse.current);
            if (path == null) return;

            var cap = _hearing;
            // Give returns null when the binding was made, otherwise the name of what holds that
            // key already; listening then goes on, so another key can be tried.
            var taken = Bindings.Give(cap.action, cap.path, path);
            if (taken != null)
            {
                Say(Bindings.Name(path) + " is already taken by " + taken + ". Press another, or " + (cap.pad ? Controls.MenuButton : "Esc") + " to call it off.");
                return;
            }

            // Saved before listening stops. Say comes after Hear(null) because Tell, run inside
            // Hear, writes the standing line over the message whenever no message is timed.
            Keep();
            Hear(null);
            Say(cap.does + " is now " + Bindings.Name(path) + ".");
        }

        /// <summary>A mouse button or key pressed during this frame, in keyboard order.</summary>
        static string PressedKey(Keyboard keyboard, Mouse mouse)
        {
            // Mouse buttons are checked first, so one wins over a key pressed in the same frame.
            if (mouse != null)
            {
                // Left click is spent on this screen's own buttons.
                if (mouse.rightButton.wasPressedThisFrame) return "<Mouse>/rightButton";
                if (mouse.middleButton.wasPressedThisFrame) return "<Mouse>/middleButton";
                if (mouse.backButton.wasPressedThisFrame) return "<Mouse>/backButton";
                if (mouse.forwardButton.wasPressedThisFrame) return "<Mouse>/forwardButton";
            }
            if (keyboard == null) return null;
            // Keys are tried in the keyboard's own order; the first one pressed this frame is
            // taken.
            foreach (var key in keyboard.allKeys)
            {
                if (key == null || !key.wasPressedThisFrame) continue;
                // System keys are never given to an action.
                switch (key.keyCode)
                {
                    case Key.LeftMeta:
                    case Key.RightMeta:
                    case Key.ContextMenu:
                    case Key.Escape:
                    case Key.NumLock:
                    case Key.PrintScreen:
                    case Key.ScrollLock:
                    case Key.Pause:
                        continue;
                }
                return Bindings.Plain("<Keyboard>/" + key.name);
            }
            return null;
        }

        /// <summary>
        /// Start is left out because it calls the change off, and the sticks are never offered.
        /// </summary>
        static string PressedButton(Gamepad pad)
        {
            if (pad == null) return null;
            if (pad.buttonSouth.wasPressedThisFrame) return "<Gamepad>/buttonSouth";
            if (pad.buttonEast.wasPressedThisFrame) return "<Gamepad>/buttonEast";
            if (pad.buttonWest.wasPressedThisFrame) return "<Gamepad>/buttonWest";
            if (pad.buttonNorth.wasPressedThisFrame) return "<Gamepad>/buttonNorth";
            if (pad.leftShoulder.wasPressedThisFrame) return "<Gamepad>/leftShoulder";
            if (pad.rightShoulder.wasPressedThisFrame) return "<Gamepad>/rightShoulder";
            if (pad.leftTrigger.wasPressedThisFrame) return "<Gamepad>/leftTrigger";
            if (pad.rightTrigger.wasPressedThisFrame) return "<Gamepad>/rightTrigger";
            if (pad.leftStickButton.wasPressedThisFrame) return "<Gamepad>/leftStickPress";
            if (pad.rightStickButton.wasPressedThisFrame) return "<Gamepad>/rightStickPress";
            if (pad.selectButton.wasPressedThisFrame) return "<Gamepad>/select";
            if (pad.dpad.up.wasPressedThisFrame) return "<Gamepad>/dpad/up";
            if (pad.dpad.down.wasPressedThisFrame) return "<Gamepad>/dpad/down";
            if (pad.dpad.left.wasPressedThisFrame) return "<Gamepad>/dpad/left";
            if (pad.dpad.right.wasPressedThisFrame) return "<Gamepad>/dpad/right";
            return null;
        }

        /// <summary>Whether any key, mouse button or controller button is held right now.</summary>
        static bool AnythingDown()
        {
            var k = Keyboard.current;
            var m = Mouse.current;
            var p = Gamepad.current;
            // Unlike PressedKey, this also counts left click and Start, so the click or press that
            // ended the asking must be let go too.
            if (k != null && k.anyKey.isPressed) return true;
            if (m != null && (m.leftButton.isPressed || m.rightButton.isPressed || m.middleButton.isPressed || m.backButton.isPressed || m.forwardButton.isPressed)) return true;
            return p != null && (p.buttonSouth.isPressed || p.buttonEast.isPressed || p.buttonWest.isPressed || p.buttonNorth.isPressed || p.leftShoulder.isPressed || p.rightShoulder.isPressed
                || p.leftTrigger.isPressed || p.rightTrigger.isPressed || p.leftStickButton.isPressed || p.rightStickButton.isPressed || p.selectButton.isPressed || p.startButton.isPressed);
        }

        #region Ticks

        /// <summary>True when the key last asked for was chosen with the mouse.</summary>
        bool _byMouse;

        static bool ByMouse()
        {
            var m = Mouse.current;
            // A UI Button clicks on release, so a click shows either as a release this frame or,
            // for a later call, a button still down.
            return m != null && (m.leftButton.wasReleasedThisFrame || m.leftButton.isPressed);
        }

        void Switch(Way way, bool on)
        {
            // Outside the menu the ticks are hidden and change nothing.
            if (!_fromMenu) return;
            if (_hearing != null) Hear(null);
            if (way.crouch) Controls.CrouchSwitches = on; else Controls.RunSwitches = on;
            Keep();
            Tell();
            // After a mouse click the selection moves off the tick to the begin button; during
            // settling Update chooses it instead.
            if (ByMouse() && !_settling) ChooseButton();
        }

        /// <summary>Every key and button, and both ticks, back as the game came.</summary>
        void PutBack()
        {
            if (!_fromMenu) return;
            if (_hearing != null) Hear(null);
            Bindings.Reset();
            // Both ways go back to holding.
            Controls.CrouchSwitches = Controls.RunSwitches = false;
            Keep();
            Say("Everything is back as the game came.");
            Tell();
            if (ByMouse() && !_settling) ChooseButton();
        }
        #endregion

        #region Remembering
        /// <summary>
        /// All three settings are written and saved together on every change.
        /// </summary>
        static void Keep()
        {
            var settings = GameSettings.Current;
            settings.bindings = Bindings.Changes;
            settings.runToggle = Controls.RunSwitches;
            settings.crouchToggle = Controls.CrouchSwitches;
            settings.Save();
        }
        #endregion

        #region What the game says
        /// <summary>Shows a message under the title for a few seconds.</summary>
        void Say(string what)
        {
            if (words == null) return;
            words.text = what;
            // The message stays for 4.5 seconds of unscaled time, then Update puts the standing
            // line back.
            _saidUntil = Time.unscaledTime + 4.5f;
        }

        string Standing()
        {
            if (!_fromMenu) return Welcome;
            if (_hearing != null) return "Press the new " + (_hearing.pad ? "button" : "key") + " for " + _hearing.does + ". " + (_hearing.pad ? Controls.MenuButton : "Esc") + " calls it off.";
            return Controls.Pad
                ? "Choose a button to change it. Sticks, D-pad and " + Controls.MenuButton + " stay as they are."
                : "Click a key to change it. Esc, Left click and the mouse stay as they are.";
        }
        #endregion

        #region Showing
        /// <summary>Updates the page, the texts, the key labels and the ticks.</summary>
        void Tell()
        {
            // Remembered so Update can tell when the controller's button names change.
            _choose = Controls.Choose;
            var pad = Controls.Pad;
            if (keyboardPage != null) keyboardPage.SetActive(!pad);
            if (controllerPage != null) controllerPage.SetActive(pad);

            if (title != null) title.text = _fromMenu ? "How to play" : "Your first steps";
            if (beginLabel != null) beginLabel.text = _fromMenu ? "Back to menu" : "Let's explore!";
            if (hint != null) hint.text = pad
                ? (_fromMenu ? "Press " + Controls.Back + " to go back" : "Press " + Controls.Choose + " to begin")
                : (_fromMenu ? MenuKeysHint : KeysHint);
            if (menuKey != null) menuKey.text = pad ? Controls.MenuButton : "Esc";
            // A message still being shown is not replaced by the standing line.
            if (words != null && _saidUntil <= 0f) words.text = Standing();
            foreach (var cap in caps)
            {
                var given = Bindings.Label(cap.action, cap.path);
                // "?" marks the key being asked for, "-" a key with nothing bound.
                cap.label.text = ReferenceEquals(cap, _hearing) ? "?" : (given.Length > 0 ? given : "-");
                cap.button.interactable = _fromMenu;
            }
            // Built from the Move bindings the game gives to W, S, A and D, so rebinding them
            // changes this text.
            if (directions != null) directions.text =
                Bindings.Label("Move", "<Keyboard>/w") + "   Forwards\n" +
                Bindings.Label("Move", "<Keyboard>/s") + "   Backwards\n" +
                Bindings.Label("Move", "<Keyboard>/a") + " / " + Bindings.Label("Move", "<Keyboard>/d") + "   Sideways";

            // The words say whether pressing or holding does it; the ticks only show from the menu.
            foreach (var way in ways)
            {
                var on = way.crouch ? Controls.CrouchSwitches : Controls.RunSwitches;
                way.words.text = (on ? "Press to " : "Hold to ") + (way.crouch ? "crouch" : "run");
                way.words.rectTransform.anchoredPosition = _fromMenu ? way.withTick : way.alone;
                way.tick.gameObject.SetActive(_fromMenu);
                // Set without notifying, so refreshing the tick does not call Switch and save
                // again.
                way.tick.SetIsOnWithoutNotify(on);
            }
            if (resetButton != null) resetButton.gameObject.SetActive(_fromMenu);
        }

        void Pop()
        {
            var room = ((RectTransform)group.transform).rect;
            // 32 units are kept clear on each side and the box never grows past its own size. A
            // 1280×720 room with a 1000×800 box gives min(1216/1000, 656/800) = 0.82.
            var fit = Mathf.Clamp(Mathf.Min((room.width - 64f) / box.sizeDelta.x, (room.height - 64f) / box.sizeDelta.y), 0.01f, 1f);
            // Eases out from 94% to full size: at _shown 0.5 the factor is 1 − 0.5³ = 0.875, a
            // scale of about 0.9925 times fit.
            var scale = fit * Mathf.Lerp(0.94f, 1f, 1f - Mathf.Pow(1f - _shown, 3f));
            box.localScale = new Vector3(scale, scale, 1f);
            // Fully opaque once a third of the pop has passed.
            group.alpha = Mathf.Clamp01(_shown * 3f);
        }

        void Show(bool visible)
        {
            IsOpen = visible;
            // Hiding drops the alpha to zero at once; showing leaves it to Pop to fade in.
            group.alpha = visible ? group.alpha : 0f;
            group.interactable = visible;
            group.blocksRaycasts = visible;
        }
        #endregion

        // The frame the last key stopped being asked for.
        int _heardLast = -10;
        float _shown, _canCloseAfter, _saidUntil;
        bool _fromMenu, _settling;
        string _choose;
        Cap _hearing, _last;

        /// <summary>The first frame of the key being heard. The press that chose the button is still
        /// seen in that frame and is ignored.</summary>
        int _heardFrom;
    }
}
