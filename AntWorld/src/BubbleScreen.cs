using UnityEngine;
using UnityEngine.UI;

namespace AntWorld
{
    /// <summary>
    /// Says the current <see cref="Bubble"/> above the ant. The bubble is a card
    /// holding one row of pictures. Each two neighbouring pictures are joined by
    /// a small sign: an arrow, a plus or an equals sign.
    /// 
    /// The screen is a canvas laid over the whole of the game window, so every
    /// placed thing is measured in the frame. The card is centred over the point
    /// it belongs to. If that would leave it sticking out of the window, it is
    /// slid in until it is not, and the tip of its little arrow stays on that
    /// point.
    /// 
    /// A bubble with more pictures gets a longer row and a wider card. A bubble
    /// that is said stays up longer the more pictures it has. A pinned one stays
    /// until it is hidden or replaced.
    /// </summary>
    public class BubbleScreen : MonoBehaviour
    {
        /// <summary>
        /// Only this many pictures are ever shown; a bubble with more has the rest left out of the
        /// row.
        /// </summary>
        public Image[] pictures = new Image[0];

        [Tooltip("What stands between one picture and the next. Each shows the sign " +
                 "the bubble asks for there (Bubble.signs).")]
        public Image[] joins = new Image[0];

        [Tooltip("The area the bubble is placed in: it covers the screen.")]
        public RectTransform frame;
        [Tooltip("The card. It grows from the middle of its lower edge.")]
        public RectTransform bubble;
        [Tooltip("The puffs under a bubble that is thought, the nearest to the card first.")]
        public RectTransform[] puffs = new RectTransform[0];
        public CanvasGroup group;

        public Sprite arrowSign;
        public Sprite plusSign;
        public Sprite equalsSign;

        [Tooltip("The point under a bubble that is said.")]
        public RectTransform tail;

        [Header("Sizes, in the screen's own units")]
        public float pictureSize = 168f;
        public float gap = 56f;
        [Tooltip("How large a sign between two pictures is shown, against the size it was painted at.")]
        public float signScale = 0.92f;
        public float padding = 22f;
        [Tooltip("How far the card's lower edge is above the point it belongs to.")]
        public float above = 46f;

        [Header("Timing (seconds)")]
        public float popTime = 0.22f;
        public float staysFor = 3.4f;
        public float staysForEach = 1.5f;

        /// <summary>The bubble being said, and who says it.</summary>
        public Bubble Showing { get; private set; }
        public Transform Speaker { get; private set; }

        /// <summary>True while a bubble is being said above a speaker (not pinned) and its time is not up.</summary>
        public bool Up => Showing != null && !_pinned && _shown > 0f && Time.unscaledTime < _until;

        /// <summary>
        /// How far above the speaker's position, in world units, the card is pointed.
        /// </summary>
        float _lift;
        /// <summary>
        /// Unscaled time at which the bubble starts to go. A pinned bubble keeps float.MaxValue,
        /// which the clock never reaches.
        /// </summary>
        float _until;
        /// <summary>
        /// How far the pop has gone, 0 (gone) to 1 (full size). Grows while wanted and shrinks back
        /// after.
        /// </summary>
        float _shown;
        /// <summary>
        /// Films count their frames from this moment.
        /// </summary>
        float _opened;
        bool _pinned;
        Vector2 _pinnedAt;
        Camera _camera;
        Canvas _canvas;

        void Awake()
        {
            _canvas = frame.GetComponentInParent<Canvas>();
            // Starts hidden and never catches the pointer, so nothing under it is blocked.
            group.alpha = 0f;
            group.blocksRaycasts = group.interactable = false;
        }

        /// <summary>
        /// Says the bubble above the speaker for a while. The more pictures it
        /// has, the longer it stays. lift is how far above the speaker's position
        /// the card is pointed.
        /// </summary>
        public void Say(Transform speaker, Bubble words, float lift = 1f)
        {
            // An empty bubble is ignored, and whatever is showing stays as it was.
            if (words == null || words.pictures == null || words.pictures.Length == 0) return;
            Speaker = speaker;
            _lift = lift;
            _pinned = false;
            // The full length of the bubble counts here, not just the pictures there are slots
            // for: 3 pictures stay 3.4 + 1.5 × 3 = 7.9 seconds.
            Open(words, staysFor + staysForEach * words.pictures.Length);
        }

        /// <summary>
        /// Says the bubble at a fixed place in the frame. It stays up until it
        /// is hidden with <see cref="Hide"/> or replaced. <paramref name="inFrame"/>
        /// is where it is pointed at, in the frame's own units.
        /// </summary>
        public void Pin(Vector2 inFrame, Bubble words)
        {
            if (words == null || words.pictures == null || words.pictures.Length == 0) return;
            Speaker = null;
            _pinned = true;
            _pinnedAt = inFrame;
            Open(words, float.MaxValue);
        }

        /// <summary>
        /// Only ends its time, so LateUpdate shrinks it away. Clear drops it at once, without
        /// shrinking.
        /// </summary>
        public void Hide() { _until = 0f; }

        public void Clear()
        {
            _until = 0f;
            _shown = 0f;
            Showing = null;
            group.alpha = 0f;
        }

        void Open(Bubble words, float seconds)
        {
            Showing = words;
            _opened = Time.unscaledTime;
            // Adding to float.MaxValue is avoided so that a pinned bubble keeps that exact value.
            _until = seconds >= float.MaxValue ? float.MaxValue : Time.unscaledTime + seconds;
            // A bubble that replaces one already up restarts its pop from at most 0.35, so it
            // visibly pops again.
            _shown = Mathf.Min(_shown, 0.35f);
            LayOut(words);
        }

        void LayOut(Bubble words)
        {
            int n = Mathf.Min(words.pictures.Length, pictures.Length);
            // With 3 pictures: width = 3 × 168 + 2 × 56 + 2 × 22 = 660 and height = 168 + 44 =
            // 212.
            float width = n * pictureSize + (n - 1) * gap + padding * 2f;
            float height = pictureSize + padding * 2f;
            bubble.sizeDelta = new Vector2(width, height);

            for (int i = 0; i < pictures.Length; i++)
            {
                bool used = i < n;
                pictures[i].gameObject.SetActive(used);
                if (!used) continue;
                pictures[i].sprite = words.pictures[i];
                RectTransform rt = pictures[i].rectTransform;
                rt.sizeDelta = new Vector2(pictureSize, pictureSize);
                // The card's pivot is the middle of its lower edge, so x runs from -width/2 and
                // the row sits at half height. With 3 pictures the centres are at -224, 0 and 224.
                rt.anchoredPosition = new Vector2(
                    -width * 0.5f + padding + pictureSize * 0.5f + i * (pictureSize + gap),
                    height * 0.5f);
                // The stressed picture is pulsed through this, so it would otherwise stay at what it was.
                rt.localScale = Vector3.one;
            }

            for (int j = 0; j < joins.Length; j++)
            {
                bool used = j < n - 1;
                joins[j].gameObject.SetActive(used);
                if (!used) continue;
                // A missing sign, or any sign other than '=' or '+', shows as an arrow.
                char sign = words.signs != null && j < words.signs.Length ? words.signs[j] : '>';
                joins[j].sprite = sign == '=' ? equalsSign
                                : sign == '+' ? plusSign
                                : arrowSign;
                RectTransform rt = joins[j].rectTransform;
                // The sign keeps the proportions it was painted at. Without a sprite, the size
                // from before stays.
                if (joins[j].sprite != null) rt.sizeDelta = joins[j].sprite.rect.size * signScale;
                // Join j sits in the middle of the gap after picture j. With 3 pictures it is at
                // -112, halfway between -224 and 0.
                rt.anchoredPosition = new Vector2(
                    -width * 0.5f + padding + pictureSize + gap * 0.5f + j * (pictureSize + gap),
                    height * 0.5f);
            }

            // A said bubble has the point under it, and a thought one has the puffs. They are
            // never shown together.
            if (tail != null) tail.gameObject.SetActive(!words.thought);
            foreach (RectTransform puff in puffs) puff.gameObject.SetActive(words.thought);
        }

        void LateUpdate()
        {
            // Gone once whoever said it went away, or its time is up.
            bool wanted = Showing != null && Time.unscaledTime < _until
                       && (_pinned || Speaker != null);

            // A speech bubble pops: swells past its size and settles.
            _shown = Mathf.MoveTowards(_shown, wanted ? 1f : 0f,
                Mathf.Min(Time.unscaledDeltaTime, 0.05f) / Mathf.Max(popTime, 0.01f));
            // Showing is let go only here, once the bubble has fully shrunk and is no longer
            // wanted.
            if (_shown <= 0f) { group.alpha = 0f; if (!wanted) Showing = null; return; }

            Vector2 anchor = _pinnedAt;
            // A speaker behind the camera or off the frame only hides the bubble. Its time keeps
            // running.
            bool on = _pinned || (Speaker != null && OnScreen(Speaker.position + Vector3.up * _lift, out anchor));
            // Going away shrinks it by the square of _shown, with no swell.
            float scale = wanted ? Ease.OutBack(_shown, 1.3f) : _shown * _shown;
            bubble.localScale = new Vector3(scale, scale, 1f);
            // It is fully opaque once a third of the pop has gone.
            group.alpha = on ? Mathf.Clamp01(_shown * 3f) : 0f;
            if (!on) return;

            // anchoredPosition is the card's lower edge. The clamp keeps that edge at least 18 +
            // above over the window's bottom and the top edge 18 under the window's top.
            Rect window = frame.rect;
            Vector2 half = bubble.sizeDelta * 0.5f;
            // The card is kept inside the window, 18 units clear of its edges.
            Vector2 put = new Vector2(
                Mathf.Clamp(anchor.x, window.xMin + half.x + 18f, window.xMax - half.x - 18f),
                Mathf.Clamp(anchor.y + above,
                    window.yMin + 18f + above,
                    window.yMax - bubble.sizeDelta.y - 18f));
            bubble.anchoredPosition = put;
            // The tip is placed against the card's centre and kept 44 units inside either side. If
            // the anchor is 400 left of a card 660 wide, the tip goes to -286, not -400.
            float tipped = Mathf.Clamp(anchor.x - put.x, -half.x + 44f, half.x - 44f);
            if (tail != null) tail.anchoredPosition = new Vector2(tipped, 3f);
            for (int i = 0; i < puffs.Length; i++)
                puffs[i].anchoredPosition = new Vector2(tipped * (1f - 0.12f * i), -8f - 17f * i);

            // The stressed picture pulses.
            if (Showing != null && Showing.stress >= 0 && Showing.stress < pictures.Length)
            {
                // The pulse swings ±9% and repeats about every 0.9 seconds (2π / 7).
                float push = 1f + 0.09f * Mathf.Sin(Time.unscaledTime * 7f);
                pictures[Showing.stress].rectTransform.localScale = new Vector3(push, push, 1f);
            }

            // Runs after LayOut every frame, so film frames replace the sprites that LayOut set.
            Play(Showing);
        }

        /// <summary>
        /// Pictures that play: each film cycles through its frames at its own pace
        /// from the moment the bubble went up, shown in the picture it belongs to.
        /// </summary>
        void Play(Bubble words)
        {
            if (words == null || words.films == null) return;
            foreach (Film film in words.films)
            {
                if (film == null || film.frames == null || film.frames.Length == 0) continue;
                if (film.picture < 0 || film.picture >= pictures.Length) continue;
                // At 4 frames a second, 2.6 seconds in, with 3 frames: floor(10.4) = 10, and 10 %
                // 3 = 1. The pace never drops below 0.1.
                int frame = Mathf.FloorToInt((Time.unscaledTime - _opened)
                          * Mathf.Max(film.perSecond, 0.1f)) % film.frames.Length;
                // A null frame leaves the frame shown before it.
                if (film.frames[frame] != null) pictures[film.picture].sprite = film.frames[frame];
            }
        }

        /// <summary>
        /// True while the card shows and 'world' is on screen within it, with
        /// 'margin' units added on every edge.
        /// </summary>
        public bool Covers(Vector3 world, float margin)
        {
            if (Showing == null || _shown <= 0f || group.alpha <= 0f) return false;
            if (!OnScreen(world, out Vector2 inFrame)) return false;
            Vector2 half = bubble.sizeDelta * 0.5f;
            // The card's pivot is its lower edge, so its centre is half its height above that
            // edge.
            Vector2 center = bubble.anchoredPosition + new Vector2(0f, half.y);
            return Mathf.Abs(inFrame.x - center.x) < half.x + margin
                && Mathf.Abs(inFrame.y - center.y) < half.y + margin;
        }

        bool OnScreen(Vector3 world, out Vector2 inFrame)
        {
            inFrame = default;
            if (_camera == null) _camera = Camera.main;
            if (_camera == null) return false;
            Vector3 screen = _camera.WorldToScreenPoint(world);
            // An overlay canvas takes a null camera. Other modes take the canvas's own camera.
            Camera uiCamera = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? _canvas.worldCamera : null;
            // z > 0 rules out points behind the camera, which would otherwise land mirrored on the
            // screen. The point must also fall within the frame, not only on its plane.
            return screen.z > 0f
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(frame, screen, uiCamera, out inFrame)
                && frame.rect.Contains(inFrame);
        }
    }
}
