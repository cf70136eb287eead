using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UI = UnityEngine.UI;

namespace AntWorld
{
    /// <summary>
    /// A sign floats above whatever the ant can use.
    /// </summary>
    /// <remarks>
    /// It shows a picture of what to press rather than words, and sits at
    /// the point the ant can act on.
    /// </remarks>
    public class Hud : MonoBehaviour
    {
        [Tooltip("The area the signs are placed in: it covers the screen.")]
        public RectTransform frame;

        [Header("The sign over what the ant can use")]
        public RectTransform sign;
        public CanvasGroup signGroup;
        [Tooltip("The picture of what to press: a mouse with its left button lit, or the four buttons of a controller with the left one lit.")]
        public UI.Image signPicture;
        public Sprite signMouse;
        public Sprite signPad;
        [Tooltip("In the picture's place, for a player who has given that job to another key or button: a key cap with its name.")]
        public GameObject signKey;
        public TMP_Text signKeyLabel;
        [Tooltip("The item the ant would hold out, shown beside the mouse. Hidden when it holds nothing to offer.")]
        public UI.Image signItem;
        [Tooltip("In the item's place: the face of the one of the party whose work the thing is, when it is not the work of whoever stands at it. A marble only Roll can shift shows Roll.")]
        public GameObject signFriend;
        public UI.Image signFriendFace;
        public float signTime = 0.14f;

        [Header("An item the ant has just got")]
        public RectTransform gotCard;
        public UI.Image gotPicture;
        public CanvasGroup gotGroup;
        [Tooltip("How long its picture hangs over the ant, and how far it rises meanwhile.")]
        public float gotSeconds = 0.8f;
        public float gotRise = 30f;
        [Tooltip("How long it then takes into the ant's back, how high its way there arches, and how small it is when it goes in.")]
        public float flySeconds = 0.5f;
        public float flyArch = 46f;
        public float flySize = 0.16f;

        [Header("Where it goes: the zip in the ant's back")]
        [Tooltip("The zip opens while the picture hangs over the ant, and shuts when the item is in.")]
        public BackZipper zipper;
        [Tooltip("How long the zip takes to appear, to run open, to run shut again, and to go.")]
        public float zipGrows = 0.24f;
        public float zipOpens = 0.42f;
        public float zipShuts = 0.34f;
        public float zipGoes = 0.22f;

        [Header("The item the ant has on")]
        public Inventory inventory;
        public RectTransform heldCard;
        public UI.Image heldPicture;
        public CanvasGroup heldGroup;

        [Header("A line of advice")]
        [Tooltip("A few words at the foot of the screen, for the rare thing no picture can say: which key.")]
        public TMP_Text tip;
        public CanvasGroup tipGroup;

        [Header("The end of the chapter")]
        [Tooltip("Black over everything; its strength is set by the ending.")]
        public CanvasGroup curtain;

        Camera _camera;
        float _signShown;
        Vector3 _signAt;
        /// <summary>
        /// Seconds since the last item was got. It is below zero when none is under way.
        /// </summary>
        float _got = -1f;
        float _held, _tipUntil;
        float _zipShown, _zipOpen;
        float _keptShown, _keptOpen;
        Vector2 _gotFrom;
        Transform _gotOver;
        Item _heldKind;
        /// <summary>
        /// This is the tip's size as laid out in the scene, taken on its first fitting. It is zero
        /// until then.
        /// </summary>
        Vector2 _tipBuilt;

        void Awake()
        {
            signGroup.alpha = 0f;
            gotGroup.alpha = 0f;
            if (heldGroup != null) heldGroup.alpha = 0f;
            if (tipGroup != null) tipGroup.alpha = 0f;
            if (curtain != null) curtain.alpha = 0f;
        }

        /// <summary>
        /// The item the ant has on, in the corner. It springs out a little
        /// as it is put on, and fades away when nothing is on or the player
        /// has no control.
        /// </summary>
        void ShowHeld(bool playing)
        {
            if (heldGroup == null || inventory == null) return;
            Item now = playing ? inventory.EquippedKind : null;
            // A newly put on kind starts its spring again from nothing.
            if (now != null && now != _heldKind) _held = 0f;
            // When nothing is on, the last kind stays in the picture, so it fades out as itself.
            if (now != null)
            {
                _heldKind = now;
                heldPicture.sprite = now.Picture;
            }
            // Unscaled time moves while the game is paused. It takes 0.2 seconds to come or go.
            _held = Mathf.MoveTowards(_held, now != null ? 1f : 0f, Time.unscaledDeltaTime / 0.2f);
            // It is fully opaque by half way, at 0.1 seconds.
            heldGroup.alpha = Mathf.Clamp01(_held * 2f);
            // Only going on overshoots. Going away shrinks straight.
            float spring = now != null ? Ease.OutBack(_held, 1.4f) : _held;
            heldCard.localScale = new Vector3(spring, spring, 1f);
        }

        /// <summary>
        /// Show the sign above what can be used, or none for nothing.
        /// </summary>
        public void PointAt(Interactable target, Interactor ant)
        {
            // The held item is shown only while the player has control.
            ShowHeld((ant.controller != null) && ant.controller.inputEnabled);

            if (target != null)
            {
                // Without a pad picture, the mouse picture stays.
                if (signPicture != null && signPad != null)
                    signPicture.sprite = Controls.Pad ? signPad : signMouse;

                // When the Use action has been bound elsewhere, the picture
                // gives way to a key cap with the name of what it is bound to.
                string leftButton = Controls.Pad ? "<Gamepad>/buttonWest" : "<Mouse>/leftButton";
                // With no key cap to show, the picture stays whatever the binding.
                bool rebound = signKey != null && !Bindings.IsUsual("Use", leftButton);
                if (signPicture != null) signPicture.enabled = !rebound;
                if (signKey != null) signKey.SetActive(rebound);
                if (rebound && signKeyLabel != null)
                    signKeyLabel.text = Bindings.Label("Use", leftButton);

                // This is set only while there is a target, so a fading sign stays where it last
                // was.
                _signAt = target.PointNear(ant.Centre) + Vector3.up * target.signHeight;

                // Where the thing is the work of another joined member of the
                // party, that member's face is shown; otherwise the item the
                // ant would offer.
                string asks = target.Needs(ant);
                PartyMember whose = asks.Length > 0 && ant.Party != null ? ant.Party.Member(asks) : null;
                // No face is shown for this one itself, for a member not yet joined, or for one
                // with no portrait.
                bool theirs = whose != null && whose != ant.member && whose.Joined && whose.portrait != null;
                if (signFriend != null) signFriend.SetActive(theirs);
                if (theirs && signFriendFace != null) signFriendFace.sprite = whose.portrait;
                if (signItem != null)
                {
                    // An item is offered only when no face is shown and the ant has something to
                    // offer.
                    Item offered = !theirs && ant.inventory != null && ant.Offered.Length > 0
                        ? ant.inventory.EquippedKind
                        : null;
                    signItem.gameObject.SetActive(offered != null);
                    if (offered != null) signItem.sprite = offered.Picture;
                }
            }
            // It takes signTime to come or go. The floor of 0.01 keeps a zero from dividing.
            _signShown = Mathf.MoveTowards(_signShown, target != null ? 1f : 0f,
                Time.unscaledDeltaTime / Mathf.Max(signTime, 0.01f));

            Vector2 at;
            bool onScreen = OnScreen(_signAt, out at);
            // Behind the camera it is hidden, but its fade still runs.
            signGroup.alpha = onScreen ? _signShown : 0f;
            if (!onScreen || _signShown <= 0f) return;

            // It bobs a little, so that it reads as a sign hanging there
            // rather than a picture painted on the screen.
            float settle = Mathf.Sin(Time.unscaledTime * 4.2f) * 5f;
            // It sits 26 above the point and bobs 5 either way.
            sign.anchoredPosition = at + new Vector2(0f, 26f + settle);
            // It grows from 0.6 to full size as it fades in.
            float pop = Mathf.Lerp(0.6f, 1f, _signShown);
            sign.localScale = new Vector3(pop, pop, 1f);
        }

        /// <summary>
        /// A few words at the foot of the screen, shown for a while.
        /// </summary>
        public void Tip(string words, float seconds = 4.5f)
        {
            if (tip == null || tipGroup == null) return;
            tip.text = words;
            FitTip(words);
            // Counted in unscaled time, a tip runs out while paused. LateUpdate fades it over a
            // quarter second.
            _tipUntil = Time.unscaledTime + seconds;
        }

        /// <summary>
        /// A tip's words go on one line until they are too many for one,
        /// and are then wrapped at most of the frame's width.
        /// </summary>
        void FitTip(string words)
        {
            RectTransform rect = tipGroup.transform as RectTransform;
            if (rect == null) return;
            // This is taken once only. Later fittings change the size, and taking it again would
            // start from the last tip's.
            if (_tipBuilt == Vector2.zero) _tipBuilt = rect.sizeDelta;

            // The room is 86 parts in 100 of the frame, or 1600 when there is no frame or it is
            // not laid out yet. A 1920 frame gives 1651.2.
            float room = frame != null && frame.rect.width > 0f
                ? frame.rect.width * 0.86f
                : 1600f;
            // This is room around the words. It is added to the measured width and taken off the
            // width the words wrap at.
            float margin = 76f;
            // The words are unwrapped first, so the preferred width is that of one line.
            tip.textWrappingMode = TextWrappingModes.NoWrap;
            float oneLine = tip.GetPreferredValues(words).x + margin;
            float width = oneLine;
            float height = _tipBuilt.y;
            if (oneLine > room)
            {
                width = room;
                tip.textWrappingMode = TextWrappingModes.Normal;
                // The wrapped height is measured at the width the text is
                // then set to, and the height the sizer's vertical padding
                // adds to it is kept.
                float wrapped = tip.GetPreferredValues(words, width - margin, 0f).y;
                // With a built height of 60 and a font of 36, the room above one line is 24. Words
                // wrapping to 80 give 104, and it is never less than 60.
                height = Mathf.Max(_tipBuilt.y, wrapped + (_tipBuilt.y - tip.fontSize));
            }
            // It is never narrower than 220, however short the words.
            rect.sizeDelta = new Vector2(Mathf.Max(220f, width), height);
        }

        /// <summary>
        /// What the one being played has got: its picture hangs over the
        /// ant, rises while it does, and then flies into the zip in the
        /// ant's back.
        /// </summary>
        public void Got(Sprite picture, Transform over)
        {
            // A missing picture is ignored, and an item already on its way goes on.
            if (picture == null) return;
            gotPicture.sprite = picture;
            _gotOver = over;
            // A thing got again before the last one has been seen through
            // keeps the zip as shown and as open as it was.
            _keptShown = _got >= 0f ? _zipShown : 0f;
            _keptOpen = _got >= 0f ? _zipOpen : 0f;
            _got = 0f;
            // This is where it hangs when the ant is never on screen.
            _gotFrom = new Vector2(0f, 60f);
        }

        void LateUpdate()
        {
            if (tipGroup != null)
                tipGroup.alpha = Mathf.MoveTowards(tipGroup.alpha, Time.unscaledTime < _tipUntil ? 1f : 0f,
                    Time.unscaledDeltaTime * 4f);
            ShowGot();
        }

        void ShowGot()
        {
            if (_got < 0f) return;
            _got += Time.unscaledDeltaTime;
            float hold = gotSeconds;
            float fly = gotSeconds + flySeconds;
            // With the defaults, the zip grows until 0.24 and runs open from 0.38 to 0.8. The
            // picture lands at 1.3, the zip is shut at 1.64 and it is gone at 1.86.
            float end = fly + zipShuts + zipGoes;

            // The zip appears first and runs open, and the picture falls in
            // while it stands open. Then it runs shut again and only then
            // goes.
            _zipShown = _got < fly + zipShuts
                ? Mathf.Clamp01(_got / Mathf.Max(zipGrows, 0.01f))
                : 1f - Mathf.Clamp01((_got - fly - zipShuts) / Mathf.Max(zipGoes, 0.01f));
            // It starts to open zipOpens before the hold ends, so it is fully open as the picture
            // leaves.
            _zipOpen = _got < fly
                ? Mathf.Clamp01((_got - (hold - zipOpens)) / Mathf.Max(zipOpens, 0.01f))
                : 1f - Mathf.Clamp01((_got - fly) / Mathf.Max(zipShuts, 0.01f));
            // A second thing got while the first is still on the way in
            // keeps the zip going the way it was, in what is kept.
            if (_got < hold)
            {
                // This applies only during the hold. By its end the new curve is full again, so
                // nothing jumps.
                _zipShown = Mathf.Max(_zipShown, _keptShown);
                _zipOpen = Mathf.Max(_zipOpen, _keptOpen);
            }
            // It is cleared before the zipper is told, so the zipper's last call is shut and gone.
            if (_got >= end)
            {
                _got = -1f;
                _zipShown = _zipOpen = 0f;
            }
            if (zipper != null) zipper.ShowForItem(_zipShown, _zipOpen);

            // Once the picture lands it is hidden, and the zip shuts without it.
            if (_got < 0f || _got >= fly)
            {
                gotGroup.alpha = 0f;
                return;
            }

            if (_got < hold)
            {
                // It hangs where the ant is, rising.
                Vector2 at;
                // It follows the head, 0.8 above. Off screen or behind the camera, it keeps its
                // last place.
                if (_gotOver != null && OnScreen(_gotOver.position + Vector3.up * 0.8f, out at))
                    _gotFrom = at + new Vector2(0f, 60f + gotRise * _got / Mathf.Max(gotSeconds, 0.01f));
                // It springs in over the first 0.2 seconds.
                float pop = Ease.OutBack(Mathf.Clamp01(_got / 0.2f), 1.6f);
                gotCard.anchoredPosition = _gotFrom;
                gotCard.localScale = new Vector3(pop, pop, 1f);
                gotGroup.alpha = 1f;
                return;
            }

            // Into the zip, arching a little and growing smaller as it
            // lands.
            float d = (_got - hold) / Mathf.Max(flySeconds, 0.01f);
            // This is smoothstep: slow off and slow in.
            float e = d * d * (3f - 2f * d);
            // Without an opening on screen, it drops 140 below where it left.
            Vector2 goal = _gotFrom + new Vector2(0f, -140f);
            Vector2 opening;
            if (zipper != null && OnScreen(zipper.Opening, out opening)) goal = opening;
            gotCard.anchoredPosition = Vector2.Lerp(_gotFrom, goal, e)
                + new Vector2(0f, flyArch * Mathf.Sin(Mathf.PI * d));
            float small = Mathf.Lerp(1f, flySize, e);
            gotCard.localScale = new Vector3(small, small, 1f);
            // It is full until six sevenths of the way and gone at landing: the last 0.07 seconds
            // of a 0.5 flight.
            gotGroup.alpha = Mathf.Clamp01((1f - d) * 7f);
        }

        /// <summary>
        /// Where a world point is on the canvas; false when it is behind
        /// the camera, where it is not to be shown.
        /// </summary>
        public bool OnScreen(Vector3 world, out Vector2 inFrame)
        {
            inFrame = default;
            // Camera.main is cached, and looked up again while missing.
            if (_camera == null) _camera = Camera.main;
            if (_camera == null) return false;
            Vector3 screen = _camera.WorldToScreenPoint(world);
            // A point behind the camera would come out mirrored onto the screen.
            if (screen.z <= 0f) return false;
            // No camera is passed, which fits only a canvas in screen-space overlay.
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(
                frame, screen, null, out inFrame);
        }
    }
}
