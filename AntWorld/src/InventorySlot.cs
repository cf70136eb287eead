using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace AntWorld
{
    /// <summary>
    /// One slot of the bag: the picture of an item, its name, a mark when the ant is
    /// using it, and how many it carries when that is more than one. Set by InventoryScreen.
    /// </summary>
    public class InventorySlot : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
                                                ISelectHandler, IDeselectHandler
    {
        public Button      button;
        public Image       icon;
        public TMP_Text    title;

        /// <summary>Shown while the ant has this pocket's item on.</summary>
        [Tooltip("Shown while the ant has this pocket's item on.")]
        public GameObject  equippedMark;

        /// <summary>Shown from two up: how many of the item the ant has.</summary>
        [Tooltip("How many of the item the ant has. Shown from two up.")]
        public TMP_Text    count;

        /// <summary>
        /// A sign in a corner of the pocket for an old tool whose work is done: it is to go into
        /// something that is built (the glider).
        /// </summary>
        [Tooltip("A sign in a corner of the pocket for an old tool whose work is done: it is to "
                 + "go into something that is built (the glider).")]
        public GameObject material;

        public Item        Item { get; private set; }

        public event Action<InventorySlot>        Clicked;
        public event Action<InventorySlot, bool>  Pointed;

        /// <summary>
        /// Only a slot holding an item reports a click.
        /// </summary>
        void Awake() => button.onClick.AddListener(() => { if (Item != null) Clicked?.Invoke(this); });

        public void Show(Item item, bool equipped, int howMany = 1, bool asMaterial = false)
        {
            Item = item;
            // The material sign is never shown for an empty slot.
            if (material != null) material.SetActive(item != null && asMaterial);

            button.interactable = item != null;
            var picture         = item != null ? item.Picture : null;
            // An Image with no sprite draws a plain rectangle, so the icon is hidden instead.
            icon.enabled        = picture != null;
            icon.sprite         = picture;
            title.text          = item != null ? item.title : "";
            equippedMark.SetActive(item != null && equipped);
            if (count != null)
            {
                // The count is hidden for one item, and for an empty slot.
                count.gameObject.SetActive(item != null && howMany > 1);
                count.text = "x" + howMany;
            }
        }

        /// <summary>Plays a little swell and settle of the icon, that lasts a moment.</summary>
        public void Pop() => _pop = 0f;

        /// <summary>
        /// Below zero means no pop is playing. Pop restarts one that is.
        /// </summary>
        float _pop = -1f;

        void Update()
        {
            if (_pop < 0f) return;
            // The pop lasts about 0.45 seconds of real time.
            _pop += Time.unscaledDeltaTime / 0.45f;

            // This is a swell that dies away: at halfway the size is 1 + 0.4 × 1 × 0.5 = 1.2, and
            // it ends at exactly 1.
            float size = _pop >= 1f ? 1f : 1f + 0.4f * Mathf.Sin(_pop * Mathf.PI) * (1f - _pop);
            icon.rectTransform.localScale = new Vector3(size, size, 1f);
            if (_pop >= 1f) _pop = -1f;
        }

        /// <summary>
        /// The slot under the mouse, or that a game controller has chosen: the line under the
        /// pockets explains the same one either way.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData) => Pointed?.Invoke(this, true);
        public void OnPointerExit (PointerEventData eventData) => Pointed?.Invoke(this, false);
        public void OnSelect      (BaseEventData    eventData) => Pointed?.Invoke(this, true);
        public void OnDeselect    (BaseEventData    eventData) => Pointed?.Invoke(this, false);
    }
}
