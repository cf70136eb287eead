using System.Collections.Generic;
using System.Collections;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// The rubber flap, closed over the way down, with the cork wedge laid in the crack between it and
    /// the frame.
    ///
    /// Who may use it, and what using it does, hangs on the story's "roll" step; once story["out"] is set
    /// the way has been taken and the wedge lies where it was thrown.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public class DoorSeal : Interactable
    {
        public Story story;
        public AntController ant;
        public Interactor player;
        public Woodlouse roll;
        public Ending ending;

        [Header("The flap")]
        [Tooltip("What turns to lift the flap: it hangs from this object's x axis.")]
        public Transform hinge;
        [Tooltip("How far it hangs out when left alone, when the woodlouse has tossed its lip up onto his head, when he holds it up, and when it rests on the wedge: degrees from straight down.")]
        public float restAngle = 9f, tossedAngle = 58f, liftedAngle = 76f, proppedAngle = 67f;
        [Tooltip("It swings no further up than this: the strip it hangs from is in the way.")]
        public float highest = 84f;
        [Tooltip("With somebody under it, how fast it gives way to him as he comes, and how fast it comes down after him: degrees a second.")]
        public float givesWay = 240f, comesDown = 160f;
        [Tooltip("The cork wedge in its place under the flap. Hidden until the ant puts it there.")]
        public GameObject wedge;
        [Tooltip("When the wedge works loose: how far it is thrown from its place (in its parent's measure: x is away from the door, into the room; z along the door, less is across the opening the ant went through), how high it hops on the way, and how it lies afterwards, turned from the way it stood.")]
        public Vector3 wedgeThrown = new Vector3(3.4f, 0.62f, -2.6f);
        public float wedgeHops = 0.5f;
        public Vector3 wedgeLies = new Vector3(0f, 34f, 96f);
        [Tooltip("How long it rocks under the rubber before it goes, and how long its fall takes: seconds.")]
        public float wedgeRocks = 1.1f, wedgeFalls = 0.6f;
        [Tooltip("What keeps an upright ant out of the opening. It is in the way whenever the ant does not duck.")]
        public Collider headroom;

        [Header("The way through")]
        [Tooltip("Where the ant pushes at the flap, and where the sign shows. World space.")]
        public Vector3 pushPoint;
        [Tooltip("The mouth of the way through, on the room's side, and the way it leads. World space.")]
        public Vector3 mouth;
        public Vector3 through = Vector3.left;

        [Tooltip("What the ant thinks when it bumps its head: itself, ducking under the rubber.")]
        public Bubble duck = new Bubble();
        [Tooltip("And the words that go with it at the foot of the screen: the key is the one thing a picture cannot say. {0} is Hold, or Press for a player who switches crouching on and off; {1} is the key, or the controller's button, as the player has it.")]
        public string duckWords = "{0} {1} to duck";

        public override Vector3 Point { get { return pushPoint; } }
        public override int Spots { get { return 1; } }
        /// <summary>
        /// The one spot is open only while the roll step is 0.
        /// </summary>
        public override bool SpotOpen(int index) { return story != null && story["roll"] == 0; }

        private AntController Lead
        { get { return Party.Now != null && Party.Now.Leader != null ? Party.Now.Leader : ant; } }
        private Interactor Hands
        {
            get
            { return Party.Now != null && Party.Now.Selected != null && Party.Now.Selected.hands != null
                ? Party.Now.Selected.hands : player; }
        }

        /// <summary>Who must use it: the woodlouse, when anyone else tries at step 2; the ant, when the woodlouse tries at step 3.</summary>
        public override string Needs(Interactor who)
        {
            // Without a story or a travelling woodlouse, no one is named.
            if (story == null || roll == null || !roll.Travels)
                return "";
            int step = story["roll"];
            bool rolled = who.member != null && who.member == roll.Member;
            if (step == 2 && !rolled)
                return "roll";
            if (step == 3 && rolled)
                return "ant";
            return "";
        }

        private float _angle, _target, _speed = 200f;
        private float _flexed = -1f;

        private string DuckTip
        {
            get
            {
                // duckWords may use only {0} and {1}; string.Format throws on any higher index.
                return string.Format(duckWords,
                    Controls.CrouchSwitches ? "Press" : "Hold",
                    Controls.Pad ? Bindings.Label("Crouch", "<Gamepad>/buttonEast") : Bindings.Label("Crouch", "<Keyboard>/ctrl"));
            }
        }

        private bool Left
        { get { return story != null && story["out"] != 0; } }
        private bool IsOpen
        { get { return story != null && story["roll"] >= 4 && !Left; } }
        public override bool Open
        { get { return !Left; } }

        void Start()
        {
            if (story != null)
                story.Restored += Settle;
            Settle();
        }

        void OnDestroy()
        {
            if (story != null) story.Restored -= Settle;
        }

        /// <summary>Put the seal where its story says it is: the flap, the wedge, and what the ant may do under it.</summary>
        public void Settle()
        {
            // IsOpen is false once story["out"] is set, so a flap already gone through rests down.
            _angle = _target = IsOpen ? proppedAngle : restAngle;
            _flexed = -1f;
            // A restore drops whoever lay under the flap; he must call LieOn again.
            _under = null;
            KnowWedge();
            // This matches where LoseWedge leaves the wedge, so a restored game shows it where it
            // landed.
            if (wedge != null) wedge.transform.localPosition = _wedgePlace + (Left ? wedgeThrown : Vector3.zero);
            if (wedge != null) wedge.transform.localRotation = _wedgeTurn * (Left ? Quaternion.Euler(wedgeLies) : Quaternion.identity);
            PutWedge(IsOpen || Left);
            Turn();
        }

        private Vector3 _wedgePlace;
        private Quaternion _wedgeTurn = Quaternion.identity;
        private bool _wedgeKnown;

        // Where the wedge stands in the editor is its place under the flap: remembered once, before
        // anything moves it.
        private void KnowWedge()
        {
            // This must run before anything moves the wedge. Settle and LoseWedge both call it
            // first.
            if (_wedgeKnown || wedge == null) return;
            _wedgeKnown = true;
            _wedgePlace = wedge.transform.localPosition;
            _wedgeTurn = wedge.transform.localRotation;
        }

        /// <summary>
        /// It loses its grip and it goes: it rocks under the rubber, the flap lifts, and the wedge is
        /// thrown clear and lies where it lands while the flap comes back down. A coroutine.
        /// </summary>
        public IEnumerator LoseWedge()
        {
            KnowWedge();
            _under = null;
            Transform cork = wedge != null ? wedge.transform : null;
            float t = 0f;
            while (t < 1f) // it rocks, harder and harder, and the flap trembles with it
            {
                // The amplitude grows from 1 at the start to 10 at the end.
                float a = Mathf.Sin(t * 46f) * (1f + 9f * t * t);
                if (cork != null) cork.localRotation = _wedgeTurn * Quaternion.Euler(0f, a * 0.6f, a);
                // Setting both angle and target leaves LateUpdate nothing to smooth. By the end
                // the flap has sunk 2.4 degrees below proppedAngle.
                _angle = _target = proppedAngle - 2.4f * t * t + 0.5f * Mathf.Sin(t * 46f) * t;
                yield return null;
                t += Time.deltaTime / Mathf.Max(wedgeRocks, 0.01f);
            }
            // and the flap jumps up as it lets go
            LiftTo(proppedAngle + 7f, 0.08f);
            bool dropped = false;
            t = 0f;
            while (t < 1f)
            {
                if (!dropped && t > 0.3f) // and it falls back to rest with a knock, while the wedge is still in the air
                {
                    dropped = true;
                    LiftTo(restAngle, 0.2f);
                    _flexed = 0f;
                }
                float e = 1f - (1f - t) * (1f - t); // eased out, so it slows as it lands
                if (cork != null)
                {
                    cork.localPosition = _wedgePlace + wedgeThrown * e + Vector3.up * (wedgeHops * Mathf.Sin(t * Mathf.PI));
                    cork.localRotation = _wedgeTurn * Quaternion.Euler(wedgeLies * e);
                }
                yield return null;
                t += Time.deltaTime / Mathf.Max(wedgeFalls, 0.01f);
            }
            // If wedgeFalls is shorter than a frame, t jumps past 1 without passing 0.3, so the
            // drop still happens here.
            if (!dropped) { LiftTo(restAngle, 0.2f); _flexed = 0f; }
            // The eased loop stops short of 1, so the wedge is set to its exact final pose. This
            // is the same pose Settle gives once story["out"] is set.
            if (cork != null) { cork.localPosition = _wedgePlace + wedgeThrown; cork.localRotation = _wedgeTurn * Quaternion.Euler(wedgeLies); }
        }

        public void LiftTo(float angle, float seconds)
        {
            _target = angle;
            // The speed is chosen so the move takes the given time from where the flap is now: 7
            // degrees in 0.08 s is 87.5 degrees a second. The 0.01 floor keeps zero seconds from
            // dividing.
            _speed = Mathf.Abs(angle - _angle) / Mathf.Max(seconds, 0.01f);
        }

        /// <summary>
        /// Someone is lying under the flap: while he is, it is raised as far as it takes to clear him,
        /// but no further than highest.
        /// </summary>
        public void LieOn(Woodlouse who) { _under = who; }

        /// <summary>Show the wedge in its place under the flap, or hide it.</summary>
        public void PutWedge(bool there)
        {
            if (wedge != null) wedge.SetActive(there);
        }

        /// <summary>
        /// Pushing at the flap. Once it is propped, the ant is told to duck; at steps 2 and 3 the
        /// woodlouse deals with it; before that the flap only gives a little and the woodlouse is called.
        /// </summary>
        public override void Use(Interactor who)
        {
            if (Left) return;
            int step = story != null ? story["roll"] : 0;
            if (step >= 4)
            {
                who.Think(duck);
                if (who.hud != null) who.hud.Tip(DuckTip, 4.5f);
                return;
            }
            if (step == 3 || step == 2)
            {
                if (roll != null) roll.AtTheSeal(who);
                return;
            }
            who.Nod(24f, Coming);
            _flexed = 0f;
            if (roll != null) roll.Summon(who);
        }

        private float _thick, _back, _long = -1f, _from, _to;
        private Woodlouse _under;
        private const float Air = 0.03f;  // clearance kept between the flap and him
        private const float Coming = 0.35f;  // how close he must be before the flap starts to give way
        private const float ComingDegrees = 10f;
        private static Vector3[] _ball;

        /// <summary>
        /// The angle the flap must reach to clear whoever lies under it: each point sampled over his shell's
        /// meshes, taken in the hinge's space, needs the flap swung past it by its thickness and a little air;
        /// points just out of the flap's reach already ask for a little less.
        /// </summary>
        private float Lying()
        {
            if (hinge == null) return 0f;
            // A negative _long means not yet measured. The size is measured once and not again if
            // the flap's meshes change.
            if (_long < 0f) Measure();
            Transform side = hinge.parent;
            Vector3 hingeAt = hinge.localPosition;
            float reach = Mathf.Max(_thick, _back);
            // This is the diagonal to the flap's far corner: hanging 0.4 with a reach of 0.3 gives
            // 0.5.
            float carried = Mathf.Sqrt(_long * _long + reach * reach);  // the farthest the flap reaches from the hinge
            float most = 0f;
            foreach (MeshFilter mf in _under.Shell)
            {
                Bounds b = mf.sharedMesh.bounds;
                // Points are taken in the hinge's parent, not the hinge, so the flap's current
                // angle does not move them; angles are measured from the flap's rest pose.
                Matrix4x4 m = side.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                foreach (Vector3 e in _ball)
                {
                    // The directions are unit vectors, so the samples lie on the ellipsoid inside
                    // each mesh's bounds, not on its corners.
                    Vector3 p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, e)) - hingeAt;
                    if (p.x < _from || p.x > _to) continue; // beside the flap, not under it
                    // The flap hangs along -y and swings toward -z as its x angle grows, so up and
                    // y place the point in that plane.
                    float up = -p.z, y = -p.y;              // relative to the hinge
                    float r = Mathf.Sqrt(up * up + y * y);
                    // At the hinge itself r would divide by zero in the asin.
                    if (r > carried + Coming || r < 0.0001f) continue; // out of reach, or at the hinge itself
                    // The first term is the point's angle from straight down toward -z; the second
                    // is the extra swing that lets the flap's face pass it by _thick plus Air. A
                    // point 1 below the hinge, with _thick 0.05, needs asin(0.08), about 4.6
                    // degrees. Min keeps asin defined when r is under that gap, and the point then
                    // asks a further 90 degrees.
                    float need = (Mathf.Atan2(up, y) + Mathf.Asin(Mathf.Min(1f, (_thick + Air) / r))) * Mathf.Rad2Deg;
                    if (r > carried)                        // just out of reach: give way a little already
                        need -= ComingDegrees * (r - carried) / Coming;
                    if (need > most) most = need;
                }
            }
            return most;
        }

        // The flap's size, measured once from its meshes in the hinge's space, and a fixed set of
        // directions over a sphere for sampling the shell of whoever lies under it.
        private void Measure()
        {
            Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
            foreach (MeshFilter mf in hinge.GetComponentsInChildren<MeshFilter>())
                if (mf.sharedMesh != null)
                {
                    Bounds b = mf.sharedMesh.bounds;
                    Matrix4x4 m = hinge.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    for (int k = 0; k < 8; k++)
                    {
                        // These are the box's eight corners, one sign per bit of k.
                        Vector3 e = new Vector3(((k & 1) == 0 ? -1f : 1f), ((k & 2) == 0 ? -1f : 1f), ((k & 4) == 0 ? -1f : 1f));
                        Vector3 p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, e));
                        lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
                    }
                }
            _long = Mathf.Max(0f, -lo.y);   // how far the flap hangs below the hinge
            _thick = Mathf.Max(0f, hi.z);   // and how thick it is either side of it
            _back = Mathf.Max(0f, -lo.z);
            _from = lo.x; _to = hi.x;
            if (_ball != null) return;      // the directions are the same every time: built once
            var directions = new List<Vector3> { Vector3.up, Vector3.down };
            for (int i = 1; i < 10; i++)
            {
                // The polar angles are pi*i/10 for i from 1 to 9, which is 18 to 162 degrees, with
                // 18 points 20 degrees apart on each ring. With the poles that makes 164
                // directions. Changing ComingDegrees changes this spacing too.
                float polar = Mathf.PI * i / ComingDegrees, ring = Mathf.Sin(polar);
                for (int j = 0; j < 18; j++)
                {
                    float around = 2f * Mathf.PI * j / 18f;
                    directions.Add(new Vector3(ring * Mathf.Cos(around), Mathf.Cos(polar), ring * Mathf.Sin(around)));
                }
            }
            _ball = directions.ToArray();
        }

        private void Turn()
        {
            // A knock sets it shivering, and the shiver dies away.
            float jolt = _flexed >= 0f ? 9f * Mathf.Exp(-4f * _flexed) * Mathf.Abs(Mathf.Cos(_flexed * 11f)) : 0f;
            if (hinge != null) hinge.localRotation = Quaternion.Euler(_angle + jolt, 0f, 0f);
        }

        // ------------------------------------------------------------------
        // The ant, ducking through the way. The hint comes again at most every seven seconds.

        void Update()
        {
            WatchTheWay();
        }

        // The flap moves in LateUpdate, after whoever is under it has moved.
        void LateUpdate()
        {
            // raised for whoever lies under it, giving way and coming down after him at their own speeds
            float under = _under != null ? Mathf.Min(Lying(), highest) : 0f;
            // A body can only raise the flap above its target. highest bounds the body's demand,
            // not the target.
            float want = Mathf.Max(_target, under);
            // givesWay and comesDown apply only when a body asks for more than the target, and
            // then never slower than the LiftTo speed.
            float speed = under > _target ? Mathf.Max(_speed, _angle > want ? comesDown : givesWay) : _speed;
            _angle = Mathf.MoveTowards(_angle, want, speed * Time.deltaTime);
            if (_flexed >= 0f) // the knock dies away
            {
                // _flexed runs from 0 to 1 over 0.7 seconds; -1 means the flap is still.
                _flexed += Time.deltaTime / 0.7f;
                if (_flexed >= 1f) _flexed = -1f;
            }
            Turn();
        }

        private void WatchTheWay()
        {
            AntController driven = Lead;
            Interactor hands = Hands;
            if (driven == null) return;
            bool ducked = driven.Crouch > 0.6f;
            // headroom blocks the opening except when the flap is propped and the ant is ducking.
            if (headroom != null) headroom.enabled = !(IsOpen && ducked);
            if (!IsOpen || ending == null || ending.Playing || !driven.inputEnabled || !driven.enabled) return;
            // Distance is measured on the ground only.
            Vector3 d = driven.Centre - mouth; d.y = 0f;
            bool close = d.magnitude < 1.5f;
            bool moving = Vector3.Dot(driven.Velocity, through) > 0.15f;
            if (close && ducked && moving) { ending.Play(); return; }
            // The ant must face within 60 degrees of the way through.
            bool bump = close && !ducked && Vector3.Dot(driven.transform.forward, through) > 0.5f;
            // Any frame without a bump restarts the count, so the hint needs 0.8 seconds of
            // unbroken bumping.
            _bumping = bump ? _bumping + Time.deltaTime : 0f;
            if (_bumping > 0.8f && Time.time > _nextThought && hands != null)
            {
                hands.Think(duck);
                if (hands.hud != null) hands.hud.Tip(DuckTip, 4.5f);
                _nextThought = Time.time + 7f;
            }
        }

        private float _bumping, _nextThought;
    }
}
