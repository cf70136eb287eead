/*
 * A chapter card on a CanvasGroup fades in on Show and fades out on Hide, both on unscaled time.
 * Update counts the seconds since Show, and once that passes `least`, any key, a left click, or
 * the pad's south or start button calls Hide. Shown stays true until the fade-out coroutine ends,
 * so input during the fade-out restarts it from the current alpha.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AntWorld
{
    /// <summary>
    /// A chapter card come on and gone off: it fades in when shown, and a
    /// key or button takes it away once it has stayed long enough.
    /// </summary>
    public class ChapterCard : MonoBehaviour
    {
        public CanvasGroup group;
        [Tooltip("How long it takes to come and to go, in seconds.")]
        public float fade = 0.8f;
        [Tooltip("How long it stays at least, before a key takes it away.")]
        public float least = 2.2f;

        private float _since;

        public bool Shown { get; private set; }

        private void Awake()
        {
            if (group != null)
            {
                group.alpha = 0f;
                group.blocksRaycasts = false;
                group.interactable = false;
            }
        }

        public void Show()
        {
            Shown = true;
            _since = 0f;
            // Stopping a running fade-out here keeps Gone from setting Shown to false after the
            // card has been shown again.
            StopAllCoroutines();
            StartCoroutine(Fade(1f));
        }

        private void Update()
        {
            if (!Shown)
                return;
            _since += Time.unscaledDeltaTime;
            // With least at 2.2 and fade at 0.8, presses are ignored for 1.4 seconds after the
            // card has fully come in.
            if (_since < least)
                return;
            bool input =
                (Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame) ||
                (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) ||
                (Gamepad.current != null &&
                    (Gamepad.current.buttonSouth.wasPressedThisFrame ||
                     Gamepad.current.startButton.wasPressedThisFrame));
            if (input)
                Hide();
        }

        public void Hide()
        {
            if (!Shown)
                return; // not here, and nothing to do
            StopAllCoroutines();
            StartCoroutine(Gone());
        }

        private IEnumerator Gone()
        {
            yield return Fade(0f);
            Shown = false;
        }

        private IEnumerator Fade(float to)
        {
            // With no group, Fade ends at once, so Gone sets Shown to false straight away.
            if (group == null)
                yield break;
            // Starting from the current alpha lets a fade that is turned round midway go on
            // without a jump.
            float from = group.alpha;
            float t = 0f;
            while (t < 1f)
            {
                group.alpha = Mathf.Lerp(from, to, t);
                yield return null; // unscaled: it fades while the world is still
                // The 0.01 floor keeps a zero fade from dividing by zero and ends it in one frame;
                // at 60 fps a fade of 0.8 takes about 48 frames.
                t += Time.unscaledDeltaTime / Mathf.Max(fade, 0.01f);
            }
            // The loop stops with alpha short of the target, so it is set exactly here.
            group.alpha = to;
        }
    }
}
