using System;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

namespace AntWorld
{
    /// <summary>
    /// The inventory is a zipper along the ant's back. Opening it runs the zipper parting first,
    /// then the pockets grow out of the slit; closing is the reverse. Items are clicked, not
    /// dragged.
    ///
    /// The animation comes off the real clock (unscaled time), so it plays out while the game's
    /// own time is held still.
    /// </summary>
    public class InventoryScreen : MonoBehaviour
    {
        // Where along the opening the zipper starts, is halfway, is open, and where the pockets start growing.
        private const float ZipStarts = 0.1f;
        /// <summary>
        /// The zipper parts across 0.1 to 0.3 of the opening and opens across 0.3 to 0.76. At 0.2
        /// it shows (0.5, 0).
        /// </summary>
        private const float ZipThere  = 0.3f;
        private const float ZipOpen   = 0.76f;
        /// <summary>
        /// This is before ZipOpen, so the pockets start growing while the zipper finishes. At 0.74
        /// the zipper is at about 0.96 and the panel at about 0.07.
        /// </summary>
        private const float PanelStarts = 0.72f;

        public Inventory inventory;

        /// <summary>
        /// The story: once the ant is out of the bathroom the old swab and hook are building
        /// material, and the bag says so.
        /// </summary>
        [Tooltip("The story: once the ant is out of the bathroom the old swab and hook are "
                 + "building material, and the bag says so.")]
        public Story          story;
        [Tooltip("What the bag says of the old swab and of the old hook, once they are building material.")]
        public string         swabAsMaterial = "The old swab. Its bristle would make a strong brace, "
                                             + "its cotton a soft nose: part of something to be built.";
        public string         hookAsMaterial = "The old retrieval hook. Its silk would bind a frame, "
                                             + "its thorn would catch: part of something to be built.";
        /// <summary>
        /// Slot i shows the inventory's item i. Slots past the items held show empty, and items
        /// past the last slot are not shown.
        /// </summary>
        public InventorySlot[] slots = new InventorySlot[0];
        public BackZipper      zipper;

        /// <summary>The camera that looks at the ant's back while the screen is open. It is only
        /// switched on and off here; Cinemachine glides between it and the game's own camera.</summary>
        [Tooltip("The camera that looks at the ant's back while the screen is open. It is only "
                 + "switched on and off here; Cinemachine glides between it and the game's own camera.")]
        public GameObject      showCamera;

        [Header("The panel")]
        public CanvasGroup     group;
        public RectTransform   panel;
        [Tooltip("The line under the pockets: what the item under the mouse is for.")]
        public TMP_Text        hint;

        /// <summary>The line under the pockets with nothing pointed at: how to close, as the player has the key bound.</summary>
        [Tooltip("{0} is the key that opens and closes the inventory, as the player has it (Tab, as the game comes).")]
        public string plainHintKeys = "Click an item to put it on. With one on, a click on another "
                                    + "may join the two. {0} closes.";
        public string putOnHint     = "Click to put it on.";
        public string takeOffHint   = "Click to take it off.";

        /// <summary>For an item that makes something together with the one the ant has on.</summary>
        [Tooltip("For an item that makes something together with the one the ant has on. "
                 + "{0} is that one's name.")]
        public string joinHint      = "Click to join it with the {0}.";

        /// <summary>
        /// The same lines for a player with a game controller. {0} is the button that goes back, or
        /// the one that chooses; in the last line {1} is the name of the item the ant has on.
        /// </summary>
        [Tooltip("The same lines for a player with a game controller. {0} is the button that goes "
                 + "back, or the one that chooses; in the last line {1} is the name of the item "
                 + "the ant has on.")]
        public string plainHintPad = "Choose an item to put it on. With one on, another may join "
                                   + "the two. {0} closes.";
        public string putOnHintPad = "{0} puts it on.";
        public string takeOffHintPad = "{0} takes it off.";
        public string joinHintPad  = "{0} joins it with the {1}.";

        [Header("Timing (seconds)")]  public float openTime = 0.9f;
        public float                  closeTime = 0.6f;

        /// <summary>The item of a pocket that was clicked while the screen is open.</summary>
        public event Action<Item> Chosen;

        public bool IsOpen { get; private set; }

        /// <summary>
        /// 0 is closed and 1 is open; everything drawn follows from it.
        /// </summary>
        float   _progress;
        Vector2 _home;
        Camera  _camera;
        InventorySlot _pointed;

        void Awake()
        {
            // This is taken before Draw ever moves the panel, as the place the panel settles at
            // when open.
            _home = panel.anchoredPosition;
            foreach (var slot in slots)
            {
                slot.Clicked += OnClicked;
                slot.Pointed += OnPointed;
            }
            if (inventory != null) { inventory.Changed += Refresh; inventory.Made += OnMade; }

            group.interactable = group.blocksRaycasts = false;
            Controls.Changed += Tell;       // the line follows a switch between keyboard and game controller
            // At progress 0 the panel starts invisible and at scale 0.
            Draw();
        }

        /// <summary>
        /// This runs in Start, after every Awake, so pockets the Inventory filled in its own Awake
        /// are shown.
        /// </summary>
        void Start() => Refresh();

        void OnDestroy()
        {
            Controls.Changed -= Tell;
            if (inventory == null) return;
            inventory.Changed -= Refresh;
            inventory.Made    -= OnMade;
        }

        public void Open()
        {
            if (IsOpen) return;
            IsOpen = true;
            // Otherwise a slot pointed at when the screen last closed would still be named by the
            // hint.
            _pointed = null;
            Refresh();
            group.interactable = group.blocksRaycasts = true;
            if (showCamera != null && (Exterior.Now == null || !Exterior.Now.Active))
                // Not while the view outside is active: the two cameras would compete.
                showCamera.SetActive(true);
        }

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            group.interactable = group.blocksRaycasts = false;
            if (showCamera != null) showCamera.SetActive(false);
            // The selection belongs to the screen: left in place, the first press of a key
            // reactivates the last item instead of doing its own job.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        }

        void Update()
        {
            if (IsOpen) KeepOneChosen();

            float target = IsOpen ? 1f : 0f;
            // At rest nothing is redrawn.
            if (Mathf.Approximately(_progress, target)) return;

            // A long frame counts as at most 0.05 s, so the opening is not skipped. At 60 frames a
            // second and openTime 0.9, each step is about 0.0185, some 54 frames.
            float step = Mathf.Min(Time.unscaledDeltaTime, 0.05f)
                       / Mathf.Max(IsOpen ? openTime : closeTime, 0.01f);
            // Closing halfway through opening turns back from where it is.
            _progress = Mathf.MoveTowards(_progress, target, step);
            Draw();
        }

        void KeepOneChosen()
        {
            var system = EventSystem.current;
            // With keyboard and mouse the selection is left to the player.
            if (system == null || !Controls.Pad) return;

            // With a game controller some pocket holding an item is always chosen: the one
            // already chosen if it holds one, else the first that does.
            var selected = system.currentSelectedGameObject;
            foreach (var slot in slots)
                if (slot.Item != null && ReferenceEquals(slot.gameObject, selected)) return;
            foreach (var slot in slots)
            {
                if (slot.Item == null) continue;
                system.SetSelectedGameObject(slot.gameObject);
                return;
            }
        }

        void Draw()
        {
            if (zipper != null)
                zipper.Show(Mathf.InverseLerp(ZipStarts, ZipThere, _progress),
                            Mathf.InverseLerp(ZipThere,  ZipOpen,  _progress));

            float p    = Mathf.InverseLerp(PanelStarts, 1f, _progress);
            // The size is zero until the panel's part begins, then eased with a small overshoot
            // past full size.
            float size = p <= 0f ? 0f : Ease.OutBack(p, 1.1f);
            // The panel is fully opaque from a third of the way.
            group.alpha            = Mathf.Clamp01(p * 3f);
            panel.localScale       = new Vector3(size, size, 1f);
            // The panel sits exactly at home once fully open, however the eased size ends.
            panel.anchoredPosition = p >= 1f ? _home
                                   : Vector2.LerpUnclamped(OpeningOnScreen(), _home, size);
        }

        /// <summary>
        /// Where, in the panel's own space, the slit is as it is seen from here (pivot at its
        /// centre): the pockets grow out of the opening, so they start there and not at the
        /// middle of the screen.
        /// </summary>
        Vector2 OpeningOnScreen()
        {
            if (_camera == null) _camera = Camera.main;
            var parent = panel.parent as RectTransform;
            if (_camera == null || zipper == null || parent == null) return _home;

            var onScreen = _camera.WorldToScreenPoint(zipper.Opening);
            if (onScreen.z <= 0f) return _home;   // standing behind the camera

            // A null camera takes the canvas as Screen Space - Overlay.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, onScreen, null,
                    out var here)) return _home;

            // anchoredPosition is measured from the point between the anchors, so the slit is
            // given relative to it.
            var centre = parent.rect.min + Vector2.Scale(parent.rect.size,
                         (panel.anchorMin + panel.anchorMax) * 0.5f);
            return here - centre;
        }

        void Refresh()
        {
            for (int i = 0; i < slots.Length; i++)
            {
                var kind = inventory != null && i < inventory.Items.Count ? inventory.Items[i] : null;
                Item asMaterial = null;
                if (kind != null && Material(kind) != null) asMaterial = kind;

                slots[i].Show(kind, kind != null && inventory.IsEquipped(kind),
                              kind != null ? inventory.Count(kind) : 0,
                              asMaterial != null);
            }
            // The hint follows what changed, such as an item now on.
            Tell();
        }

        void OnMade(Item made)
        {
            // The tools it was made of are gone from the slots by now, so the new one is the whole show.
            foreach (var slot in slots) if (ReferenceEquals(slot.Item, made)) slot.Pop();
        }

        void OnClicked(InventorySlot slot)
        {
            // Clicks during the closing animation are ignored.
            if (!IsOpen || inventory == null) return;
            // Chosen is raised before Click, so listeners hear of the item before it is put on,
            // taken off or joined.
            Chosen?.Invoke(slot.Item);
            inventory.Click(slot.Item);

            // The selection was the way to say which one, not a spent click.
            if (EventSystem.current != null && !Controls.Pad)
                EventSystem.current.SetSelectedGameObject(null);
        }

        void OnPointed(InventorySlot slot, bool onIt)
        {
            // Leaving clears only the slot that is still the pointed one, as entering a new slot
            // may come before leaving the old.
            if (onIt) _pointed = slot;
            else if (ReferenceEquals(_pointed, slot)) _pointed = null;
            Tell();
        }

        string Material(Item item)
        {
            // The building-material line applies only from chapter 1, and only to the ids "swab"
            // and "hook", matched exactly.
            if (item == null || story == null || story.Chapter < 1) return null;
            if (item.id == "swab") return swabAsMaterial;
            if (item.id == "hook") return hookAsMaterial;
            return null;
        }

        void Tell()
        {
            if (hint == null) return;
            var shown   = _pointed != null ? _pointed.Item : null;
            bool pad    = Controls.Pad;
            // An old tool that is now building material is told as such, in place of its own line.
            string tale = shown != null ? Material(shown) ?? shown.hint : "";

            // With nothing under the mouse the bag still says how its screen is closed: a player
            // with a controller is not told a key they cannot reach, nor a keyboard a button.
            if (shown == null)
            {
                hint.text = pad ? string.Format(plainHintPad, Controls.Back)
                                : string.Format(plainHintKeys,
                                                Bindings.Label("Inventory", "<Keyboard>/tab"));
                return;
            }
            // Without an inventory there is nothing to say of a click, only the item's own line.
            if (inventory == null) { hint.text = tale; return; }

            // The checks run in the same order as Inventory.Click, so the line names what a click
            // will do. JoinsWith is non-null only with an item on, so EquippedKind is set in that
            // branch.
            if (inventory.IsEquipped(shown))
                hint.text = tale + "  " + (pad ? string.Format(takeOffHintPad, Controls.Choose)
                                               : takeOffHint);
            else if (inventory.JoinsWith(shown) != null)
            {
                // The name of the item on the ant, in lower case.
                var with = inventory.EquippedKind.title.ToLowerInvariant();
                hint.text = tale + "  " + (pad ? string.Format(joinHintPad, Controls.Choose, with)
                                                : string.Format(joinHint, with));
            }
            else
                hint.text = tale + "  " + (pad ? string.Format(putOnHintPad, Controls.Choose)
                                               : putOnHint);
        }
    }
}
