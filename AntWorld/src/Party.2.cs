using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AntWorld
{
    /// <summary>
    /// Who travels with one: the ant is born of the game, the rest are bodies met on the way, and scripted
    /// ones in the story's own order.
    /// </summary>
    public class PartyMember : MonoBehaviour
    {
        /// <summary>
        /// What saved games call it: "ant", "roll" or "snip". Do not change it once games have been saved.
        /// </summary>
        [Tooltip("What saved games call it: \"ant\", \"roll\" or \"snip\". Do not change it once games have been saved.")]
        public string id = "ant";

        /// <summary>
        /// Until it joins it lives in this chapter's room, and is there to be seen only while the game is there.
        /// </summary>
        [Tooltip("Until it joins it lives in this chapter's room, and is there to be seen only while the game is there.")]
        public int homeChapter;

        /// <summary>
        /// The story's mark that says it travels with the ant. Empty for the ant itself.
        /// </summary>
        [Tooltip("The story's mark that says it travels with the ant. Empty for the ant itself.")]
        public string joinedMark = "";

        public AntController controller;

        /// <summary>
        /// Its dealings with the room: what the mouse button goes to while the player is it.
        /// </summary>
        [Tooltip("Its dealings with the room: what the mouse button goes to while the player is it.")]
        public Interactor hands;

        /// <summary>
        /// How far behind it the camera stays, before the player's own zoom.
        /// </summary>
        [Tooltip("How far behind it the camera stays, before the player's own zoom.")]
        public float cameraRadius = 5f;

        /// <summary>
        /// The place on it the camera looks at. It turns with it.
        /// </summary>
        [Tooltip("The place on it the camera looks at. It turns with it.")]
        public Transform cameraTarget;

        /// <summary>
        /// Its picture, for the row of those who travel together.
        /// </summary>
        [Tooltip("Its picture, for the row of those who travel together.")]
        public Sprite portrait;

        /// <summary>
        /// The ant's legs. (A creature's legs are walked by its own script.)
        /// </summary>
        [Tooltip("The ant's legs. (A creature's legs are walked by its own script.)")]
        public AntLegs legs;

        /// <summary>
        /// How much room those who travel together keep between one another.
        /// </summary>
        public const float Legroom = 0.4f;

        /// <summary>
        /// How far its body reaches ahead of its own place and behind it. Whoever follows keeps clear of that.
        /// </summary>
        [Tooltip("How far its body reaches ahead of its own place and behind it. Whoever follows keeps clear of that.")]
        public float ahead = 1.6f, behind = 1.6f;

        /// <summary>
        /// Half its width, legs and all. Whoever walks beside it keeps clear of that.
        /// </summary>
        [Tooltip("Half its width, legs and all. Whoever walks beside it keeps clear of that.")]
        public float halfWidth = 0.8f;

        /// <summary>
        /// What is in the way of it while it lives in its room. Those who travel together are in nobody's way:
        /// these are off then, and the party keeps them out of each other by their shapes (see Body).
        /// </summary>
        [Tooltip("What is in the way of it while it lives in its room. Those who travel together are in nobody's way: these are off then, and the party keeps them out of each other by their shapes (see Body).")]
        public Collider[] solid = new Collider[0];

        internal string noRoom = "";

        /// <summary>
        /// One piece of a body: a capsule from one point to another, this radius round it.
        /// </summary>
        public struct BodyPart
        {
            /// <summary>
            /// A ball of this radius round here.
            /// </summary>
            public static BodyPart Ball(Vector3 centre, float radius)
            {
                // A segment of no length, which Nearest treats as a point.
                return new BodyPart { from = centre, to = centre, radius = radius };
            }

            public Vector3 from, to;
            public float radius;

            /// <summary>
            /// How far this is into the other one, when the two should keep at least
            /// <paramref name="apart"/> between their surfaces: the way away from it.
            /// </summary>
            public float Into(BodyPart other, float apart, out Vector3 away)
            {
                // clear is the gap between the two axes at their nearest points. away points from
                // the other's axis towards this one's, and is zero when the axes are under 0.001
                // apart, since no way away can be told then.
                float clear = Nearest(from, to, other.from, other.to, out Vector3 from2, out Vector3 to2);
                away = clear > 0.001f ? (from2 - to2) / clear : Vector3.zero;
                // Above zero means too close by that much: radii 0.5 and 0.3, apart 0.4 (Legroom)
                // and axes 1.0 apart give 0.2 to move.
                return radius + other.radius + apart - clear;
            }

            /// <summary>
            /// The nearest points of two segments, each kept within its own ends (s and t in 0..1).
            /// A segment shorter than about 1e-4 counts as a point. Returns the distance between
            /// the two points.
            /// </summary>
            private static float Nearest(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
            {
                Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
                float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
                float s = 0, t = 0;
                // Both are points: s and t stay 0, so the answer is p1 to p2.
                if (a > 1e-8f || e > 1e-8f)
                {
                    // The first is a point: t is where p1 falls along the second, held to its
                    // ends.
                    if (a <= 1e-8f) t = Mathf.Clamp01(f / e);
                    else
                    {
                        float c = Vector3.Dot(d1, r);
                        // The second is a point. For example p1 (0,0,0), q1 (2,0,0) and point
                        // (1,1,0) give s = 0.5, nearest (1,0,0), distance 1.
                        if (e <= 1e-8f) s = Mathf.Clamp01(-c / a);
                        else
                        {
                            float b = Vector3.Dot(d1, d2);
                            float den = a * e - b * b;
                            // Parallel segments (den near 0) have many nearest pairs; s = 0 picks
                            // the one at the first's start.
                            s = den > 1e-8f ? Mathf.Clamp01((b * f - c * e) / den) : 0;
                            t = (b * s + f) / e;
                            // t fell beyond an end of the second: it is held at that end, and s is
                            // found again for it.
                            if (t < 0) { t = 0; s = Mathf.Clamp01(-c / a); }
                            else if (t > 1) { t = 1; s = Mathf.Clamp01((b - c) / a); }
                        }
                    }
                }
                c1 = p1 + d1 * s;
                c2 = p2 + d2 * t;
                return (c1 - c2).magnitude;
            }
        }

        /// <summary>
        /// What the game's own rules get to know of the body of this one somewhere in the room. An empty list
        /// copies the body the rest of the world sees it through (a former of those who travel together
        /// with no body in the room of their own): a capsule per solid collider, a ball for a sphere.
        /// </summary>
        public int Body(Vector3 position, Quaternion rotation, BodyPart[] into)
        {
            // Returns how many parts were written. Parts past the end of into are dropped, and
            // null colliders and any that are neither capsule nor sphere give none.
            int n = 0;
            Vector3 s = transform.lossyScale;
            foreach (var c in solid)
            {
                if (c == null || n >= into.Length) continue;
                if (c is CapsuleCollider cap)
                {
                    // Unity's capsule direction: 0 is x, 1 is y, 2 is z.
                    int d = Mathf.Clamp(cap.direction, 0, 2);
                    Vector3 along = d == 1 ? Vector3.up : d == 0 ? Vector3.right : Vector3.forward;
                    // The radius grows with the larger of the two scales across the axis, so a
                    // capsule scaled unevenly across is taken as round at its widest.
                    float across = Mathf.Max(Mathf.Abs(s[(d + 1) % 3]), Mathf.Abs(s[(d + 2) % 3]));
                    float radius = cap.radius * across;
                    // From the middle to each end's centre. Height 2, radius 0.5 and scale 1 give
                    // 0.5, a segment 1 long. It is never below 0, so a capsule no longer than it
                    // is wide becomes a ball.
                    float half = Mathf.Max(0, cap.height * Mathf.Abs(s[d]) * 0.5f - radius);
                    // Placed with the position and rotation given, not the transform's, so the
                    // body can be asked for where it is about to be. Only lossyScale comes from
                    // the transform.
                    Vector3 centre = position + rotation * Vector3.Scale(s, cap.center);
                    Vector3 d2 = rotation * along * half;
                    into[n++] = new BodyPart { from = centre - d2, to = centre + d2, radius = radius };
                }
                else if (c is SphereCollider sp)
                {
                    // A sphere takes the largest scale on any axis.
                    float radius = sp.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                    into[n++] = BodyPart.Ball(position + rotation * Vector3.Scale(s, sp.center), radius);
                }
            }
            if (n == 0 && controller != null)
            {
                // A former of those who travel together has no body in the room: the one the world sees
                // it through stands for it (the capsule it moves and meets things through, its feet to
                // its head), so that what comes near keeps clear of them, and of each other.
                Vector3 up = rotation * Vector3.up;
                n = controller.Balls(position + up * controller.rideHeight, rotation * Vector3.forward, up, into, 0);
            }
            return n;
        }

        /// <summary>
        /// Who it travels with, while it is with them (<see cref="Joined"/>).
        /// </summary>
        public Party Party { get; internal set; }

        /// <summary>
        /// Someone else is going about it, in a scene (see <see cref="BeginScene"/>): it takes no
        /// step of its own.
        /// </summary>
        public bool Scripted { get; internal set; }

        /// <summary>
        /// What it is doing about the room: carrying something, getting at something sealed, getting
        /// through something.
        /// </summary>
        public IPartyJob Job { get; internal set; }

        public bool Joined => Party != null && Party.Joined(this);

        public bool Selected => Party != null && Party.Selected == this;

        /// <summary>
        /// The one the ant itself is.
        /// </summary>
        public bool IsAnt => joinedMark.Length == 0;

        // How it travels, kept about by whoever carries it.
        public Vector3 Velocity { get; internal set; }
        public float Crouch { get; internal set; }
        public bool Airborne { get; internal set; }

        /// <summary>
        /// Someone else moves it, in a scene: its own walking stops.
        /// </summary>
        public void BeginScene()
        {
            // A second BeginScene does nothing: scenes are not counted, and one EndScene ends it.
            if (Scripted) return;
            Scripted = true;
            if (controller != null && controller.enabled) controller.enabled = false;
        }

        /// <summary>
        /// The scene is over: its own again, and the party's.
        /// </summary>
        public void EndScene()
        {
            if (!Scripted) return;
            Scripted = false;
            // EndScene does not turn the controller back on itself; it hands the member to
            // Party.Released. Without a Party only the flag is cleared, and the controller turned
            // off in BeginScene stays off.
            if (Party != null) Party.Released(this);
        }

        // How far along its way it is, and whether it turned back.
        internal float arc;
        internal bool turnedBack;

        // While those who travel together follow one another: whether this one walks to one side, until
        // it is free to come back.
        internal bool aside;
        internal Vector3 asideFrom;           // where it was coming to, when it went aside
        internal Quaternion asideFacing;         // which way it was going, when then
        internal float asideArc;               // where along its way then, for when that is gone
        internal float side;                    // which side it takes (every one its own): +1 is the ant's right
        internal float noRoomUntil;            // it stopped going ahead behind this one, for a while
        internal float dodgeUntil;             // ... and away: it minds its own side, where it was
        internal float pressedBy;              // it is that one's way to come: it keeps out of the ant's way
        internal float lookAcrossAt;           // ... and so looks across, at where the ant is going
        internal Vector3 stoodAt;              // the place it was standing at, while the ant came
        internal bool stoodKnown;
    }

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
            var out_ = column ? Vector2.right : new Vector2(0, d);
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
                    pt.anchorMax = pt.anchorMin = new Vector2(0.5f, 0.5f) + out_ * 0.5f;
                    pt.pivot = new Vector2(0.5f, 0.5f);
                    // The pointer's art points down; this turns it to point back at the card.
                    pt.localRotation = Quaternion.FromToRotation(Vector3.down, -out_);
                    p.pointerOut = out_;
                    // Half its own height out, plus 10 pixels: a pointer 20 tall stands 20 from
                    // the edge. LateUpdate bobs it about this place.
                    p.pointerAt = out_ * (pt.sizeDelta.y * 0.5f + 10f);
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
