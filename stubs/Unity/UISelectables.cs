// Stand-in for the Unity API (UnityEngine.UI): Selectable, Button, Toggle, ColorBlock, Navigation.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Imitates Unity's selectables. A left press selects, and a left click or the event system's
    /// Submit fires Button.onClick or flips a Toggle. Next picks where navigation goes. Each of
    /// these needs the selectable to be interactable through its canvas groups.
    /// </summary>
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float fadeDuration { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler
    {
        public enum Transition { None, ColorTint }

        bool m_Interactable = true;

        /// <summary>
        /// transition starts at None, and transition, targetGraphic and colors are only stored;
        /// nothing here tints the graphic. Unity's Selectable defaults to ColorTint and fades
        /// targetGraphic through its ColorBlock as its state changes.
        /// </summary>
        public Transition transition { get; set; }
        public Graphic targetGraphic { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        public ColorBlock colors { get; set; }

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                // A selectable that stops being usable does not keep the selection.
                var system = EventSystem.current;
                if (!value && system != null && system.currentSelectedGameObject == gameObject) system.SetSelectedGameObject(null);
            }
        }

        public virtual bool IsInteractable() => m_Interactable && CanvasGroup.Interactable(transform);

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>Not a Unity member: what the event system's Submit does to the selected one.</summary>
        internal virtual void Submit() { }

        /// <summary>
        /// Not a Unity member: where Navigate (up, down, left or right on the screen) goes from here. Explicit
        /// navigation names it; automatic finds the usable selectable that lies most nearly that way from this one's
        /// edge, the nearer the better (the dot of the way and the offset, over the offset's square).
        /// </summary>
        internal Selectable Next(Vector2 way)
        {
            var nav = navigation;
            if (nav.mode == Navigation.Mode.Explicit)
                return way.y > 0f ? nav.selectOnUp : way.y < 0f ? nav.selectOnDown : way.x < 0f ? nav.selectOnLeft : nav.selectOnRight;
            if (nav.mode != Navigation.Mode.Automatic || !(transform is RectTransform own)) return null;
            Rect r = own.rect;
            Vector2 from = RectTransformUtility.LocalPointToScreenPoint(own, r.min + Vector2.Scale(r.size, (way + Vector2.one) * 0.5f));
            Selectable best = null;
            float bestScore = 0f;
            foreach (var other in Object.FindObjectsByType<Selectable>(FindObjectsSortMode.None))
            {
                if (other == this || !other.IsActive() || !other.IsInteractable() || other.navigation.mode == Navigation.Mode.None
                    || !(other.transform is RectTransform rect)) continue;
                Vector2 offset = UIHost.Middle(rect) - from;
                float dot = Vector2.Dot(way, offset);
                if (dot <= 0f) continue;
                float score = dot / offset.sqrMagnitude;
                if (score > bestScore) { bestScore = score; best = other; }
            }
            return best;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }

        internal override void Submit() => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }

        bool m_IsOn;

        public ToggleEvent onValueChanged { get; } = new ToggleEvent();

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (notify) onValueChanged.Invoke(value);
        }

        void InternalToggle()
        {
            if (!IsActive() || !IsInteractable()) return;
            Set(!m_IsOn, true);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) InternalToggle();
        }

        internal override void Submit() => InternalToggle();
    }
}
