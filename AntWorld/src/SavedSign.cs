using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AntWorld
{
    // The sign that goes up when a game is saved: a face and, round it, a ring drawn from
    // the top. It slides in, the ring closes and flashes, a tick pops, it holds a moment
    // and slides back out. It runs on unscaled time, so a paused game does not hold it.
    public class SavedSign : MonoBehaviour
    {
        public CanvasGroup group;

        [Tooltip("The face's disc, which swells a little as the ring closes.")]
        public RectTransform medal;
        public Image face;

        [Tooltip("Drawn round the face (filled round from the top), in the colour of whoever got there.")]
        public Image ring;
        public RectTransform tick;
        public TMP_Text words;

        [Tooltip("While this is up, the card stands under it.")]
        public ChangeWindow changeWindow;

        [Tooltip("How far down the card goes then: the window's height and a gap.")]
        public float underWindow = 232f;

        [Header("Its pace (seconds)")]
        public float slideIn = 0.35f;
        public float ringDelay = 0.18f;
        public float draw = 0.65f;
        public float hold = 1.6f;
        public float slideOut = 0.4f;

        // Negative when it is down.
        private float _t = -1f;
        private Color _colour = Color.white;
        private RectTransform _card;
        private Vector2 _home;
        private float _ringAt;

        // How far it has been nudged down, eased toward the window's height while that is up
        // and toward none when it is not, so the card does not snap when the window opens under it.
        private float _down;

        public bool Showing => _t >= 0f;

        private float OutAt => _ringAt + draw + hold;

        private void Awake()
        {
            // Show may have run it already, and the card may no longer be at home.
            if (_card != null) return;
            _card = (RectTransform)transform;
            _home = _card.anchoredPosition;
            if (group != null) group.alpha = 0f;
            if (ring != null) ring.fillAmount = 0f;
            if (tick != null) tick.localScale = Vector3.zero;
        }

        // Out, the ring drawing round it in the right colour, a measured pause, back. A sign
        // already up refreshes in place, so a second save does not slide in under the first.
        public void Show(Sprite portrait, Color colour)
        {
            // Show can be called before Awake has run, and without the card and its home nothing
            // below can place it.
            if (_card == null) Awake();
            if (face != null)
            {
                face.sprite = portrait;
                face.enabled = portrait != null;
            }
            _colour = colour;
            Fit();
            // A sign that is still in or holding skips the slide-in and starts the ring again from
            // now. Because OutAt follows _ringAt, the hold is lengthened too. A sign already
            // sliding out starts over from zero.
            if (_t >= 0f && _t < OutAt)
            {
                _t = Mathf.Max(_t, slideIn);
                _ringAt = _t;
            }
            else { _t = 0f; _ringAt = ringDelay; _down = Wanted(); }
            Apply();
        }

        // The card is as wide as its words need, whatever they are. The margins of the text
        // are kept, and the rest is the words.
        private void Fit()
        {
            if (words == null) return;
            RectTransform rect = words.rectTransform;
            float width = words.GetPreferredValues(words.text).x;
            // offsetMin.x less offsetMax.x is the left and right margins together. With offsets of
            // 20 and -20 and words 160 wide, the card becomes 200 wide.
            _card.sizeDelta = new Vector2(rect.offsetMin.x - rect.offsetMax.x + width, _card.sizeDelta.y);
        }

        // How far down the card should be, now there is a window up on that part of the screen or not.
        private float Wanted()
        {
            if (changeWindow == null || !changeWindow.Showing) return 0f;
            return underWindow;
        }

        private void LateUpdate()
        {
            if (_t < 0f) return;
            // Unscaled, so a paused game does not hold the sign.
            _t += Time.unscaledDeltaTime;
            // After slide-out it goes back to -1, so Showing turns false and the card is hidden.
            if (_t >= OutAt + slideOut) { _t = -1f; if (group != null) group.alpha = 0f; return; }
            // The time constant is 0.15 s, so about 63% of the gap closes in each 0.15 s.
            _down = Mathf.Lerp(_down, Wanted(), 1f - Mathf.Exp(-Time.unscaledDeltaTime / 0.15f));
            Apply();
        }

        private void Apply()
        {
            // It starts a full width plus 40 away, and OutBack overshoots home a little before
            // settling.
            float width = _card.rect.width + 40f;
            float x, alpha, h;
            if (_t < OutAt)
            {
                // The 0.01 floor keeps a zero duration from dividing by zero.
                x = width * (1f - Ease.OutBack(_t / Mathf.Max(slideIn, 0.01f), 1.1f));
                alpha = Mathf.Clamp01(_t / 0.12f);
            }
            else
            {
                float k = Mathf.Clamp01((_t - OutAt) / Mathf.Max(slideOut, 0.01f));
                // k squared starts slow and speeds up on the way out.
                x = width * k * k;
                alpha = 1f - k;
            }
            _card.anchoredPosition = _home + new Vector2(x, -_down);
            if (group != null) group.alpha = alpha;
            // The words come in once the card has arrived, so they are not half off the edge.
            if (words != null) words.alpha = Mathf.Clamp01((_t - 0.15f) / 0.25f);

            // h is the time since the ring closed. It is negative while the ring is still drawing.
            h = _t - (_ringAt + draw);
            if (ring != null)
            {
                ring.fillAmount = Ease.InOut((_t - _ringAt) / Mathf.Max(draw, 0.01f));
                // Whitens once it has closed, so that lit edge is the report.
                float glow = h >= 0f ? 1f - Mathf.Clamp01(h / 0.4f) : 0f;
                ring.color = Color.Lerp(_colour, Color.white, glow * 0.55f);
            }
            if (medal != null)
            {
                // A single swell of up to 12%, over 0.35 s after the ring closes.
                float bow = h >= 0f && h < 0.35f
                    ? Mathf.Sin(h / 0.35f * Mathf.PI) * 0.12f : 0f;
                medal.localScale = Vector3.one * (1f + bow);
            }
            if (tick != null)
                tick.localScale = Vector3.one * (h >= 0f ? Ease.OutBack(h / 0.3f, 2f) : 0f);
        }
    }
}
