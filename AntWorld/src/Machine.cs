using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AntWorld
{
    // The sketched machine: its pieces each hang on a pivot of their own, with a pose for each of their states
    // (<see cref="Pose"/>), so whatever drives the machine moves a piece by its name and state alone.
    //
    // The pose goes straight onto the transform (a coroutine writing localPosition/localRotation), never through a Rigidbody.
    public class Machine : MonoBehaviour
    {
        [System.Serializable]
        public class Part
        {
            // The piece's own pivot, which a <see cref="Pose"/> sets.
            public Transform pivot;

            // What the machine calls it.
            public string name = "";

            // The pose of the piece for each of its states.
            public Pose[] poses = new Pose[0];

            // The renderings the piece switches between by its state: only the one its pose names is on.
            public GameObject[] looks = new GameObject[0];
            /// <summary>
            /// Not saved, so -1 until the piece is first set or finishes a tween.
            /// </summary>
            [System.NonSerialized] public int state = -1;
        }

        [System.Serializable]
        public struct Pose
        {
            /// <summary>
            /// Local to the pivot's parent. The angles are Euler degrees.
            /// </summary>
            public Vector3 position;
            public Vector3 angles;
            // Whether the piece is shown at all in this state.
            public bool shown;
            // Which of the piece's looks is on in this state.
            public int look;
        }

        public Part[] parts = new Part[0];

        [Tooltip("The strings of the machine: each follows its anchors.")]
        public Strand[] strands = new Strand[0];

        [Tooltip("Pip's sketch of it, on a panel of cereal box, and its pages: one for each piece of the machine that is done (what is done drawn solid, what is to do next in outline, the rest faint).")]
        public Renderer sketch;
        public Material[] sketchPages = new Material[0];

        // Shows the sketch's page for how many pieces are done.
        public void SetSketch(int done)
        {
            if (sketch == null || sketchPages.Length == 0) return;
            // A count past the last page shows the last page, and one below zero shows the first.
            sketch.sharedMaterial = sketchPages[Mathf.Clamp(done, 0, sketchPages.Length - 1)];
        }

        [Tooltip("The toy's wheels, which spin as it runs, and its foil tail, which flutters behind it.")]
        public Transform[] toyWheels = new Transform[0];
        public Transform toyTail, toyKey;
        float _tailClock;

        // The toy running at a speed: the wheels spin with it, the key turns while it moves, and the tail flutters faster and wider
        // the faster it goes.
        public void ToyRuns(float speed, float dt)
        {
            foreach (var wheel in toyWheels)
                if (wheel != null) wheel.Rotate(Vector3.right, speed * dt * 360f / 1.6f, Space.Self);
            // A steady 240° a second while moving, whatever the speed.
            if (toyKey != null && speed > 0f) toyKey.Rotate(Vector3.forward, -dt * 240f, Space.Self);
            _tailClock += dt * (2f + speed * 1.4f);
            // The clock runs at 2 + 1.4 × speed, so the tail moves even at rest. Pitch sways up to
            // 4° × min(1, speed), which is none at rest. Yaw sways up to 18° × min(1, 0.2 + 0.3 ×
            // speed): 3.6° at rest, and full from speed 2.67 on.
            if (toyTail != null)
                toyTail.localRotation = Quaternion.Euler(4f * Mathf.Sin(_tailClock * 1.7f) * Mathf.Min(1f, speed), 18f * Mathf.Sin(_tailClock) * Mathf.Min(1f, 0.2f + speed * 0.3f), 0f);
        }

        readonly Dictionary<string, Part> _byName = new();
        readonly Dictionary<Part, Coroutine> _moving = new();
        void Awake() { Index(); }
        void Index()
        {
            _byName.Clear();
            // A later part with the same name replaces an earlier one. Parts without a pivot or
            // name cannot be looked up.
            foreach (var part in parts)
                if (part != null && part.pivot != null && !string.IsNullOrEmpty(part.name)) _byName[part.name] = part;
        }
        /// <summary>
        /// Indexes on first use if called before Awake, and an empty index is rebuilt on every
        /// call. An unknown name gives null.
        /// </summary>
        public Part this[string name] { get { if (_byName.Count == 0) Index(); return _byName.TryGetValue(name, out var part) ? part : null; } }
        public Transform Pivot(string name) => this[name]?.pivot;
        public int StateOf(string name) => this[name]?.state ?? -1;

        // Sets a piece on its own pivot to a state at once, stopping any tween it has (<see cref="Tween"/>).
        public void Set(string name, int state)
        {
            var part = this[name];
            if (part == null || part.poses.Length == 0) return;
            // Stopped so the tween cannot overwrite this pose on a later frame.
            if (_moving.TryGetValue(part, out var running) && running != null) StopCoroutine(running);
            _moving.Remove(part);
            // A state out of range goes to the nearest pose.
            state = Mathf.Clamp(state, 0, part.poses.Length - 1);
            var pose = part.poses[state];
            part.pivot.localPosition = pose.position;
            part.pivot.localRotation = Quaternion.Euler(pose.angles);
            Look(part, pose.look);
            if (part.pivot.gameObject.activeSelf != pose.shown) part.pivot.gameObject.SetActive(pose.shown);
            part.state = state;
        }

        // Switches on the one look of a piece, and the others off.
        static void Look(Part part, int look)
        {
            for (int k = 0; k < part.looks.Length; k++)
                if (part.looks[k] != null && part.looks[k].activeSelf != (k == look))
                    part.looks[k].SetActive(k == look);
        }

        // Every piece to its state, strings last (they follow the pieces): the whole machine at once.
        public void SetAll(System.Func<string, int> stateOf)
        {
            foreach (var part in parts)
                if (part != null && part.pivot != null) Set(part.name, stateOf != null ? stateOf(part.name) : 0);
            // Pushes the new transforms to physics before the strings rebuild.
            Physics.SyncTransforms();
            foreach (var strand in strands)
                if (strand != null) strand.Rebuild();
        }

        // Tweens one piece to a state on its own pivot over a number of seconds. A tween the piece already has is replaced.
        public Coroutine Tween(string name, int to, float seconds, System.Func<float, float> shape = null)
        {
            var part = this[name];
            if (part == null || part.poses.Length == 0) return null;
            // The new tween starts from wherever the old one left the pivot, so nothing jumps.
            if (_moving.TryGetValue(part, out var running) && running != null) StopCoroutine(running);
            var coroutine = StartCoroutine(Move(part, to, seconds, shape));
            // Move always yields at least once, so its own removal from _moving comes after this
            // entry is made.
            _moving[part] = coroutine;
            return coroutine;
        }

        IEnumerator Move(Part part, int to, float seconds, System.Func<float, float> shape)
        {
            to = Mathf.Clamp(to, 0, part.poses.Length - 1);
            var fromPosition = part.pivot.localPosition;
            var fromTurn = part.pivot.localRotation;
            var target = part.poses[to];
            // A hidden piece that will show appears before it moves. One that will hide does so
            // only at the end.
            if (!part.pivot.gameObject.activeSelf && target.shown)
            {
                Look(part, target.look);
                part.pivot.gameObject.SetActive(true);
            }
            var toTurn = Quaternion.Euler(target.angles);
            // Scaled time, so a tween stands still while the time scale is zero. The length is at
            // least 0.01 s, so a zero length ends after about a frame.
            for (float t = 0f; t < 1f; t += Time.deltaTime / Mathf.Max(seconds, 0.01f))
            {
                // Smoothstep by default: t = 0.25 gives 0.156, and t = 0.5 gives 0.5.
                float a = shape != null ? shape(t) : t * t * (3f - 2f * t);
                // Unclamped, so a shape that overshoots, like Spring, carries the piece past its
                // pose.
                part.pivot.localPosition = Vector3.LerpUnclamped(fromPosition, target.position, a);
                part.pivot.localRotation = Quaternion.SlerpUnclamped(fromTurn, toTurn, a);
                yield return null;
            }
            // Snapped exactly, because the loop ends short of t = 1 and a shape need not end at 1.
            part.pivot.localPosition = target.position;
            part.pivot.localRotation = toTurn;
            Look(part, target.look);
            if (part.pivot.gameObject.activeSelf != target.shown) part.pivot.gameObject.SetActive(target.shown);
            part.state = to;
            _moving.Remove(part);
        }

        public bool Moving(string name) { var part = this[name]; return part != null && _moving.ContainsKey(part); }

        // The world pose a piece's pivot has in a state, without moving it there.
        public void PoseInWorld(string name, int state, out Vector3 position, out Quaternion rotation)
        {
            var part = this[name];
            // The machine's own pose for an unknown piece or one without poses.
            position = transform.position; rotation = transform.rotation;
            if (part == null || part.poses.Length == 0) return;
            var pose = part.poses[Mathf.Clamp(state, 0, part.poses.Length - 1)];
            var parent = part.pivot.parent;
            position = parent != null ? parent.TransformPoint(pose.position) : pose.position;
            rotation = parent != null ? parent.rotation * Quaternion.Euler(pose.angles) : Quaternion.Euler(pose.angles);
        }

        // The strings follow their pieces once the pieces have moved for the frame.
        void LateUpdate()
        {
            foreach (var strand in strands)
                if (strand != null && strand.isActiveAndEnabled) strand.Follow();
        }

        // Stock shapes. The drop: a swift fall and a small bounce at the end. The spring: overshoot and settle. The tip: a slow
        // start that speeds up, and a small wobble at the end.
        public static float Drop(float t)
        {
            // Reaches 1 at t = 0.7, then dips back by at most about 3.5% near t = 0.81, and ends
            // at 1.
            if (t < 0.7f) return (t / 0.7f) * (t / 0.7f);
            float s = (t - 0.7f) / 0.3f; return 1f - 0.06f * Mathf.Sin(s * Mathf.PI) * (1f - s);
        }
        /// <summary>
        /// Overshoots by about 23% at t ≈ 0.24 (π / 13). At t = 1 it is about 0.998, not 1.
        /// </summary>
        public static float Spring(float t) => 1f - Mathf.Exp(-6f * t) * Mathf.Cos(t * 13f);
        public static float Tip(float t)
        {
            // Reaches 1 at t = 0.75 (t = 0.375 gives 0.125), then makes one wobble of under 5%
            // either way and ends at 1.
            if (t < 0.75f) { float a = t / 0.75f; return a * a * a; }
            float s = (t - 0.75f) / 0.25f; return 1f - 0.05f * Mathf.Sin(s * Mathf.PI * 2f) * (1f - s);
        }
    }
}
