using System.Collections.Generic;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// A walk for a creature's legs.
    ///
    /// The feet stand where they are put, and each goes to a new place when the step
    /// comes round to its turn, or sooner when it is left too far behind. Held up,
    /// <see cref="Carry"/> keeps the feet drawn in.
    /// </summary>
    [System.Serializable]
    public class Gait
    {
        [Tooltip("The upper and the lower part of each leg, in pairs from the front: left, right, left, right. A lower part does not hang from its upper part: both are put in place every frame.")]
        public Transform[] uppers = new Transform[0];
        public Transform[] lowers = new Transform[0];
        public float upperLength = 0.42f, lowerLength = 0.5f;
        [Tooltip("Where each foot stands when the creature stands at ease, measured from the creature's own place.")]
        public Vector3[] feet = new Vector3[0];

        [Tooltip("When in a step each leg takes its turn to lift, 0 to 1: the leg with the higher number lifts sooner.")]
        public float[] turns = new float[0];
        [Tooltip("How far the creature travels over a foot that stands, in world units.")]
        public float stride = 0.8f;
        [Tooltip("The share of a step that a foot spends in the air.")]
        [Range(0.1f, 0.6f)] public float inAir = 0.4f;
        [Tooltip("How high a foot lifts.")]
        public float lift = 0.13f;
        [Tooltip("A foot that cannot go by the walk comes down within this many seconds: one that is in the air when the creature stops, and one that was left behind and steps out of turn to catch up.")]
        public float comesDown = 0.1f;
        [Tooltip("Which way the knees point, in the creature's own directions: x away from its middle line (turned round for the legs of its left side), y up, z ahead.")]
        public Vector3 knees = new Vector3(0.35f, 1f, 0f);

        [Tooltip("The feet feel for what is under them, as the ant's do: a creature that travels (over cloth, along a cord, up a wall) has its feet on what it walks on, and not where a level floor would be. Off for a creature that keeps to one floor.")]
        public bool feels;
        [Tooltip("How far above its place a foot begins to feel, and how far below it it still finds something to stand on.")]
        public float feelFrom = 0.45f, feelTo = 0.6f;

        Vector3[] _foot, _from, _rest, _way;
        float[] _swing;
        bool[] _hurried;
        int[] _beat;

        /// <summary>How far round it stepped: each leg lifts when this comes round to it.</summary>
        public float Step { get; private set; }
        /// <summary>How far along it is going so far, 0 standing to 1 at full pace.</summary>
        public float Going { get; private set; }

        float _steps;
        bool _known;
        bool _carried;

        /// <summary>
        /// Legs beyond the shortest of the four lists are not moved.
        /// </summary>
        int Count => Mathf.Min(Mathf.Min(uppers.Length, lowers.Length), Mathf.Min(feet.Length, turns.Length));

        /// <summary>Stand up: put the feet where they are at ease, where the creature is.</summary>
        public void Stand(Transform creature)
        {
            int n = Count;
            if (_foot == null || _foot.Length != n)
            {
                _foot = new Vector3[n]; _from = new Vector3[n]; _rest = new Vector3[n]; _way = new Vector3[n]; _swing = new float[n];
                _hurried = new bool[n]; _beat = new int[n];
            }
            for (int i = 0; i < n; i++)
            {
                _rest[i] = creature.TransformPoint(feet[i]);
                _foot[i] = _from[i] = Ground(creature, i, _rest[i]);
                _way[i] = Vector3.zero;
                _swing[i] = 1f;
                _hurried[i] = false;
                // The beat is taken as it stands now, so no foot lifts on the first Walk after
                // standing.
                _beat[i] = Mathf.FloorToInt(_steps + turns[i]);
                Bend(creature, i);
            }
            Going = 0f;
            _known = true;
            _carried = false;
        }

        /// <summary>
        /// Hold it up: the feet drawn in and raised, and the step standing still.
        /// </summary>
        public void Carry(Transform creature, float tuck)
        {
            int n = Count;
            if (n == 0) return;
            if (!_known || _foot.Length != n) Stand(creature);
            for (int i = 0; i < n; i++)
            {
                // With a tuck of 1, a foot is drawn in to 66% across and 88% forward, and raised
                // 0.22.
                var pack = new Vector3(feet[i].x * (1 - 0.34f * tuck), feet[i].y + 0.22f * tuck, feet[i].z * (1 - 0.12f * tuck));
                _rest[i] = _foot[i] = _from[i] = creature.TransformPoint(pack);
                _swing[i] = 1f;
                Bend(creature, i);
            }
            Going = Mathf.MoveTowards(Going, 0f, Time.deltaTime * 6f);
            _carried = true;
        }

        static readonly RaycastHit[] Felt = new RaycastHit[12];

        Vector3 Ground(Transform creature, int leg, Vector3 place)
        {
            if (!feels) return place;
            Vector3 up = creature.up;
            float height = feet[leg].y;
            // Straight down from above the foot first; failing that, back in under the
            // creature's own middle.
            Vector3 body = place - up * height;
            // The foot's place stands its own height off the surface, along the surface's normal.
            if (Feel(body + up * feelFrom, -up, feelFrom + feelTo, out RaycastHit found)) return found.point + found.normal * height;
            Vector3 from = creature.InverseTransformPoint(body);
            Vector3 start = body - up * (feelTo * 0.5f);
            // The second ray goes from half feelTo below the body in toward a point under the
            // creature's middle line, level with the foot front to back.
            Vector3 down = creature.TransformPoint(new Vector3(0f, -feelTo * 0.5f, from.z)) - start;
            if (down.sqrMagnitude > 1e-6f && Feel(start, down.normalized, down.magnitude, out RaycastHit flat)) return flat.point + flat.normal * height;
            return place;
        }

        static bool Feel(Vector3 from, Vector3 way, float reach, out RaycastHit found)
        {
            found = default;
            // Hits come in no set order, hence the search for the nearest. Past twelve hits, the
            // rest are not seen.
            int hits = Physics.RaycastNonAlloc(from, way, Felt, reach, ~0, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                Collider c = Felt[i].collider;
                // Creatures are not something to stand on.
                if (!Living.TryGetValue(c, out bool living)) Living[c] = living = c.GetComponentInParent<Creature>() != null;
                if (!living && Felt[i].distance < nearest) { nearest = Felt[i].distance; found = Felt[i]; }
            }
            return nearest < float.MaxValue;
        }

        // Colliders and whether what they are on is a creature: kept, since the feet feel
        // every frame and the check does not change.
        static readonly Dictionary<Collider, bool> Living = new Dictionary<Collider, bool>();

        /// <summary>Walk: the feet over what has come and gone, and the body standing still.</summary>
        public void Walk(Transform creature, float dt)
        {
            int n = Count;
            if (n == 0) return;
            // Being held up does not carry into walking: the first Walk after a Carry stands up
            // and does nothing else.
            if (!_known || _foot.Length != n || _carried) { Stand(creature); return; }
            Vector3 up = creature.up;
            float went = 0f;
            for (int i = 0; i < n; i++)
            {
                Vector3 place = creature.TransformPoint(feet[i]);
                // Only travel along the ground counts; going up and down does not make a foot
                // step.
                _way[i] = Vector3.ProjectOnPlane(place - _rest[i], up);
                _rest[i] = place;
                went = Mathf.Max(went, _way[i].magnitude);
            }
            // Gone further than a stride since the last frame: there is no stepping from
            // that, so put the feet back down where they belong.
            if (went > stride) { Stand(creature); return; }
            bool moving = went > 0.0004f;
            Going = Mathf.MoveTowards(Going, moving ? 1f : 0f, dt * 6f);
            // This is the frame's share of a step. A full step takes stride / (1 - inAir) of
            // travel, and a foot stands for 1 - inAir of it, so it stands while the creature goes
            // one stride. With 0.8 and 0.4, that is a step every 1.33 units.
            float strode = went * (1f - inAir) / Mathf.Max(stride, 0.01f);
            _steps += strode;
            Step = _steps - Mathf.Floor(_steps);
            for (int i = 0; i < n; i++)
            {
                // Each foot lifts when the step comes round to its turn.
                float of = (_steps + turns[i]);
                int beat = Mathf.FloorToInt(of);
                // A changed beat means the step came round to this leg since the last frame.
                bool came = beat != _beat[i];
                _beat[i] = beat;
                if (_swing[i] >= 1f)
                {
                    // A foot left too far behind steps out of turn, unless a foot beside it
                    // on its side is in the air; one its leg cannot reach any more steps anyway.
                    bool hurried = false;
                    if (!came)
                    {
                        Vector3 goneFor = Vector3.ProjectOnPlane(_foot[i] - _rest[i], up);
                        float astern = _way[i].sqrMagnitude > 1e-10f ? -Vector3.Dot(goneFor, _way[i].normalized) : 0f;
                        // This is near 1 just after its turn and near 0 just before the next. So
                        // the bar for stepping early is 0.35 of a stride just after its turn and
                        // 0.75 just before, when it will lift soon anyway: 0.28 and 0.6 with a
                        // stride of 0.8.
                        float soon = 1f - (of - beat);
                        // A foot also steps early when it is more than 0.8 of a stride off in any
                        // direction; 0.64 is 0.8 squared.
                        bool reaching = astern > stride * (0.75f - 0.4f * soon) || goneFor.sqrMagnitude > stride * stride * 0.64f;
                        // Legs two apart in the list are neighbours on the same side.
                        bool shared = i >= 2 && _swing[i - 2] < 1f || i + 2 < n && _swing[i + 2] < 1f;
                        float scale = uppers[i].parent != null ? uppers[i].parent.lossyScale.x : 1f;
                        // A foot past 97% of the leg's full length, at the scale of the leg's
                        // parent, steps whatever the others are doing.
                        bool overreached = (_foot[i] - uppers[i].position).magnitude > (upperLength + lowerLength) * scale * 0.97f;
                        hurried = (reaching && !shared) | overreached;
                    }
                    if (came || hurried) { _swing[i] = 0f; _from[i] = _foot[i]; _hurried[i] = hurried; }
                }
                if (_swing[i] < 1f)
                {
                    // It is aimed half a stride ahead of its rest, so it lands ahead and falls
                    // about as far behind by its next turn.
                    Vector3 there = _rest[i] + (moving && _way[i].sqrMagnitude > 1e-10f ? _way[i].normalized * (stride * 0.5f) : Vector3.zero);
                    float downFor = dt / Mathf.Max(comesDown, 0.01f);
                    // A foot in the air lands once the step has moved on by inAir. A hurried one
                    // lands within comesDown seconds at the latest. With no travel, every foot in
                    // the air comes down in that time.
                    _swing[i] += moving ? (_hurried[i] ? Mathf.Max(strode / inAir, downFor) : strode / inAir) : downFor;
                    float t = Mathf.Clamp01(_swing[i]);
                    if (feels) there = Ground(creature, i, there);
                    // The foot is eased at both ends, and lifted most, by lift, halfway through.
                    _foot[i] = Vector3.Lerp(_from[i], there, t * t * (3 - 2 * t)) + up * (Mathf.Sin(t * Mathf.PI) * lift);
                }
                Bend(creature, i);
            }
        }

        void Bend(Transform creature, int leg)
        {
            // An x of 0 counts as the right side.
            float side = feet[leg].x < 0 ? -1 : 1;
            Vector3 knee = creature.TransformDirection(new Vector3(knees.x * side, knees.y, knees.z));
            Creature.Reach(uppers[leg], lowers[leg], upperLength, lowerLength, _foot[leg], knee);
        }
    }
}
