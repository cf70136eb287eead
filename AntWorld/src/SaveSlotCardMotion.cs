using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace AntWorld
{
    // The load screen's cards. The look of the slot belongs to GameMenu; what makes it feel
    // like something to push is this: it swells under the cursor, sinks a little under the
    // click, and settles a touch high once it is the chosen one. Whatever moved them, they
    // relax back through home when the cursor goes, so a card never sticks out of line.
    internal sealed class SaveSlotCardMotion : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler, ISelectHandler
    {
        // Set while its slot is the chosen one: that one stays a little proud.
        public bool chosen;

        private Action _selected;
        private RectTransform _rect;
        private Vector2 _home;
        private bool _over;
        private bool _pressed;

        public void Initialize(Action onSelected)
        {
            _selected = onSelected;
            _rect = (RectTransform)transform;
            // Home is read here, so Initialize must run once the card has its place in the layout.
            // Any later move of the card is eased back to this point.
            _home = _rect.anchoredPosition;
        }

        public void OnPointerEnter(PointerEventData e) { _over = true; }
        /// <summary>
        /// Leaving also clears the press, so dragging off a held card does not leave it sunk.
        /// </summary>
        public void OnPointerExit(PointerEventData e) { _over = _pressed = false; }
        /// <summary>
        /// Only the left button sinks the card. Any other button clears a press already held.
        /// </summary>
        public void OnPointerDown(PointerEventData e) { _pressed = e.button == PointerEventData.InputButton.Left; }
        public void OnPointerUp(PointerEventData e) { _pressed = false; }

        // The pad's and the keys' selects count too, not only the mouse.
        public void OnSelect(BaseEventData e) { _selected?.Invoke(); }

        private void Update()
        {
            // Until Initialize has run there is no home to ease toward, so the card stays as laid
            // out.
            if (_rect == null) return;
            // Unscaled and frame-rate free: most of this screen is frozen behind it, and the
            // card eases the same on a slow and a fast machine.
            float k = 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime);
            // Pressed wins over hover, and hover wins over chosen. At 60 fps, k is 1 - e^(-0.3),
            // about 0.26 of the gap closed per frame.
            float scale = _pressed ? 0.975f : _over ? 1.012f : 1f;
            transform.localScale = Vector3.Lerp(transform.localScale, Vector3.one * scale, k);
            _rect.anchoredPosition = Vector2.Lerp(_rect.anchoredPosition,
                _home + Vector2.up * (_pressed ? -2f : _over ? 5f : chosen ? 2f : 0f), k);
        }

        // Let go of everything the moment it is switched off, so nothing comes back swelled
        // or sunk next time, and a card that left while pressed cannot stay buried.
        private void OnDisable()
        {
            _over = _pressed = false;
            transform.localScale = Vector3.one;
            if (_rect != null) _rect.anchoredPosition = _home;
        }
    }
}
