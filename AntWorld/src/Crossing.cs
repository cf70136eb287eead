using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// A piece of the place that is told in steps. Each state is a set of poses
    /// of its parts (where each one is, and how it turns). A change is the way
    /// from one state to another, with its own clock and its own manner: a fall,
    /// a spring, a swing or a topple.
    ///
    /// The state is kept in the story under the thing's own mark. It is read true
    /// at once, or only when the checkpoint that stands for the change is played.
    /// A change happens in one of three ways:
    ///  - somebody pushes off from one of its parts with a jump;
    ///  - the last one on it leaves it;
    ///  - somebody acts on it while standing there.
    /// The colliders that go with it move with it. In one state, one part can dip
    /// and shiver under whoever stands on it.
    /// </summary>
    [DefaultExecutionOrder(-20)]
    public class Crossing : MonoBehaviour
    {
        public string id = "";
        public Part[] parts = new Part[0];
        public Change[] changes = new Change[0];
        [Tooltip("The colliders that move with the parts: who stands on one of these stands on this thing.")]
        public Collider[] solid = new Collider[0];
        public Story story;

        [Header("A warning before it gives (the cracked stalk)")]
        [Tooltip("In this state, the part dips under whoever stands on it, and shivers now and then.")]
        public int dipsIn = -1;
        public int dipPart;
        public Vector3 dipAngles = new Vector3(4f, 0f, 0f);
        public float dipDown = 0.06f;

        private readonly HashSet<Collider> _solid = new HashSet<Collider>();
        private Coroutine _move;
        private float _dip, _dipSpeed, _shiver, _dipLeft;

        public int State { get; private set; }
        /// <summary>The state being shown now: State at rest, or the end of the change while it plays.</summary>
        public int Shown { get; private set; }
        /// <summary>The change that has begun but is not yet read true (its checkpoint has not been played).</summary>
        public Change Pending { get; private set; }
        public bool Moving => _move != null;

        /// <summary>
        /// Crossings with the same id share one entry in the story.
        /// </summary>
        private string Mark => $"ext.{id}";

        private void Awake()
        {
            // Owns knows only the colliders listed at Awake; null entries are left out.
            foreach (var c in solid)
                if (c != null) _solid.Add(c);
        }

        /// <summary>Whether a collider belongs to this crossing.</summary>
        public bool Owns(Collider part) => part != null && _solid.Contains(part);

        /// <summary>The change that happens when somebody jumps off this part, starting from the current state.</summary>
        public Change TakeoffChange(Collider left, string who)
        {
            if (Pending != null || Moving || left == null) return null;
            // Changes are tried in array order, and the first that fits wins.
            foreach (var c in changes)
            {
                if (!c.onTakeoff || c.from != State) continue;
                if (c.who.Length > 0 && c.who != who) continue;
                // Without a story, a change that needs a mark never happens.
                if (c.needs.Length > 0 && (story == null || story[c.needs] < c.needsAtLeast)) continue;
                if (System.Array.IndexOf(c.launch, left) >= 0) return c;
            }
            return null;
        }

        /// <summary>The change that happens when somebody's last footing here is one of these parts. If no parts are listed, any part of it counts.</summary>
        public Change LeaveChange(Collider left, string who)
        {
            if (Pending != null || Moving || left == null) return null;
            foreach (var c in changes)
            {
                if (!c.onLeave || c.from != State) continue;
                if (c.who.Length > 0 && c.who != who) continue;
                if (c.needs.Length > 0 && (story == null || story[c.needs] < c.needsAtLeast)) continue;
                // An empty launch list means any collider of this crossing counts.
                if (c.launch.Length == 0 ? Owns(left) : System.Array.IndexOf(c.launch, left) >= 0) return c;
            }
            return null;
        }

        /// <summary>A change somebody makes by acting on the crossing. It starts from the current state and needs neither a jump nor a leaving.</summary>
        public Change ActionChange(string who)
        {
            if (Pending != null || Moving) return null;
            foreach (var c in changes)
            {
                if (c.onTakeoff || c.onLeave || c.from != State) continue;
                if (c.needs.Length > 0 && (story == null || story[c.needs] < c.needsAtLeast)) continue;
                // An empty who matches anybody.
                if (c.who.Length == 0 || c.who == who) return c;
            }
            return null;
        }

        /// <summary>Carry out a change: animate it now, and read the state true now or at the checkpoint.</summary>
        /// <param name="by">The one whose doing it was, if it came from somebody.</param>
        public void Begin(Change change, bool commitNow, PartyMember by = null)
        {
            if (change == null) return;
            // the dip carries over into the change only if it was showing
            _dipLeft = Shown == dipsIn ? _dip : 0f;
            _dip = _dipSpeed = 0f;
            // While a change is pending, the three Change methods return null, so nothing else
            // starts until Commit or Restore.
            Pending = commitNow ? null : change;
            // Set before animating, so Update leaves the dip alone unless the end state is the dip
            // state, and Moving keeps it off until Run ends.
            Shown = change.to;
            if (commitNow) Set(change.to);
            Animate(change.from, change.to, change.seconds, change.motion, change.clearWhileMoving);
            // so that it is seen and heard to happen
            if (Exterior.Now != null) Exterior.Now.Witness(change.watchArea, change.watchFrom, change.watchAt, change.seconds, change.sound, by);
        }

        /// <summary>Read true the state the current change leads to, at the checkpoint that stands for it.</summary>
        public void Commit()
        {
            if (Pending == null) return;
            Set(Pending.to);
            Pending = null;
        }

        /// <summary>Drop a change that has not been read true yet and go back to the current state.</summary>
        public void Restore()
        {
            if (Pending == null) return;
            Pending = null;
            // Stops the animation and puts every part back in the state still kept.
            Snap(State);
        }

        private void Set(int state)
        {
            State = state;
            if (story != null) story[Mark] = state;
        }

        /// <summary>Go to the state the story says, all at rest, with no change left pending.</summary>
        public void Settle()
        {
            Pending = null;
            int s = story != null ? story[Mark] : 0;
            // The story value is clamped to the states the parts have poses for; with no parts
            // that is 0.
            State = Mathf.Clamp(s, 0, MaxState);
            Snap(State);
        }

        private int MaxState
        {
            get
            {
                int m = 0;
                foreach (var p in parts) if (p != null) m = Mathf.Max(m, p.positions.Length - 1);
                return m;
            }
        }

        /// <summary>Put the whole thing in a state at once, all at rest.</summary>
        public void Snap(int state)
        {
            // Snap also turns back on any colliders a running change had cleared.
            if (_move != null) StopCoroutine(_move);
            _move = null;
            Shown = state;
            _dip = _dipSpeed = _dipLeft = 0f;
            foreach (var p in parts) Pose(p, state, state, 1f, 0f);
            SetColliders(true);
            Physics.SyncTransforms();
        }

        // --- the change, played ------------------------------------------------

        private void Animate(int from, int to, float seconds, Motion motion, bool clear)
        {
            if (_move != null) StopCoroutine(_move);
            _move = StartCoroutine(Run(from, to, seconds, motion, clear));
        }

        private IEnumerator Run(int from, int to, float seconds, Motion motion, bool clear)
        {
            if (clear) SetColliders(false);
            float t = 0f;
            while (t < 1f)
            {
                float wobble;
                float s = Shape(motion, t, out wobble);
                foreach (var p in parts) Pose(p, from, to, s, wobble, motion == Motion.Topple ? Over(t) : -1f);
                // Moved colliders are pushed to the physics scene now, so raycasts such as
                // StandsOn see the new pose in this same frame.
                Physics.SyncTransforms();
                yield return null;
                // The floor of 0.01 s keeps a zero clock from dividing by zero; such a change is
                // posed once at t = 0 and ends on the next frame.
                t += Time.deltaTime / Mathf.Max(seconds, 0.01f);
            }
            _dipLeft = 0f;
            // Shape does not land exactly on 1 (Spring at t = 1 gives about 1.002), and t stops
            // somewhere past 1, so the last pose is set from the end state itself.
            foreach (var p in parts) Pose(p, to, to, 1f, 0f, -1f);
            if (clear) SetColliders(true);
            Physics.SyncTransforms();
            _move = null;
        }

        // how far along the way it is at a moment (0..1 of the clock); wobble is
        // an extra tilt that goes with it

        private static float Shape(Motion motion, float t, out float wobble)
        {
            wobble = 0f;
            switch (motion)
            {
                case Motion.Fall:
                    // it speeds up, then settles a little at the end
                    if (t < 0.55f)
                    {
                        // At t = 0.55 it reaches 1. In the rest it sags back, to 0.96 at t =
                        // 0.775, and is at 1 again at the end.
                        float u = t / 0.55f;
                        return u * u;
                    }
                    float v = (t - 0.55f) / 0.45f;
                    return 1f - 0.08f * Mathf.Sin(v * Mathf.PI) * (1f - v);
                case Motion.Spring:
                    // it goes past the rest, comes back and settles
                    return 1f - Mathf.Exp(-6f * t) * Mathf.Cos(t * 15f);
                case Motion.Swing:
                    // it goes past the rest, swings back the other way and settles, with a wobble
                    float s = 1f - Mathf.Exp(-3.6f * t) * Mathf.Cos(t * 11f);
                    wobble = Mathf.Sin(t * 30f) * Mathf.Exp(-5f * t);
                    return s;
                case Motion.Topple:
                    // it speeds up to the end, then shivers there; the level is given by Over
                    if (t < 0.7f)
                    {
                        float u = t / 0.7f;
                        return u * u;
                    }
                    float w = (t - 0.7f) / 0.3f;
                    wobble = Mathf.Sin(w * Mathf.PI * 2f) * (1f - w) * 0.5f;
                    return 1f;
            }
            return t * t * (3f - 2f * t);
        }

        /// <summary>How far the sideways movement has come in a topple. It slows towards the end and is complete at 0.7 of the clock.</summary>
        private static float Over(float t)
        {
            // At t = 0.35 the level is 1 - 0.5³ = 0.875 while Shape gives only 0.25, so the part
            // goes mostly sideways first and drops after, tipping over its edge.
            float p = Mathf.Clamp01(t / 0.7f);
            return 1f - (1f - p) * (1f - p) * (1f - p);
        }

        private void Pose(Part part, int from, int to, float s, float wobble, float level = -1f)
        {
            if (part == null || part.pivot == null || part.positions.Length == 0) return;
            // a part is there in the states it is shown in, or, while the change
            // is in its first half, in the state it starts from
            bool there = (part.shownIn & (1 << to)) != 0
                || (s < 1f && from != to && (part.shownIn & (1 << from)) != 0 && s < 0.5f);
            if (part.pivot.gameObject.activeSelf != there) part.pivot.gameObject.SetActive(there);
            // A part with fewer poses than there are states keeps its last pose in the later ones.
            // angles is read with the same index, so it needs at least as many entries as
            // positions.
            int a = Mathf.Clamp(from, 0, part.positions.Length - 1);
            int b = Mathf.Clamp(to, 0, part.positions.Length - 1);
            // Unclamped so that Spring and Swing can carry a part past its end pose. Spring at t =
            // 0.2 gives 1 - e^-1.2 · cos 3 ≈ 1.30, thirty percent beyond it.
            Vector3 pos = Vector3.LerpUnclamped(part.positions[a], part.positions[b], s);
            Quaternion rot = Quaternion.SlerpUnclamped(Quaternion.Euler(part.angles[a]),
                                                       Quaternion.Euler(part.angles[b]), s);
            if (level >= 0f)
            {
                // the sideways movement follows the level, not the shape
                var g = Vector3.LerpUnclamped(part.positions[a], part.positions[b], level);
                pos.x = g.x;
                pos.z = g.z;
            }
            // A wobble of 0.5 turns the part up to 3 degrees about x and 1.5 about z.
            if (wobble != 0f) rot *= Quaternion.Euler(wobble * 6f, 0f, wobble * 3f);
            if (_dipLeft != 0f && dipPart >= 0 && dipPart < parts.Length && part == parts[dipPart])
            {
                // the dip fades to nothing over the change
                float f = _dipLeft * Mathf.Clamp01(1f - s);
                Vector3 d = part.pivot.parent != null
                    ? part.pivot.parent.InverseTransformDirection(Vector3.down) : Vector3.down;
                pos += d * (dipDown * f);
                rot *= Quaternion.Euler(dipAngles * f);
            }
            part.pivot.localPosition = pos;
            part.pivot.localRotation = rot;
        }

        private void SetColliders(bool on)
        {
            foreach (var c in solid) if (c != null) c.enabled = on;
        }

        private void Update()
        {
            // Run owns the pose while a change plays; the dip there comes from _dipLeft instead.
            if (dipsIn < 0 || Moving || Shown != dipsIn) return;
            if (dipPart < 0 || dipPart >= parts.Length) return;
            Part p = parts[dipPart];
            if (p == null || p.pivot == null) return;
            float dt = Time.deltaTime;
            // With time stopped the spring is not stepped.
            if (dt <= 0f) return;
            // whoever is on the crossing weighs it down; a little spring makes it shiver
            bool loaded = Loaded();
            float target = loaded ? 1f : 0f;
            // Stiffness 90 against damping 9 is well under critical (2·√90 ≈ 19), so the dip
            // overshoots and rings before it rests. Speed is stepped before position, using the
            // new speed.
            _dipSpeed += ((target - _dip) * 90f - _dipSpeed * 9f) * dt;
            _dip += _dipSpeed * dt;
            if (loaded)
            {
                _shiver -= dt;
                // Each kick comes 1.1 to 2.0 s after the last, and only while loaded; the
                // countdown keeps its value while nobody is on it.
                if (_shiver <= 0f) { _shiver = 1.1f + Random.value * 0.9f; _dipSpeed += 2.4f; }
            }
            int s = Mathf.Clamp(Shown, 0, p.positions.Length - 1);
            // World down in the parent's space, so the part sinks straight down however the parent
            // is turned.
            Vector3 down = p.pivot.parent != null
                ? p.pivot.parent.InverseTransformDirection(Vector3.down) : Vector3.down;
            // The pose is rebuilt from the state's own pose every frame, so the dip never builds
            // up.
            p.pivot.localPosition = p.positions[s] + down * (dipDown * _dip);
            p.pivot.localRotation = Quaternion.Euler(p.angles[s]) * Quaternion.Euler(dipAngles * _dip);
            Physics.SyncTransforms();
        }

        /// <summary>Whether any active, joined party member other than the one given stands on it.</summary>
        public bool Loaded(PartyMember except = null)
        {
            Party party = Party.Now;
            if (party == null) return false;
            foreach (var m in party.members)
            {
                // except lets a caller ask whether somebody other than that member is still on it.
                if (m == null || m == except || !m.gameObject.activeInHierarchy) continue;
                if (!party.Joined(m) || !StandsOn(m)) continue;
                return true;
            }
            return false;
        }

        /// <summary>Whether the member stands on one of its colliders, checked below the member and just ahead of it.</summary>
        public bool StandsOn(PartyMember member)
        {
            AntController ac = member.controller;
            if (ac == null) return false;                        // without a controller nothing stands on it
            Vector3 up = member.transform.up;
            Vector3 start = member.transform.position + up * ac.rideHeight;
            // The ray starts rideHeight above the feet and reaches gripRange + 0.3 below them.
            // Triggers are ignored, and only the nearest hit counts, so other ground in between
            // hides this crossing.
            if (Physics.Raycast(start, -up, out RaycastHit hit,
                                ac.rideHeight + ac.gripRange + 0.3f, ac.groundMask, QueryTriggerInteraction.Ignore)
                && Owns(hit.collider))
                return true;
            // A second ray half a unit ahead catches a member whose middle is already past the
            // edge.
            return Physics.Raycast(start + member.transform.forward * 0.5f, -up, out hit,
                                   ac.rideHeight + ac.gripRange + 0.3f, ac.groundMask, QueryTriggerInteraction.Ignore)
                && Owns(hit.collider);
        }

        /// <summary>One moving part: a transform, its pose in each state, and the states in which it is shown.</summary>
        [System.Serializable]
        public class Part
        {
            public Transform pivot;
            [Tooltip("Its pose in each state, in its parent's space: where its pivot is, and how it is turned.")]
            public Vector3[] positions = new Vector3[0];
            public Vector3[] angles = new Vector3[0];
            [Tooltip("The states it is there in, a bit for each (state 0 the lowest bit). A coil of twine that unrolls is one part, the line it becomes another.")]
            public int shownIn = ~0;
        }

        public enum Motion
        {
            Settle,     // an easing, the whole way there
            Fall,       // speeds up, and settles a little at the end
            Spring,     // past the rest and back, and settles
            Swing,      // past the rest and back the other way, settling out with a wobble
            Topple,     // speeds up, then shivers at the end, its level moving on its own curve
        }

        /// <summary>One way it can change: from one state to another, played with its own clock and manner.</summary>
        [System.Serializable]
        public class Change
        {
            public int from;
            public int to;
            [Tooltip("It happens as somebody pushes off from one of these with a jump (and only then: walking off is a fall).")]
            public bool onTakeoff;
            [Tooltip("It happens as the last one on one of these (none listed: on any part of the thing) leaves it, onto something else or into the air, and counts at once: the dead ivy tears away from the wall.")]
            public bool onLeave;
            public Motion motion;
            [Tooltip("Parts that are in the way of nobody while this change plays (a leaf as it falls): their colliders are off until it is over.")]
            public bool clearWhileMoving;
            [Header("So that it is seen to happen (Exterior.Witness)")]
            [Tooltip("What it sounds like: the stalk cracking, the plate's stay giving.")]
            public AudioClip sound;
            [Tooltip("What moves, in both its poses (world), and where it is best seen from and looked at, should the player's camera not show it.")]
            public Bounds watchArea;
            public Vector3 watchFrom, watchAt;
            public Collider[] launch = new Collider[0];
            [Tooltip("The checkpoint whose landing commits it (Exterior.checkpoints, counted from 0).")]
            public int landing = -1;
            [Tooltip("Whose doing it can be: \"\" anybody, or \"roll\" (his weight), \"snip\" (her cutting).")]
            public string who = "";
            public float seconds = 0.8f;
            [Tooltip("Only once this mark of the story is at least so much (empty: always). The twine round the pipe slips only once the vine it held is cut.")]
            public string needs = "";
            public int needsAtLeast = 1;
        }
    }
}
