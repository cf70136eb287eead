/*
 * Moves and poses a scripted mouse: scene coroutines such as Go, GoTo, Through and the gestures
 * move his transform and set blend weights, and Pose turns those weights into body, head, ear,
 * tail, arm, eye and teaser motion each time it runs. To walk, Route goes straight when a sweep of
 * his own capsule colliders is clear, and otherwise takes a breadth-first search over the ways and
 * links graph on his current level. Stride then takes each step, holding while an ant or a party
 * member is in the way and giving up after GiveUpAfter seconds. Changing level between bar and
 * floor goes through Through, which shrinks him into one hole mouth, moves him to the other and
 * grows him out of it. While enabled he is listed in Party.Walkers, so the party can read his
 * capsules through Body. Learn must run before Pose reads the rest-pose arrays; Pose and Strike
 * both call it first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AntWorld
{
    // The mouse who lives behind the bread bin: he walks the kitchen by his own ways, goes
    // down to the floor and back through his hole, and is posed by hand every frame.
    public class HouseMouse : Creature, IWalker
    {
        [Header("His parts")]
        public Transform body;
        [Tooltip("Where what he carries is held: between his two hands.")]
        public Transform hands;
        [Tooltip("The place on his back the camera goes with while the player waits on him (KitchenChapter.WatchPip), and how far behind it the camera is (the ant's 5: he is more than twice its length, and taller).")]
        public Transform cameraPoint;
        public float cameraRadius = 10f;
        public Transform[] ears = new Transform[0];
        public Transform[] eyes = new Transform[0];
        public Transform[] whiskers = new Transform[0];
        [Tooltip("His tail, from its root to its tip, each piece hanging from the one before.")]
        public Transform[] tail = new Transform[0];
        [Tooltip("His front legs, which are his hands when he sits up: left, right. Each has its upper and lower part.")]
        public Transform[] armUppers = new Transform[0];
        public Transform[] armLowers = new Transform[0];
        /// <summary>
        /// Bone lengths in his local units; Pose multiplies them by his world scale to find each
        /// lower arm's tip and to size a fully stretched point.
        /// </summary>
        public float armUpper = 1.4f;
        public float armLower = 1.5f;
        [Tooltip("His hind legs walk him; his front legs walk too while he is on all fours.")]
        public Gait hind = new Gait(), front = new Gait();
        [Tooltip("What he can carry, held in his hands (copies of the tea sachet and the toy), hidden until he does.")]
        public GameObject[] carried = new GameObject[0];
        /// <summary>
        /// His body's standing height in local units; every hand target in Pose is measured up from
        /// it.
        /// </summary>
        public float bodyHeight = 2.4f;
        /// <summary>
        /// World units per second, used when Go gets no positive speed; backing up inside Turn goes
        /// at half this.
        /// </summary>
        public float walkSpeed = 9f;

        [Header("His toy for the cat")]
        [Tooltip("What he dangles before the cat's nose at the door, to show how little that does: a paper butterfly on a string from the end of a striped straw. One of the things he carries (\"Teaser\"); while he holds it he holds the straw out and up and flicks it (Dangle).")]
        public Transform teaser;
        [Tooltip("The straw's end, which the string hangs from (it is turned so that the string hangs down, swinging); the butterfly at the string's end; its two wings, left and right, each on its hinge along its body.")]
        public Transform teaserTip, butterfly;
        public Transform[] wings = new Transform[0];
        [Tooltip("How far up from level he holds the straw, in degrees.")]
        public float teaserRise = 40f;

        [Header("His places")]
        [Tooltip("Where he lives: behind the bread bin, and the hole in the skirting under the bar that his way down comes out of.")]
        public Vector3 homeUp, homeDown;
        public Quaternion homeUpTurn = Quaternion.identity;
        public Quaternion homeDownTurn = Quaternion.identity;
        [Tooltip("The two ends of his own way between the bar and the floor: the mouth of the gap behind the bread bin, at the foot of the wall, and of the hole gnawed at the foot of the bar's end panel (on their faces).")]
        public Vector3 holeUp, holeDown;
        [Tooltip("Which way is in at each of the two mouths (level, world): he goes in nose first that way, and comes out the other.")]
        public Vector3 holeUpIn = Vector3.forward, holeDownIn = Vector3.forward;
        [Tooltip("Below this height (world) he is on the floor; above it, on the bar.")]
        public float levelBetween;

        [Header("His ways")]
        [Tooltip("Places he goes by about the kitchen, on the bar and on the floor; and which two of them he can go between in a straight line. Where the straight way to a place is clear he takes that.")]
        public Vector3[] ways = new Vector3[0];
        /// <summary>
        /// Each pair holds two indices into ways, and the link is followed in both directions by
        /// Route's search.
        /// </summary>
        public Vector2Int[] links = new Vector2Int[0];
        [Tooltip("No longer used: whether a way is clear is seen with his body's own shape, his capsules (2026-10-18).")]
        public float girth = 1.1f, clearHeight = 1.7f;

        public KitchenChapter kitchen;

        /// <summary>
        /// Blend weights that the coroutines move between 0 and 1 and Pose reads; _sit at 1 is
        /// sitting up and at 0 is on all fours, and _windTurn counts whole turns of the winding
        /// hands. _stride only ever grows, by the distance of each step.
        /// </summary>
        private float _stride, _walking, _sit, _point, _carry, _wind, _windTurn, _draw, _glad, _beckon;
        /// <summary>
        /// _look is the head's yaw in degrees, eased by Idle; _dangleTime is the clock for the
        /// teaser's flick, set by Strike and advanced in PoseTeaser.
        /// </summary>
        private float _look, _nod, _shrug, _surprise, _shake, _vanish, _dangle, _dangleTime;
        private Vector3 _pointAt, _lookAt;
        /// <summary>
        /// The Time.time until which Idle looks at _lookAt; -1 means no look is set.
        /// </summary>
        private float _lookUntil = -1f;
        private Quaternion _headRest;
        /// <summary>
        /// Rest poses captured once by Learn; Pose applies each frame's offsets on top of them, so
        /// offsets never pile up from frame to frame.
        /// </summary>
        private Quaternion[] _earRest, _tailRest, _whiskerRest;
        private Vector3[] _eyeRest;
        /// <summary>
        /// _scale is his local scale as first read, kept so that shrinking into the hole can be
        /// undone; _cameraAt is the camera point's local position at full size.
        /// </summary>
        private Vector3 _scale, _cameraAt;
        /// <summary>
        /// Each renderer and whether it was enabled when Learn ran, so coming back from hiding
        /// re-enables only those that were on.
        /// </summary>
        private Renderer[] _drawn;
        private bool[] _drawnOn;
        private bool _hidden;
        private CapsuleCollider[] _caps;
        /// <summary>
        /// _nose below zero marks Measure as not yet run; after it, these are how far his capsules
        /// reach ahead of and behind his centre along local z, in local units.
        /// </summary>
        private float _nose = -1f, _rump;
        /// <summary>
        /// OverlapCapsuleNonAlloc fills at most these 32 slots; any further hits are not looked at.
        /// </summary>
        private readonly Collider[] _near = new Collider[32];
        /// <summary>
        /// Fixed buffers for BodyAt, which stops once a buffer is full, so at most 4 of his
        /// capsules and 8 parts of each member are compared.
        /// </summary>
        private readonly PartyMember.BodyPart[] _mine = new PartyMember.BodyPart[4];
        private readonly PartyMember.BodyPart[] _theirs = new PartyMember.BodyPart[8];

        // How long he waits on something in his way before he gives up the step.
        private const float GiveUpAfter = 4f;
        // How far ahead of his nose the party keeps clear while he is walking.
        private const float AheadGoing = 1.5f;
        // How much wider than his body the party keeps clear of him.
        private const float Beyond = 0.5f;
        // Every layer but Ignore Raycast.
        private const int Obstacles = ~(1 << 2);
        /// <summary>
        /// Seconds the current Stride has been held up; reset at each Stride and at each step
        /// taken.
        /// </summary>
        private float _blocked;

        public override bool Content
        {
            // True once the story's "kit.done" value is nonzero; false when there is no story.
            get { return story != null && story["kit.done"] != 0; }
        }

        public override bool Open
        {
            // He can be met only while not acting and while the kitchen reports him open.
            get { return !Acting && kitchen != null && kitchen.PipOpen; }
        }

        public bool Busy
        {
            get { return Acting; }
        }

        // Shows the one carried thing of that name, hiding the rest (none for null).
        public void Holding(string what)
        {
            // Matches by the GameObject's exact name, so an unknown name hides everything, just as
            // null does.
            foreach (var thing in carried)
                if (thing != null) thing.SetActive(what != null && thing.name == what);
        }

        public bool Down
        {
            get { return transform.position.y < levelBetween; }
        }

        protected override void Settle()
        {
            // Every gesture weight goes to zero and he sits up. The kitchen places him first, and
            // only then do both gaits plant their feet, so the feet are set from wherever that
            // leaves him.
            _stride = _walking = _carry = _wind = _draw = _glad = _beckon = _nod = _shrug = _surprise = _shake = _vanish = _dangle = 0f;
            _point = 0f;
            _sit = 1f;
            _lookUntil = -1f;
            _blocked = 0f;
            if (kitchen != null) kitchen.PlacePip();
            front.Stand(transform);
            hind.Stand(transform);
        }

        protected override void Meet(Interactor player, string offered)
        {
            // Anything offered is handed on to the kitchen, which decides what happens.
            if (kitchen != null) kitchen.AskPip(player, offered);
        }

        protected override void Idle()
        {
            float dt = Time.deltaTime;
            // Eases walking out at 4 per second: from 1 it is gone in a quarter second once Stride
            // stops calling Stepped.
            _walking = Mathf.MoveTowards(_walking, 0f, dt * 4f);
            Vector3 target;
            // A running LookAt wins; otherwise the lead if within 30 units (900 is 30 squared);
            // otherwise a point straight ahead, which gives a yaw of 0.
            if (Time.time < _lookUntil) target = _lookAt;
            else if (Lead != null && (Lead.Centre - transform.position).sqrMagnitude < 900f) target = Lead.Centre;
            else target = transform.position + transform.forward;
            Vector3 local = transform.InverseTransformPoint(target);
            // Yaw from his forward axis to the target in his local frame: a target at local (1, 0,
            // 1) gives 45°, and one behind at (1, 0, -1) gives 135°, clamped to 70°.
            float wanted = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -70f, 70f);
            // The head swings at most 240° per second, so a full swing from -70° to 70° takes
            // about 0.58 s.
            _look = Mathf.MoveTowards(_look, wanted, dt * 240f);
        }

        public Coroutine Perform(IEnumerator scene)
        {
            return Play(scene);
        }

        public void Show(Bubble words)
        {
            // Says nothing without a screen or words, and hangs the bubble over his head, or over
            // his root if there is no head.
            if (screen != null && words != null)
                screen.Say(head != null ? head : transform, words, bubbleLift);
        }

        public void Quiet()
        {
            Hush();
        }

        private void Stepped(float distance)
        {
            _stride += distance;
            // Each step puts walking back to full; Idle eases it down again once steps stop.
            _walking = 1f;
        }

        // Down on all fours, along his ways to the place, turned to face, and up again.
        public IEnumerator Go(Vector3 to, Quaternion? facing = null, float speed = -1f, bool sitUp = true)
        {
            // Min means he only ever goes down here: from a _sit of 0.4 nothing moves until t
            // passes 0.6, and he never rises first.
            yield return Over(0.15f, t => { _sit = Mathf.Min(_sit, 1f - t); });
            _sit = 0f;
            foreach (var step in Route(transform.position, to))
            {
                Vector3 flat = Vector3.ProjectOnPlane(step - transform.position, Vector3.up);
                // 0.0004 is 0.02 squared: for a step less than 0.02 away on the level no turn is
                // made, because LookRotation needs a usable direction.
                if (flat.sqrMagnitude > 0.0004f)
                    yield return Turn(Quaternion.LookRotation(flat.normalized, Vector3.up));
                // A speed of zero or less, such as the default -1, means walkSpeed. If a step is
                // given up, he goes on to the next step from wherever he stopped.
                yield return Stride(step, speed > 0f ? speed : walkSpeed, false);
            }
            if (facing.HasValue) yield return Turn(facing.Value);
            // Through passes false here, so he stays on all fours facing into the hole mouth.
            if (sitUp)
            {
                yield return Over(0.18f, t => { _sit = t; });
                _sit = 1f;
            }
        }

        private IEnumerator Turn(Quaternion facing)
        {
            Quaternion start = transform.rotation;
            // Turns of under a degree are snapped at once.
            if (Quaternion.Angle(start, facing) < 1f)
            {
                transform.rotation = facing;
                yield break;
            }
            Vector3 at = transform.position;
            // No room to turn where he stands: back up until there is.
            if (Fits(at, start) && !TurnFits(at, start, facing))
            {
                Measure();
                // Tries spots behind him on the level, a quarter of his size apart, up to his full
                // length: with size 1, nose 2 and rump 1.5 that is 0.25 to 3.5, fourteen spots.
                Vector3 back = Vector3.ProjectOnPlane(start * Vector3.back, Vector3.up).normalized;
                float size = Size;
                float furthest = (_nose + _rump) * size;
                float stepBack = 0.25f * size;
                for (float gone = stepBack; gone <= furthest; gone += stepBack)
                {
                    Vector3 there = at + back * gone;
                    // The first spot he does not fit ends the search, and so does the first spot
                    // with room for the whole turn, which he backs to at half speed still facing
                    // forward. If no spot is found he turns where he is anyway.
                    if (!Fits(there, start)) break;
                    if (TurnFits(there, start, facing))
                    {
                        yield return Stride(there, walkSpeed * 0.5f, true);
                        break;
                    }
                }
            }
            float waited = 0f;
            // Turns at 420° per second. Frames where the next turn would push further into the
            // party add to waited, which is never reset, so after four seconds in all he stops
            // short of the facing.
            while (Quaternion.Angle(transform.rotation, facing) > 0.5f)
            {
                Quaternion next = Quaternion.RotateTowards(transform.rotation, facing, 420f * Time.deltaTime);
                if (PartyInTheWay(transform.position, next))
                {
                    waited += Time.deltaTime;
                    if (waited > GiveUpAfter) yield break;
                }
                else
                {
                    transform.rotation = next;
                }
                yield return null;
            }
            transform.rotation = facing;
        }

        public bool Here
        {
            // Counts him as present while enabled, not hidden and less than half shrunk;
            // PartyInTheWay ignores the party whenever he is not present, as while he is in the
            // hole.
            get { return isActiveAndEnabled && !_hidden && _vanish < 0.5f; }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Checked first so that enabling him again does not list him twice.
            if (!Party.Walkers.Contains(this)) Party.Walkers.Add(this);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            Party.Walkers.Remove(this);
        }

        public int Body(PartyMember.BodyPart[] into)
        {
            // While walking, the forward capsule's front end reaches AheadGoing further, fading as
            // _walking eases. lossyScale over Size is 1 at full size and 1 - _vanish while he
            // shrinks, so the Beyond margin shrinks with him; the Max guards against dividing by
            // zero.
            int count = BodyAt(transform.position, transform.rotation, AheadGoing * _walking, into);
            float scale = transform.lossyScale.x / Mathf.Max(Size, 0.0001f);
            for (int i = 0; i < count; i++) into[i].radius += Beyond * scale;
            return count;
        }

        // His capsules as the party sees them, placed at that spot and turn.
        private int BodyAt(Vector3 at, Quaternion turn, float ahead, PartyMember.BodyPart[] into)
        {
            // Direction 0, 1 or 2 is the capsule's x, y or z axis. The radius takes the larger
            // scale of the other two axes, and half is the distance from the centre to each end
            // sphere: radius 0.5 and height 3 at scale 1 give half = 1.5 - 0.5 = 1. Half is kept
            // at zero when the capsule is a sphere. Unlike Fits, this uses his current scale, so
            // it shrinks as he vanishes.
            Measure();
            int count = 0;
            Vector3 scale = transform.lossyScale;
            foreach (var cap in _caps)
            {
                if (count >= into.Length) break;
                int dir = Mathf.Clamp(cap.direction, 0, 2);
                Vector3 axis = turn * (dir == 0 ? Vector3.right : dir == 1 ? Vector3.up : Vector3.forward);
                float radius = cap.radius * Mathf.Max(Mathf.Abs(scale[(dir + 1) % 3]), Mathf.Abs(scale[(dir + 2) % 3]));
                float half = Mathf.Max(0f, cap.height * Mathf.Abs(scale[dir]) * 0.5f - radius);
                Vector3 centre = at + turn * Vector3.Scale(scale, cap.center);
                Vector3 end = centre + axis * half;
                // Only capsules along z are lengthened, and only at their front end.
                if (dir == 2) end += axis * ahead;
                into[count++] = new PartyMember.BodyPart { @from = centre - axis * half, to = end, radius = radius };
            }
            return count;
        }

        private float IntoParty(Party party, Vector3 at, Quaternion turn)
        {
            // Compares each of his capsules with each part of every joined, active member, keeping
            // the largest value Into returns; with no such member it stays at float.MinValue,
            // which never counts as in the way.
            int mine = BodyAt(at, turn, 0f, _mine);
            float deepest = float.MinValue;
            foreach (var member in party.members)
            {
                if (member == null || !party.Joined(member) || !member.gameObject.activeInHierarchy) continue;
                int theirs = member.Body(member.transform.position, member.transform.rotation, _theirs);
                for (int i = 0; i < mine; i++)
                    for (int j = 0; j < theirs; j++)
                        deepest = Mathf.Max(deepest, _mine[i].Into(_theirs[j], 0f, out _));
            }
            return deepest;
        }

        // Whether that spot takes him further into the party than he is now.
        private bool PartyInTheWay(Vector3 at, Quaternion turn)
        {
            Party party = Party.Now;
            if (party == null || !Here) return false;
            float into = IntoParty(party, at, turn);
            // A spot blocks him only if it overlaps by more than 0.01 and by more than he overlaps
            // now, so moves that ease an overlap are allowed: from 0.3, a spot at 0.25 is taken,
            // but one at 0.31 is not.
            return into > 0.01f && into > IntoParty(party, transform.position, transform.rotation) + 0.0001f;
        }

        private IEnumerator Stride(Vector3 to, float speed, bool backwards = false)
        {
            // Each frame he may cover speed times the frame time, for example 9 × 0.02 = 0.18
            // units. He turns toward the point at 420° per second, or away from it when backing
            // up, and arrives exactly on it once it is within that reach.
            _blocked = 0f;
            while (true)
            {
                Vector3 left = to - transform.position;
                float distance = left.magnitude;
                float reach = speed * Time.deltaTime;
                Vector3 flat = Vector3.ProjectOnPlane(backwards ? -left : left, Vector3.up);
                Quaternion turn = flat.sqrMagnitude > 0.0004f
                    ? Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat.normalized, Vector3.up), 420f * Time.deltaTime)
                    : transform.rotation;
                bool arrives = distance <= reach;
                Vector3 move = arrives ? left : left / distance * reach;
                // If turning alone pushes into the party, he keeps his facing and tries the move
                // without the turn.
                if (PartyInTheWay(transform.position + move, turn)) turn = transform.rotation;
                if (AntInTheWay(move) || PartyInTheWay(transform.position + move, turn))
                {
                    _blocked += Time.deltaTime;
                    // After four seconds held up without a step, the stride ends with him short of
                    // the point.
                    if (_blocked > GiveUpAfter) yield break;
                    yield return null;
                }
                else
                {
                    _blocked = 0f;
                    transform.SetPositionAndRotation(transform.position + move, turn);
                    Stepped(arrives ? distance : reach);
                    if (arrives) yield break;
                    yield return null;
                }
            }
        }

        private float Size
        {
            // His full world size: the parent's world x scale times his own first-seen local x
            // scale, so the shrink while vanishing does not change it. Only the x components are
            // used.
            get { return (transform.parent != null ? transform.parent.lossyScale.x : 1f) * BaseScale.x; }
        }

        private Vector3 BaseScale
        {
            get
            {
                // A zero vector means not yet read, so the first read fixes the full-size scale.
                if (_scale == Vector3.zero) _scale = transform.localScale;
                return _scale;
            }
        }

        // His capsules, and how far his body reaches before and behind his centre.
        private void Measure()
        {
            // Runs once; capsules added after the first call are not seen. A capsule along z
            // reaches the larger of half its height and its radius, and other capsules reach only
            // their radius. For one with centre z 0.5, height 4 and radius 0.6, reach is 2, so
            // nose is 2.5 and rump is 1.5. Both values stay at least 0.
            if (_nose >= 0f) return;
            _caps = GetComponents<CapsuleCollider>();
            _nose = 0f;
            _rump = 0f;
            foreach (var cap in _caps)
            {
                float reach = cap.direction == 2 ? Mathf.Max(cap.height * 0.5f, cap.radius) : cap.radius;
                _nose = Mathf.Max(_nose, cap.center.z + reach);
                _rump = Mathf.Max(_rump, reach - cap.center.z);
            }
        }

        /// <summary>
        /// Tests his full-size body at that spot. Radii are cut by 4% so that merely touching a
        /// surface does not count, triggers and the Ignore Raycast layer are skipped, and Solid
        /// leaves out his own parts, creatures and party members.
        /// </summary>
        private bool Fits(Vector3 at, Quaternion turn)
        {
            Measure();
            float size = Size;
            foreach (var cap in _caps)
            {
                Vector3 axis = turn * (cap.direction == 2 ? Vector3.forward : cap.direction == 1 ? Vector3.up : Vector3.right);
                Vector3 centre = at + turn * (cap.center * size);
                float radius = cap.radius * size;
                float half = Mathf.Max(0f, cap.height * 0.5f * size - radius);
                int hits = Physics.OverlapCapsuleNonAlloc(centre - axis * half, centre + axis * half, radius * 0.96f, _near, Obstacles, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits; i++)
                    if (Solid(_near[i])) return false;
            }
            return true;
        }

        private bool TurnFits(Vector3 at, Quaternion from, Quaternion to)
        {
            Quaternion turn = from;
            // Checks every 10° from one facing to the other. RotateTowards lands exactly on the
            // target for the last step, and a turn is never more than 180°, so at most 18 of the
            // 40 steps are used.
            for (int i = 0; i < 40 && Quaternion.Angle(turn, to) > 0.5f; i++)
            {
                turn = Quaternion.RotateTowards(turn, to, 10f);
                if (!Fits(at, turn)) return false;
            }
            return true;
        }

        private bool Solid(Collider other)
        {
            // Only scenery blocks him: his own child colliders and anything under a Creature or a
            // PartyMember are passed over.
            return !other.transform.IsChildOf(transform)
                && other.GetComponentInParent<Creature>() == null
                && other.GetComponentInParent<PartyMember>() == null;
        }

        private bool Clear(Vector3 from, Vector3 to)
        {
            Measure();
            // Only the level part of the way is swept, with him facing along it; height
            // differences are ignored, and anything under 0.01 long is always clear.
            Vector3 flat = Vector3.ProjectOnPlane(to - from, Vector3.up);
            float distance = flat.magnitude;
            if (distance < 0.01f) return true;
            Vector3 along = flat / distance;
            Quaternion turn = Quaternion.LookRotation(along, Vector3.up);
            float size = Size;
            foreach (var cap in _caps)
            {
                Vector3 axis = turn * (cap.direction == 2 ? Vector3.forward : cap.direction == 1 ? Vector3.up : Vector3.right);
                Vector3 centre = from + turn * (cap.center * size);
                float radius = cap.radius * size;
                float half = Mathf.Max(0f, cap.height * 0.5f * size - radius);
                foreach (var hit in Physics.CapsuleCastAll(centre - axis * half, centre + axis * half, radius * 0.96f, along, distance, Obstacles, QueryTriggerInteraction.Ignore))
                    if (Solid(hit.collider)) return false;
            }
            return true;
        }

        // Straight there where that is clear; else by the fewest of his ways, on his own level.
        private List<Vector3> Route(Vector3 from, Vector3 to)
        {
            // A way on the bar, with him at height 10 and levelBetween at 5, counts when its
            // height is between 5 and 15. Both ends of a route are judged by his starting height.
            bool OnLevel(int way)
            {
                return Mathf.Abs(ways[way].y - from.y) < Mathf.Abs(levelBetween - from.y);
            }
            // Prefers the nearest way with a clear straight line, from the place to the way when
            // leaving it and from the way to the place when arriving. With none clear it takes the
            // nearest at all, and it gives -1 when no way is on his level. Clear is only swept for
            // ways nearer than the best clear one so far.
            int Nearest(Vector3 place, bool fromIt)
            {
                int nearest = -1, nearestClear = -1;
                float best = float.MaxValue, bestClear = float.MaxValue;
                for (int way = 0; way < ways.Length; way++)
                {
                    if (!OnLevel(way)) continue;
                    float distance = (ways[way] - place).sqrMagnitude;
                    if (distance < best)
                    {
                        best = distance;
                        nearest = way;
                    }
                    if (distance < bestClear && (fromIt ? Clear(place, ways[way]) : Clear(ways[way], place)))
                    {
                        bestClear = distance;
                        nearestClear = way;
                    }
                }
                return nearestClear < 0 ? nearest : nearestClear;
            }

            var route = new List<Vector3>();
            if (Clear(from, to) || ways.Length == 0)
            {
                route.Add(to);
                return route;
            }
            int start = Nearest(from, true);
            int end = Nearest(to, false);
            // With no way on his level he just tries the straight line, and Stride gives up if it
            // is blocked.
            if (start < 0 || end < 0)
            {
                route.Add(to);
                return route;
            }

            // -2 marks a way not yet reached and -1 marks the start. The search stops once the end
            // is reached, so the route has the fewest links, not the shortest length.
            var cameFrom = new int[ways.Length];
            for (int i = 0; i < cameFrom.Length; i++) cameFrom[i] = -2;
            var open = new Queue<int>();
            open.Enqueue(start);
            cameFrom[start] = -1;
            while (open.Count > 0 && cameFrom[end] == -2)
            {
                int way = open.Dequeue();
                foreach (var link in links)
                {
                    int next = link.x == way ? link.y : link.y == way ? link.x : -1;
                    if (next >= 0 && cameFrom[next] == -2)
                    {
                        cameFrom[next] = way;
                        open.Enqueue(next);
                    }
                }
            }

            var path = new List<Vector3>();
            if (cameFrom[end] != -2)
            {
                // Walks back from the end through cameFrom until the start's -1, putting each way
                // in front.
                for (int way = end; way >= 0; way = cameFrom[way]) path.Insert(0, ways[way]);
            }
            else
            {
                // With the end out of reach he goes to his nearest start way and then straight on
                // to the place.
                path.Add(ways[start]);
            }
            // Shortcuts: on a path A, B, C, if B can be reached straight from where he is, A is
            // dropped, and if the place can be reached straight from the one before last, the last
            // is dropped.
            if (path.Count > 1 && Clear(from, path[1])) path.RemoveAt(0);
            if (path.Count > 1 && Clear(path[path.Count - 2], to)) path.RemoveAt(path.Count - 1);
            route.AddRange(path);
            route.Add(to);
            return route;
        }

        // In at one mouth of his hole, nose first, and out of the other.
        public IEnumerator Through(bool down)
        {
            Measure();
            // Down means from the bar to the floor: in at holeUp and out at holeDown. Outward is
            // the reverse of the far mouth's inward direction.
            Vector3 mouth = down ? holeUp : holeDown;
            Vector3 far = down ? holeDown : holeUp;
            Vector3 inward = Vector3.ProjectOnPlane(down ? holeUpIn : holeDownIn, Vector3.up).normalized;
            Vector3 outward = -Vector3.ProjectOnPlane(down ? holeDownIn : holeUpIn, Vector3.up).normalized;
            float size = Size;
            float gap = 0.2f * size;
            // Stops with his nose gap short of the mouth, facing in, still on all fours.
            yield return Go(mouth - inward * (_nose * size + gap), Quaternion.LookRotation(inward, Vector3.up), -1f, false);
            yield return Over(0.3f, t =>
            {
                _vanish = t;
                // His centre moves in while Pose scales him by 1 - t, so his nose, at nose × size
                // × (1 - t) ahead of the centre, stays gap short of the mouth: he shrinks into it
                // rather than passing through the wall.
                transform.position = mouth - inward * (_nose * size * (1f - t) + gap);
                front.Stand(transform);
                hind.Stand(transform);
            });
            _vanish = 1f;
            // Fully hidden, he is moved to just outside the far mouth, facing out.
            transform.SetPositionAndRotation(far + outward * gap, Quaternion.LookRotation(outward, Vector3.up));
            front.Stand(transform);
            hind.Stand(transform);
            yield return Wait(0.6f);
            yield return Over(0.3f, t =>
            {
                _vanish = 1f - t;
                // The same in reverse: as he grows by t, his rump stays gap outside the mouth
                // while his centre moves out.
                transform.position = far + outward * (_rump * size * t + gap);
                front.Stand(transform);
                hind.Stand(transform);
            });
            _vanish = 0f;
        }

        public IEnumerator GoTo(Vector3 to, Quaternion facing)
        {
            bool down = to.y < levelBetween;
            // If the target's level differs from his, he passes through the hole first.
            if (down != Down) yield return Through(down);
            yield return Go(to, facing, -1f, true);
        }

        public IEnumerator PointAt(Vector3 at, float seconds = 1.4f)
        {
            _pointAt = at;
            // The look lasts 0.4 s past the hold: through the 0.25 s raise and the hold, ending
            // shortly before the arm is fully lowered.
            LookAt(at, seconds + 0.4f);
            yield return Over(0.25f, t => { _point = t; });
            yield return Wait(seconds);
            yield return Over(0.25f, t => { _point = 1f - t; });
            _point = 0f;
        }

        public IEnumerator Beckon(int times = 2)
        {
            for (int i = 0; i < times; i++)
                yield return Over(0.5f, t => { _beckon = Arc(t); });
            _beckon = 0f;
        }

        public IEnumerator Carry(bool carrying)
        {
            // Blends from wherever the weight is, so a second call does not jump.
            float from = _carry;
            yield return Over(0.2f, t => { _carry = Mathf.Lerp(from, carrying ? 1f : 0f, t); });
        }

        public IEnumerator Dangle(bool dangling)
        {
            float from = _dangle;
            yield return Over(0.3f, t => { _dangle = Mathf.Lerp(from, dangling ? 1f : 0f, Smooth(t)); });
        }

        // Where the butterfly is, for the cat to watch.
        public Vector3 Lure
        {
            get { return butterfly != null ? butterfly.position : transform.position; }
        }

        public IEnumerator Wind(float turns, float seconds)
        {
            yield return Over(0.2f, t => { _wind = t; });
            // _windTurn carries on from its last value, so the hands do not jump between calls;
            // Pose turns it into an angle with half a turn between the two hands.
            float start = _windTurn;
            yield return Over(seconds, t => { _windTurn = start + turns * t; });
            yield return Over(0.2f, t => { _wind = 1f - t; });
            _wind = 0f;
        }

        public IEnumerator Tinker(float seconds)
        {
            yield return Over(0.2f, t => { _draw = t; });
            yield return Wait(seconds);
            yield return Over(0.2f, t => { _draw = 1f - t; });
            _draw = 0f;
        }

        public IEnumerator Glad()
        {
            yield return Over(0.55f, t => { _glad = Arc(t); });
            _glad = 0f;
        }

        public IEnumerator Startle()
        {
            // The Arc input reaches 1 at t = 2/3, about 0.3 s in, and stays there; the whole is
            // scaled down steadily to 0.7 by the end.
            yield return Over(0.45f, t => { _surprise = Arc(Mathf.Min(1f, t * 1.5f)) * (1f - t * 0.3f); });
            _surprise = 0f;
        }

        public IEnumerator Nod()
        {
            yield return Over(0.45f, t => { _nod = Arc(t); });
            _nod = 0f;
        }

        public IEnumerator Shake()
        {
            yield return Over(0.6f, t => { _shake = Arc(t); });
            _shake = 0f;
        }

        public IEnumerator Shrug()
        {
            yield return Over(0.6f, t => { _shrug = Arc(t); });
            _shrug = 0f;
        }

        public IEnumerator Face(Vector3 point)
        {
            Vector3 flat = Vector3.ProjectOnPlane(point - transform.position, Vector3.up);
            // Does nothing when the point is less than 0.01 away on the level.
            if (flat.sqrMagnitude < 0.0001f) yield break;
            yield return Turn(Quaternion.LookRotation(flat.normalized, Vector3.up));
        }

        public void LookAt(Vector3 at, float seconds = 1.2f)
        {
            _lookAt = at;
            // A new look replaces any look still running.
            _lookUntil = Time.time + seconds;
        }

        public void Put(Vector3 at, Quaternion turn)
        {
            transform.SetPositionAndRotation(at, turn);
            _sit = 1f;
            _vanish = 0f;
            _carry = 0f;
            Holding(null);
            front.Stand(transform);
            hind.Stand(transform);
            // Physics queries made before the next physics step see his colliders at the new spot.
            Physics.SyncTransforms();
        }

        protected override void Rest()
        {
            // Clears gestures and sits him up, but leaves walking, stride and the head's yaw as
            // they are.
            _carry = _wind = _draw = _glad = _beckon = _nod = _shrug = _surprise = _shake = _point = _dangle = 0f;
            _blocked = 0f;
            _vanish = 0f;
            _sit = 1f;
            Holding(null);
        }

        public void Strike(string look, float seconds)
        {
            // Sets the teaser's clock, which fixes where in its flick the still pose catches the
            // straw and the hands.
            _dangleTime = seconds;
            Strike(look);
        }

        // Holds one look still, as for a picture.
        public void Strike(string look)
        {
            // Every weight, walking included, goes to zero before one is set, so only the chosen
            // look shows; an unknown look leaves him sitting still. "dangle" shows the carried
            // thing named "Teaser".
            Learn();
            _walking = _carry = _wind = _draw = _glad = _beckon = _nod = _shrug = _surprise = _shake = _vanish = _point = _dangle = 0f;
            Holding(look == "dangle" ? "Teaser" : null);
            _sit = 1f;
            _look = 0f;
            if (look == "point")
            {
                _point = 1f;
                // Arm 1, the right, points at a spot 10 ahead, 6 to the right and 3 up from his
                // origin.
                _pointAt = transform.position + transform.forward * 10f + transform.right * 6f + Vector3.up * 3f;
            }
            else if (look == "glad") _glad = 0.6f;
            else if (look == "carry") _carry = 1f;
            else if (look == "wind")
            {
                _wind = 1f;
                _windTurn = 0.2f;
            }
            else if (look == "draw") _draw = 1f;
            else if (look == "walk") _sit = 0f;
            else if (look == "shrug") _shrug = 1f;
            else if (look == "beckon") _beckon = 1f;
            else if (look == "dangle") _dangle = 1f;
            Pose();
        }

        // His parts as they were built, once.
        private void Learn()
        {
            // Rest arrays are filled once; the tail's array being set marks that this has run.
            if (_tailRest != null) return;
            if (_scale == Vector3.zero) _scale = transform.localScale;
            if (cameraPoint != null) _cameraAt = cameraPoint.localPosition;
            _drawn = GetComponentsInChildren<Renderer>(true);
            _drawnOn = new bool[_drawn.Length];
            for (int i = 0; i < _drawn.Length; i++) _drawnOn[i] = _drawn[i].enabled;
            _headRest = head.localRotation;
            _earRest = RestOf(ears);
            _tailRest = RestOf(tail);
            _whiskerRest = RestOf(whiskers);
            _eyeRest = new Vector3[eyes.Length];
            for (int i = 0; i < eyes.Length; i++) _eyeRest[i] = eyes[i].localScale;
        }

        public override void Pose()
        {
            Learn();
            // Breathing bobs the body ±0.04 at 3.1 radians per second of Clock.
            float breath = Mathf.Sin(Clock * 3.1f) * 0.04f;
            // front.Step is read in whole cycles; times 2π it is the angle of the walk's bob, roll
            // and tail swing.
            float phase = front.Step * Mathf.PI * 2f;
            float going = Mathf.Max(front.Going, hind.Going);
            // Full walking halves how far up he sits.
            float sitting = _sit * (1f - 0.5f * _walking);
            float lift = 0.9f * _glad + 0.5f * _surprise;

            // Sitting raises the body by a quarter of its height and moves it back 0.4. The bob
            // uses |sin|, so it peaks twice per step cycle, up to 0.25 at full going.
            body.localPosition = new Vector3(0f, bodyHeight * (1f + 0.25f * sitting) + breath + Mathf.Abs(Mathf.Sin(phase)) * 0.25f * going + lift, -0.4f * sitting);
            body.localRotation = Quaternion.Euler(-48f * sitting - 8f * _surprise + 6f * _draw,
                _shake * Mathf.Sin(Clock * 20f) * 6f,
                Mathf.Sin(phase) * 3f * going + _shrug * 4f);
            body.localScale = Vector3.one;

            // He shrinks away into his hole, the camera's point staying where it was.
            transform.localScale = BaseScale * Mathf.Max(0.02f, 1f - _vanish);
            // Divided by the same factor, so the camera point stays put in the world: at vanish
            // 0.5 the scale halves and its local position doubles.
            if (cameraPoint != null) cameraPoint.localPosition = _cameraAt / Mathf.Max(0.02f, 1f - _vanish);
            // Renderers change only when hidden flips, and coming back restores each one's
            // remembered state.
            bool hidden = _vanish > 0.98f;
            if (hidden != _hidden)
            {
                _hidden = hidden;
                for (int i = 0; i < _drawn.Length; i++)
                    if (_drawn[i] != null) _drawn[i].enabled = !hidden && _drawnOn[i];
            }

            if (head != null)
            {
                head.localRotation = _headRest * Quaternion.Euler(40f * sitting + 26f * _nod - 10f * _surprise + 16f * _draw,
                    _look * (1f - 0.4f * _draw) + _shake * Mathf.Sin(Clock * 22f) * 22f,
                    _glad * 10f + _shrug * 12f);
            }
            for (int i = 0; i < ears.Length; i++)
            {
                float side = i == 0 ? -1f : 1f;
                // Only the tip of each sine peak above 0.92 counts, which gives short flicks of at
                // most 0.08 × 140 = 11.2°. The 2.3 offset keeps the two ears from flicking
                // together.
                float twitch = Mathf.Max(0f, Mathf.Sin(Clock * 1.3f + i * 2.3f) - 0.92f) * 140f;
                ears[i].localRotation = _earRest[i] * Quaternion.Euler(-12f * _surprise + twitch * 0.3f,
                    side * (8f * _glad - 6f * _shrug),
                    side * (twitch - 10f * _surprise));
            }
            for (int i = 0; i < whiskers.Length; i++)
                whiskers[i].localRotation = _whiskerRest[i] * Quaternion.Euler(Mathf.Sin(Clock * 9f + i) * 4f, 0f, 0f);
            for (int i = 0; i < tail.Length; i++)
            {
                // Runs from 1/n at the root to 1 at the tip. The sway is delayed 0.6 radians per
                // piece, so it travels down the tail; sitting bends only the root piece, by 30°.
                float along = (i + 1f) / tail.Length;
                float swing = Mathf.Sin(Clock * 2.1f - i * 0.6f) * (5f + 10f * going) + Mathf.Sin(phase - i * 0.8f) * 9f * going;
                tail[i].localRotation = _tailRest[i] * Quaternion.Euler(-6f * along * _glad * 3f + 30f * sitting * (i == 0 ? 1f : 0f), swing, 0f);
            }

            // Outside play mode the feet are only planted, with no stepping.
            if (Application.isPlaying)
            {
                hind.Walk(transform, Time.deltaTime);
                front.Walk(transform, Time.deltaTime);
            }
            else
            {
                front.Stand(transform);
                hind.Stand(transform);
            }

            // Sitting up, his front legs are arms, reaching for whatever he is doing.
            float reach = Mathf.Clamp01(_sit * 1.2f);
            if (reach > 0.001f && armUppers.Length >= 2 && armLowers.Length >= 2)
            {
                float scale = transform.lossyScale.x;
                for (int arm = 0; arm < 2; arm++)
                {
                    float side = arm == 0 ? -1f : 1f;
                    // Local targets from his root. Each gesture blends toward its own pose in a
                    // fixed order: carry, draw, wind, shrug, beckon with the right hand only, then
                    // dangle, and a later one at full weight replaces the ones before it.
                    Vector3 hand = new Vector3(side * 0.42f, bodyHeight + 1.75f, 2.95f);
                    if (_carry > 0.001f)
                        hand = Vector3.Lerp(hand, new Vector3(side * 0.85f, bodyHeight + 2.2f, 2.4f), _carry);
                    if (_draw > 0.001f)
                        hand = Vector3.Lerp(hand, new Vector3(side * 0.6f + Mathf.Sin(Clock * 11f + arm) * 0.25f, bodyHeight + 1.3f, 2.9f), _draw);
                    if (_wind > 0.001f)
                    {
                        float turn = _windTurn * Mathf.PI * 2f + arm * Mathf.PI;
                        hand = Vector3.Lerp(hand, new Vector3(side * 0.45f + Mathf.Cos(turn) * 0.35f, bodyHeight + 1.6f + Mathf.Sin(turn) * 0.35f, 2.8f), _wind);
                    }
                    if (_shrug > 0.001f)
                        hand = Vector3.Lerp(hand, new Vector3(side * 2.2f, bodyHeight + 2.6f, 1.2f), _shrug);
                    if (_beckon > 0.001f && arm == 1)
                        hand = Vector3.Lerp(hand, new Vector3(1.4f, bodyHeight + 3.8f + _beckon * 0.6f, 1.8f + _beckon * 0.8f), Mathf.Clamp01(_beckon * 3f));
                    if (_dangle > 0.001f)
                        hand = Vector3.Lerp(hand, new Vector3(side * 0.22f, bodyHeight + 2f + 0.22f * Mathf.Sin(_dangleTime * 5.2f), 3.3f), _dangle);
                    hand.y += lift;
                    Vector3 target = transform.TransformPoint(hand);
                    // Pointing replaces the right hand's target with a world point on the line
                    // from the shoulder to _pointAt, at 98% of the arm's full length, so the arm
                    // is nearly but not quite straight.
                    if (_point > 0.001f && arm == 1)
                    {
                        Vector3 shoulder = armUppers[arm].position;
                        Vector3 toward = _pointAt - shoulder;
                        toward = toward.sqrMagnitude > 1e-06f ? toward.normalized : transform.forward;
                        target = Vector3.Lerp(target, shoulder + toward * (armUpper + armLower) * scale * 0.98f, _point);
                    }
                    // The lower arm's current tip, found from its forward axis, is the start of
                    // the blend toward the target.
                    Vector3 rest = armLowers[arm].position + armLowers[arm].forward * armLower * scale * armLowers[arm].localScale.z;
                    Reach(armUppers[arm], armLowers[arm], armUpper, armLower, Vector3.Lerp(rest, target, reach),
                        -transform.up * 0.8f + transform.right * side * 0.6f - transform.forward * 0.2f);
                }
            }

            // Carried things sit midway between the two lower-arm tips, turned like his body.
            if (hands != null && armLowers.Length >= 2)
            {
                float scale = transform.lossyScale.x;
                Vector3 left = armLowers[0].position + armLowers[0].forward * armLower * scale * armLowers[0].localScale.z;
                Vector3 right = armLowers[1].position + armLowers[1].forward * armLower * scale * armLowers[1].localScale.z;
                hands.SetPositionAndRotation((left + right) * 0.5f, transform.rotation);
            }

            PoseTeaser();

            // Surprise opens the eyes up to 35% wider and gladness narrows them by up to 40%; only
            // their local y is scaled.
            float open = Blink() * (1f + 0.35f * _surprise) * (1f - 0.4f * _glad);
            for (int i = 0; i < eyes.Length; i++)
                eyes[i].localScale = Vector3.Scale(_eyeRest[i], new Vector3(1f, open, 1f));
        }

        // The straw held up and flicked, the string swinging, the butterfly's wings beating.
        private void PoseTeaser()
        {
            // The clock runs even while the teaser is hidden.
            if (Application.isPlaying) _dangleTime += Time.deltaTime;
            if (teaser == null || !teaser.gameObject.activeSelf) return;
            float time = _dangleTime;
            // The straw is raised by teaserRise and flicks ±7° at 5.2 radians per second, with a
            // slow ±8° sway, all scaled by _dangle so it lies level when not dangled.
            teaser.localRotation = Quaternion.Euler(-teaserRise * _dangle - 7f * Mathf.Sin(time * 5.2f + 0.6f) * _dangle,
                8f * Mathf.Sin(time * 1.6f) * _dangle, 0f);
            if (teaserTip != null)
            {
                // The tip takes only his world yaw, so the straw's own tilt does not carry into it
                // and the string keeps hanging down while it swings.
                teaserTip.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f)
                    * Quaternion.Euler(20f * Mathf.Sin(time * 5.2f - 1.1f) * _dangle, 0f, 14f * Mathf.Sin(time * 3.1f + 0.4f) * _dangle);
            }
            if (butterfly != null)
                butterfly.localRotation = Quaternion.Euler(0f, 15f + 30f * Mathf.Sin(time * 0.9f), 0f);
            // Wing angles run from 30° to 70°, mirrored between the left and right wing.
            float beat = 30f + 40f * (0.5f + 0.5f * Mathf.Sin(time * 15f));
            for (int i = 0; i < wings.Length; i++)
                if (wings[i] != null) wings[i].localRotation = Quaternion.Euler(0f, 0f, i == 0 ? -beat : beat);
        }

        /// <summary>
        /// Gives IWalker the component's own transform.
        /// </summary>
        Transform IWalker.transform
        {
            get { return transform; }
        }
    }
}
