using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AntWorld
{
    public class Vine : Interactable
    {
        public Exterior exterior;
        public Story story;

        [Tooltip("The fixed upper attachment the vine hangs from, and its two parts: from there to its bend, and the rest.")]
        public Transform pivot, upper, lower;

        [Tooltip("From the attachment to where it is held, in world units, and where along that it bends.")]
        public float length = 12f, bend = 0.55f;
        [Tooltip("How thick the stem is where it is held (world units, from its middle to its outside): the clinger's feet are on that.")]
        public float stemRadius = 0.3f;
        [Tooltip("The way it swings towards the basket: level, in the world.")]
        public Vector3 along = Vector3.right;

        [Tooltip("From its bend to where it is held, in the lower part's own space (the outside's centimetres): the end is found from the parts as they are posed, slipped or not.")]
        public float gripBelow = 1f;

        [Tooltip("The swing's own pull back towards hanging straight down (more than the game's gravity: a young shoot is springy), how hard a key pumps it, and how much the air slows it.")]
        public float pull = 60f, pump = 0.8f, slowing = .2f;

        [Tooltip("The farthest it swings each way, in degrees from hanging straight down (back: short of the ivy over the meter box; forward: over the basket).")]
        public float most = 80f;

        [Tooltip("The poses of the two parts while it is tied back to the pipe (degrees, in the attachment's space).")]
        public Vector3 tiedUpper, tiedLower;

        [Tooltip("The frayed tie that holds it back, and the end of it that stays on the pipe once it is cut.")]
        public GameObject loop, loopCut;

        [Tooltip("Letting go: a little push of its own, on top of the vine's motion, along the swing and up.")]
        public float pushAlong = 1.2f, pushUp = 1.6f;

        [Tooltip("Under it in the breeze it sways by this much, in degrees.")]
        public float breeze = 3f;

        [Tooltip("How fast it springs away as its tie is cut (degrees a second): it was pulled taut.")]
        public float cutKick = 75f;

        [Tooltip("Its colliders: tied, it is in the way (and not climbed); free, it has none, and a jump that reaches it catches it; slipped, it is in the way again, and its lower part is climbed.")]
        public Collider[] tiedColliders = new Collider[0];
        [Tooltip("The colliders of its lower part, which is climbed once it has slipped.")]
        public Collider[] lowerColliders = new Collider[0];
        public InputActionReference moveAction, jumpAction;

        [Tooltip("Where Roll is set down when it has let him down (world), facing along the way.")]
        public Vector3 sagTo;

        [Header("Its tip")]
        [Tooltip("Its last bit, below where it is held: parts of its own, each under the one before (the first under the lower part), which share a bend, the most at its end, so that it curls back as it drags over what the whip swings into, and springs straight again after.")]
        public Transform[] tipParts = new Transform[0];

        [Tooltip("How long the tip is (in the lower part's own space, the outside's centimetres), and how thick (world units, from its middle).")]
        public float tipLength = 3f, tipRadius = 0.34f;

        [Tooltip("What it bends on: the way's solid things (not the slim ones, nor the party, whose bodies are on the slim layer).")]
        public LayerMask bendsOn = 1;
        [Tooltip("How fast it springs straight again once it is clear (degrees a second).")]
        public float tipSpring = 120f;

        [Header("Under Roll")]
        [Tooltip("How much longer it hangs once it has slipped (a share of its length): its end rests on the bin's lid.")]
        public float slip = 0.2f;
        public float sagHeading = 90f;

        [Tooltip("How near its lower part the middle of a jumper's body has to come to catch it (world units).")]
        public float catchRadius = 1.1f;

        [Header("So that it is seen to change (Exterior.Witness)")]
        public AudioClip cutSound, snagSound;
        [Tooltip("Where it swings and slips (world), and where that is best seen from and looked at.")]
        public Bounds watchArea;
        public Vector3 watchFrom, watchAt;

        // 0: tied to the pipe, 1: free, 2: slipped and over the lid.
        public int State { get; private set; }
        public bool Free => State == 1;
        public bool Slipped => State == 2;

        float _angle, _speed;   // how far the swing is from straight down, and its speed (degrees, a second)
        float _trail, _trailSpeed; // how far and how fast the lower part trails behind it
        float _untie;            // after its tie is cut, how long ago (it pulls against it, then springs clear)
        float _stretch;          // how much longer it has hung for slipping
        float _tipBend;          // how far its tip curls from straight (degrees, the most its free end has)
        PartyMember _holder;     // who is swinging it, if anyone
        PartyMember _letGoBy;    // who just let go of it (only once they are away from it)
        Coroutine _scene;
        bool _jumpWasDown;       // whether the jump key was down, to know when it is caught (the new input)
        Vector3 _axis;           // the swing's own way, from the world's

        void Awake()
        {
            // along is flattened to level. A vertical along would become zero and leave no swing
            // axis.
            along = Vector3.ProjectOnPlane(along, Vector3.up).normalized;
            // With along = right this axis is world forward. A positive angle then turns straight
            // down towards along, so positive angles swing towards the basket.
            _axis = Vector3.Cross(Vector3.down, along).normalized;
        }

        // Where it is held, from the bend (found from the parts' own posing, whatever the animation has it set)
        public Vector3 Grip => lower != null
            ? lower.TransformPoint(Vector3.down * gripBelow)
            : pivot.position + Vector3.down * length;

        public override Vector3 Point => Grip;
        public override bool Open => false;
        public override string Needs(Interactor who) => "";
        // Who is swinging it (if anyone), so that a jump can take a stepping back off it (World)
        public bool Holds(PartyMember member) => member != null && _holder == member;

        public override void Use(Interactor who)
        {
            // Nothing to it: it is caught by jumping into it
        }

        // Cut (by Roll): it lets go, and swings on its own, the pipe's end staying belted in the tie
        public void Cut(PartyMember by = null)
        {
            // Cutting works once, and only from tied.
            if (State != 0) return;
            State = 1;
            Witness(cutSound, 1.4f, by);
            if (story != null) story["ext.vine"] = 1;
            Solid();
            if (loop != null) loop.SetActive(false);
            if (loopCut != null) loopCut.SetActive(true);
            // It was pulled taut, so it springs from there: turned away from straight down, and sent back the other way
            Vector3 tip = Quaternion.Euler(tiedUpper) * Quaternion.Euler(tiedLower) * Vector3.down;
            // The swing starts at 0.4 of the tied pose's angle in the swing plane, kept within
            // ±most. A tied pose 50° out starts the swing at 20°.
            _angle = Mathf.Clamp(Vector3.SignedAngle(Vector3.down, Vector3.ProjectOnPlane(tip, _axis), _axis) * 0.4f, -most, most);
            // The kick is always against the angle, and an angle of exactly zero counts as
            // positive.
            _speed = -Mathf.Sign(_angle == 0 ? 1f : _angle) * cutKick;
            _trail = 0;
            _untie = 1f;
        }

        void Witness(AudioClip sound, float seconds, PartyMember by)
        {
            if (exterior != null) exterior.Witness(watchArea, watchFrom, watchAt, seconds, sound, by);
        }

        // Puts it as the story says it is
        public void Settle()
        {
            // The scene is stopped before being cleared. StopAllCoroutines then ends any other
            // coroutine running on this component.
            if (_scene != null) StopCoroutine(_scene);
            _scene = null;
            StopAllCoroutines();
            _holder = null;
            _letGoBy = null;
            // The saved value is kept within 0..2, and a cut that was still springing back is not
            // resumed.
            State = story != null ? Mathf.Clamp(story["ext.vine"], 0, 2) : 0;
            _angle = _speed = _trail = _trailSpeed = _untie = _tipBend = 0;
            _stretch = State == 2 ? slip : 0;
            if (loop != null) loop.SetActive(State == 0);
            if (loopCut != null) loopCut.SetActive(State != 0);
            Solid();
            Pose();
            // Pose has just turned the parts to the swing's zero angle, so the tied poses must
            // come after it.
            if (State == 0 && upper != null && lower != null)
            {
                upper.localRotation = Quaternion.Euler(tiedUpper);
                lower.localRotation = Quaternion.Euler(tiedLower);
            }
            // Apply the new poses now, so the first frame's tests use them
            Physics.SyncTransforms();
        }

        void Solid()
        {
            foreach (var c in tiedColliders)
                if (c != null) c.enabled = !Free;
            foreach (var c in lowerColliders)
            {
                if (c == null) continue;
                // Its lower part is held, not climbed, until it has slipped
                foreach (var surface in c.GetComponents<Surface>())
                    surface.climbable = Slipped;
            }
        }

        public void LetGoOf(PartyMember member)
        {
            // Only the current holder can let go.
            if (_holder != member) return;
            _holder = null;
            if (_scene != null) StopCoroutine(_scene);
            _scene = null;
            if (exterior != null && exterior.hud != null) exterior.hud.Tip("", 0);
        }

        // Whether the member being played was just caught, jumping into it
        bool CatchJumpers()
        {
            if (exterior == null || !exterior.Active || exterior.Recovering) return false;
            var party = Party.Now;
            var member = party != null ? party.Selected : null;
            if (member == null || member.controller == null || !member.controller.enabled) return false;
            // He let go: carry on down, and leave it alone until he has stepped clear on the ground (he might not have moved yet)
            if (member == _letGoBy)
            {
                // The mark is cleared only once he is on the ground, and even then he is not
                // caught that frame.
                if (!member.controller.IsAirborne) _letGoBy = null;
                return false;
            }
            if (!member.controller.IsAirborne) return false;
            // Near its lower part, between its bend and a little past where it is held
            Vector3 top = lower.position, down = Grip;
            Vector3 dir = (down - top).normalized;
            float reach = (down - top).magnitude + 2.6f;
            Vector3 at = member.controller.Centre;
            // This along is the jumper's distance from the bend along the stem, clamped to the
            // stem plus 2.6 units past the grip. The catch tests the distance from that nearest
            // point, and GoDown starts from the same distance.
            float along = Mathf.Clamp(Vector3.Dot(at - top, dir), 0, reach);
            if ((at - (top + dir * along)).magnitude > catchRadius) return false;
            // Slipped, anyone is slid down. Otherwise Roll is let down and the rest swing.
            if (State == 2)
                _scene = StartCoroutine(GoDown(member, along));
            else
                _scene = StartCoroutine(member.id == "roll"
                    ? LetDown(member)
                    : Take(member, member.controller.Velocity));
            return true;
        }

        IEnumerator Take(PartyMember member, Vector3 velocity)
        {
            member.BeginScene();
            _holder = member;
            var body = member.transform;
            Vector3 from = body.position;
            Quaternion turn = body.rotation;
            // The way he is going pushes it along the swing
            Vector3 stemDir = Quaternion.AngleAxis(_angle, _axis) * along;
            // A linear speed along the swing's tangent, divided by the length, gives radians a
            // second. That is converted to degrees and added to half the swing's own speed, then
            // kept within ±60°/s. Moving 5 units/s along a 12-long vine adds about 24°/s.
            _speed = Mathf.Clamp(_speed * 0.5f + Vector3.Dot(velocity, stemDir) / length * Mathf.Rad2Deg, -60f, 60f);
            for (float t = 0; t < 1f; t += Time.deltaTime / 0.14f)
            {
                Swing(0, Time.deltaTime);
                Hold(member, Mathf.SmoothStep(0, 1, t), from, turn, false);
                yield return null;
            }
            _jumpWasDown = jumpAction != null && jumpAction.action.IsPressed();   // whatever key it was caught with may still be down (the new input)
            if (exterior != null && exterior.hud != null)
                exterior.hud.Tip(exterior.SwingWords(true), 30);
            while (_holder == member)
            {
                float dt = Time.deltaTime;
                bool down = jumpAction != null && jumpAction.action.IsPressed();
                // Letting go is a new press of the jump key (one held since it was caught does not count)
                bool go = jumpAction != null && (jumpAction.action.WasPressedThisFrame() || (down && !_jumpWasDown));
                _jumpWasDown = down;
                float keys = moveAction != null ? Mathf.Clamp(moveAction.action.ReadValue<Vector2>().y, -1f, 1f) : 0;
                // While something else steers him, its input counts instead
                if (member.controller != null && member.controller.pilot != null)
                {
                    var (lead, _, _, hop, _) = member.controller.pilot();
                    keys = Mathf.Clamp(lead.y, -1f, 1f);
                    go = hop;
                }
                // With the flow not playing the swing goes on, but keys and letting go are
                // ignored.
                if (exterior == null || exterior.flow == null || !exterior.flow.IsPlaying)
                {
                    keys = 0;
                    go = false;
                }
                Swing(keys, dt);
                Hold(member, 1f, from, turn, true);
                // A frame with no time passing never lets go.
                if (go && dt > 0) { Release(member); break; }
                yield return null;
            }
            _scene = null;
        }

        // Moves the swing on by one step, with the keys pumping it
        void Swing(float keys, float dt)
        {
            if (dt <= 0) return;
            float u = _angle * Mathf.Deg2Rad;
            // This is a pendulum step. The restoring pull is (pull / length)·sin(angle) in radians
            // a second squared, turned into degrees. With pull 60 and length 12, at 90° that is 5
            // rad/s², about 286°/s².
            float acceleration = -(pull / length) * Mathf.Sin(u) * Mathf.Rad2Deg - slowing * _speed + pump * keys * Mathf.Rad2Deg;
            _speed += acceleration * dt;
            _angle += _speed * dt;
            // It swings no farther than its limit, and bounces back a little off it
            if (Mathf.Abs(_angle) > most)
            {
                _angle = Mathf.Sign(_angle) * most;
                // The speed is only reversed while still heading outward, and then drops to a
                // quarter. A swing already coming back keeps its speed.
                if (_speed * _angle > 0) _speed *= -0.25f;
            }
            Trail(dt);
        }

        void Trail(float dt)
        {
            // The lower part is heavier, and follows a beat behind
            float hang = -_speed * 0.12f;   // the way it is swinging, a beat behind it
            // A damped spring (stiffness 60, damping 8) pulls the trail towards 0.12 of the
            // swing's speed, against it. The trail stays within ±25°.
            _trailSpeed += ((hang - _trail) * 60f - _trailSpeed * 8f) * dt;
            _trail = Mathf.Clamp(_trail + _trailSpeed * dt, -25f, 25f);
        }

        // Where a body clinging to it goes: facing up the stem, its back outward, just off the stem where it is held
        public void ClingPose(out Vector3 at, out Quaternion turn)
        {
            Vector3 grip = Grip;
            Vector3 headUp = (lower.position - grip).normalized;   // up the stem, from the grip
            Vector3 outward = Vector3.ProjectOnPlane(Vector3.Cross(along, Vector3.up), headUp);   // out from the stem, across the swing
            if (outward.sqrMagnitude < 0.0001f) outward = Vector3.ProjectOnPlane(Vector3.forward, headUp);
            outward.Normalize();
            // The body's forward runs up the stem and its up points outward, so its back faces out
            // from the stem.
            turn = Quaternion.LookRotation(headUp, outward);
            float hold = 0.45f;   // a little way up the stem from where it is held
            at = grip + headUp * hold + outward * stemRadius;
        }

        void Hold(PartyMember member, float onIt, Vector3 from, Quaternion turn, bool hop = true)
        {
            Pose();
            ClingPose(out Vector3 at, out Quaternion hangTurn);
            var body = member.transform;
            Vector3 was = body.position;
            body.SetPositionAndRotation(
                Vector3.Lerp(from, at, onIt) + (hop ? Vector3.up * Mathf.Sin(onIt * Mathf.PI) * 0.6f : Vector3.zero),
                Quaternion.Slerp(turn, hangTurn, onIt));
            // Tell its controller how it moved
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            if (member.controller != null) member.controller.Led((body.position - was) / dt, 0.3f, true);
        }

        // Letting go: the body flies on with the vine's motion, plus a little push of its own
        void Release(PartyMember member)
        {
            Vector3 stem = Quaternion.AngleAxis(_angle, _axis) * along;
            // Tangential speed is angular speed in radians times length, so 90°/s on a 12-long
            // vine gives about 18.8 units/s along the stem's tangent. The extra push follows the
            // swing's direction, and at zero speed it goes forward along.
            Vector3 push = stem * (_speed * Mathf.Deg2Rad * length) + along * (pushAlong * Mathf.Sign(_speed == 0 ? 1f : _speed)) + Vector3.up * pushUp;
            _holder = null;
            _letGoBy = member;
            if (exterior != null && exterior.hud != null) exterior.hud.Tip("", 0);
            // It faces the way it is pushed
            var body = member.transform;
            Vector3 level = Vector3.ProjectOnPlane(push, Vector3.up);
            // A nearly upward push has too little level part to face by, so the body faces along
            // instead.
            body.rotation = Quaternion.LookRotation(level.sqrMagnitude > 0.01f ? level.normalized : along, Vector3.up);
            member.EndScene();
            if (member.controller != null && member.controller.enabled)
                member.controller.Launch(push);
            // The vine keeps 80% of its speed after being let go.
            _speed *= 0.8f;
        }

        // Roll is too heavy for it: it slips under him in a few goes, and he is set down where it lets him down
        IEnumerator LetDown(PartyMember member)
        {
            member.BeginScene();
            _holder = member;
            var body = member.transform;
            Vector3 from = body.position;
            Quaternion turn = body.rotation;
            var mind = member.GetComponent<Woodlouse>();
            if (exterior != null && exterior.hud != null) exterior.hud.Tip("", 0);
            // Caught (the swing brought to rest, and it steadied against him)
            for (float t = 0; t < 1f; t += Time.deltaTime / 0.14f)
            {
                Damp(Time.deltaTime);
                Hold(member, Mathf.SmoothStep(0, 1, t), from, turn, false);
                yield return null;
            }
            Witness(snagSound, 2.8f, member);
            if (mind != null) mind.Braced = 1f;
            // It slips, in several goes, kept under his weight
            float[] downs = { .18f, .42f, .66f, 1f };
            float done = 0;
            foreach (float goal in downs)
            {
                float from2 = done;
                for (float u = 0; u < 1f; u += Time.deltaTime / .32f)
                {
                    // Within each 0.32 s go, the slip eases in quadratically over the first 45%
                    // and then holds at the goal. At u 0.225 it is a quarter of the way.
                    float t = Mathf.Lerp(from2, goal, u < .45f ? (u / .45f) * (u / .45f) : 1);
                    _stretch = slip * t;
                    Damp(Time.deltaTime);
                    Hold(member, 1, from, turn, true);
                    if (mind != null) mind.Strained = Mathf.Sin(u * Mathf.PI) * .8f;
                    yield return null;
                }
                done = goal;
                if (snagSound != null && goal < 1 && exterior != null && exterior.changeSound != null)
                    exterior.changeSound.PlayOneShot(snagSound, .6f);
                for (float u = 0; u < .22f; u += Time.deltaTime) { Damp(Time.deltaTime); Hold(member, 1, from, turn, true); yield return null; }
            }
            _stretch = slip;
            State = 2;
            if (story != null) story["ext.vine"] = 2;
            ClingPose(out Vector3 hung, out Quaternion hangTurn);
            Quaternion standing = Quaternion.Euler(0, sagHeading, 0);
            for (float t = 0; t < 1f; t += Time.deltaTime / 0.35f)
            {
                float k = Mathf.SmoothStep(0, 1, t);
                Vector3 was = body.position;
                body.SetPositionAndRotation(
                    Vector3.Lerp(hung, sagTo, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * .3f,
                    Quaternion.Slerp(hangTurn, standing, k));
                if (member.controller != null) member.controller.Led((body.position - was) / Mathf.Max(Time.deltaTime, 0.0001f), 0.3f, true);
                yield return null;
            }
            body.SetPositionAndRotation(sagTo, standing);
            if (member.controller != null) member.controller.Led(Vector3.zero, 0, false);
            // The swing is zeroed so the slipped vine hangs straight and still.
            _angle = _speed = _trail = _trailSpeed = 0;
            Pose();
            Solid();
            Physics.SyncTransforms();
            _holder = null;
            // He is marked as just let go, so the next Update does not catch him again before he
            // has landed.
            _letGoBy = member;
            if (mind != null)
            {
                mind.Braced = 0;
                mind.Strained = 0;
                // He is kept in the scene until the brow wipe has played.
                yield return mind.WipeBrow();
            }
            member.EndScene();
            if (Party.Now != null)
                Party.Now.Place(member, sagTo, standing);
            _scene = null;
        }

        // Slipped, it is caught and slid down to its end, and the body is set down clear of the others
        IEnumerator GoDown(PartyMember member, float caughtAt)
        {
            member.BeginScene();
            _holder = member;
            var body = member.transform;
            Vector3 from = body.position;
            Quaternion turn = body.rotation;
            Vector3 top = lower.position;
            Vector3 grip = Grip;
            float reach = (grip - top).magnitude;
            // The floor keeps a zero-length stem from dividing by zero.
            Vector3 down = (grip - top) / Mathf.Max(reach, 0.001f);
            Vector3 headUp = -down;
            Vector3 outward = Vector3.ProjectOnPlane(Vector3.Cross(along, Vector3.up), headUp).normalized;
            Quaternion hangTurn = Quaternion.LookRotation(headUp, outward);
            // The catch reaches 2.6 past the grip, so the start is clamped back onto the stem.
            float at = Mathf.Clamp(caughtAt, 0, reach);

            Vector3 OnStem(float distance) => top + down * distance + headUp * 0.45f + outward * stemRadius;

            // Onto the stem where it was caught
            for (float t = 0; t < 1f; t += Time.deltaTime / 0.18f)
            {
                float k = Mathf.SmoothStep(0, 1, t);
                Vector3 was = body.position;
                body.SetPositionAndRotation(Vector3.Lerp(from, OnStem(at), k), Quaternion.Slerp(turn, hangTurn, k));
                if (member.controller != null) member.controller.Led((body.position - was) / Mathf.Max(Time.deltaTime, 0.0001f), 0.3f, true);
                yield return null;
            }
            // Sliding down to its end, faster as it goes
            float slide = 1.8f;
            while (at < reach)
            {
                // The slide speeds up from 1.8 to 4.5 units a second at 6 a second, reaching its
                // top after 0.45 s.
                slide = Mathf.MoveTowards(slide, 4.5f, 6f * Time.deltaTime);
                at = Mathf.MoveTowards(at, reach, slide * Time.deltaTime);
                Vector3 was = body.position;
                body.SetPositionAndRotation(OnStem(at), hangTurn);
                if (member.controller != null) member.controller.Led((body.position - was) / Mathf.Max(Time.deltaTime, 0.0001f), 0.3f, true);
                yield return null;
            }
            // Set down where none of the others stands, a little farther along each time
            Vector3 to = sagTo;
            var party = Party.Now;
            // Up to four spots are tried, each 3 units farther along. A joined member within 2.6
            // units of a spot makes it taken.
            for (int i = 0; i < 4 && party != null; i++)
            {
                bool taken = false;
                foreach (var other in party.members)
                    if (other != null && other != member && party.Joined(other)
                        && (other.transform.position - to).sqrMagnitude < 2.6f * 2.6f)
                        taken = true;
                if (!taken) break;
                to += along * 3f;
            }
            Quaternion standing = Quaternion.Euler(0, sagHeading, 0);
            Vector3 start = body.position;
            for (float t = 0; t < 1f; t += Time.deltaTime / 0.3f)
            {
                float k = Mathf.SmoothStep(0, 1, t);
                Vector3 was = body.position;
                body.SetPositionAndRotation(
                    Vector3.Lerp(start, to, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.3f,
                    Quaternion.Slerp(hangTurn, standing, k));
                if (member.controller != null) member.controller.Led((body.position - was) / Mathf.Max(Time.deltaTime, 0.0001f), 0.3f, true);
                yield return null;
            }
            body.SetPositionAndRotation(to, standing);
            _holder = null;
            _letGoBy = member;
            member.EndScene();
            if (party != null)
                party.Place(member, to, standing);
            _scene = null;
        }

        void Damp(float dt)
        {
            // Speed falls by 60°/s each second and the angle by 8° each second. A 40° swing needs
            // 5 s to reach hanging straight.
            _speed = Mathf.MoveTowards(_speed, 0, 60f * dt);
            _angle = Mathf.MoveTowards(_angle, 0, 8f * dt);
            Trail(dt);
        }

        void Update()
        {
            // While it is held or a scene runs, the coroutines drive the swing and Update leaves
            // it alone.
            if (_holder != null || _scene != null) return;
            // A jump into it catches the member being played, near its lower part
            if (State != 0 && CatchJumpers()) return;
            if (State == 1)
            {
                // Under the breeze it sways a little beyond the swing, which settles towards hanging straight down
                float wind = Mathf.Sin(Time.time * 0.9f) * 0.6f + Mathf.Sin(Time.time * 2.3f + 1f) * 0.25f;
                // slowing is raised to 2.4 only for this unheld step, so the free swing settles
                // quickly, then restored right after. A held swing uses the field's own value.
                float was = slowing;
                slowing = 2.4f;
                Swing(0, Time.deltaTime);
                slowing = was;
                Pose(wind * breeze);
            }
            else if (State == 0)
            {
                // Tied, the poses are set every frame so nothing else moves the parts.
                upper.localRotation = Quaternion.Euler(tiedUpper);
                lower.localRotation = Quaternion.Euler(tiedLower);
            }
        }

        void Pose(float extra = 0)
        {
            if (upper == null || lower == null) return;
            // The axis in the attachment's space, so that the bend turns in the way the swing is going
            Vector3 axis = pivot.InverseTransformDirection(_axis);
            upper.localRotation = Quaternion.AngleAxis(_angle + extra, axis);
            lower.localRotation = Quaternion.AngleAxis(_trail + extra * 0.6f, axis);
            // Slipped, the upper part hangs longer
            upper.localScale = new Vector3(1, 1 + _stretch, 1);
            // After its tie is cut it pulls back towards its tied pose a few times, then springs clear
            if (_untie > 0)
            {
                // The spring-back lasts 0.9 s, from _untie 1 down to 0.
                _untie = Mathf.MoveTowards(_untie, 0, Time.deltaTime / .9f);
                // k starts at 1 (fully back in the tied pose), shrinks as _untie squared, and the
                // cosine swings it negative and back. SlerpUnclamped lets a negative k overshoot
                // past the swing's own pose. At _untie 0.5, k = 0.25 × cos 4.5 ≈ -0.05.
                float k = _untie * _untie * Mathf.Cos((1 - _untie) * 9f);
                upper.localRotation = Quaternion.SlerpUnclamped(upper.localRotation, Quaternion.Euler(tiedUpper), k);
                lower.localRotation = Quaternion.SlerpUnclamped(lower.localRotation, Quaternion.Euler(tiedLower), k);
            }
            BendTip(Time.deltaTime);
        }

        // The tip curls back over what it drags across as it swings, and springs straight again once clear
        void BendTip(float dt)
        {
            if (tipParts.Length == 0 || tipParts[0] == null || lower == null) return;
            // Hanging tied, the whip is off to one side and the tip with it, straight; slipped, the lid catches it: the curl is only for the swing
            if (State != 1)
            {
                _tipBend = 0;
                CurlTip();
                return;
            }
            Vector3 top = tipParts[0].position;
            Vector3 straight = lower.TransformDirection(Vector3.down).normalized;
            // The tip's length is given in the lower part's space, so that part's height scale
            // turns it into world units.
            float reach = tipLength * lower.lossyScale.y;
            float want = _tipBend;
            // A bend under 0.25° is taken as straight, and only then is a side chosen afresh.
            if (Mathf.Abs(want) < 0.25f)
            {
                want = 0;
                if (Blocked(top, straight, reach, 0))
                {
                    // It is blocked: bend it back from the way it is swinging, unless the other way needs much less
                    float sign = Mathf.Abs(_speed) > 2 ? (_speed > 0 ? -1f : 1f) : 1f;
                    float a = Least(top, straight, reach, sign, 0);
                    float b = Least(top, straight, reach, -sign, 0);
                    // The preferred side is kept unless it needs more than 20° beyond the other.
                    want = a <= b + 20f ? sign * a : -sign * b;
                }
            }
            else if (Blocked(top, straight, reach, want))
            {
                float sign = Mathf.Sign(want);
                // Still blocked: bend it farther the same way
                want = sign * Least(top, straight, reach, sign, Mathf.Abs(want));
            }
            else
            {
                float eased = Mathf.MoveTowards(want, 0, tipSpring * dt);
                // Springing back only goes as far as stays clear; otherwise the bend is held.
                if (!Blocked(top, straight, reach, eased)) want = eased;
            }
            _tipBend = want;
            CurlTip();
        }

        // Each part's share of the tip's bend: more towards its end, all together the whole
        float TipShare(int part)
        {
            // Shares go 1, 2, 3… over the triangular number, so they always add up to 1. With
            // three parts they are 1/6, 2/6 and 3/6.
            return (part + 1) / (tipParts.Length * (tipParts.Length + 1) / 2f);
        }

        void CurlTip()
        {
            Vector3 axis = lower.InverseTransformDirection(_axis);
            for (int i = 0; i < tipParts.Length; i++)
                if (tipParts[i] != null) tipParts[i].localRotation = Quaternion.AngleAxis(_tipBend * TipShare(i), axis);
        }

        // The least bend one way, from start on, at which it is clear: in steps of 3 degrees, then narrowed down
        float Least(Vector3 from, Vector3 straight, float reach, float way, float start)
        {
            // Bends are tried in 3° steps from start + 3 while below 90. Three halvings then
            // narrow the step to within 0.375°. If nothing clears, 90 is returned.
            for (float f = start + 3f; f < 90f; f += 3f)
                if (!Blocked(from, straight, reach, way * f))
                {
                    float a = f - 3f, b = f;
                    for (int i = 0; i < 3; i++)
                    {
                        float mid = (a + b) / 2;
                        if (Blocked(from, straight, reach, way * mid)) a = mid; else b = mid;
                    }
                    return b;
                }
            return 90f;
        }

        // Whether the tip, bent by so much, would go through something
        bool Blocked(Vector3 from, Vector3 straight, float reach, float bend)
        {
            float share = reach / tipParts.Length;
            float angle = 0;
            Vector3 at = from;
            for (int i = 0; i < tipParts.Length; i++)
            {
                // The bend adds up part by part. With three parts and a bend of 60, the parts
                // point 10°, 30° and 60° from straight.
                angle += bend * TipShare(i);
                Vector3 dir = angle == 0 ? straight : Quaternion.AngleAxis(angle, _axis) * straight;
                Vector3 to = at + dir * share;
                // The first part starts a little down its own way, so that it is not met by the stem's own collider
                Vector3 start = i == 0 ? at + dir * Mathf.Min(tipRadius + 0.08f, share * 0.9f) : at;
                // The capsule is 0.03 fatter than the tip, and triggers never count.
                if (Physics.CheckCapsule(start, to, tipRadius + 0.03f, bendsOn, QueryTriggerInteraction.Ignore)) return true;
                at = to;
            }
            return false;
        }
    }
}
