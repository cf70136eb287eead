using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AntWorld
{
    /// <summary>
    /// Makes a button answer the pointer. It grows a little while the pointer
    /// is over it and shrinks a little while it is held down. It stays at its
    /// own size while it cannot be used.
    /// </summary>
    public class ButtonMotion : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        [Tooltip("The button's size under the pointer, and while it is held down.")]
        public float over = 1.06f;
        [Tooltip("The button's size under the pointer, and while it is held down.")]
        public float pressed = 0.95f;
        [Tooltip("How quickly it gets there: about three of these to the second.")]
        public float quickness = 20f;

        Selectable _button;
        bool _over;
        bool _down;

        /// <summary>
        /// Without a Selectable, the button always counts as usable.
        /// </summary>
        void Awake() { _button = GetComponent<Selectable>(); }

        public void OnPointerEnter(PointerEventData pointer) { _over = true; }
        public void OnPointerExit(PointerEventData pointer) { _over = false; }
        /// <summary>
        /// Only the left button presses. Another button's press clears a left press that is being
        /// held.
        /// </summary>
        public void OnPointerDown(PointerEventData pointer) { _down = pointer.button == PointerEventData.InputButton.Left; }
        public void OnPointerUp(PointerEventData pointer) { _down = false; }

        /// <summary>
        /// A screen goes away without the pointer leaving, so what it was doing
        /// is given back: a button that comes again is not left how it was left.
        /// </summary>
        void OnDisable() { _over = _down = false; transform.localScale = Vector3.one; }

        void Update()
        {
            // A button that cannot be used goes back to 1, even while it is held or the pointer is
            // over it.
            float goal = _button != null && !_button.IsInteractable() ? 1f
                       : _down ? pressed
                       : _over ? over
                       : 1f;
            // Eased in unscaled time, so it moves while the game is paused too.
            float size = Mathf.Lerp(transform.localScale.x, goal,
                1f - Mathf.Exp(-quickness * Time.unscaledDeltaTime));
            // At 20 and 60 frames a second, each frame covers 1 − e^(−1/3) ≈ 28% of what is left,
            // whatever the frame rate.
            transform.localScale = new Vector3(size, size, 1f);
        }
    }
}
