using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AntWorld
{
    /// <summary>
    /// The row of those who travel together: the picture of each of those the ant travels with, along
    /// the edge of the screen, with a brighter frame round the one the player is: two shoulder buttons
    /// of the gamepad to choose which, and its own key on the keyboard.
    /// </summary>
    public class PartyStrip : MonoBehaviour
    {
        [Header("Where the cards are")]
        /// <summary>
        /// A column down the left side of the screen from the top; a row along the top from the left; or a
        /// row along the foot, beside the picture of what the ant has on.
        /// </summary>
        [Tooltip("A column down the left side of the screen from the top; a row along the top from the left; or a row along the foot, beside the picture of what the ant has on.")]
        public Layout layout = Layout.Column;
        public enum Layout { Column, RowAtTop, RowAtFoot }

        public Party party;
        public CanvasGroup group;

        /// <summary>
        /// One for each of the party, in the party's own order.
        /// </summary>
        [Tooltip("One for each of the party, in the party's own order.")]
        public Place[] places = new Place[0];

        /// <summary>
        /// The frame of the one the player is, and of the others.
        /// </summary>
        [Tooltip("The frame of the one the player is, and of the others.")]
        public Color chosen = new Color(1f, 0.62f, 0.16f), plain = new Color(0.16f, 0.37f, 0.35f);

        /// <summary>
        /// From the corner of the screen to the first card (for the row along the foot, from the lower left corner).
        /// </summary>
        [Tooltip("From the corner of the screen to the first card (for the row along the foot, from the lower left corner).")]
        public Vector2 margin = new Vector2(30, 30);

        /// <summary>
        /// From one card's middle to the next one's.
        /// </summary>
        [Tooltip("From one card's middle to the next one's.")]
        public float step = 128f;

        /// <summary>
        /// How large the card of the one the player is, and the others'.
        /// </summary>
        [Tooltip("How large the card of the one the player is, and the others'.")]
        public float chosenSize = 1.08f, otherSize = 0.92f;

        /// <summary>
        /// How tall the badge with the key is (it grows wider for a longer name).
        /// </summary>
        [Tooltip("How tall the badge with the key is (it grows wider for a longer name).")]
        public float badge = 38f;

        /// <summary>
        /// For a player with a game controller: the two buttons that go round the party, after the last card.
        /// </summary>
        [Tooltip("For a player with a game controller: the two buttons that go round the party, after the last card.")]
        public GameObject padBefore, padAfter;

        public TMPro.TMP_Text padBeforeLabel, padAfterLabel;

        /// <summary>
        /// False while there is nowhere for the player to go (a menu, dialogue).
        /// </summary>
        public bool Clickable
        {
            get => _clickable;
            set
            {
                _clickable = value;
                // The group's raycasts and interactable follow as well, so a strip that is not
                // Clickable takes no clicks. _clickable also gates Choose.
                if (group != null) group.blocksRaycasts = group.interactable = value;
            }
        }
        /// <summary>
        /// Starts false: clicks are ignored until Clickable is set.
        /// </summary>
        bool _clickable;
        float _alpha;

        // Whether the strip is wanted on the screen at all.
        public bool Shown { get; set; }
        static readonly Color FlashGold = new Color(1, 0.82f, 0.22f);

        /// <summary>
        /// One card of the row, with its picture, its key badge, and the pointer at its side while the
        /// player is the one it is.
        /// </summary>
        [Serializable]
        public class Place
        {
            public RectTransform card;
            public UnityEngine.UI.Button button;

            /// <summary>
            /// The frame round the picture: it takes the colour that says who the player is.
            /// </summary>
            [Tooltip("The frame round the picture: it takes the colour that says who the player is.")]
            public UnityEngine.UI.Image frame;
            public UnityEngine.UI.Image face;

            /// <summary>
            /// The little pointer at the side of the card of the one the player is.
            /// </summary>
            [Tooltip("The little pointer at the side of the card of the one the player is.")]
            public RectTransform pointer;

            /// <summary>
            /// A hand on a disc, on a corner: this one is holding something.
            /// </summary>
            [Tooltip("A hand on a disc, on a corner: this one is holding something.")]
            public GameObject holding;

            /// <summary>
            /// The key that makes the player this one: a round badge on a corner, with its name.
            /// </summary>
            [Tooltip("The key that makes the player this one: a round badge on a corner, with its name.")]
            public GameObject key;

            public TMPro.TMP_Text keyLabel;

            /// <summary>
            /// The action that key belongs to, and the path the game gives it.
            /// </summary>
            [Tooltip("The action that key belongs to, and the path the game gives it.")]
            public string action, usual;
            [NonSerialized] public float shown;

            // The pointer's by the side of the card, pointing at it.
            [NonSerialized] public Vector2 pointerAt, pointerOut;
            [NonSerialized] public float flash, beckonUntil, size = 1f;
        }

        // Each card's button makes the player that one.
        void Awake()
        {
            for (int i = 0; i < places.Length; i++)
            {
                // A copy per pass. Otherwise the lambda would capture the loop's single i, and
                // every button would choose places.Length.
                int which = i;
                // Listeners are added once, here, so places must be filled before Awake. Card i
                // chooses party.members[i], so both lists keep one order.
                if (places[i].button != null) places[i].button.onClick.AddListener(() => Choose(which));
            }
            // Starts invisible and untouchable; LateUpdate fades it in.
            if (group != null) { group.alpha = 0; group.blocksRaycasts = group.interactable = false; }
            Arrange();
        }

        void OnEnable()
        {
            if (party != null) party.Changed += Tell;
            Controls.Changed += Tell;
            // Told at once, so the cards are right before any change is raised.
            Tell();
        }

        void OnDisable()
        {
            if (party != null) party.Changed -= Tell;
            Controls.Changed -= Tell;
        }

        /// <summary>
        /// Lays out the strip: each card's anchor and place, and the pieces at its sides and corners.
        /// </summary>
        public void Arrange()
        {
            var me = (RectTransform)transform;
            bool foot = layout == Layout.RowAtFoot, column = layout == Layout.Column;
            // Cards are anchored at the top left, or the lower left for the row along the foot,
            // and placed from there.
            var start = new Vector2(0, foot ? 0 : 1);
            me.anchorMax = me.pivot = me.anchorMin = start;
            // Upward is +y in the UI, so from the top the margin goes down.
            me.anchoredPosition = new Vector2(margin.x, foot ? margin.y : -margin.y);
            // The way away from the screen's edge: up for the foot row, down otherwise.
            float d = foot ? 1 : -1;
            // The key badge sits on the card's top right for the foot row, and on its lower right
            // otherwise.
            var corner = new Vector2(1, foot ? 1 : 0);
            // The holding badge goes top right in a column, and on the left corner away from the
            // edge in a row.
            var side = column ? new Vector2(1, 1) : new Vector2(0, foot ? 1 : 0);
            // The pointer stands off the card's right side in a column. In a row it stands off the
            // side away from the edge: above for the foot, below for the top.
            var outward = column ? Vector2.right : new Vector2(0, d);
            for (int i = 0; i < places.Length; i++)
            {
                var p = places[i];
                var t = p.card;
                if (t == null) continue;
                var half = t.sizeDelta * 0.5f;
                t.anchorMax = t.anchorMin = start;
                t.pivot = new Vector2(0.5f, 0.5f);
                // A column goes down from the top; a row goes along from the left.
                t.anchoredPosition = column ? new Vector2(half.x, -half.y - i * step)
                    : new Vector2(half.x + i * step, half.y * d);
                if (p.key != null) OnCorner((RectTransform)p.key.transform, corner);
                if (p.holding != null) OnCorner((RectTransform)p.holding.transform, side);
                if (p.pointer != null)
                {
                    var pt = p.pointer;
                    // Anchored at the middle of the card's edge on that side, e.g. (1, 0.5) in a
                    // column.
                    pt.anchorMax = pt.anchorMin = new Vector2(0.5f, 0.5f) + outward * 0.5f;
                    pt.pivot = new Vector2(0.5f, 0.5f);
                    // The pointer's art points down; this turns it to point back at the card.
                    pt.localRotation = Quaternion.FromToRotation(Vector3.down, -outward);
                    p.pointerOut = outward;
                    // Half its own height out, plus 10 pixels: a pointer 20 tall stands 20 from
                    // the edge. LateUpdate bobs it about this place.
                    p.pointerAt = outward * (pt.sizeDelta.y * 0.5f + 10f);
                    pt.anchoredPosition = p.pointerAt;
                }
            }
            foreach (var thumb in new[] { padBefore, padAfter })
            {
                if (thumb == null) continue;
                var bar = (RectTransform)thumb.transform;
                // The pad buttons share the cards' anchor, so LateUpdate can place them by the
                // last card's own position.
                bar.anchorMax = bar.anchorMin = start;
                bar.pivot = new Vector2(0.5f, 0.5f);
            }
        }

        static void OnCorner(RectTransform badge, Vector2 corner)
        {
            badge.anchorMin = badge.anchorMax = corner;
            badge.pivot = new Vector2(0.5f, 0.5f);
            // Pulled in from the corner by 17% of the badge's height on each axis: a 38 badge on
            // corner (1, 0) sits 6.46 left and 6.46 up.
            badge.anchoredPosition = new Vector2(corner.x * 2 - 1, corner.y * 2 - 1) * (-0.17f * badge.sizeDelta.y);
        }

        void Choose(int which)
        {
            // Ignored while not Clickable, and for a card with no member behind it.
            if (!_clickable || party == null || which >= party.members.Length) return;
            party.Select(party.members[which], true);
            // Otherwise the clicked button would keep the UI focus and take a later submit press
            // as another click.
            if (UnityEngine.EventSystems.EventSystem.current != null)
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
        }

        /// <summary>
        /// What the cards say: the portraits, who is chosen, and the keys.
        /// </summary>
        void Tell()
        {
            if (party == null) return;
            bool pad = Controls.Pad;
            // Only as far as both lists go; spare cards or members are left as they are.
            for (int i = 0; i < places.Length && i < party.members.Length; i++)
            {
                var p = places[i];
                var m = party.members[i];
                bool picked = m == party.Selected;
                // With no member the old picture stays.
                if (p.face != null && m != null) p.face.sprite = m.portrait;
                if (p.frame != null) p.frame.color = picked ? chosen : plain;
                if (p.pointer != null) p.pointer.gameObject.SetActive(picked);
                if (p.holding != null) p.holding.SetActive(m != null && m.Job != null);
                // Its own key, on the corner of its card.
                string key = pad ? "" : Bindings.Label(p.action, p.usual);
                if (p.keyLabel != null) p.keyLabel.text = key;
                if (p.key != null)
                {
                    p.key.SetActive(key.Length > 0);
                    // A longer name than one letter (Space, Tab, Ctrl-Space, Backspace) makes the badge
                    // longer, so that it does not run off the picture.
                    float wide = key.Length > 1 && p.keyLabel != null
                        ? p.keyLabel.GetPreferredValues(key).x + badge * 0.5f : 0f;
                    ((RectTransform)p.key.transform).sizeDelta = new Vector2(Mathf.Max(badge, wide), badge);
                }
            }
            // With a game controller, its shoulder buttons go round the party instead of the keys.
            string before = pad ? Bindings.Label("PrevFriend", "<Gamepad>/leftShoulder") : "";
            string after = pad ? Bindings.Label("NextFriend", "<Gamepad>/rightShoulder") : "";
            if (padBefore != null) padBefore.SetActive(before.Length > 0);
            if (padAfter != null) padAfter.SetActive(after.Length > 0);
            if (padBeforeLabel != null) padBeforeLabel.text = before;
            if (padAfterLabel != null) padAfterLabel.text = after;
        }

        /// <summary>
        /// A signal of someone to come: its card takes the player's eye for a moment.
        /// </summary>
        public void Flash(PartyMember member)
        {
            int i = party != null ? Array.IndexOf(party.members, member) : -1;
            if (i >= 0 && i < places.Length) places[i].flash = 1;
        }

        /// <summary>
        /// Makes the card of one pulse for some seconds, while it is not the one the player is.
        /// </summary>
        public void Beckon(PartyMember member, float seconds)
        {
            int i = party != null ? Array.IndexOf(party.members, member) : -1;
            if (i >= 0 && i < places.Length) places[i].beckonUntil = Time.unscaledTime + seconds;
        }

        void LateUpdate()
        {
            // Without a group nothing animates, the cards included.
            if (party == null || group == null) return;
            float dt = Time.unscaledDeltaTime;
            // Shown while it is wanted and there is more than one in the party.
            bool wanted = Shown && party.Count > 1;
            // Unscaled time, so it still moves while the game is paused. A full fade takes 0.2
            // seconds.
            _alpha = Mathf.MoveTowards(_alpha, wanted ? 1f : 0f, dt * 5f);
            group.alpha = _alpha;
            int last = -1;
            for (int i = 0; i < places.Length && i < party.members.Length; i++)
            {
                var p = places[i];
                bool joined = party.Joined(party.members[i]);
                // Coming in and going away take about a third of a second, each.
                p.shown = Mathf.MoveTowards(p.shown, joined ? 1f : 0f, dt / 0.35f);
                // Turned off only once its shrink has reached exactly 0.
                if (p.card.gameObject.activeSelf != p.shown > 0) p.card.gameObject.SetActive(p.shown > 0);
                // The last card on screen, which the pad buttons follow.
                if (p.shown > 0) last = i;
                // The chosen card comes to its scale gradually, and springs when it arrives.
                p.size = Mathf.MoveTowards(p.size, party.members[i] == party.Selected ? chosenSize : otherSize, dt * 1.6f);
                // Overshoot only while coming in; going away shrinks straight.
                float scale = (joined ? Ease.OutBack(p.shown, 1.6f) : p.shown) * p.size;
                // A signal of one to come takes the player's eye (Flash): a puff of scale, a gold frame.
                p.flash = Mathf.MoveTowards(p.flash, 0f, dt / 1.4f);
                // flash runs from 1 to 0 in 1.4 seconds. Its first quarter (0.35 s) is one half
                // sine, a puff up to 16% and back. After that the flash > 0 check makes it exactly
                // 0.
                float bulge = Mathf.Sin(Mathf.Clamp01((1 - p.flash) / 0.25f) * Mathf.PI) * (p.flash > 0 ? 0.16f : 0f);
                // One that is beckoned (Beckon): a soft pulse, until its time is up.
                float want = Time.unscaledTime < p.beckonUntil && party.members[i] != party.Selected ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f) : 0f;
                // Up to 10% larger at the height of a beckon.
                scale *= 1f + bulge + want * 0.1f;
                p.card.localScale = new Vector3(scale, scale, 1);
                if (p.frame != null)
                {
                    var colour = party.members[i] == party.Selected ? chosen : plain;
                    // Up to 70% towards white with the beckon, then towards gold as far as the
                    // flash is left. This runs every frame, so Tell's frame colour lasts only
                    // until here.
                    p.frame.color = Color.Lerp(Color.Lerp(colour, Color.white, want * 0.7f), FlashGold, p.flash);
                }
                // The pointer bobs a few pixels.
                if (p.pointer != null && p.pointer.gameObject.activeSelf)
                    p.pointer.anchoredPosition = p.pointerAt + p.pointerOut * (Mathf.Sin(Time.unscaledTime * 4.2f) * 3f);
            }
            // After the last card the two buttons wait to be pushed to go round the party (either way):
            // a little past that card's end, a little apart.
            if (last >= 0 && padBefore != null && padAfter != null)
            {
                var lastCard = places[last].card;
                var at = lastCard.anchoredPosition;
                var half = lastCard.sizeDelta * 0.5f;
                bool column = layout == Layout.Column;
                // In a column, 30 below the last card's foot; in a row, 44 past its right edge.
                // The sizes are unscaled, so the cards' pulse does not move them.
                var middle = column ? at + new Vector2(0, -half.y - 30f) : at + new Vector2(half.x + 44f, 0);
                // Side by side, 64 apart, in a column; one over the other, 38 apart, in a row.
                var spread = column ? new Vector2(32f, 0) : new Vector2(0, -19f);
                ((RectTransform)padBefore.transform).anchoredPosition = middle - spread;
                ((RectTransform)padAfter.transform).anchoredPosition = middle + spread;
            }
        }
    }
}
