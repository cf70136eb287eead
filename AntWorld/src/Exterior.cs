using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AntWorld
{
    /// Chapter two's way out of doors.  Each of the three reaches checkpoints along the way,
    /// and a body that falls is set back on its own.  Crossings that change underfoot are
    /// attempted on a jump and committed when it lands where it was meant to, undone when it
    /// does not.  Once all three are through the window at the far end, the chapter ends.
    [DefaultExecutionOrder(-6)]
    public class Exterior : MonoBehaviour
    {
        /// <summary>
        /// One stop on the way. Its index is what the story keeps for each body, and order, not
        /// index, decides which is further along.
        /// </summary>
        [System.Serializable] public class Checkpoint
        {
            public string name = "";
            /// Standing in this box, on something, is being here (world).
            [Tooltip("Standing in this box, on something, is being here (world).")]
            public Bounds zone;
            /// A second box that is this place as well (size 0: none).
            [Tooltip("A second box that is this place as well (size 0: none).")]
            public Bounds also;
            /// Further along the way is more.  A checkpoint further back than one's own does not take its place.
            [Tooltip("Further along the way is more. A checkpoint further back than one's own does not take its place.")]
            public int order;
            /// Where each of the three is set back to: the ant, Roll, Snip.  A perch has room for one, the same place three times.
            [Tooltip("Where each of the three is set back to: the ant, Roll, Snip. A perch has room for one, the same place three times.")]
            public Vector3[] places = new Vector3[3];
            /// <summary>
            /// Turns paired with places by slot. A missing turn is the identity.
            /// </summary>
            public Quaternion[] turns = { Quaternion.identity, Quaternion.identity, Quaternion.identity };
            /// The mark at the place, which pulses when somebody arrives, and its three small dots: the ant's, Roll's, Snip's.
            [Tooltip("The mark at the place, which pulses when somebody arrives, and its three small dots: the ant's, Roll's, Snip's.")]
            public Transform marker;
            /// <summary>
            /// Dot d belongs to party.members[d]. Dots past the number of members are never
            /// touched.
            /// </summary>
            public Renderer[] dots = new Renderer[0];
            /// Whoever has this checkpoint as its own has fallen once it is below this height
            /// (world): a little under the lowest of the way from here to the next.  NaN: the
            /// chapter's own, Exterior.fallenBelow.
            [Tooltip("Whoever has this checkpoint as its own has fallen once it is below this height (world): a little under the lowest of the way from here to the next. NaN: the chapter's own, Exterior.fallenBelow.")]
            public float fallBelow = float.NaN;
        }

        /// One work on the way, and what each of them thinks of it when near enough.
        [System.Serializable] public class Work
        {
            public ExteriorPoint point;
            /// <summary>
            /// Part of the story mark "ext.tutor.&lt;id&gt;.&lt;body&gt;", so two works with the
            /// same id share one mark and are thought of once between them.
            /// </summary>
            public string id = "";
            /// How near its place (world units), on one's feet, to think of it.
            [Tooltip("How near its place (world units), on one's feet, to think of it.")]
            public float within = 7f;
            /// Only once this mark of the story is at least so much (empty: always): the tips' tie, once the hood is off them.
            [Tooltip("Only once this mark of the story is at least so much (empty: always): the tips' tie, once the hood is off them.")]
            public string needs = "";
            /// <summary>
            /// Compared with the story value named by needs, as at least this much.
            /// </summary>
            public int needsAtLeast = 1;
            /// <summary>
            /// Shown to the body whose id is the point's Doer, and forOthers to everyone else.
            /// </summary>
            public Bubble forDoer = new Bubble();
            public Bubble forOthers = new Bubble();
        }

        public GameFlow flow;
        public Story story;
        public Party party;
        public BubbleScreen bubbles;
        public Hud hud;
        public PartyStrip strip;
        public ExteriorCamera view;
        public Vine vine;

        [Header("The way")]
        public Checkpoint[] checkpoints = new Checkpoint[0];
        /// The checkpoint inside the window at the far end: once all three have reached it, the
        /// chapter is over.
        [Tooltip("The checkpoint inside the window at the far end: once all three have reached it, the chapter is over.")]
        public int inside = -1;
        /// The checkpoints round the second corner, from where the way to the far window lies
        /// ahead: whoever first reaches one thinks of the window.
        [Tooltip("The checkpoints round the second corner, from where the way to the far window lies ahead: whoever first reaches one thinks of the window.")]
        public int windowSeenFrom = -1;
        /// <summary>
        /// A second checkpoint with the same rule as windowSeenFrom. The window is thought of once
        /// in all, from whichever is reached first.
        /// </summary>
        [Tooltip("The checkpoints round the second corner, from where the way to the far window lies ahead: whoever first reaches one thinks of the window.")]
        public int windowSeenFromToo = -1;
        /// <summary>
        /// Null entries are skipped. On a take-off, the first crossing in this order that has a
        /// change for the ground left is the one tried.
        /// </summary>
        public Crossing[] crossings = new Crossing[0];
        /// Below this height (world) whoever is out here has fallen: set back on its checkpoint.
        /// A checkpoint may have its own (Checkpoint.fallBelow): the way goes up and down.
        [Tooltip("Below this height (world) whoever is out here has fallen: set back on its checkpoint. A checkpoint may have its own (Checkpoint.fallBelow): the way goes up and down.")]
        public float fallenBelow;

        /// The checkpoint from where the whip is jumped onto (the meter box).
        [Tooltip("The checkpoint from where the whip is jumped onto (the meter box).")]
        public int vinePerch = -1;
        /// Coming down from more than this above where it lands (world units) is a fall, wherever it lands.
        [Tooltip("Coming down from more than this above where it lands (world units) is a fall, wherever it lands.")]
        public float maxDrop = 12f;

        /// <summary>
        /// Points in the world looked at: the garden by the ant and Roll in the intro, along the
        /// wall by Snip and Roll, and into the room at the finale.
        /// </summary>
        public Vector3 garden;
        public Vector3 alongTheWall;
        public Vector3 intoTheRoom;
        /// The view the chapter ends with: from where, at what (world).
        [Tooltip("The view the chapter ends with: from where, at what (world).")]
        public Vector3 finaleFrom;
        /// <summary>
        /// The same point as finaleFrom means the camera is not held for the finale.
        /// </summary>
        [Tooltip("The view the chapter ends with: from where, at what (world).")]
        public Vector3 finaleAt;
        /// <summary>
        /// With none, the ending finishes as soon as the party's scene is over.
        /// </summary>
        public ChapterCard card;

        [Tooltip("Roll's and Snip's work on the way, and what they think of it.")]
        public Work[] works = new Work[0];
        [Header("What they think, and the colours of the dots")]
        public Bubble home = new Bubble();
        [Header("What they think, and the colours of the dots")]
        public Bubble footholds = new Bubble();
        [Header("What they think, and the colours of the dots")]
        public Bubble window = new Bubble();
        [Header("What they think, and the colours of the dots")]
        public Bubble swing = new Bubble();
        /// Roll's, on the meter box with the whip free: himself on the whip, and let down onto the bin by it.
        [Tooltip("Roll's, on the meter box with the whip free: himself on the whip, and let down onto the bin by it.")]
        public Bubble sag = new Bubble();
        /// <summary>
        /// In party order: the ant, Roll, Snip. Also the tint of the saved sign.
        /// </summary>
        public Color[] dotColours = new Color[] { new Color(1f, 0.55f, 0.18f), new Color(0.55f, 0.66f, 0.82f), new Color(0.74f, 0.46f, 0.3f) };
        public Color dotUnlit = new Color(0.42f, 0.38f, 0.34f);

        [Header("A change seen to happen")]
        /// The small window that shows a change the camera does not.
        [Tooltip("The small window that shows a change the camera does not.")]
        public ChangeWindow changeWindow;
        /// How long the window stays after the change is over (seconds).
        [Tooltip("How long the window stays after the change is over (seconds).")]
        public float changeLinger = 1.2f;
        /// What a change sounds like is played here.
        [Tooltip("What a change sounds like is played here.")]
        public AudioSource changeSound;

        [Header("Saved at a checkpoint")]
        /// The card in the top right corner that says the game has just been saved.
        [Tooltip("The card in the top right corner that says the game has just been saved.")]
        public SavedSign savedSign;

        [Header("Words")]
        public string waitTip = "Roll and Snip wait where you leave them: {0}";
        /// <summary>
        /// Filled from SwingWords: {0} use, {1} forward, {2} back, {3} jump.
        /// </summary>
        public string swingTip = "{3} onto the vine   {1} {2} swing   {3} let go";
        /// <summary>
        /// Filled from SwingWords: {0} forward, {1} back, {2} jump.
        /// </summary>
        public string swingingTip = "{0} {1} swing   {2} let go";

        public bool Active
        {
            get
            {
                return story != null
                    && story.Chapter == 2
                    && story["landed"] != 0                   // before that, the outside is the view through the window
                    && story["ext.done"] == 0;
            }
        }

        /// Chapter three, in the kitchen.
        private bool InKitchen { get { return story != null && story.Chapter == 3; } }

        /// A fallen body is being set back on its checkpoint.
        public bool Recovering { get { return _recovering > 0; } }
        /// The way out of doors in the scene.
        public static Exterior Now { get; private set; }

        private Attempt _attempt;
        /// <summary>
        /// A count of running recoveries, not a flag. Update does nothing while it is above zero.
        /// </summary>
        private int _recovering;
        /// <summary>
        /// Last frame's airborne state. Take-off and landing are its changes, so it is cleared
        /// whenever the watched body, an attempt or a placement changes.
        /// </summary>
        private bool _wasAir;
        private bool _wasActive;
        private PartyMember _watched;
        /// <summary>
        /// Kept through the jump, so TookOff knows what was left. StandingOn is preferred over
        /// Ground.
        /// </summary>
        private Collider _ground;
        private float _airFrom;
        /// The crossing under who is out here, and for how long (local to the one being watched).
        private Crossing _leaving;
        private Collider _leavingFrom;
        private float _onFor;
        private float _offFor;
        /// When a checkpoint was last reached: the thoughts wait a moment after it.
        private float _arrivedAt;
        /// <summary>
        /// The only controller whose JumpStarted is listened to. Hook keeps it to one subscription.
        /// </summary>
        private AntController _hooked;
        private Coroutine _intro;
        private MaterialPropertyBlock _block;
        /// <summary>
        /// Per party slot: 1 on arrival, fading to 0 over 1.2 s.
        /// </summary>
        private readonly float[] _dotGlow = new float[3];
        /// The most recent moment any jump was started (the event below), so TookOff can tell
        /// a step off the footing from a jump.
        private float _jumpedAt = -10f;

        /// <summary>
        /// With execution order -6, Now is set before the Awake of scripts at the default order.
        /// </summary>
        private void Awake() { Now = this; }
        /// <summary>
        /// Cleared only if it is still this one, so a newer instance is left in place.
        /// </summary>
        private void OnDestroy() { if (Now == this) Now = null; }

        private void Start()
        {
            if (party != null)
            {
                // One view, and which body it sees: switching between two bodies the one
                // camera does not stand for both of is blinked across.
                party.blinkBetween = delegate (PartyMember a, PartyMember b)
                {
                    return Active && !SameView(a, b);
                };
            }
        }

        private int Index(PartyMember member)
        {
            return party == null ? -1 : System.Array.IndexOf(party.members, member);
        }

        private string Id(PartyMember member)
        {
            return member == null ? "ant" : member.id;
        }

        /// Where a body is up to, and where it sits there.
        public int CheckpointOf(PartyMember member)
        {
            // Kept in range: a stored 9 with five checkpoints gives 4, and a negative value gives
            // 0.
            return story == null ? 0 : Mathf.Clamp(story["ext.cp." + Id(member)], 0, Mathf.Max(0, checkpoints.Length - 1));
        }
        public void PlaceOf(PartyMember member, out Vector3 position, out Quaternion rotation)
        {
            Checkpoint cp = checkpoints[CheckpointOf(member)];
            // A body not in the party takes slot 0. A list shorter than three gives its last
            // place.
            int slot = Mathf.Clamp(Index(member), 0, cp.places.Length - 1);
            position = cp.places[slot];
            rotation = cp.turns.Length > slot ? cp.turns[slot] : Quaternion.identity;
        }

        /// The height below which this body has fallen, where it is up to.
        public float FallLine(PartyMember member)
        {
            // With no checkpoints, the chapter's own line.
            if (checkpoints == null || checkpoints.Length == 0) return fallenBelow;
            float line = checkpoints[CheckpointOf(member)].fallBelow;
            return float.IsNaN(line) ? fallenBelow : line;
        }

        /// Whichever checkpoint this spot belongs to, the first that holds it.  -1: nowhere.
        private int ZoneAt(Vector3 at)
        {
            // The first zone that holds the spot wins, so where zones overlap the lower index is
            // the one reached.
            for (int i = 0; i < checkpoints.Length; i++)
            {
                if (!checkpoints[i].zone.Contains(at)
                    && !(checkpoints[i].also.size.sqrMagnitude > 0f && checkpoints[i].also.Contains(at))) continue;
                return i;
            }
            return -1;
        }

        /// Whether two bodies are where the one shared camera stands for both, so that there is
        /// nothing to blink between.
        public bool SameView(PartyMember a, PartyMember b)
        {
            // With either body or the view missing, both count as one view, so nothing is blinked.
            if (a == null || b == null || view == null) return true;
            return view.SameStretch(a.transform.position, b.transform.position);
        }

        private void Update()
        {
            // In the kitchen of chapter three the waiting belongs to the points there, not to this.
            bool active = Active && flow != null && (flow.departure == null || !flow.departure.Playing);  // not while the departure is playing
            if (party != null && !InKitchen) party.Waiting = active;
            if (active != _wasActive)
            {
                _wasActive = active;
                // On going inactive the attempt is forgotten, neither committed nor undone here.
                // Unhooking the controller stops jump times being taken while nobody is watched.
                if (!active) { _attempt = null; Hook(null); }
            }

            // Run even while inactive, so dots fade and finished thoughts come down.
            LightDots();
            ForgetDoneWork();
            if (!active || flow == null || !flow.IsPlaying || party == null || party.Selected == null || _recovering > 0) return;
            if (story["ext.intro"] == 0 && _intro == null) _intro = StartCoroutine(Intro());

            PartyMember body = party.Selected;
            if (body != _watched)
            {
                // The old body is left where it was put, out of the way of the new one.
                if (_watched != null && _watched != body) MakeRoom(_watched);
                _watched = body;
                // Cleared so the last body's air or footing is not taken as the new body's
                // landing.
                _wasAir = false;
                _ground = null;
                _leaving = null;
                Hook(body.controller);
            }
            AntController c = body.controller;
            bool rides = c != null && c.enabled;

            // Fallen: back to the checkpoint, which is the whole of keeping them there.
            if (body.transform.position.y < FallLine(body))
            {
                // Recover raises _recovering before it first yields, so from the next frame Update
                // stops at the guard above and no second recovery starts.
                StartCoroutine(Recover(body));
                return;
            }
            // A controller that is switched off is steered elsewhere: nothing is tracked for it.
            if (!rides) { _wasAir = false; _ground = null; _leaving = null; return; }

            bool air = c.IsAirborne;
            if (!air) _ground = c.StandingOn != null ? c.StandingOn : c.Ground;
            Leaving(body, air ? null : _ground);
            if (air && !_wasAir) TookOff(body);
            // Down to where it was landing: that is the whole of it.
            if (!air && _wasAir && Landed(body)) return;
            _wasAir = air;
            // No checkpoint is reached while airborne or while an attempt is waiting for its
            // landing.
            if (air || _attempt != null) return;

            // Here only counts when standing: brushed off somewhere on the way is not here.
            int at = ZoneAt(body.transform.position);
            // Only a checkpoint of higher order replaces the one held, so walking back into an
            // earlier zone never moves a body back.
            if (at >= 0 && checkpoints[at].order > checkpoints[CheckpointOf(body)].order) Arrive(body, at);

            Thoughts(body);
        }

        /// The body just left waits at its place on its checkpoint, if it is standing on that
        /// checkpoint and the place is at the same height.  Only where it is; nothing it was
        /// doing for itself.
        private void MakeRoom(PartyMember member)
        {
            if (member.controller == null || member.controller.IsAirborne || member.Scripted || Attempting(member)) return;
            int place = CheckpointOf(member);
            if (ZoneAt(member.transform.position) != place) return;   // somewhere on the way: its own business
            Vector3 at;
            Quaternion turn;
            PlaceOf(member, out at, out turn);
            at = Clear(member, at);                                   // the place it was put back to, if somebody is not standing on it
            // Not moved if the free place is more than 0.4 above or below it, or lies outside this
            // checkpoint.
            if (Mathf.Abs(at.y - member.transform.position.y) > 0.4f || ZoneAt(at) != place) return;
            party.WaitAt(member, at, turn);
        }

        private void Hook(AntController body)
        {
            if (_hooked == body) return;
            if (_hooked != null) _hooked.JumpStarted -= OnJumpStarted;
            _hooked = body;
            if (_hooked != null) _hooked.JumpStarted += OnJumpStarted;
        }

        private void OnJumpStarted() { _jumpedAt = Time.time; }

        /// Leaving the footing: an attempt is made on whatever this is off, if it is one the
        /// story has a change for - committed where it is, undone when it does not happen.
        private void TookOff(PartyMember member)
        {
            // Taken on every take-off, attempt or not, since Landed measures every drop from it.
            _airFrom = member.transform.position.y;
            // A take-off counts as an attempt only within half a second of the last JumpStarted.
            // Jumped at 10.0 and airborne at 10.3 is an attempt; walking off the edge at 12.0 is
            // not.
            if (_attempt != null || _ground == null || Time.time - _jumpedAt > 0.5f) return;
            foreach (Crossing crossing in crossings)
            {
                if (crossing == null) continue;
                Crossing.Change change = crossing.TakeoffChange(_ground, member.id);
                if (change == null) continue;
                // A crossing carrying another body does not change, and no attempt begins.
                if (crossing.Loaded(member)) { Blocked(member, crossing); return; }   // it will not change with somebody else's weight on it
                crossing.Begin(change, false, member);
                Begin(member, change.landing, crossing.Commit, crossing.Restore);
                // After a committed landing the body glances back at the change.
                _attempt.lookBack = true;
                _attempt.changed = change.watchArea.center;
                return;
            }
        }

        /// Being off the footing: a crossing's own step, once it has been off for a beat (stepping
        /// across is not leaving it).
        private void Leaving(PartyMember member, Collider footing)
        {
            float dt = Time.deltaTime;
            Crossing owner = null;
            if (footing != null)
            {
                foreach (Crossing crossing in crossings)
                {
                    if (crossing != null && crossing.Owns(footing) && crossing.LeaveChange(footing, member.id) != null) { owner = crossing; break; }
                }
            }
            if (owner != null)
            {
                // Moving to a different crossing starts the time on it from zero. Staying on the
                // same one keeps adding to it.
                if (_leaving != owner) _onFor = 0f;
                _leaving = owner;
                _leavingFrom = footing;
                _onFor += dt;
                _offFor = 0f;
                return;
            }
            if (_leaving == null) return;
            _offFor += dt;
            if (_offFor < 0.25f) return;

            Crossing left = _leaving;
            _leaving = null;
            // Glancing past, a hop across - not leaving over it; nor while somebody else is on it.
            if (_onFor < 0.3f || left.Loaded(member)) return;
            // Asked with the last footing it was on, since the body is now on something else or on
            // nothing.
            Crossing.Change change = left.LeaveChange(_leavingFrom, member.id);
            if (change != null) left.Begin(change, true, member);
        }

        /// Down to where it was landing.  True if it was a fall and was dealt with as one.
        private bool Landed(PartyMember member)
        {
            // The drop test comes before the attempt test. A drop of more than maxDrop is a fall
            // even onto the checkpoint the attempt meant: from 15 down to 2 is 13, over 12, so it
            // is set back.
            if (_airFrom - member.transform.position.y > maxDrop)
            {
                StartCoroutine(Recover(member));
                return true;
            }
            if (_attempt == null || _attempt.member != member) return false;
            int at = ZoneAt(member.transform.position);
            // Commit runs before Arrive, and _attempt is cleared before both, so the save made in
            // Arrive holds the changed crossing and Adjust no longer sees this body as
            // mid-attempt.
            if (at >= 0 && at == _attempt.landing)
            {
                Attempt attempt = _attempt;
                _attempt = null;
                if (attempt.commit != null) attempt.commit();
                Arrive(member, at, true);
                if (attempt.lookBack && member.hands != null) member.hands.Glance(attempt.changed, 1.3f);
                return false;
            }
            // Down somewhere that is not where the change meant it to land: not made.
            StartCoroutine(Recover(member));
            return true;
        }

        /// A change has happened: its sound is played, whoever is near looks at it, and where it
        /// is not plainly seen the small window shows it.
        public void Witness(Bounds area, Vector3 from, Vector3 at, float seconds, AudioClip sound, PartyMember by)
        {
            if (!Active) return;
            if (sound != null && changeSound != null) changeSound.PlayOneShot(sound);
            // Those near enough look at it, bar whoever made it and whoever is being played.
            if (party != null)
            {
                foreach (PartyMember member in party.members)
                {
                    if (member == null || member == by || member.Selected || !party.Joined(member) || member.Scripted || member.hands == null) continue;
                    // More than 40 units from the change: no look.
                    if ((member.transform.position - area.center).sqrMagnitude > 40f * 40f) continue;   // far enough off: not part of it
                    member.hands.Glance(area.center, 1.4f);
                }
            }
            // Without a move from one point to another there is nothing for the window to show.
            if (changeWindow == null || from == at) return;
            if (PlainlySeen(area)) return;
            changeWindow.Show(from, at, seconds + changeLinger);
        }

        /// Whether the change is plainly there: its centre and most of its corners in the
        /// camera's frame with nothing in the way, and not seen flat from straight above or below.
        private bool PlainlySeen(Bounds area)
        {
            Camera cam = Camera.main;
            if (cam == null) return false;
            // This inside counts framed points. It shadows the field of the same name.
            int inside = 0, asked = 0;
            Vector3 half = area.extents;
            // Corner -1 is the centre. Corners 0 to 7 use bit 0 for x, bit 1 for y and bit 2 for
            // z, each at 80% of the extents, so nine points are asked and six of them must be
            // seen.
            for (int corner = -1; corner < 8; corner++)
            {
                Vector3 point = corner < 0 ? area.center
                    : area.center + Vector3.Scale(half * 0.8f,
                        new Vector3((corner & 1) != 0 ? 1f : -1f, (corner & 2) != 0 ? 1f : -1f, (corner & 4) != 0 ? 1f : -1f));
                asked++;
                Vector3 viewport = cam.WorldToViewportPoint(point);
                bool framed = viewport.z > 0.1f && viewport.x > 0.08f && viewport.x < 0.92f && viewport.y > 0.08f && viewport.y < 0.92f;
                if (framed && Unhidden(cam.transform.position, point, area)) { inside++; continue; }
                // A hidden or unframed centre fails at once, whatever the corners show.
                if (corner < 0) return false;          // the centre has to be seen
            }
            // Its height has to show on the screen: looked at from straight above or below, it does not.
            Vector3 centre = cam.WorldToViewportPoint(area.center);
            // The test point is raised by the box's whole half-diagonal: for extents (1,1,1) that
            // is about 1.73. Less than 5% of screen height between it and the centre means the
            // view is near straight down or up.
            Vector3 top = cam.WorldToViewportPoint(area.center + Vector3.up * area.extents.magnitude);
            if (Mathf.Abs(top.y - centre.y) < 0.05f) return false;
            return inside >= 6;
        }

        /// Nothing between the viewer and this is in the way of it: a hit within the change's own
        /// area (a little grown), or on one of the party, does not count.
        private bool Unhidden(Vector3 from, Vector3 to, Bounds area)
        {
            Bounds also = area;
            // Bounds.Expand adds to the size, so each face moves out by 0.3.
            also.Expand(0.6f);                       // the change's own lifts and slides, and its rounding
            Vector3 toward = to - from;
            float distance = toward.magnitude;
            if (distance < 0.01f) return true;
            int mask = view != null ? (int)view.obstacles : ~0;
            // RaycastAll returns hits in no set order, so every hit is checked, not just the
            // nearest.
            RaycastHit[] hits = Physics.RaycastAll(from, toward / distance, distance, mask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                if (also.Contains(hit.point)) continue;
                if (hit.collider.GetComponentInParent<PartyMember>() != null) continue;
                return false;
            }
            return true;
        }

        /// An attempt begins: the body, where it has to land, what makes the change so and what
        /// undoes it.
        public void Begin(PartyMember member, int landing, System.Action commit, System.Action undo)
        {
            // Replaces any attempt already under way without undoing it. _wasAir is cleared, so
            // the landing that settles this attempt must follow a take-off seen after this call,
            // and _airFrom is taken at that take-off.
            _attempt = new Attempt { member = member, landing = landing, commit = commit, undo = undo };
            _wasAir = false;
        }

        /// Whether this body's jump is an attempt on a change.
        public bool Attempting(PartyMember member)
        {
            return _attempt != null && _attempt.member == member;
        }

        private void Blocked(PartyMember member, Crossing crossing)
        {
            // Nothing happens: the body glances at whoever is standing on the crossing.
            if (party != null)
            {
                foreach (PartyMember other in party.members)
                {
                    if (other == null || other == member || !crossing.StandsOn(other)) continue;
                    // Only the first body found on the crossing is looked at.
                    if (member.hands != null) member.hands.Glance(other.cameraTarget != null ? other.cameraTarget.position : other.transform.position, 1.2f);
                    break;
                }
            }
        }

        /// Being where a body's checkpoint is says so, and the game is saved there.
        private void Arrive(PartyMember member, int at, bool committed = false)
        {
            int index = Index(member);
            story["ext.cp." + Id(member)] = at;
            if (index >= 0 && index < _dotGlow.Length) _dotGlow[index] = 1f;
            if (strip != null) strip.Flash(member);

            Checkpoint cp = checkpoints[at];
            if (cp.marker != null) StartCoroutine(Pulse(cp.marker));

            _arrivedAt = Time.time;
            // Inside the window: once all three are, the chapter ends.
            if (at == inside)
            {
                story["ext.in." + Id(member)] = 1;
                // Checked with the three fixed ids on every arrival inside. Whoever arrives last
                // starts the finale.
                if (story["ext.in.ant"] != 0 && story["ext.in.roll"] != 0 && story["ext.in.snip"] != 0) StartCoroutine(Finale());
            }

            // Round the second corner the far window lies ahead: whoever sees it first thinks of it.
            if ((at == windowSeenFrom || at == windowSeenFromToo) && at >= 0 && story["ext.seen.window"] == 0)
            {
                story["ext.seen.window"] = 1;
                if (member.hands != null) member.hands.Think(window);
            }

            // Somewhere is reached: that is where it is put back from, and the way is kept.
            if (flow != null && flow.SaveNow() && savedSign != null) savedSign.Show(member.portrait, index >= 0 && index < dotColours.Length ? dotColours[index] : Color.white);
        }

        private IEnumerator Pulse(Transform marker)
        {
            Vector3 size = marker.localScale;
            for (float t = 0f; t < 1f; t += Time.deltaTime / 0.6f)
            {
                // Over 0.6 s. At t = 0.5 the scale is 1 + 0.35 × 1 × 0.75, about 1.26 times.
                marker.localScale = size * (1f + 0.35f * Mathf.Sin(t * Mathf.PI) * (1f - t * 0.5f));
                yield return null;
            }
            marker.localScale = size;
        }

        /// Each checkpoint's dots: one lit in its body's colour where that body is up to, glowing
        /// a moment after arriving, and the rest dark.
        private void LightDots()
        {
            if (party == null || story == null) return;
            for (int i = 0; i < _dotGlow.Length; i++) _dotGlow[i] = Mathf.MoveTowards(_dotGlow[i], 0f, Time.deltaTime / 1.2f);
            for (int i = 0; i < checkpoints.Length; i++)
            {
                Checkpoint cp = checkpoints[i];
                for (int d = 0; d < cp.dots.Length && d < party.members.Length; d++)
                {
                    Renderer dot = cp.dots[d];
                    if (dot == null) continue;
                    PartyMember body = party.members[d];
                    bool reached = body != null && party.Joined(body) && CheckpointOf(body) == i;
                    Color colour = reached ? Color.Lerp(dotColours[d], Color.white, _dotGlow[d] * 0.6f) : dotUnlit;
                    if (_block == null) _block = new MaterialPropertyBlock();
                    dot.GetPropertyBlock(_block);
                    _block.SetColor("_BaseColor", colour);
                    dot.SetPropertyBlock(_block);
                    // A reached dot is 1 to 1.6 times its size while glowing; an unlit one is 0.8.
                    float s = reached ? 1f + _dotGlow[d] * 0.6f : 0.8f;
                    dot.transform.localScale = Vector3.one * s;
                }
            }
        }

        private IEnumerator Recover(PartyMember member)
        {
            _recovering++;
            member.BeginScene();

            // The whole of it is hidden behind the curtain while it is set back.
            CanvasGroup curtain = party.curtain;
            float t = 0f;
            while (curtain != null && t < 1f)
            {
                curtain.alpha = t;
                yield return null;
                // Unscaled time keeps the fade running while the game is paused. The 0.05 cap
                // stops one long frame from skipping it. The fade to black takes 0.22 s.
                t += Mathf.Min(Time.unscaledDeltaTime, 0.05f) / 0.22f;
            }
            if (curtain != null) curtain.alpha = 1f;

            // The attempt is undone while the screen is black, so the crossing is never seen going
            // back.
            if (_attempt != null && _attempt.member == member)
            {
                Attempt attempt = _attempt;
                _attempt = null;
                if (attempt.undo != null) attempt.undo();
                if (attempt.lookBack && changeWindow != null) changeWindow.Hide();
            }
            if (vine != null) vine.LetGoOf(member);
            Vector3 at;
            Quaternion turn;
            PlaceOf(member, out at, out turn);
            at = Clear(member, at);                                   // nobody else is standing on where it is set back to
            party.Place(member, at, turn);
            // Both cameras are snapped, and the follow camera forgets its last state, so nothing
            // eases toward the new place.
            if (flow != null && flow.view != null) flow.view.Snap();
            // The cameras are put straight onto the checkpoint, not moved there.
            if (view != null) view.Cut();
            if (flow != null && flow.followCamera != null) flow.followCamera.PreviousStateIsValid = false;
            // One frame with the body placed before EndScene hands control back.
            yield return null;
            member.EndScene();
            _wasAir = false;
            _ground = null;

            // The curtain rolls back away: the checkpoint, seen for two-thirds of a second.
            yield return null;                                        // drawn once while it is still black
            t = 0f;
            while (curtain != null && t < 1f)
            {
                curtain.alpha = 1f - t;
                yield return null;
                t += Mathf.Min(Time.unscaledDeltaTime, 0.05f) / 0.32f;
            }
            if (curtain != null) curtain.alpha = 0f;
            _recovering--;
        }

        /// A preferred place, or else one of the checkpoint's places that is not taken, or else the place.
        private Vector3 Clear(PartyMember member, Vector3 place)
        {
            if (Free(member, place)) return place;
            Vector3[] places = checkpoints[CheckpointOf(member)].places;
            // Tried in slot order after the preferred place. If all are taken, the preferred place
            // is used anyway.
            for (int i = 0; i < places.Length; i++) if (Free(member, places[i])) return places[i];
            return place;
        }

        private bool Free(PartyMember member, Vector3 place)
        {
            foreach (PartyMember other in party.members)
            {
                if (other == null || other == member || !party.Joined(other)) continue;
                // Another joined body within 2.2 units takes the place.
                if ((other.transform.position - place).sqrMagnitude < 2.2f * 2.2f) return false;
            }
            return true;
        }

        // ---- The way of playing it -------------------------------------------

        /// A body in the middle of something - an attempt, a jump, the vine, a fall - is saved
        /// at its checkpoint's place rather than where it is.
        public void Adjust(SaveGame game)
        {
            if (!Active || party == null) return;
            foreach (PartyMember member in party.members)
            {
                if (member == null || !party.Joined(member)) continue;
                // A body counts as mid-move if it is attempting, airborne by either test, held by
                // the vine, or already below its fall line.
                if (!(Attempting(member) || member.Airborne || member.controller != null && member.controller.enabled && member.controller.IsAirborne || vine != null && vine.Holds(member) || member.transform.position.y < FallLine(member))) continue;
                Vector3 at;
                Quaternion turn;
                PlaceOf(member, out at, out turn);
                // The ant's place is the save's own position. Companions are matched by id.
                if (member.IsAnt) { game.position = at; game.rotation = turn; continue; }
                if (game.party == null || game.party.companions == null) continue;
                foreach (SaveGame.Companion companion in game.party.companions)
                {
                    if (companion == null || companion.id != member.id) continue;
                    companion.position = at;
                    companion.rotation = turn;
                }
            }
        }

        /// After a save has been loaded: nothing still running from an earlier moment of the
        /// chapter, and nobody still where the save left them.
        /// The change being watched ends with the load: the saved one is what is seen instead.
        public void Restored()
        {
            // Stopping every coroutine ends any Recover before it can lower the count, which is
            // why _recovering is set to zero by hand below.
            StopAllCoroutines();
            _intro = null;
            _recovering = 0;
            _attempt = null;
            _watched = null;
            _wasAir = false;
            _ground = null;
            _leaving = null;
            if (party != null && party.curtain != null) party.curtain.alpha = 0f;   // nothing there any more to be taken down for
            if (changeWindow != null) changeWindow.Hide();
            foreach (Crossing crossing in crossings) if (crossing != null) crossing.Settle();   // onto the state the save had
            if (vine != null) vine.Settle();
            if (view != null) view.Release();
            bool active = Active;
            // Only where this chapter is showing: in the kitchen the waiting is not this one's.
            if (party != null && !InKitchen) party.Waiting = active;
            _wasActive = active;

            // The flag is read once and cleared, so it applies only to this one load.
            bool outsideOwn = SaveGame.OutsideRestarted;
            SaveGame.OutsideRestarted = false;
            if (!active || party == null) return;
            foreach (PartyMember member in party.members)
            {
                if (member == null || !party.Joined(member)) continue;
                // A body with nothing to stand on is set back to where it is kept too, and
                // everybody is when the outside itself was restarted.
                if (!outsideOwn && Standing(member)) continue;
                Vector3 at;
                Quaternion turn;
                PlaceOf(member, out at, out turn);
                party.Place(member, Clear(member, at), turn);
            }
            if (view != null) view.Cut();
        }

        /// Something to stand on where it is, above the fall line.
        private bool Standing(PartyMember member)
        {
            Vector3 at = member.transform.position;
            if (at.y < FallLine(member)) return false;
            // 0.5 for a body without a controller.
            float ride = member.controller != null ? member.controller.rideHeight : 0.5f;
            Vector3 up = member.transform.up;
            // The ray starts rideHeight above the feet and reaches 0.6 below them, so ground up to
            // 0.6 under the feet counts.
            RaycastHit[] hits = Physics.RaycastAll(at + up * ride, -up, ride + 0.6f, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                // Creatures and party members underfoot are not ground.
                if (hit.collider.GetComponentInParent<Creature>() != null) continue;
                if (hit.collider.GetComponentInParent<PartyMember>() != null) continue;
                return true;
            }
            return false;
        }

        // ---- The teaching, and the people thinking ---------------------------

        /// On its feet, steering itself.
        private static bool Grounded(PartyMember member)
        {
            return member.controller != null && member.controller.enabled && !member.controller.IsAirborne;
        }

        private void Thoughts(PartyMember member)
        {
            // Off the first checkpoint for the first time: the others are beckoned, and the
            // keys for switching to them are told.
            if (story["ext.tutor.wait"] == 0 && CheckpointOf(member) == 0 && ZoneAt(member.transform.position) != 0 && member.transform.position.y > FallLine(member) && Time.time - _arrivedAt > 0.2f)
            {
                int beckoned = 0;
                foreach (PartyMember other in party.members)
                {
                    if (other == null || other == member || !party.Joined(other)) continue;
                    if (strip != null) strip.Beckon(other, 5f);
                    beckoned++;
                }
                // The mark is set only when somebody was beckoned and the body is on its feet.
                // Until then, the beckoning is repeated every frame this holds.
                if (beckoned > 0 && Grounded(member))
                {
                    story["ext.tutor.wait"] = 1;
                    Tip(string.Format(waitTip, SwitchKeys(member)), 6f);
                }
            }

            // On the perch with the whip free, once for each: Roll thinks of himself on it, the
            // others of swinging, with the keys for it.
            if (vinePerch >= 0 && vine != null && vine.Free && CheckpointOf(member) == vinePerch && ZoneAt(member.transform.position) == vinePerch && Grounded(member) && Time.time - _arrivedAt > 0.4f && member.hands != null
                && (bubbles == null || !bubbles.Up))                  // held back while another thought is up
            {
                string mark = "ext.tutor.swing." + Id(member);
                if (story[mark] == 0)
                {
                    story[mark] = 1;
                    // Roll gets his own thought and no key tip.
                    if (member.id == "roll") member.hands.Think(sag);
                    else { member.hands.Think(swing); Tip(SwingWords(false), 7f); }
                }
            }

            // Each work still waiting, thought of once by each when near enough.
            if (member.hands != null && Grounded(member) && Time.time - _arrivedAt > 0.4f
                && (bubbles == null || !bubbles.Up))                  // held back while another thought is up
            {
                foreach (Work work in works)
                {
                    if (work == null || work.point == null || !work.point.Waiting) continue;
                    // An empty needs is always met.
                    if (work.needs.Length > 0 && story[work.needs] < work.needsAtLeast) continue;
                    Vector3 to = work.point.hasStand ? work.point.standAt : work.point.Point;
                    if ((member.transform.position - to).magnitude > work.within) continue;
                    string mark = "ext.tutor." + work.id + "." + Id(member);
                    if (story[mark] != 0) continue;
                    story[mark] = 1;
                    member.hands.Think(member.id == work.point.Doer ? work.forDoer : work.forOthers);
                    return;   // one thought at a time is enough
                }
            }
        }

        /// A work that is no longer waiting: its thought, if still up, is taken down.
        private void ForgetDoneWork()
        {
            if (bubbles == null || !bubbles.Up) return;
            foreach (Work work in works)
            {
                if (work == null || work.point == null || work.point.Waiting) continue;
                if (bubbles.Showing == work.forDoer || bubbles.Showing == work.forOthers) bubbles.Hide();
            }
        }

        private void Tip(string words, float seconds)
        {
            if (hud != null && words.Length > 0) hud.Tip(words, seconds);
        }

        private string SwitchKeys(PartyMember besides)
        {
            if (Controls.Pad)
            {
                // On a pad the shoulder buttons step through the party.
                string before = Bindings.Label("PrevFriend", "<Gamepad>/leftShoulder");
                string next = Bindings.Label("NextFriend", "<Gamepad>/rightShoulder");
                // Either label empty: the shoulder buttons are named in words.
                if (before.Length <= 0 || next.Length <= 0) return "change who you are with the shoulder buttons";
                return before + " and " + next + " change who you are";
            }
            var names = new List<string>();
            string[] actions = { "SelectAnt", "SelectRoll", "SelectSnip" };
            string[] defaults = { "<Keyboard>/1", "<Keyboard>/2", "<Keyboard>/3" };
            string[] who = { "the ant", "Roll", "Snip" };
            // Slots map by position to the three actions and names, and only the first three are
            // asked.
            for (int i = 0; i < party.members.Length && i < 3; i++)
            {
                PartyMember other = party.members[i];
                if (other == besides || !party.Joined(other)) continue;
                string key = Bindings.Label(actions[i], defaults[i]);
                if (key.Length > 0) names.Add(key + " for " + who[i]);
            }
            // With no keys to name, the picture strip is offered instead.
            return names.Count <= 0 ? "click a picture to be one of them" : string.Join(", ", names);
        }

        public string SwingWords(bool swinging)
        {
            string use = Controls.Pad ? Bindings.Label("Use", "<Gamepad>/buttonWest") : Bindings.Label("Use", "<Mouse>/leftButton");
            string forward = Controls.Pad ? "Stick up" : Bindings.Label("Move", "<Keyboard>/w");
            string back = Controls.Pad ? "down" : Bindings.Label("Move", "<Keyboard>/s");
            string jump = Controls.Pad ? Bindings.Label("Jump", "<Gamepad>/buttonSouth") : Bindings.Label("Jump", "<Keyboard>/space");
            // A disabled action or an unusual layout leaves the label empty, and the tip then
            // asks for keys that do not exist - the default name they stand for is better.
            if (use.Length == 0) use = "Use";
            if (jump.Length == 0) jump = "Jump";
            return swinging ? string.Format(swingingTip, forward, back, jump)
                : string.Format(swingTip, use, forward, back, jump);
        }

        // ---- The end ----------------------------------------------------------

        private IEnumerator Finale()
        {
            yield return Wait(0.6f);
            if (flow == null) yield break;
            flow.BeginEnding();

            // Everyone is brought in, and the one camera looks in: the garden behind, the wall on
            // the right, the room ahead through the window.
            if (view != null && finaleFrom != finaleAt) view.Hold(finaleFrom, finaleAt, 1.5f);
            PartyMember ant = party.Ant;
            PartyMember roll = party.Member("roll");
            PartyMember snip = party.Member("snip");
            var members = new List<PartyMember>();
            foreach (PartyMember member in new[] { ant, roll, snip })
            {
                if (member == null || !party.Joined(member)) continue;
                member.BeginScene();
                members.Add(member);
            }
            foreach (PartyMember member in members) StartCoroutine(party.Turn(member, Party.Facing(member.transform, intoTheRoom), 160f));
            yield return Wait(1.2f);

            Woodlouse roller = roll != null ? roll.GetComponent<Woodlouse>() : null;
            // The finale waits for Roll's wipe to finish.
            if (roller != null) yield return roller.WipeBrow();

            Earwig earwig = snip != null ? snip.GetComponent<Earwig>() : null;
            if (earwig != null && ant != null) earwig.LookAt(ant.cameraTarget != null ? ant.cameraTarget.position : ant.transform.position, 1.4f);
            yield return Wait(1.3f);

            if (ant != null && ant.hands != null) ant.hands.Glance(intoTheRoom, 1.6f);
            yield return Wait(1.4f);

            foreach (PartyMember member in members) member.EndScene();

            // The chapter is done, and its card is shown.
            story["ext.done"] = 1;
            if (card != null)
            {
                card.Show();
                while (card.Shown) yield return null;
            }
            if (view != null) view.Let();
            flow.FinishEnding();
        }

        // ---- Plumbing ----------------------------------------------------------

        private class Attempt
        {
            public PartyMember member;
            /// <summary>
            /// The checkpoint index the jump has to land in for the change to be kept.
            /// </summary>
            public int landing;
            public System.Action commit;
            public System.Action undo;
            public bool lookBack;
            public Vector3 changed;
        }

        private IEnumerator Intro()
        {
            // Marked before the first wait, so a load or restart part-way does not play the intro
            // again.
            story["ext.intro"] = 1;
            PartyMember ant = party.Ant;
            PartyMember roll = party.Member("roll");
            PartyMember snip = party.Member("snip");
            yield return Wait(0.9f);
            if (ant != null && ant.hands != null) ant.hands.Think(home);
            if (ant != null && ant.hands != null) ant.hands.Glance(garden, 2f);
            yield return Wait(3.4f);
            // Snip is looking along the wall too, a little after the ant.
            Earwig earwig = snip != null ? snip.GetComponent<Earwig>() : null;
            if (earwig != null && !snip.Selected) earwig.LookAt(alongTheWall, 2.2f);
            if (ant != null && ant.hands != null) ant.hands.Think(footholds);
            yield return Wait(1.6f);
            // Roll looks along the wall, back at the garden, and along the wall again, unless
            // he is the one being played.
            Woodlouse rollBody = roll != null ? roll.GetComponent<Woodlouse>() : null;
            if (rollBody != null && !roll.Selected)
            {
                rollBody.LookAt(alongTheWall, 1.0f);
                yield return Wait(1.1f);
                rollBody.LookAt(garden, 1.0f);     // back to the garden
                yield return Wait(1.1f);
                rollBody.LookAt(alongTheWall, 1.4f);
            }
            _intro = null;
        }

        private static IEnumerator Wait(float seconds)
        {
            // Scaled time: these waits stop while the game is paused, unlike the curtain's fade.
            for (float t = 0f; t < seconds; t += Time.deltaTime) yield return null;
        }
    }
}
