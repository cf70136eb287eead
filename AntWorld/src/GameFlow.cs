using System;
using System.Collections;
using Unity.Cinemachine;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace AntWorld
{
    /// <summary>
    /// Everything that happens besides moving: the title card, the menu, and the game's system keys.
    ///
    /// Escape opens the menu; from the menu, Escape carries on.
    ///
    /// While the game is played, it is saved: when the menu opens, every few seconds, and when the application exits.
    /// The next time it is started, it goes on from there. New game starts it over.
    /// </summary>
    public class GameFlow : MonoBehaviour
    {
        [Header("Game")]
        public AntController ant;
        public AntLegs legs;
        public CinemachineCamera followCamera;
        [Tooltip("Where the ant stands at the bathroom's door, and which way it faces: " +
                 "a game from before the companions that had left the bathroom is taken back there.")]
        public Vector3 doorCheckpoint;
        public Quaternion doorFacing = Quaternion.identity;

        [Tooltip("What the camera is tied to: it keeps the camera behind whoever the player is.")]
        public CameraFrame view;
        public CinemachineOrbitalFollow orbit;
        public CinemachineInputAxisController cameraInput;

        [Header("Party")]
        [Tooltip("Those who travel together, and who of them the player is.")]
        public Party party;
        [Tooltip("Their pictures, at the lower left of the screen.")]
        public PartyStrip strip;
        [Tooltip("1, 2, 3: the player becomes the ant, Roll, Snip.")]
        public InputActionReference selectAnt, selectRoll, selectSnip;
        [Tooltip("Alt, held: the mouse is free to click one of the pictures, and does not turn anybody meanwhile.")]
        public InputActionReference picturesAction;
        [Tooltip("A controller's shoulder buttons: the next of the party, and the one before.")]
        public InputActionReference nextAction, previousAction;
        [Tooltip("Said when something is taken out of the bag while the player is a companion: the bag is the ant's.")]
        public string bagIsTheAnts = "The bag is the ant's: you are the ant again";

        [Header("Inventory")]
        public Inventory inventory;
        public InventoryScreen inventoryScreen;
        [Tooltip("Tab: opens and closes the inventory.")]
        public InputActionReference inventoryAction;
        [Tooltip("The mouse button: uses the item the ant has on.")]
        public InputActionReference useAction;

        [Header("Story")]
        [Tooltip("How far the story has got. It is saved with the game.")]
        public Story story;
        [Tooltip("The ant's dealings with the room. (Whoever the player is has its own: see Party.)")]
        public Interactor player;
        public BubbleScreen bubbles;
        [Tooltip("What the ant thinks when a game begins: its home, and the gap under the door.")]
        public Bubble openingThought = new Bubble();
        public float openingThoughtAfter = 1.3f;
        [Tooltip("The scene that takes the party out of the bathroom.")]
        public Ending ending;
        [Tooltip("And the one that takes it out of the bedroom, by air.")]
        public Departure departure;
        public Opening opening;
        public Button openingButton;
        [Tooltip("The rooms of the house: which of them is there to be seen.")]
        public Rooms rooms;
        [Tooltip("The way round the outside of the house, from the ledge to the window on the far side.")]
        public Exterior exterior;
        [Tooltip("The kitchen behind that window: the cat by the door, Pip, and the machine that gets the party past the cat.")]
        public KitchenChapter kitchen;

        [Header("Map")]
        [Tooltip("What the ant has seen of the room. It is saved with the game.")]
        public MapMemory mapMemory;
        public MapScreen mapScreen;
        [Tooltip("M: opens and closes the map.")]
        public InputActionReference mapAction;
        [Tooltip("The line at the foot of the screen when the map is asked for outside the house.")]
        public string noMapOutside = "No map of out here: only of rooms";

        [Header("Screens")]
        [Tooltip("Esc, or Start on a controller: the menu, and out of any other screen.")]
        public InputActionReference menuAction;
        [Tooltip("B on a controller: out of the inventory, the map or the settings.")]
        public InputActionReference backAction;

        public CanvasGroup splash;
        public TMP_Text splashTitle;
        public CanvasGroup menu;
        [Tooltip("The title and buttons of the main menu. Hidden while the settings screen is open.")]
        public GameObject menuButtons;
        public Button continueButton;
        public Button newGameButton;
        public Button settingsButton;
        public Button controlsButton;
        public Button exitButton;
        public SettingsScreen settings;
        [Tooltip("\"Are you sure?\": asked before a new game takes the place of a game that has been played.")]
        public ConfirmScreen confirmNewGame;
        [Tooltip("The illustrated controls guide: at the start of a new game, or from the menu.")]
        public ControlsScreen controlsGuide;
        [Tooltip("A line under the menu's buttons for the rare thing the player has to be told about the saved game: " +
                 "that it is from a newer version of the game, or cannot be read.")]
        public TMP_Text notice;

        [Header("Saving")]
        [Tooltip("While playing, the game is saved this often. 0 = only when the menu opens and on exit.")]
        public float autosaveSeconds = 10f;
        public string noticeNewer =
            "Your saved game is from a newer Ant World. Update the game to go on with it.";
        public string noticeUnreadable =
            "The saved game could not be read. It has been left as it is.";

        [Tooltip("The card that says the game is to be continued: after the end of the last chapter there is, " +
                 "and instead of going on with a game that has got there (see AtTheEnd).")]
        public ChapterCard toBeContinued;

        [Header("Title card (seconds)")]
        public float titleFadeIn = 0.35f;
        public float titleHold = 1.4f;
        public float titleFadeOut = 0.45f;

        enum State
        {
            Title, Menu, Settings, Updates, Confirm, Guide, Playing, Inventory, Map, Opening, Ending, Continued, SaveSlots
        }

        // After the end of the last chapter there is, nothing follows, and a game that says so is not gone on with:
        // Continue shows the card instead (see ContinueGame).
        public bool AtTheEnd
        {
            // The card is needed too: without toBeContinued, a game that has finished the last
            // chapter goes on being played.
            get { return story != null && story["kit.done"] != 0 && toBeContinued != null; }
        }

        State _state = State.Title;
        bool _hasGame;
        bool _playedThisRun;
        bool _skipTitle;
        bool _pointer;
        float _nextAutosave;
        WindowsUpdates _updates;
        SaveGame _newGame;
        PartyMember _bagOpenedBy;
        // The key that was down on the previous frame: for as long as it is held, the system key does not start again.
        // (The virtual mouse or a gamepad would otherwise fire it a dozen times a second.)
        bool _escapeDown = true, _anyKeyDown = true, _mouseDown = true, _inventoryDown = true, _useDown = true, _mapDown = true;
        /// <summary>
        /// All of these start as down: a key already held when the game starts is taken as held,
        /// not pressed, unless the Input System reports it as pressed in that very frame.
        /// </summary>
        bool _menuDown = true, _backDown = true, _antDown = true, _rollDown = true, _snipDown = true, _nextDown = true, _previousDown = true;

        public bool IsMainMenu { get { return _state == State.Menu; } }
        public bool IsPlaying { get { return _state == State.Playing; } }

        SaveSlotsScreen _saveSlots;
        State _slotsReturn;
        SaveGame _slotSnapshot;
        byte[] _slotPicture;
        float _slotsTimeScale;
        bool _slotsSaving;
        bool _saveShortcutDown, _loadShortcutDown;

        public SaveSlotsScreen SavedGames { get { return _saveSlots; } }

        // The dealings with the room of whoever the player is; without a party, the ant's.
        public Interactor Hands
        {
            get
            {
                // Falls back to the ant's own when there is no party, nobody is selected, or the
                // one selected has no hands.
                if (party != null && party.Selected != null && party.Selected.hands != null) return party.Selected.hands;
                return player;
            }
        }

        void Awake()
        {
            continueButton.onClick.AddListener(ContinueGame);
            newGameButton.onClick.AddListener(StartNewGame);
            settingsButton.onClick.AddListener(OpenSettings);
            if (controlsButton != null) controlsButton.onClick.AddListener(OpenControls);
            if (openingButton != null) openingButton.onClick.AddListener(WatchOpening);
            exitButton.onClick.AddListener(ExitGame);
            settings.Closed += OnSettingsClosed;
            if (confirmNewGame != null)
            {
                confirmNewGame.Confirmed += OnNewGameConfirmed;
                confirmNewGame.Cancelled += OnNewGameCancelled;
            }
            if (controlsGuide != null) controlsGuide.Dismissed += OnGuideDismissed;
            if (inventoryScreen != null) inventoryScreen.Chosen += OnTakenFromTheBag;
        }

        void OnEnable()
        {
            foreach (var action in new[] { inventoryAction, useAction, mapAction, menuAction, backAction,
                selectAnt, selectRoll, selectSnip, picturesAction, nextAction, previousAction })
                if (action != null) action.action.Enable();
            // Switching between a controller and the mouse puts the pointer right again at once.
            Controls.Changed += ShowPointer;
        }

        void OnDisable()
        {
            Controls.Changed -= ShowPointer;
        }

        void Start()
        {
            _saveSlots = gameObject.AddComponent<SaveSlotsScreen>();
            _saveSlots.Initialize(this);
            _saveSlots.Chosen += ChooseSaveSlot;
            _saveSlots.Closed += CloseSavedGames;
            _updates = gameObject.AddComponent<WindowsUpdates>();
            _updates.Initialize(this);

            // Taken before any saved game is applied, so it holds the scene as it was built: this
            // is what New game puts back.
            _newGame = Capture();
            SaveGame saved = SaveGame.Open(doorCheckpoint, doorFacing, out var problem);
            if (saved != null && problem == SaveGame.Problem.None)
            {
                Apply(saved);
                _hasGame = true;
            }
            else if (saved != null && problem == SaveGame.Problem.OtherWorld)
            {
                // A game from the adventure this one has grown out of. It stays where it is, and a new game starts.
                Apply(_newGame);
                // Counted as a game, so Continue is offered and New game asks first, though what
                // is in place is the new game.
                _hasGame = true;
            }
            else
            {
                Apply(_newGame);
                // Newer gets its own notice; Unreadable and NotConverted share one. With no saved
                // game at all, the line is empty and Continue stays dimmed.
                if (notice != null)
                    notice.text = problem == SaveGame.Problem.Newer ? noticeNewer
                        : problem == SaveGame.Problem.Unreadable || problem == SaveGame.Problem.NotConverted ? noticeUnreadable : "";
            }

            // The menu is put up behind the title card but cannot be used; OpenMenu makes it
            // usable once the card is gone.
            SetPlaying(false);
            ShowMenu(interactable: false);
            StartCoroutine(ShowTitle());
        }

        void Update()
        {
            var keys = Keyboard.current;
            var mouse = Mouse.current;
            bool escape = menuAction != null ? WentDown(menuAction, ref _menuDown) : WentDown(keys?.escapeKey, ref _escapeDown);
            bool back = WentDown(backAction, ref _backDown);
            // Anything at all: a key, a mouse button, or a placed button of a controller.
            bool anyInput = WentDown(keys?.anyKey, ref _anyKeyDown) || Controls.AnyButtonDown;
            bool click = WentDown(mouse?.leftButton, ref _mouseDown);
            bool inventoryKey = WentDown(inventoryAction, ref _inventoryDown);
            bool use = WentDown(useAction, ref _useDown);
            bool mapKey = WentDown(mapAction, ref _mapDown);
            bool antKey = WentDown(selectAnt, ref _antDown);
            bool rollKey = WentDown(selectRoll, ref _rollDown);
            bool snipKey = WentDown(selectSnip, ref _snipDown);
            bool nextKey = WentDown(nextAction, ref _nextDown);
            bool previousKey = WentDown(previousAction, ref _previousDown);
            bool control = keys != null && (keys.leftCtrlKey.isPressed || keys.rightCtrlKey.isPressed);
            bool saveKey = control && keys.sKey.isPressed;
            bool loadKey = control && keys.oKey.isPressed;
            // A shortcut counts once, when Ctrl and the letter are first both down. Letting go of
            // the letter and pressing it again, Ctrl still held, counts again.
            bool saveShortcutWentDown = saveKey && !_saveShortcutDown;
            bool loadShortcutWentDown = loadKey && !_loadShortcutDown;
            _saveShortcutDown = saveKey;
            _loadShortcutDown = loadKey;
            if (saveShortcutWentDown || loadShortcutWentDown)
            {
                // Ctrl+S on the loading screen, or Ctrl+O on the saving one, closes it so that
                // OpenSavedGames below opens it again the other way. While the screen is asking to
                // confirm, it is left as it is, and the shortcut does nothing.
                if (_state == State.SaveSlots && _slotsSaving != saveShortcutWentDown && !_saveSlots.Confirming)
                    CloseSavedGames();
                OpenSavedGames(saveShortcutWentDown);
                // With the slots screen up, the frame ends here: nothing else pressed this frame
                // reaches the slots screen or the game behind it.
                if (_state == State.SaveSlots) return;
            }

            switch (_state)
            {
                case State.Title:
                    if (anyInput || click) _skipTitle = true;
                    break;
                case State.Menu:
                    // Escape goes back to the game only once it has been played in this run; at
                    // startup it leaves the menu where it is.
                    if (escape && _playedThisRun && !AtTheEnd) ContinueGame();
                    break;
                case State.Settings:
                    if (escape || back) settings.Close();
                    break;
                case State.Updates:
                    if (escape || back) _updates.Close();
                    break;
                case State.Confirm:
                    if (escape || back) confirmNewGame.Cancel();
                    break;
                case State.Guide:
                    // While the guide is busy, Escape and B are not taken.
                    if ((escape || back) && !controlsGuide.Busy) controlsGuide.Close();
                    break;
                case State.SaveSlots:
                    if (escape || back) _saveSlots.Back();
                    break;
                case State.Opening:
                    if (escape || back) opening.Skip();
                    break;
                // One scene is skipped per press: the departure first, then the ending, then the
                // kitchen.
                case State.Ending:
                    // The scenes that finish by themselves: either of them may still be held back.
                    if ((escape || back) && departure != null && departure.Playing) departure.Skip();
                    else if ((escape || back) && ending != null && ending.Playing) ending.Skip();
                    else if ((escape || back) && kitchen != null && kitchen.Playing) kitchen.Skip();
                    break;
                case State.Playing:
                    if (escape)
                    {
                        Save();
                        OpenMenu();
                        break;
                    }
                    Interactor at = Hands;
                    bool busy = at != null && at.Busy;
                    // Set every frame: while Hands is busy, nobody moves.
                    if (party != null) party.InputEnabled = !busy;
                    else ant.inputEnabled = !busy;
                    // Alt, held, frees the pointer for the pictures; not while a controller is in use.
                    PointAtPictures(!busy && picturesAction != null && picturesAction.action.IsPressed() && !Controls.Pad);
                    // A click while a thought is up puts the thought away instead of using anything.
                    if (use && !_pictures && bubbles != null && bubbles.Up) { bubbles.Hide(); use = false; }

                    if (!busy)
                    {
                        // Only one of these per frame, in this order: a number key, then next or
                        // previous, the inventory, the map, then use. With several number keys
                        // down at once, the ant comes before Roll, and Roll before Snip.
                        if (party != null && (antKey | rollKey | snipKey)) party.Select(antKey ? "ant" : rollKey ? "roll" : "snip");
                        else if (party != null && (nextKey | previousKey)) party.Cycle(nextKey ? 1 : -1);
                        else if (inventoryKey) OpenInventory();
                        else if (mapKey) OpenMap();
                        else if (use && !_pictures)
                        {
                            // Whoever the player is tries the room first. Only if that does
                            // nothing is the equipped item used, and only when the player is the
                            // ant or there is no party.
                            if (at == null || !at.Use())
                            {
                                if (inventory != null && (party == null || party.Selected.IsAnt)) inventory.Use();
                            }
                        }
                    }

                    // Unscaled time, so the countdown keeps running when the time scale changes.
                    // Each return to play (Play, closing the inventory, the map or the saved
                    // games, the end of a scene, SaveNow) starts it over. With 10 seconds, closing
                    // the map at 100 s puts the next save at 110 s. Zero or less turns it off.
                    if (autosaveSeconds > 0 && Time.unscaledTime >= _nextAutosave)
                    {
                        Save();
                        _nextAutosave = Time.unscaledTime + autosaveSeconds;
                    }
                    break;
                case State.Inventory:
                    if (inventoryKey || escape || back) CloseInventory();
                    else if (mapKey) { CloseInventory(); OpenMap(); }
                    break;
                case State.Map:
                    if (mapKey || escape || back) CloseMap();
                    else if (inventoryKey) { CloseMap(); OpenInventory(); }
                    break;
            }
        }

        // True only on the frame a key goes from up to down (a press), left alone if it is held or if nothing is pressed.
        static bool WentDown(ButtonControl control, ref bool wasDown)
        {
            bool isDown = control != null && control.isPressed;
            // Either sign counts. The Input System's own flag catches a press and release within
            // one frame, when isDown is already false again. The change since the last Update
            // catches a press that was not reported for this frame.
            bool pressed = control != null && (control.wasPressedThisFrame || (isDown && !wasDown));
            wasDown = isDown;
            return pressed;
        }

        // The same, for an action of the Input System.
        static bool WentDown(InputActionReference reference, ref bool wasDown)
        {
            InputAction action = reference != null ? reference.action : null;
            bool isDown = action != null && action.IsPressed();
            bool pressed = action != null && (action.WasPressedThisFrame() || (isDown && !wasDown));
            wasDown = isDown;
            return pressed;
        }

        void OnApplicationQuit()
        {
            // Only if the game has been entered: closing the splash without Play wasn't losing anything anyway.
            if (_playedThisRun) Save();
        }

        public void ContinueGame()
        {
            if (_state != State.Menu || !_hasGame) return;
            if (AtTheEnd) { StartCoroutine(ToBeContinued()); return; }
            Play();
        }

        public void StartNewGame()
        {
            if (_state != State.Menu) return;
            if (_hasGame && confirmNewGame != null)
            {
                // A game that has been played would be taken by this one: asking makes sure it is what is meant.
                _state = State.Confirm;
                confirmNewGame.Open();
            }
            else
            {
                BeginNewGame();
            }
        }

        void OnNewGameConfirmed()
        {
            if (_state != State.Confirm) return;
            _state = State.Menu;
            BeginNewGame();
        }

        void OnNewGameCancelled()
        {
            if (_state != State.Confirm) return;
            _state = State.Menu;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(newGameButton.gameObject);
        }

        void BeginNewGame()
        {
            Apply(_newGame);
            _hasGame = true;
            if (notice != null) notice.text = "";
            // Written at once: the game that was saved is replaced as soon as the new one begins,
            // before the opening.
            Save();
            // The opening is something to look at the first time, and not again: after it, the game begins with the guide,
            // which from then on stays within reach (Controls on the menu).
            if (opening != null) BeginOpening(replay: false);
            else ShowNewGameGuide();
        }

        // At the beginning of a new game, and from the menu afterwards: what the keys do, with the pointer in hand.
        void ShowNewGameGuide()
        {
            // Without a guide, play begins at once.
            if (controlsGuide == null) { Play(); return; }
            HideMenu();
            // From a new game, closing the guide starts play (see OnGuideDismissed).
            _guideFromMenu = false;
            _state = State.Guide;
            SetPlaying(false);
            controlsGuide.Open(fromMenu: false);
        }

        public void WatchOpening()
        {
            if (_state != State.Menu || opening == null) return;
            BeginOpening(replay: true);
        }

        void BeginOpening(bool replay)
        {
            HideMenu();
            SetPlaying(false);
            _state = State.Opening;
            // The pointer is put away while the opening plays.
            _pointer = false;
            // Must come after SetPlaying(false), which had set _pointer to true for the menus.
            ShowPointer();
            ShowStrip();
            opening.Play(replay);
        }

        // Playing it: on to the game. Watching it from the menu: back to the menu.
        public void FinishOpening(bool replay)
        {
            if (replay)
            {
                OpenMenu();
                if (EventSystem.current != null && openingButton != null)
                    EventSystem.current.SetSelectedGameObject(openingButton.gameObject);
                return;
            }
            // Marked as had, so Play does not start the ant's opening thought after the guide.
            // Without an opening, intro is still 0 and the thought comes.
            if (story != null) story["intro"] = 1;
            Save();
            ShowNewGameGuide();
        }

        bool _guideFromMenu;

        public void OpenControls()
        {
            if (_state != State.Menu || controlsGuide == null) return;
            HideMenu();
            _guideFromMenu = true;
            _state = State.Guide;
            SetPlaying(false);
            controlsGuide.Open(fromMenu: true);
        }

        void OnGuideDismissed()
        {
            if (_state != State.Guide) return;
            if (_guideFromMenu)
            {
                OpenMenu();
                if (EventSystem.current != null && controlsButton != null)
                    EventSystem.current.SetSelectedGameObject(controlsButton.gameObject);
            }
            else Play();
        }

        public void OpenSettings()
        {
            if (_state != State.Menu) return;
            _state = State.Settings;
            menuButtons.SetActive(false);
            if (openingButton != null) openingButton.gameObject.SetActive(false);
            settings.Open();
        }

        void OnSettingsClosed()
        {
            _state = State.Menu;
            menuButtons.SetActive(true);
            if (openingButton != null) openingButton.gameObject.SetActive(true);
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(settingsButton.gameObject);
        }

        public void ExitGame()
        {
            // Application.Quit also leads to OnApplicationQuit, which saves once more. In the
            // editor it does not quit.
            if (_playedThisRun) Save();
            Application.Quit();
        }

        // From the menu: the search for updates, and its result (see WindowsUpdates).
        public void OpenUpdates()
        {
            if (_state != State.Menu) return;
            _state = State.Updates;
            menuButtons.SetActive(false);
            if (openingButton != null) openingButton.gameObject.SetActive(false);
            _updates.Show();
        }

        public void CloseUpdates()
        {
            if (_state != State.Updates) return;
            menuButtons.SetActive(true);
            if (openingButton != null) openingButton.gameObject.SetActive(true);
            OpenMenu();
        }

        IEnumerator ShowTitle()
        {
            _state = State.Title;
            splash.gameObject.SetActive(true);
            splash.alpha = 1f;
            splash.blocksRaycasts = true;

            // The wordmark grows from 85% to 100% as it fades in. Not the background: only the wordmark "moves".
            float t = 0f;
            while (t < 1f && !_skipTitle)
            {
                // An ease-out: t = 0.5 gives 0.75, and a scale of 0.85 + 0.15 × 0.75 ≈ 0.96. A
                // skip ends this fade-in and the hold below at once.
                float eased = 1f - (1f - t) * (1f - t);
                splashTitle.alpha = eased;
                splashTitle.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.85f, 1f, eased);
                yield return null;
                // At 60 frames a second, a titleFadeIn of 0.35 adds about 0.048 a frame. A
                // two-second stall adds at most 0.1 / 0.35 ≈ 0.29. A duration of 0 is taken as
                // 0.01, so the step ends the loop in the first frame.
                t += Step(titleFadeIn);
            }
            splashTitle.alpha = 1f;
            splashTitle.rectTransform.localScale = Vector3.one;

            t = 0f;
            while (t < 1f && !_skipTitle)
            {
                yield return null;
                t += Step(titleHold);
            }

            // Everything fades, including the background: the game appears as the title leaves.
            t = 0f;
            // The fade-out always plays, skipped or not.
            while (t < 1f)
            {
                splash.alpha = 1f - t;
                yield return null;
                t += Step(titleFadeOut);
            }
            splash.gameObject.SetActive(false);

            OpenMenu();
        }

        // Capped: when the game freezes (another window getting focus, a long skip...), the animation resumes where it was, without jumping ahead.
        static float Step(float duration) => Mathf.Min(Time.unscaledDeltaTime, 0.1f) / Mathf.Max(duration, 0.01f);

        void OpenMenu()
        {
            _state = State.Menu;
            SetPlaying(false);
            ShowMenu(interactable: true);
        }

        void ShowMenu(bool interactable)
        {
            menu.alpha = 1f;
            menu.interactable = interactable;
            menu.blocksRaycasts = interactable;
            if (openingButton != null) openingButton.interactable = interactable;
            continueButton.interactable = _hasGame;

            // Continue's label is dimmed along with the button.
            var label = continueButton.GetComponentInChildren<TMP_Text>();
            if (label != null) label.alpha = _hasGame ? 1f : 0.4f;

            // A controller starts on Continue when there is a game, and on New game otherwise.
            if (interactable && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject((_hasGame ? continueButton : newGameButton).gameObject);
        }

        void HideMenu()
        {
            menu.alpha = 0f;
            menu.interactable = false;
            menu.blocksRaycasts = false;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        }

        void Play()
        {
            HideMenu();
            _state = State.Playing;
            _playedThisRun = true;
            _nextAutosave = Time.unscaledTime + autosaveSeconds;
            SetPlaying(true);
            if (story != null && story["intro"] == 0) StartCoroutine(OpeningThought());
            // Roll waiting for somebody to be him needs it being said, for whoever he happens to be (see Roll.TellHowToBeHim).
            if (story != null && story["party.roll"] != 0 && story["tutor.roll"] == 0 && ending != null && ending.roll != null)
                ending.roll.TellHowToBeHim(Hands);
        }

        // The ant's first thought, a little while after the game begins, unless it has been had already.
        IEnumerator OpeningThought()
        {
            // Scaled time: the wait stands still while the time scale is 0.
            for (float waited = 0f; waited < openingThoughtAfter; waited += Time.deltaTime) yield return null;
            // Checked again after the wait. If the player has left the game meanwhile, the thought
            // is not had, and intro stays 0 for the next Play.
            if (_state != State.Playing || story == null || story["intro"] != 0) yield break;
            story["intro"] = 1;
            if (player != null) player.Think(openingThought);
        }

        public void BeginEnding()
        {
            // Saved as it is when the scene begins.
            if (_state == State.Playing) Save();
            // Before the state changes: PointAtPictures only hands back the camera and the pointer
            // while the state is Playing, and it lets the party turn again.
            PointAtPictures(false);
            _state = State.Ending;
            SetPlaying(false);
            _pointer = false;
            // After SetPlaying(false), which frees the pointer: here it is put away again.
            ShowPointer();
        }

        // When the ending finishes playing on its own: carry on playing, and save the state it ended at.
        // After the last chapter there is: the card that says so, then the menu.
        public void FinishEnding()
        {
            if (AtTheEnd)
            {
                Save();
                StartCoroutine(ToBeContinued());
            }
            else
            {
                _state = State.Playing;
                _nextAutosave = Time.unscaledTime + autosaveSeconds;
                SetPlaying(true);
                Save();
            }
        }

        // The card is shown; the menu comes back when it is gone.
        IEnumerator ToBeContinued()
        {
            _state = State.Continued;
            HideMenu();
            SetPlaying(false);
            _pointer = false;
            // After SetPlaying(false), which frees the pointer: it stays put away while the card
            // is up.
            ShowPointer();
            toBeContinued.Show();
            while (toBeContinued.Shown) yield return null;
            OpenMenu();
        }

        // Tab: the inventory floats over the game scene, which stays alive behind it.
        void OpenInventory()
        {
            if (inventoryScreen == null) return;
            // Before the state changes, for the same reason as in BeginEnding: Alt's hold on the
            // camera and the pointer is let go while still playing.
            PointAtPictures(false);
            _state = State.Inventory;
            SetPlaying(false);
            // Whoever was the player when the bag was opened.
            _bagOpenedBy = party != null ? party.Selected : null;
            // With a companion playing, the party looks at the ant, whose bag it is (not outside the house).
            if (party != null && _bagOpenedBy != null && !_bagOpenedBy.IsAnt && (exterior == null || !exterior.Active))
                party.LookAt(party.Ant);
            inventoryScreen.Open();
        }

        void CloseInventory()
        {
            inventoryScreen.Close();
            if (party != null) party.LookAt(null);
            _bagOpenedBy = null;
            _state = State.Playing;
            _nextAutosave = Time.unscaledTime + autosaveSeconds;
            SetPlaying(true);
        }

        // Taken from the bag by a companion: the bag is the ant's, so the player becomes the ant (see Party.Select).
        void OnTakenFromTheBag(Item item)
        {
            if (party == null || party.Selected == null || party.Selected.IsAnt) return;
            // If the party refuses the switch, nothing changes and nothing is said.
            if (!party.Select(party.Ant)) return;
            _bagOpenedBy = party.Ant;
            // It isn't his bag.
            if (Hands != null && Hands.hud != null) Hands.hud.Tip(bagIsTheAnts, 3.5f);
        }

        // M: the map of the place drawn over the game scene, which keeps going behind it (see MapScreen).
        void OpenMap()
        {
            if (mapScreen == null) return;
            // There is no map outside the house: asking for it says so.
            if (story != null && story.Chapter == 2)
            {
                if (Hands != null && Hands.hud != null) Hands.hud.Tip(noMapOutside, 3f);
                return;
            }
            PointAtPictures(false);
            _state = State.Map;
            SetPlaying(false);
            mapScreen.Open();
        }

        void CloseMap()
        {
            mapScreen.Close();
            _state = State.Playing;
            _nextAutosave = Time.unscaledTime + autosaveSeconds;
            SetPlaying(true);
        }

        void SetPlaying(bool playing)
        {
            if (party != null) party.InputEnabled = playing;
            else ant.inputEnabled = playing;
            cameraInput.enabled = playing;
            _pointer = !playing;
            ShowPointer();
            ShowStrip();
        }

        // Alt held: the pointer is free for the party's pictures, and nobody turns meanwhile (see Party.TurnEnabled).
        bool _pictures;

        void PointAtPictures(bool pointing)
        {
            // Called every frame while playing: when nothing changes, nothing is touched. Outside
            // play, the camera and the pointer are left to SetPlaying; only the party's turning
            // and the strip change.
            if (pointing == _pictures) return;
            _pictures = pointing;
            if (party != null) party.TurnEnabled = !pointing;
            if (_state == State.Playing)
            {
                cameraInput.enabled = !pointing;
                _pointer = pointing;
                ShowPointer();
            }
            ShowStrip();
        }

        // Shown in the game, the inventory and the map; clickable in the inventory and the map, and in the game while Alt is held.
        void ShowStrip()
        {
            if (strip == null) return;
            strip.Shown = _state == State.Playing || _state == State.Inventory || _state == State.Map;
            strip.Clickable = (_state == State.Playing && _pictures) || _state == State.Inventory || _state == State.Map;
        }

        void ShowPointer()
        {
            // A controller has no pointer to lock and hide (see Pad): the cursor is put away while one is in use.
            bool free = _pointer && !Controls.Pad;
            // Free means unlocked and visible; otherwise the cursor is locked and hidden.
            Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = free;
        }

        public void OpenSavedGames(bool saving)
        {
            // Only from the game, the menu, the inventory or the map. Saving needs a game, and
            // nothing opens while Hands is busy.
            if (_saveSlots == null || (_state != State.Playing && _state != State.Menu &&
                _state != State.Inventory && _state != State.Map)) return;
            if (saving && !_hasGame) return;
            if (Hands != null && Hands.Busy) return;
            _slotsReturn = _state;
            _slotsSaving = saving;
            // Taken first, before the screens close and time stops, so the slot keeps the game as
            // it was when the slots screen was asked for.
            _slotSnapshot = saving ? Capture() : null;
            _slotPicture = null;
            PointAtPictures(false);
            _state = State.SaveSlots;
            SetPlaying(false);
            // The game stands still behind the screen. The time scale it had is put back when the
            // screen closes, when a slot is loaded, or when this component is destroyed.
            _slotsTimeScale = Time.timeScale;
            Time.timeScale = 0f;
            HideMenu();
            // Closed here and opened again by CloseSavedGames.
            if (_slotsReturn == State.Inventory) inventoryScreen.Close();
            if (_slotsReturn == State.Map) mapScreen.Close();
            string error = null;
            if (saving)
            {
                // If the picture fails, the screen still opens with the error shown, and choosing
                // a slot then refuses to write.
                try { _slotPicture = CaptureSavePicture(); }
                catch (Exception exception)
                {
                    error = "The picture could not be taken. Close this screen and try again.";
                    Debug.LogWarning("AntWorld: could not photograph a manual save. " + exception.Message);
                }
            }
            _saveSlots.Open(saving, ReadSaveSlots());
            if (error != null) _saveSlots.ShowError(error);
        }

        static SaveSlots.Slot[] ReadSaveSlots()
        {
            // Six slots, 0 to 5 here and 1 to 6 to the player.
            var slots = new SaveSlots.Slot[SaveSlots.Count];
            for (int index = 0; index < slots.Length; index++) slots[index] = SaveSlots.Read(index);
            return slots;
        }

        static byte[] CaptureSavePicture()
        {
            var camera = Camera.main;
            // OpenSavedGames catches this and shows its error on the slots screen.
            if (camera == null) throw new InvalidOperationException("The gameplay camera is missing.");
            var oldReference = RenderTexture.active;
            var oldTarget = camera.targetTexture;
            // 640 × 360, a 16:9 picture. Whatever happens, the finally below puts back the
            // camera's target and the active render texture, destroys the picture and gives back
            // the temporary texture.
            var temporary = RenderTexture.GetTemporary(640, 360, 24, RenderTextureFormat.ARGB32);
            Texture2D picture = null;
            try
            {
                camera.targetTexture = temporary;
                camera.Render();
                // ReadPixels reads from RenderTexture.active, so it has to be set first.
                RenderTexture.active = temporary;
                picture = new Texture2D(640, 360, TextureFormat.RGB24, false);
                picture.ReadPixels(new Rect(0, 0, 640, 360), 0, 0);
                picture.Apply();
                return picture.EncodeToJPG(88);
            }
            finally
            {
                camera.targetTexture = oldTarget;
                RenderTexture.active = oldReference;
                if (picture != null) Destroy(picture);
                RenderTexture.ReleaseTemporary(temporary);
            }
        }

        void ChooseSaveSlot(int index)
        {
            if (_state != State.SaveSlots) return;
            if (_slotsSaving)
            {
                // Without a picture the slot is not written: the screen has to be closed and
                // opened again.
                if (_slotPicture == null)
                {
                    _saveSlots.ShowError("The picture could not be taken. Close this screen and try again.");
                    return;
                }
                int chapter = story != null ? story.Chapter : 0;
                // The chapter is stored one higher than story.Chapter: chapter 0 is written as 1,
                // and without a story it is also 1.
                if (!SaveSlots.Write(index, _slotSnapshot, _slotPicture, chapter + 1, out string failure))
                { _saveSlots.ShowError(failure); return; }
                CloseSavedGames();
                if (Hands != null && Hands.hud != null) Hands.hud.Tip("Adventure saved in slot " + (index + 1), 3f);
                return;
            }
            if (!SaveSlots.TryLoad(index, doorCheckpoint, doorFacing, out var loaded, out string error))
            { _saveSlots.ShowError(error); return; }
            // The loaded game also becomes the game that is saved, so the next start picks up from
            // it. If it cannot be written, nothing is applied and the screen stays open with the
            // error.
            if (!SaveGame.ReadOnly && !loaded.Write())
            { _saveSlots.ShowError("The adventure could not be opened. Check that there is space to save and try again."); return; }
            // This component's coroutines that are still running (the opening thought, the card,
            // the title) are stopped, so none of them acts on the game that is loaded.
            StopAllCoroutines();
            _saveSlots.Close();
            Time.timeScale = _slotsTimeScale;
            _slotSnapshot = null;
            _slotPicture = null;
            if (party != null) party.LookAt(null);
            _bagOpenedBy = null;
            Apply(loaded);
            _hasGame = true;
            if (notice != null) notice.text = "";
            // OpenMenu comes first because ContinueGame only acts from the menu. A loaded game
            // that has reached the end shows the card instead of being played.
            OpenMenu();
            ContinueGame();
        }

        public void CloseSavedGames()
        {
            if (_state != State.SaveSlots) return;
            _saveSlots.Close();
            Time.timeScale = _slotsTimeScale;
            _slotSnapshot = null;
            _slotPicture = null;
            // Back to where the screen was opened from. The inventory and the map were closed when
            // it opened, so they are opened again. In the game, SetPlaying(true) gives back the
            // input and the camera; for the other screens it stays off.
            _state = _slotsReturn;
            if (_state == State.Menu) OpenMenu();
            else if (_state == State.Inventory) inventoryScreen.Open();
            else if (_state == State.Map) mapScreen.Open();
            else SetPlaying(true);
            _nextAutosave = Time.unscaledTime + autosaveSeconds;
            ShowStrip();
        }

        void OnDestroy()
        {
            // Time.timeScale belongs to the whole application: if this component goes while the
            // slots screen is up, the scale it had is put back here.
            if (_state == State.SaveSlots) Time.timeScale = _slotsTimeScale;
        }

        SaveGame Capture()
        {
            // The ant's own place, not whoever the player happens to be playing.
            Vector3 position = ant.transform.position;
            Quaternion rotation = ant.transform.rotation;
            // Where there is a party, its record of the ant's place replaces the ant's transform.
            if (party != null) party.AntPlace(out position, out rotation);
            var game = new SaveGame
            {
                world = 2,
                saveRevision = 4,
                chapter = Story.ChapterName(story != null ? story.Chapter : 0),
                position = position,
                rotation = rotation,
                cameraPitch = orbit.VerticalAxis.Value,
                cameraZoom = orbit.RadialAxis.Value,
                items = inventory != null ? inventory.ItemIds() : new string[0],
                equipped = inventory != null ? inventory.EquippedId : "",
                story = story != null ? story.Marks() : new string[0],
                found = mapMemory != null ? mapMemory.SeenNames() : new string[0],
                walked = mapMemory != null ? mapMemory.WalkedText() : "",
                maps = mapMemory != null ? mapMemory.OtherRooms() : new SaveGame.RoomMap[0],
                party = party != null ? party.Capture() : new SaveGame.PartyPlaces()
            };
            // While a scene plays, it sets where the game is to pick up.
            if (ending != null && ending.Playing) ending.Arrival(game);
            // After the ending's Arrival: if both scenes play, what the departure sets stands. The
            // exterior and the kitchen adjust after both.
            if (departure != null && departure.Playing) departure.Arrival(game);
            // Outside the house, and in the kitchen, those places adjust it too (see Exterior.Adjust, KitchenChapter.Adjust).
            if (exterior != null) exterior.Adjust(game);
            if (kitchen != null) kitchen.Adjust(game);
            return game;
        }

        void Save()
        {
            Capture().Write();
        }

        // Saves at once while playing, and starts the wait for the next autosave over.
        public bool SaveNow()
        {
            // Nothing is saved from a menu or a screen, and the answer is false. Otherwise it is
            // whatever Write returns.
            if (_state != State.Playing) return false;
            _nextAutosave = Time.unscaledTime + autosaveSeconds;
            return Capture().Write();
        }

        void Apply(SaveGame game)
        {
            // All the rooms are there while the game is put in place, and whatever is under way is called off.
            if (rooms != null) rooms.Both(true);
            if (departure != null) departure.Forget();
            // Inactive objects are included, so an interactor in a hidden room is called off too.
            foreach (var interactor in FindObjectsByType<Interactor>(FindObjectsInactive.Include, FindObjectsSortMode.None)) interactor.Cancel();

            ant.Teleport(game.position, game.rotation);
            orbit.VerticalAxis.Value = game.cameraPitch;
            orbit.RadialAxis.Value = game.cameraZoom;
            if (inventory != null) inventory.Restore(game.items, game.equipped);
            if (bubbles != null) bubbles.Clear();
            if (story != null) story.Restore(game.story);
            if (party != null) party.Restore(game.party);
            // After the teleport: the legs are set at rest, the camera frame is snapped, and
            // Cinemachine is told not to blend from where the camera was, so it cuts to the loaded
            // place.
            legs.PoseAtRest();
            view.Snap();
            followCamera.PreviousStateIsValid = false;
            if (mapMemory != null) mapMemory.Restore(game.found, game.walked, game.maps);
            // Back to showing only the rooms that should be seen, once everything in them is in
            // place.
            if (rooms != null) rooms.Both(false);
            // The exterior and the kitchen put themselves as the game left them (see Exterior.Restored, KitchenChapter.Restored).
            if (exterior != null) exterior.Restored();
            if (kitchen != null) kitchen.Restored();
        }
    }
}
