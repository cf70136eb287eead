/*
 * Builds and runs a modal save-slot picker entirely in code, used both to choose a slot to save
 * into and to choose a save to load. Initialize creates the procedural sprites and the canvas
 * once, and leaves it hidden. Open and Refresh then fill the cards from an array of SaveSlots.Slot
 * and set the mode. Update drives the fade-in, the board scaling, the digit shortcuts and focus
 * recovery. Selection, the action button state and explicit navigation are kept in step by
 * DrawSelection. The screen never closes itself: it raises Chosen with a slot index, or Closed,
 * and the listener decides what happens next.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace AntWorld
{
    // The save slot picker, drawn as a field journal. Building it in code keeps
    // the outlines, photographs, botanical corners and button shadows
    // independent of scene file formatting.
    public sealed class SaveSlotsScreen : MonoBehaviour
    {
        /// <summary>
        /// Design size of the journal board in canvas units; FitBoard scales the board down from
        /// this size when the canvas is smaller.
        /// </summary>
        const float BoardWidth = 1704f;
        const float BoardHeight = 956f;
        static readonly Color Ink = new Color(0.18f, 0.095f, 0.055f);
        static readonly Color Paper = new Color(1f, 0.957f, 0.825f);
        static readonly Color Honey = new Color(1f, 0.72f, 0.27f);
        static readonly Color Teal = new Color(0.24f, 0.43f, 0.4f);
        static readonly Color Quiet = new Color(0.48f, 0.4f, 0.29f);

        /// <summary>
        /// One Card per slot, laid out three per row; the grid maths, the navigation and the
        /// keyboard shortcuts all index into this array.
        /// </summary>
        readonly Card[] cards = new Card[SaveSlots.Count];
        GameFlow flow;
        RectTransform root, board;
        CanvasGroup group;
        TMP_FontAsset font;
        Sprite rounded, circle, leaf;
        /// <summary>
        /// The array last passed to Refresh, which may be shorter than cards or null; reads go
        /// through Slot(int) so that missing entries count as empty.
        /// </summary>
        SaveSlots.Slot[] slots;
        TMP_Text heading, subtitle, footer, actionLabel, confirmText;
        Button action, cancel, keep, replace;
        Image actionFace;
        GameObject confirmation;
        bool saving;
        /// <summary>
        /// opening is the intro animation progress from 0 to 1; fit is the scale that keeps the
        /// board inside the canvas.
        /// </summary>
        float opening, fit = 1f;
        /// <summary>
        /// Canvas size last seen by FitBoard, so fit is only recomputed when the canvas is resized;
        /// it starts at zero, so the first call always computes.
        /// </summary>
        Vector2 lastCanvasSize;

        /// <summary>
        /// Raised with the chosen slot index once a load, or a save after any overwrite
        /// confirmation, is accepted.
        /// </summary>
        public event Action<int> Chosen;
        /// <summary>
        /// Raised by Back when no confirmation is showing; the screen stays open until a listener
        /// calls Close.
        /// </summary>
        public event Action Closed;
        public bool IsOpen { get; private set; }
        public bool Confirming { get; private set; }
        public int SelectedIndex { get; private set; }

        public void Initialize(GameFlow game)
        {
            // Later calls do nothing once the canvas exists, so sprites and UI are never built
            // twice.
            if (root != null) { return; }
            flow = game;
            // Reuses the font of the game's continue button label when there is one, so the picker
            // matches the rest of the UI; otherwise the TextMesh Pro default font is used.
            var existing = flow.continueButton != null ? flow.continueButton.GetComponentInChildren<TMP_Text>(true) : null;
            font = existing != null ? existing.font : TMP_Settings.defaultFontAsset;
            // Each shape is a signed distance function: positive inside and negative outside,
            // measured in pixels from the texture centre.
            rounded = Shape("SaveSlotsRounded", 64, (x, y) =>
            {
                // Rounded-box distance with a half size of 18 and a corner radius of 13, so the
                // edge sits 31 pixels from the centre along each axis. The 18-pixel border keeps
                // the corners unscaled when the sprite is sliced.
                Vector2 q = new Vector2(Mathf.Abs(x), Mathf.Abs(y)) - new Vector2(18, 18);
                float outside = new Vector2(Mathf.Max(q.x, 0), Mathf.Max(q.y, 0)).magnitude;
                return 13f - outside - Mathf.Min(Mathf.Max(q.x, q.y), 0);
            }, new Vector4(18, 18, 18, 18));
            // Disc of radius 30 inside a 64-pixel texture, leaving about a pixel of soft edge
            // before the texture border.
            circle = Shape("SaveSlotsCircle", 64, (x, y) => 30f - Mathf.Sqrt(x * x + y * y), Vector4.zero);
            // Leaf with a half width of 24 at its middle that narrows along a sine curve to points
            // at y = ±46. For example, at |y| = 23 the half width is about 17.
            leaf = Shape("SaveSlotsLeaf", 96, (x, y) =>
            {
                float along = Mathf.Abs(y / 46f);
                return Mathf.Min(Mathf.Sin(Mathf.Clamp01(1f - along) * Mathf.PI / 2f) * 24f - Mathf.Abs(x), 46f - Mathf.Abs(y));
            }, Vector4.zero);
            // Build must run before Close, because Close only hides the canvas when root exists.
            Build();
            Close();
        }

        public void Open(bool forSaving, SaveSlots.Slot[] available)
        {
            if (root == null) { return; }
            saving = forSaving;
            IsOpen = true;
            root.gameObject.SetActive(true);
            group.interactable = group.blocksRaycasts = true;
            opening = 0f;
            SelectedIndex = 0;
            // For loading, the first usable slot is preselected; for saving, slot 0 is always
            // selected first.
            if (!saving && available != null)
            {
                for (int i = 0; i < Mathf.Min(available.Length, cards.Length); i++)
                {
                    if (available[i] != null && available[i].Usable) { SelectedIndex = i; break; }
                }
            }
            // Clears a confirmation left over from the previous opening before the cards are
            // redrawn and focused.
            HideConfirmation();
            Refresh(available);
            // FitBoard must run before Animate so the first frame uses the right scale, because
            // Animate multiplies by fit.
            FitBoard();
            Animate();
            Focus(cards[SelectedIndex].button);
        }

        public void Close()
        {
            // The flags are reset even before Initialize, so IsOpen and Confirming stay false on
            // an unbuilt screen.
            IsOpen = false;
            Confirming = false;
            if (root == null) { return; }
            group.interactable = group.blocksRaycasts = false;
            root.gameObject.SetActive(false);
        }

        /// <summary>
        /// First press dismisses an open overwrite question; a press with no question showing asks
        /// the listener to close the screen.
        /// </summary>
        public void Back()
        {
            if (!IsOpen) { return; }
            if (Confirming) { HideConfirmation(); return; }
            Closed?.Invoke();
        }

        /// <summary>
        /// Redraws every card from the given array and keeps that array for later Choose and
        /// DrawSelection calls; with no canvas it only stores the array.
        /// </summary>
        public void Refresh(SaveSlots.Slot[] available)
        {
            slots = available;
            if (root == null) { return; }
            heading.text = saving ? "Save your adventure" : "Your adventures";
            subtitle.text = saving ? "A tiny bookmark for your next big adventure." : "Every little journey is worth coming back to.";
            for (int i = 0; i < cards.Length; i++)
            {
                Card card = cards[i];
                SaveSlots.Slot slot = Slot(i);
                bool usable = slot != null && slot.Usable;
                bool damaged = slot != null && !slot.Usable;
                // Screenshot thumbnails are per-card; drop the previous one so
                // refreshes after a new save never leak GPU memory.
                if (card.texture != null) { Destroy(card.texture); }
                card.texture = null;
                card.picture.texture = null;
                // A slot that exists but is not Usable is drawn as damaged and never decodes its
                // screenshot.
                if (usable && !string.IsNullOrEmpty(slot.screenshot))
                {
                    try
                    {
                        // The screenshot is stored as Base64-encoded image bytes; malformed text
                        // throws FormatException, which the filter below catches.
                        byte[] bytes = Convert.FromBase64String(slot.screenshot);
                        var thumbnail = new Texture2D(2, 2, TextureFormat.RGB24, false);
                        // LoadImage resizes the 2x2 placeholder to the real image size. When it
                        // fails, the placeholder is destroyed and the illustration stays visible.
                        if (thumbnail.LoadImage(bytes, false))
                        {
                            thumbnail.name = "AdventureSlot" + (i + 1);
                            thumbnail.wrapMode = TextureWrapMode.Clamp;
                            card.texture = thumbnail;
                            card.picture.texture = thumbnail;
                            // Max(1, height) keeps the division finite for a zero-height texture.
                            float aspect = (float)thumbnail.width / Mathf.Max(1, thumbnail.height);
                            const float frameAspect = 462f / 188f;
                            // Centre-crops the image to fill the 462x188 frame. A 16:9 image
                            // (aspect 1.78, less than 2.46) keeps the full width and 72% of the
                            // height, offset 0.14 from the bottom. A 3:1 image keeps 82% of the
                            // width, offset 0.09.
                            card.picture.uvRect = aspect > frameAspect
                                ? new Rect((1f - frameAspect / aspect) * 0.5f, 0, frameAspect / aspect, 1)
                                : new Rect(0, (1f - aspect / frameAspect) * 0.5f, 1, aspect / frameAspect);
                        }
                        else { Destroy(thumbnail); }
                    }
                    catch (Exception error) when (error is FormatException || error is ArgumentException) { /* Keep the illustration. */ }
                }
                // The photograph and the empty illustration are exclusive, so a card with a failed
                // decode falls back to the illustration.
                card.picture.gameObject.SetActive(card.texture != null);
                card.empty.SetActive(card.texture == null);
                // Tape marks any slot that exists, whether it is readable or damaged.
                card.tape.SetActive(slot != null);
                // These texts sit on the empty illustration, so the "?" and "Preview unavailable"
                // show only for a usable save without a decoded picture.
                card.symbol.text = damaged ? "!" : usable ? "?" : "+";
                card.status.text = damaged ? "This bookmark could not be read" : usable ? "Preview unavailable" : "A new trail starts here";
                card.title.text = usable ? LevelTitle(slot.level) : damaged ? "Save unavailable" : "Empty slot";
                // Invariant culture gives the same date and time layout whatever the player's
                // locale is.
                card.date.text = usable ? slot.LocalTime.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)
                    : damaged ? (saving ? "Can be replaced" : "Choose another adventure") : "Ready for an adventure";
                card.time.text = usable ? slot.LocalTime.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
            }
            // Keeps the selection inside the card range before it is drawn.
            SelectedIndex = Mathf.Clamp(SelectedIndex, 0, cards.Length - 1);
            DrawSelection();
        }

        /// <summary>
        /// Ignored while closed, while the overwrite question is showing, or for an index outside
        /// the cards.
        /// </summary>
        public void SelectSlot(int index)
        {
            if (!IsOpen || Confirming || index < 0 || index >= cards.Length) { return; }
            SelectedIndex = index;
            DrawSelection();
        }

        /// <summary>
        /// Shows a message in red in the footer; the next DrawSelection clears it, so any change of
        /// selection removes the error.
        /// </summary>
        public void ShowError(string message)
        {
            if (footer == null) { return; }
            HideConfirmation();
            footer.text = string.IsNullOrEmpty(message)
                ? "That adventure could not be opened. Please try again." : message;
            footer.color = new Color(0.68f, 0.22f, 0.12f);
        }

        /// <summary>
        /// Returns null for a missing array or an index beyond it, which Refresh draws as an empty
        /// slot.
        /// </summary>
        SaveSlots.Slot Slot(int index) =>
            slots == null || index < 0 || index >= slots.Length ? null : slots[index];

        /// <summary>
        /// Level 2 gives "Level 2: The bedroom"; an unlisted level such as 7 gives "Level 7: The
        /// adventure".
        /// </summary>
        static string LevelTitle(int level)
        {
            string place;
            switch (level)
            {
                case 1: place = "The bathroom"; break;
                case 2: place = "The bedroom"; break;
                case 3: place = "The window ledge"; break;
                default: place = "The adventure"; break;
            }
            return "Level " + level + ": " + place;
        }

        /// <summary>
        /// The only place that applies selection colours, and it also rewires the navigation that
        /// depends on whether the action button is enabled.
        /// </summary>
        void DrawSelection()
        {
            for (int i = 0; i < cards.Length; i++)
            {
                bool selected = i == SelectedIndex;
                var card = cards[i];
                card.outline.color = selected ? Honey : Ink;
                card.paper.color = selected ? new Color(1f, 0.976f, 0.885f) : Paper;
                card.tag.color = selected ? Honey : Teal;
                card.motion.chosen = selected;
            }
            var slot = Slot(SelectedIndex);
            bool usable = slot != null && slot.Usable;
            // Saving may target any slot, including empty and damaged ones; loading needs a usable
            // save.
            action.interactable = saving || usable;
            actionFace.color = action.interactable ? Honey : new Color(0.77f, 0.76f, 0.66f);
            actionLabel.text = saving ? "Save here" : "Load adventure";
            // Bottom-row cards send Down to Back when they sit under it (index 3) or when the
            // action is disabled, so focus never lands on a disabled button.
            for (int i = 3; i < cards.Length; i++)
            {
                var navigation = cards[i].button.navigation;
                navigation.selectOnDown = i == 3 || !action.interactable ? cancel : action;
                cards[i].button.navigation = navigation;
            }
            var bottomNavigation = cancel.navigation;
            // Back's Right link is removed while the action is disabled for the same reason.
            bottomNavigation.selectOnRight = action.interactable ? action : null;
            cancel.navigation = bottomNavigation;
            // Resets the footer, which also clears any message set by ShowError.
            footer.color = Quiet;
            footer.text = "";
            var actionNavigation = action.navigation;
            // Up from the action button returns to the bottom-row card in the selected column:
            // index 1 goes to card 4, and index 5 goes to card 5.
            actionNavigation.selectOnUp = cards[SelectedIndex < 3 ? SelectedIndex + 3 : SelectedIndex].button;
            action.navigation = actionNavigation;
        }

        /// <summary>
        /// Handles the action button. Loading a usable save or saving into an empty slot raises
        /// Chosen at once; saving over an existing or damaged slot opens the overwrite question
        /// first.
        /// </summary>
        void Choose()
        {
            if (!IsOpen || Confirming) { return; }
            SaveSlots.Slot slot = Slot(SelectedIndex);
            bool usable = slot != null;
            // Loading from an empty or damaged slot does nothing.
            if (!saving && !(usable && slot.Usable)) { return; }
            // The question starts focused on Keep, so a reflexive Submit press does not overwrite
            // the save.
            if (saving && usable)
            {
                Confirming = true;
                confirmation.SetActive(true);
                confirmText.text = "Replace the adventure in slot " + (SelectedIndex + 1) + "?\nYour new bookmark will take its place.";
                Focus(keep);
                return;
            }
            Chosen?.Invoke(SelectedIndex);
        }

        void Replace()
        {
            if (!IsOpen || !Confirming) { return; }
            // Hidden before raising Chosen, so Confirming is already false when the handlers run.
            HideConfirmation();
            Chosen?.Invoke(SelectedIndex);
        }

        /// <summary>
        /// Used as the Keep button handler and as a reset from Open and ShowError. The null checks
        /// let it run before the confirmation dialog is built.
        /// </summary>
        void HideConfirmation()
        {
            Confirming = false;
            if (confirmation != null) { confirmation.SetActive(false); }
            // Focus returns to the action button when it can be used, and to the selected card
            // otherwise.
            if (IsOpen && action != null) { Focus(action.interactable ? action : cards[SelectedIndex].button); }
        }

        void Update()
        {
            if (!IsOpen) { return; }
            // Cheap each frame, because FitBoard returns early unless the canvas size changed.
            FitBoard();
            // Reaches 1 after 0.25 s of unscaled time, so the intro still plays while the game is
            // paused. Each frame is capped at 0.05 s, so one long frame advances opening by at
            // most 0.2.
            opening = Mathf.MoveTowards(opening, 1f, Mathf.Min(Time.unscaledDeltaTime, 0.05f) / 0.25f);
            Animate();
            if (!Confirming && Keyboard.current != null)
            {
                // Digit keys 1 to 6 map to slots 0 to 5; when several are pressed in the same
                // frame, the lowest one wins.
                int shortcut = Keyboard.current.digit1Key.wasPressedThisFrame ? 0 : Keyboard.current.digit2Key.wasPressedThisFrame ? 1
                    : Keyboard.current.digit3Key.wasPressedThisFrame ? 2 : Keyboard.current.digit4Key.wasPressedThisFrame ? 3
                    : Keyboard.current.digit5Key.wasPressedThisFrame ? 4 : Keyboard.current.digit6Key.wasPressedThisFrame ? 5 : -1;
                if (shortcut >= 0) { SelectSlot(shortcut); Focus(cards[shortcut].button); }
            }
            // Restores focus when nothing is selected or the selected object is inactive, so
            // keyboard and gamepad navigation keep working after a pointer click clears the
            // selection.
            var current = UnityEngine.EventSystems.EventSystem.current;
            if (current != null && (current.currentSelectedGameObject == null || !current.currentSelectedGameObject.activeInHierarchy))
            {
                Focus(Confirming ? keep : cards[SelectedIndex].button);
            }
        }

        void Animate()
        {
            // Fully opaque once opening reaches one third, well before the motion settles.
            group.alpha = Mathf.Clamp01(opening * 3f);
            // Cubic ease-out, so the board rises quickly from 22 units below centre and slows as
            // it arrives.
            float rise = 1f - Mathf.Pow(1f - opening, 3f);
            // LerpUnclamped keeps any overshoot from the easing curve, so the scale can pass 1
            // briefly instead of being cut off there.
            float settle = Mathf.LerpUnclamped(0.94f, 1f, Ease.OutBack(opening, 0.6f));
            board.localScale = Vector3.one * fit * settle;
            board.anchoredPosition = new Vector2(0, Mathf.Lerp(-22f, 0f, rise));
        }

        /// <summary>
        /// Scales the board to fit the canvas with a 32-unit margin on each side, never enlarging
        /// past the design size.
        /// </summary>
        void FitBoard()
        {
            Vector2 size = root.rect.size;
            if (size == lastCanvasSize) { return; }
            lastCanvasSize = size;
            // A 1600x900 canvas gives min(1536/1704, 836/956) = min(0.90, 0.87), so fit is about
            // 0.87. At 1920x1080 both ratios exceed 1, so fit stays 1.
            fit = Mathf.Min(1f, Mathf.Min((size.x - 64f) / BoardWidth, (size.y - 64f) / BoardHeight));
            // The lower bound keeps the board visible on very small or zero-sized canvases, where
            // the ratios above would be tiny or negative.
            fit = Mathf.Max(0.15f, fit);
        }

        /// <summary>
        /// Does nothing when the scene has no EventSystem or the target is null.
        /// </summary>
        static void Focus(Selectable button)
        {
            if (UnityEngine.EventSystems.EventSystem.current != null && button != null)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(button.gameObject);
            }
        }

        // Build -------------------------------------------------------------
        void Build()
        {
            // The root is its own overlay canvas, so the picker draws independently of the scene's
            // other canvases. Sorting order 150 places it above overlay canvases with a lower
            // order.
            root = Rect("SaveSlotsCanvas", transform, Vector2.zero, Vector2.zero);
            Canvas canvas = root.gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 150;
            var scaler = root.gameObject.AddComponent<CanvasScaler>();
            // Scales with screen size against 1080p and blends the width and height ratios
            // equally, so FitBoard sees a canvas size near 1920x1080.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            root.gameObject.AddComponent<GraphicRaycaster>();
            // Drives the fade and switches input on or off for the whole picker as one unit.
            group = root.gameObject.AddComponent<CanvasGroup>();

            RectTransform backdrop = Rect("Backdrop", root, Vector2.zero, Vector2.zero);
            Stretch(backdrop, 0);
            var wash = backdrop.gameObject.AddComponent<Image>();
            wash.color = new Color(0.075f, 0.115f, 0.105f, 0.86f);
            // The backdrop catches clicks so they cannot reach UI underneath the picker.
            wash.raycastTarget = true;

            // In uGUI, children added later draw on top, so the order of the Panel calls below is
            // the layer order from back to front.
            board = Rect("AdventureJournal", root, Vector2.zero, new Vector2(BoardWidth, BoardHeight));
            Panel("Shadow", board, new Vector2(10, -14), new Vector2(1712, 964), new Color(0, 0, 0, 0.33f));
            // Full-size ink under paper 10 units smaller gives a 5-unit dark border.
            Panel("InkBinding", board, Vector2.zero, new Vector2(BoardWidth, BoardHeight), Ink);
            Panel("Paper", board, Vector2.zero, new Vector2(1694, 946), Paper);
            Panel("Spine", board, new Vector2(-809, 0), new Vector2(40, 940), new Color(0.87f, 0.78f, 0.58f));
            Panel("SpineEdge", board, new Vector2(-784, 0), new Vector2(2, 926), new Color(0.7f, 0.6f, 0.41f, 0.4f));
            // Twelve stitches run down the spine from y = 402 to y = -401, 73 units apart.
            for (int i = 0; i < 12; i++)
            {
                float y = 402 - i * 73;
                Panel("Stitch" + i, board, new Vector2(-809, y), new Vector2(20, 4), new Color(0.6f, 0.46f, 0.29f, 0.6f));
            }
            Botanical(board, new Vector2(697, 365), 0.92f, -30, new Color(0.69f, 0.77f, 0.54f, 0.36f));
            Botanical(board, new Vector2(-724, -397), 0.5f, 35, new Color(0.63f, 0.7f, 0.45f, 0.23f));

            var eyebrow = Label(board, "FieldNotes", "ANT WORLD  /  FIELD NOTES", new Vector2(-170, 417), new Vector2(1120, 36), 25, Teal, TextAlignmentOptions.Left);
            eyebrow.characterSpacing = 2.5f;
            heading = Label(board, "Heading", "", new Vector2(-170, 354), new Vector2(1120, 102), 72, Ink, TextAlignmentOptions.Left);
            subtitle = Label(board, "Subtitle", "", new Vector2(-170, 293), new Vector2(1120, 46), 29, Quiet, TextAlignmentOptions.Left);

            // The cards must exist before WireNavigation links them to each other and to the
            // buttons.
            for (int i = 0; i < cards.Length; i++) { BuildCard(i); }

            Panel("FooterRule", board, new Vector2(19, -386), new Vector2(1520, 2), new Color(0.7f, 0.6f, 0.41f, 0.4f));
            footer = Label(board, "SelectionHint", "", new Vector2(-366, -417), new Vector2(760, 64), 26, Quiet, TextAlignmentOptions.Left);
            footer.enableAutoSizing = true;
            footer.fontSizeMin = 19;
            footer.fontSizeMax = 26;
            // Back and the action button are created before WireNavigation, which references both.
            cancel = MakeButton(board, "Back", "Back", new Vector2(344, -431), new Vector2(210, 68), Paper, Back, out _, out _);
            action = MakeButton(board, "ChooseAdventure", "", new Vector2(637, -431), new Vector2(322, 68), Honey, Choose, out actionLabel, out actionFace);
            WireNavigation();
            // Built last so its dimming layer is the final child of root and covers the whole
            // board.
            BuildConfirmation();
        }

        /// <summary>
        /// Creates one slot card and stores every part that Refresh and DrawSelection later
        /// recolour or toggle.
        /// </summary>
        void BuildCard(int index)
        {
            // Columns sit at x = -509, 13 and 535, and rows at y = 111 and -223; index 4 lands at
            // (13, -223).
            float x = -509 + index % 3 * 522;
            float y = 111 - index / 3 * 334;
            RectTransform cardRect = Rect("Slot" + (index + 1), board, new Vector2(x, y), new Vector2(494, 306));
            Card card = cards[index] = new Card { rect = cardRect };
            Panel("CardShadow", cardRect, new Vector2(4, -7), new Vector2(494, 306), new Color(0.2f, 0.11f, 0.04f, 0.22f));
            // A 494x306 border under 484x296 paper leaves a 5-unit edge that DrawSelection
            // recolours to show selection.
            card.outline = Panel("SelectionBorder", cardRect, Vector2.zero, new Vector2(494, 306), Ink);
            card.paper = Panel("PhotoPaper", cardRect, Vector2.zero, new Vector2(484, 296), Paper);
            card.paper.raycastTarget = true;
            card.button = cardRect.gameObject.AddComponent<Button>();
            card.button.targetGraphic = card.paper;
            // No built-in transition, because selection is shown by DrawSelection's colours
            // instead.
            card.button.transition = Selectable.Transition.None;
            int choice = index;
            // A click selects the card and then moves focus to an enabled action button, so a
            // second Submit press confirms the choice.
            card.button.onClick.AddListener(() =>
            {
                SelectSlot(choice);
                if (IsOpen && !Confirming && action != null && action.interactable) { Focus(action); }
            });
            // The motion component is given a callback that selects this card; DrawSelection sets
            // its chosen flag.
            card.motion = cardRect.gameObject.AddComponent<SaveSlotCardMotion>();
            card.motion.Initialize(() => SelectSlot(choice));

            var picture = Rect("Photograph", cardRect, new Vector2(0, 42), new Vector2(462, 188));
            var pictureBack = picture.gameObject.AddComponent<Image>();
            pictureBack.sprite = rounded;
            pictureBack.type = Image.Type.Sliced;
            pictureBack.color = new Color(0.8f, 0.86f, 0.74f);
            pictureBack.raycastTarget = false;
            // Mask clips the screenshot and the illustration to the rounded frame, while
            // showMaskGraphic keeps the green backing visible behind them.
            picture.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            var screenshot = Rect("Screenshot", picture, Vector2.zero, new Vector2(462, 188));
            // Screenshot and illustration share the frame; Refresh activates exactly one of the
            // two.
            card.picture = screenshot.gameObject.AddComponent<RawImage>();
            card.picture.raycastTarget = false;
            var empty = Rect("EmptyIllustration", picture, Vector2.zero, new Vector2(462, 188));
            card.empty = empty.gameObject;
            Panel("EmptyBackground", empty, Vector2.zero, new Vector2(462, 188), new Color(0.82f, 0.87f, 0.76f));
            Botanical(empty, new Vector2(164, -40), 0.64f, -30, new Color(0.43f, 0.59f, 0.41f, 0.35f));
            Botanical(empty, new Vector2(-180, -63), 0.5f, 38, new Color(0.43f, 0.59f, 0.41f, 0.23f));
            // Eight dots run from x = -116 to 101 along a sine wave of amplitude 10, each turned
            // 12 degrees more than the last.
            for (int i = 0; i < 8; i++)
            {
                float px = -116 + i * 31;
                float py = -20 + Mathf.Sin(i * 0.8f) * 10f;
                Panel("Trail" + i, empty, new Vector2(px, py), new Vector2(5, 5), new Color(0.3f, 0.46f, 0.35f, 0.35f), circle).rectTransform.localEulerAngles = new Vector3(0, 0, i * 12);
            }
            Panel("BookmarkCircle", empty, new Vector2(0, 23), new Vector2(66, 66), new Color(0.97f, 0.97f, 0.85f, 0.94f), circle);
            card.symbol = Label(empty, "Plus", "+", new Vector2(0, 25), new Vector2(65, 70), 52, Teal, TextAlignmentOptions.Center);
            card.status = Label(empty, "EmptyCaption", "A new trail starts here", new Vector2(0, -57), new Vector2(400, 42), 25, Teal, TextAlignmentOptions.Center);

            // An ink disc with a smaller coloured disc inside forms a ring; DrawSelection
            // recolours the inner disc.
            var badge = Panel("SlotNumber", cardRect, new Vector2(-213, 122), new Vector2(57, 57), Ink, circle);
            card.tag = Panel("NumberColour", badge.rectTransform, Vector2.zero, new Vector2(50, 50), Teal, circle);
            // Two-digit slot number, so index 0 shows "01".
            Label(badge.rectTransform, "Number", (index + 1).ToString("00"), Vector2.zero, new Vector2(50, 50), 26, Paper, TextAlignmentOptions.Center);
            var tape = Panel("PaperTape", cardRect, new Vector2(20, 137), new Vector2(126, 26), new Color(0.97f, 0.8f, 0.43f, 0.85f));
            // Tape tilts alternately left and right from card to card.
            tape.rectTransform.localEulerAngles = new Vector3(0, 0, index % 2 == 0 ? -4 : 4);
            card.tape = tape.gameObject;
            card.title = Label(cardRect, "Level", "", new Vector2(0, -79), new Vector2(446, 47), 33, Ink, TextAlignmentOptions.Left);
            card.title.enableAutoSizing = true;
            card.title.fontSizeMin = 24;
            card.title.fontSizeMax = 33;
            card.date = Label(cardRect, "Date", "", new Vector2(-65, -124), new Vector2(316, 32), 24, Quiet, TextAlignmentOptions.Left);
            card.time = Label(cardRect, "Time", "", new Vector2(165, -124), new Vector2(110, 32), 24, Teal, TextAlignmentOptions.Right);
        }

        /// <summary>
        /// Uses explicit navigation so the built-in automatic search cannot jump to controls
        /// outside the grid. Left and Right wrap within a row: Left from card 3 goes to card 5, and
        /// Right from card 5 goes to card 3.
        /// </summary>
        void WireNavigation()
        {
            for (int i = 0; i < cards.Length; i++)
            {
                var navigation = new Navigation { mode = Navigation.Mode.Explicit };
                navigation.selectOnLeft = cards[i / 3 * 3 + (i + 2) % 3].button;
                navigation.selectOnRight = cards[i / 3 * 3 + (i + 1) % 3].button;
                navigation.selectOnUp = i >= 3 ? cards[i - 3].button : null;
                // Down from the top row goes to the card below. The bottom row leads to Back from
                // card 3 and to the action button from the others.
                navigation.selectOnDown = i < 3 ? cards[i + 3].button : i == 3 ? cancel : action;
                cards[i].button.navigation = navigation;
            }
            // These links are the starting state; DrawSelection rewires Back's Right link and the
            // action button's Up link to match the current selection.
            cancel.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = cards[3].button, selectOnRight = action };
            action.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = cards[5].button, selectOnLeft = cancel };
        }

        void BuildConfirmation()
        {
            RectTransform dim = Rect("OverwriteQuestion", root, Vector2.zero, Vector2.zero);
            Stretch(dim, 0);
            confirmation = dim.gameObject;
            var wash = dim.gameObject.AddComponent<Image>();
            wash.color = new Color(0.075f, 0.115f, 0.105f, 0.83f);
            // The dimming layer blocks clicks on the board while the question is showing.
            wash.raycastTarget = true;
            RectTransform dialog = Rect("Question", dim, Vector2.zero, new Vector2(870, 370));
            Panel("QuestionShadow", dialog, new Vector2(8, -12), new Vector2(870, 370), new Color(0, 0, 0, 0.25f));
            Panel("QuestionInk", dialog, Vector2.zero, new Vector2(870, 370), Ink);
            Panel("QuestionPaper", dialog, Vector2.zero, new Vector2(860, 360), Paper);
            Label(dialog, "QuestionTitle", "A fresh bookmark?", new Vector2(0, 110), new Vector2(790, 85), 57, Ink, TextAlignmentOptions.Center);
            confirmText = Label(dialog, "QuestionText", "", new Vector2(0, 15), new Vector2(790, 105), 31, Quiet, TextAlignmentOptions.Center);
            keep = MakeButton(dialog, "KeepAdventure", "Keep this save", new Vector2(-197, -112), new Vector2(335, 72), Paper, HideConfirmation, out _, out _);
            replace = MakeButton(dialog, "ReplaceAdventure", "Replace save", new Vector2(197, -112), new Vector2(335, 72), Honey, Replace, out _, out _);
            // Keep and Replace only link to each other, so focus cannot leave the dialog until it
            // is answered.
            keep.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnRight = replace };
            replace.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = keep };
            confirmation.SetActive(false);
        }

        /// <summary>
        /// Builds a shadowed, ink-edged button and hands back its label and face, so callers such
        /// as DrawSelection can change them later.
        /// </summary>
        Button MakeButton(Transform parent, string name, string text, Vector2 position, Vector2 size, Color color, UnityAction clicked, out TMP_Text label, out Image face)
        {
            RectTransform rect = Rect(name, parent, position, size);
            Panel("ButtonShadow", rect, new Vector2(0, -4), size, new Color(0.24f, 0.13f, 0.06f, 0.23f));
            Panel("ButtonInk", rect, Vector2.zero, size, Ink);
            // The face is inset 7 units (3.5 per side) to leave an ink rim, and it is the button's
            // target graphic, so only the face reacts to hover and press.
            face = Panel("ButtonFace", rect, Vector2.zero, size - new Vector2(7, 7), color);
            face.raycastTarget = true;
            label = Label(rect, "Label", text, Vector2.zero, size - new Vector2(24, 10), 33, Ink, TextAlignmentOptions.Center);
            label.enableAutoSizing = true;
            label.fontSizeMin = 24;
            label.fontSizeMax = 33;
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = face;
            // Colour-tint states multiply the face colour, so the white normal state leaves the
            // face's own colour unchanged.
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.9f, 0.65f);
            colors.selectedColor = new Color(1f, 0.89f, 0.6f);
            colors.pressedColor = new Color(0.87f, 0.77f, 0.6f);
            colors.disabledColor = new Color(0.83f, 0.83f, 0.79f);
            colors.fadeDuration = 0.09f;
            button.colors = colors;
            button.onClick.AddListener(clicked);
            ButtonMotion motion = rect.gameObject.AddComponent<ButtonMotion>();
            motion.over = 1.035f;
            motion.pressed = 0.965f;
            return button;
        }

        /// <summary>
        /// Labels ignore raycasts so clicks pass through to the button or card beneath them.
        /// Overflowing text wraps and then ends in an ellipsis.
        /// </summary>
        TMP_Text Label(Transform parent, string name, string text, Vector2 position, Vector2 size, float fontSize, Color color, TextAlignmentOptions alignment = TextAlignmentOptions.Center)
        {
            var rect = Rect(name, parent, position, size);
            var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            label.text = text;
            label.alignment = alignment;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.overflowMode = TextOverflowModes.Ellipsis;
            return label;
        }

        /// <summary>
        /// Panels ignore raycasts by default; callers turn the flag on for the surfaces that must
        /// catch clicks.
        /// </summary>
        Image Panel(string name, Transform parent, Vector2 position, Vector2 size, Color color, Sprite sprite = null)
        {
            var image = Rect(name, parent, position, size).gameObject.AddComponent<Image>();
            // The default rounded sprite is drawn sliced so its corners keep their radius at any
            // size; a custom sprite is stretched whole.
            image.sprite = sprite != null ? sprite : rounded;
            image.type = sprite != null ? Image.Type.Simple : Image.Type.Sliced;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Draws a decorative sprig made of a stem, three leaves on each side at ±48 degrees, and a
        /// tip leaf.
        /// </summary>
        void Botanical(Transform parent, Vector2 position, float scale, float rotation, Color color)
        {
            RectTransform sprig = Rect("Botanical", parent, position, new Vector2(160, 200));
            // Scale and rotation are set on the parent so every leaf follows them together.
            sprig.localScale = Vector3.one * scale;
            sprig.localEulerAngles = new Vector3(0, 0, rotation);
            Panel("Stem", sprig, new Vector2(0, -6), new Vector2(5, 172), color);
            for (int i = 0; i < 3; i++)
            {
                Panel("LeafLeft" + i, sprig, new Vector2(-27, -47 + i * 49), new Vector2(44, 81), color, leaf).rectTransform.localEulerAngles = new Vector3(0, 0, 48);
                Panel("LeafRight" + i, sprig, new Vector2(28, -27 + i * 47), new Vector2(44, 81), color, leaf).rectTransform.localEulerAngles = new Vector3(0, 0, -48);
            }
            Panel("LeafTip", sprig, new Vector2(0, 104), new Vector2(35, 65), color, leaf);
        }

        /// <summary>
        /// Creates a centred child: with anchors and pivot at the middle, position is an offset
        /// from the parent's centre. The false argument to SetParent keeps the local values as
        /// given.
        /// </summary>
        static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        /// <summary>
        /// Anchors the rect to fill its parent, inset equally on every side.
        /// </summary>
        static void Stretch(RectTransform rect, float inset)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.one * inset;
            rect.offsetMax = Vector2.one * -inset;
        }

        /// <summary>
        /// Renders a distance function into a white RGBA texture whose alpha forms the shape, then
        /// wraps it in a sprite with the given slicing border.
        /// </summary>
        static Sprite Shape(string name, int size, Func<float, float, float> distance, Vector4 border)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Samples at pixel centres with the origin at the texture middle. Adding 0.5
                    // gives about one pixel of anti-aliased edge: a distance of 0.2 yields alpha
                    // 0.7, and a distance of -0.5 or less yields alpha 0.
                    pixels[y * size + x] = new Color(1, 1, 1, Mathf.Clamp01(distance(x + 0.5f - size * 0.5f, y + 0.5f - size * 0.5f) + 0.5f));
                }
            }
            texture.SetPixels(pixels);
            // The second argument marks the texture as no longer readable, which frees its
            // CPU-side pixel copy after upload.
            texture.Apply(false, true);
            // Pivot at the centre and 100 pixels per unit; the border tells sliced Images which
            // edge strips must not stretch.
            var sprite = Sprite.Create(texture, new Rect(0, 0, size, size), Vector2.one * 0.5f, 100f, 0, SpriteMeshType.FullRect, border);
            sprite.name = name;
            return sprite;
        }

        /// <summary>
        /// Frees everything created at runtime: screenshot thumbnails, the generated sprites and
        /// their textures, and the canvas hierarchy.
        /// </summary>
        void OnDestroy()
        {
            foreach (Card card in cards)
            {
                if (card != null && card.texture != null) { Destroy(card.texture); }
            }
            // Sprite.Create does not take over its texture, so both the sprite and the texture are
            // destroyed.
            foreach (Sprite sprite in new[] { rounded, circle, leaf })
            {
                if (sprite != null) { Destroy(sprite.texture); Destroy(sprite); }
            }
            if (root != null) { Destroy(root.gameObject); }
        }

        /// <summary>
        /// Holds the references Refresh and DrawSelection need for one slot card, plus the decoded
        /// thumbnail this card is responsible for destroying.
        /// </summary>
        sealed class Card
        {
            public RectTransform rect;
            public Button button;
            public Image outline, paper, tag;
            public RawImage picture;
            public GameObject empty, tape;
            public TMP_Text title, date, time, status, symbol;
            public Texture2D texture;
            public SaveSlotCardMotion motion;
        }
    }
}
