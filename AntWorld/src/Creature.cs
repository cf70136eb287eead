using System.Collections;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// Someone the ant talks to. It says what it says, in the order it is asked.
    ///
    /// A creature is a set of primitives animated by coroutines. Idle is its life while nobody speaks
    /// to it; the acts that speak are scenes.
    ///
    /// The script decides what is said and when; the mesh only moves.
    /// </summary>
    public abstract class Creature : Interactable
    {
        [Header("Who it is")]
        [Tooltip("The name of its mark in the story, and of everything saved about it.")]
        public string id;
        [Tooltip("Its face, for the map.")]
        public Sprite portrait;
        [Tooltip("Where its bubbles hang: its head.")]
        public Transform head;

        [Header("The game")]
        public Story story;
        public BubbleScreen screen;
        public AntController ant;

        [Tooltip("What it can say. Which bubble is which is written in the creature's own script.")]
        public Bubble[] bubbles = new Bubble[0];
        public float bubbleLift = 0.8f;

        [Tooltip("The ant has met it once it has been this near, in world units. From then on it is on the map.")]
        public float meetAt = 8f;

        /// <summary>Whether there is nothing left for it to do.</summary>
        public abstract bool Content { get; }

        /// <summary>Sets the body's limbs, antennae and mouth to what its story stage says.</summary>
        protected abstract void Settle();
        /// <summary>Holds the body still as its scene ends.</summary>
        public abstract void Pose();
        /// <summary>What happens when the ant stands right in front of it and means it.</summary>
        protected abstract void Meet(Interactor player, string offered);

        /// <summary>The body a conversation turns towards: whoever is leading the party, or else the ant.</summary>
        protected AntController Lead =>
            Party.Now != null && Party.Now.Leader != null ? Party.Now.Leader : ant;

        private PartyMember _member;
        private bool _memberAsked;
        /// <summary>Who it is at an encounter; null where it only stands at the place. It is got lazily,
        /// on first asking.</summary>
        public PartyMember Member
        {
            get
            {
                // The flag caches a missing component too, so GetComponent is not asked again
                // every frame when there is none.
                if (!_memberAsked)
                {
                    _memberAsked = true;
                    _member = GetComponent<PartyMember>();
                }
                return _member;
            }
        }
        /// <summary>Whether it travels with the party. A creature that has not joined still stands where it is
        /// and still waits to be spoken to.</summary>
        public bool Travels => Member != null && Member.Joined;
        /// <summary>
        /// Where it stands on the map. A creature may be moved off its mark, so the map asks for it
        /// rather than read its transform.
        /// </summary>
        public virtual Vector3 MapPlace => transform.position;

        /// <summary>Whether the ant has met it. It is only on the map once this is so.</summary>
        public bool Met => story != null && story[id + ".met"] != 0;
        /// <summary>The last thing it said, or null if it has said nothing. Read for the map.</summary>
        public Bubble LastBubble
        {
            get
            {
                int n = story != null ? story[id + ".says"] - 1 : -1;
                // The story holds number + 1, so 0, or a number past the array, reads as null.
                return n < 0 || n >= bubbles.Length ? null : bubbles[n];
            }
        }

        public override Vector3 Point => head != null ? head.position : transform.position;
        public override bool Open => !Acting && !Travels;

        protected int Stage
        {
            // Without a story the stage reads 0 and writes are lost.
            get => story != null ? story[id] : 0;
            set { if (story != null) story[id] = value; }
        }

        protected bool Acting => _act != null;
        /// <summary>
        /// The coroutine of the scene it is playing, or null where it is not.
        /// </summary>
        public Coroutine Scene => _act;
        /// <summary>Seconds it has been alive.</summary>
        protected float Clock { get; private set; }

        private Coroutine _act;
        private Collider[] _solid;
        private Vector3 _stoodAt;
        private Quaternion _faced;

        protected virtual void Start()
        {
            if (story != null) story.Restored += OnRestored;
            Settle();
        }

        protected virtual void OnDestroy()
        {
            if (story != null) story.Restored -= OnRestored;
        }

        /// <summary>
        /// Puts the creature back to its stage when the story is restored, wherever its act had got to.
        /// The stage is re-read, because it may have changed since the creature last looked.
        /// </summary>
        private void OnRestored()
        {
            // The act is stopped before Settle so the old scene cannot move the body after it has
            // been set to its stage.
            if (_act != null) StopCoroutine(_act);
            _act = null;
            Settle();
        }

        /// <summary>Plays a scene and returns its coroutine, which ends when the whole scene has run.</summary>
        public Coroutine Play(IEnumerator scene)
        {
            Act(scene);
            return _act;
        }

        private void LateUpdate()
        {
            // Time.deltaTime follows the time scale, so blinking stops while the game is paused.
            Clock += Time.deltaTime;
            // The ant has come up to it: that is meeting it.
            AntController lead = Lead;
            // A creature that is itself the leader never meets itself.
            if (!Met && lead != null && lead.transform != transform && story != null &&
                (lead.Centre - Point).sqrMagnitude < meetAt * meetAt)
                story[id + ".met"] = 1;
            Idle();
            // Pose runs after Idle every frame, so whatever it sets for a part wins over Idle's
            // setting.
            Pose();

            // When the mesh has moved, the physics scene is brought up to date, unless it travels with the party.
            if (transform.position != _stoodAt || transform.rotation != _faced)
            {
                _stoodAt = transform.position;
                _faced = transform.rotation;
                // Collider queries such as ClosestPoint in AntInTheWay read the physics scene. It
                // is synced only on frames when the body really moved.
                if (!Travels) Physics.SyncTransforms();
            }
        }

        public override void Use(Interactor player)
        {
            // A second Use while a scene plays is dropped.
            if (Acting || story == null) return;
            story[id + ".met"] = 1; // spoken to is met, whether or not it has a word for this step
            Meet(player, player.Offered);
        }

        /// <summary>What it does when nobody is speaking to it: pacing, looking about.</summary>
        protected virtual void Idle() { }

        protected void Say(int number, int stress = -1)
        {
            if (number < 0 || number >= bubbles.Length) return;
            // A number outside the array is ignored: nothing is written or shown.
            if (story != null) story[id + ".says"] = number + 1; // (+1 so that "said nothing" is unwritten)
            if (screen == null) return;
            Bubble said = bubbles[number];
            // A negative stress shows the bubble unchanged.
            screen.Say(head != null ? head : transform, stress < 0 ? said : said.Stressing(stress), bubbleLift);
        }

        /// <summary>Leaves off speaking, without taking up an action of its own.</summary>
        protected void Hush()
        {
            // It only hides the bubble when it is this creature's own, so another speaker is not
            // cut off.
            if (screen != null && screen.Showing != null &&
                screen.Speaker == (head != null ? head : transform))
                screen.Hide();
        }

        protected void Act(IEnumerator scene)
        {
            // Only one act runs at a time; a new one stops the old.
            if (_act != null) StopCoroutine(_act);
            // A creature travelling with the party tells its member that a scene begins.
            if (Travels) Member.BeginScene();
            _act = StartCoroutine(Run(scene));
        }

        private IEnumerator Run(IEnumerator scene)
        {
            yield return scene;
            // Cleared before EndScene, so the member already sees the creature as not acting.
            _act = null;
            if (Member != null) Member.EndScene();
        }

        /// <summary>
        /// Ends its act where it stands, stops speaking and puts its body at rest.
        /// </summary>
        public void Interrupt()
        {
            if (_act != null) StopCoroutine(_act);
            _act = null;
            Hush();
            Rest();
        }

        /// <summary>Puts its body at rest.</summary>
        protected virtual void Rest() { }

        /// <summary>
        /// Another object has gone by: how, and where. What happens then is the creature's own word.
        /// </summary>
        public virtual void React(string how, Vector3 at) { }

        /// <summary>Whether a story point this creature holds is open. None is, unless a creature says so.</summary>
        public virtual bool PointOpen(StoryPoint point) => false;

        /// <summary>What a story point still needs before the one at it may pass; empty where it needs nothing.</summary>
        public virtual string PointNeeds(StoryPoint point, Interactor who) => "";

        /// <summary>
        /// What happens when someone reaches a story point this creature holds.
        /// </summary>
        public virtual void AtPoint(StoryPoint point, Interactor who) { }

        /// <summary>Runs <paramref name="set"/> from 0 up to 1 over a number of seconds, ending on 1.</summary>
        protected static IEnumerator Over(float seconds, System.Action<float> set)
        {
            // The floor of 0.01 s keeps a zero duration from dividing by zero; such a run ends
            // within a frame or two. set(0) always runs first and set(1) last.
            for (float t = 0f; t < 1f; t += Time.deltaTime / Mathf.Max(seconds, 0.01f))
            {
                set(t);
                yield return null;
            }
            set(1f);
        }

        /// <summary>Waits a number of seconds of game time, rather than a number of frames.</summary>
        protected static IEnumerator Wait(float seconds)
        {
            // Zero or negative seconds ends without waiting a frame.
            for (float t = 0; t < seconds; t += Time.deltaTime) yield return null;
        }

        /// <summary>Whether the ant leading the party stands in the way of this step. Never while the creature
        /// travels with the party.</summary>
        protected bool AntInTheWay(Vector3 step)
        {
            AntController ahead = Lead;
            if (ahead == null || ahead.transform == transform || step.sqrMagnitude < 1e-10f || Travels) return false;
            // The colliders are gathered once, on the first test, so colliders added later are not
            // seen.
            if (_solid == null) _solid = GetComponentsInChildren<Collider>();
            Vector3 from = ahead.Centre;
            // Moving the creature by step brings it as close as moving the ant back by step would.
            // So the ant's centre is shifted back and tested against the creature's still
            // colliders.
            Vector3 shifted = from - step;
            float pad = Mathf.Max(0f, ahead.rideHeight - Mathf.Max(0.1f, 2f * step.magnitude));
            foreach (Collider part in _solid)
            {
                if ((part.ClosestPoint(shifted) - shifted).sqrMagnitude >= pad * pad) continue;
                // It only counts if the step heads towards the ant, so a creature touching the ant
                // can still step away from it.
                if (Vector3.Dot(step, from - part.ClosestPoint(from)) > 0f) return true;
            }
            return false;
        }

        protected IEnumerator WalkTo(Vector3 to, float speed, System.Action<float> stepped = null,
                                     bool backwards = false)
        {
            while (true)
            {
                Vector3 toGo = to - transform.position;
                float left = toGo.magnitude;
                float step = speed * Time.deltaTime;
                Vector3 aim = Vector3.ProjectOnPlane(backwards ? -toGo : toGo, Vector3.up);
                // 0.0004 is 0.02 units squared; nearer than that, the look direction is too small
                // to trust and the facing is held.
                if (aim.sqrMagnitude > 0.0004f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation,
                                                                  Quaternion.LookRotation(aim.normalized, Vector3.up),
                                                                  420f * Time.deltaTime);
                bool arrives = left <= step;
                Vector3 next = arrives ? toGo : toGo / left * step;
                // While blocked it waits a frame without moving, but it has already turned towards
                // its goal.
                if (AntInTheWay(next)) { yield return null; continue; }
                if (arrives)
                {
                    // The last step lands exactly on the target. The callback then gets the
                    // distance left, not the full step.
                    transform.position = to;
                    stepped?.Invoke(left);
                    yield break;
                }
                transform.position += next;
                stepped?.Invoke(step);
                yield return null;
            }
        }

        /// <summary>Turns the whole body to face a point, on the horizontal plane.</summary>
        protected IEnumerator TurnTo(Vector3 point, float degreesPerSecond = 300f)
        {
            var aim = Vector3.ProjectOnPlane(point - transform.position, Vector3.up);
            // 1e-4 is 0.01 units squared; a point on or straight above the body gives no turn.
            if (aim.sqrMagnitude < 1e-4f) yield break;
            yield return TurnTo(Quaternion.LookRotation(aim.normalized), degreesPerSecond);
        }

        /// <summary>Turns the whole body to a rotation. <see cref="WalkTo"/> already keeps the body
        /// pointed along its travel; this is for a turn that does not follow a walk.</summary>
        protected IEnumerator TurnTo(Quaternion facing, float degreesPerSecond = 300f)
        {
            while (Quaternion.Angle(transform.rotation, facing) > 0.5f)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation, facing,
                                                              degreesPerSecond * Time.deltaTime);
                yield return null;
            }
            // Within 0.5° it snaps, so the loop always ends on the exact rotation.
            transform.rotation = facing;
        }

        /// <summary>The parts' rotations now, for putting them back when the scene that moved them lets go.</summary>
        protected static Quaternion[] RestOf(Transform[] parts)
        {
            var rest = new Quaternion[parts.Length];
            for (int i = 0; i < parts.Length; i++) rest[i] = parts[i].localRotation;
            return rest;
        }

        /// <summary>How open the eyelids are: 1 open, dipping to no less than 0.08 in a blink of 0.14 seconds
        /// every 4.3 seconds.</summary>
        protected float Blink()
        {
            float t = Clock % 4.3f;
            // Within the first 0.14 s of each cycle the lid goes 1 → 0.08 at 0.07 s → back towards
            // 1. The floor keeps it from closing fully.
            return t >= 0.14f ? 1f : Mathf.Max(0.08f, Mathf.Abs(Mathf.Cos(t / 0.14f * Mathf.PI)));
        }

        /// <summary>
        /// Aims a two-bone limb so that its end reaches for a point, with the foot still reaching when
        /// the point is too far: a limb that cannot be bent into a triangle is stretched and pointed
        /// at it. The lengths are measured in the scale of the limb's parent.
        /// </summary>
        public static void Reach(Transform upper, Transform lower, float upperLength, float lowerLength,
                                 Vector3 foot, Vector3 bend)
        {
            var shoulder = upper.position;
            var wish = foot - shoulder;
            float dist = Mathf.Max(wish.magnitude, 1e-4f);
            float own = upper.parent != null ? upper.parent.lossyScale.x : 1f;
            // Stretch starts at 99.5% of full reach, so the knee never locks exactly straight.
            // Example: bones 1 and 1, parent scale 1, foot 3 away: stretch = 3 / 1.99 ≈ 1.508.
            float stretch = Mathf.Max(1f, dist / ((upperLength + lowerLength) * own * 0.995f));
            float upperSpan = upperLength * own * stretch, lowerSpan = lowerLength * own * stretch;
            // Law of cosines: this is the cosine of the angle at the shoulder between the
            // shoulder-to-foot line and the upper bone. It is clamped so the square root below
            // never takes a negative number.
            float along = Mathf.Clamp((upperSpan * upperSpan + dist * dist - lowerSpan * lowerSpan) / (2f * upperSpan * dist), -1f, 1f);
            var straight = wish / dist;
            // Only the part of the bend at right angles to the reach counts. Where bend runs along
            // the reach, the knee bends towards world up.
            var off = bend - straight * Vector3.Dot(bend, straight);
            off = off.sqrMagnitude > 1e-4f ? off.normalized : Vector3.up;
            var knee = shoulder + (straight * along + off * Mathf.Sqrt(1f - along * along)) * upperSpan;
            upper.rotation = Quaternion.LookRotation(knee - shoulder, off);
            // Both bones are lengthened along local z, the axis LookRotation points at the target,
            // by the same factor as the lengths above.
            upper.localScale = new Vector3(1f, 1f, stretch);
            lower.position = knee;
            lower.rotation = Quaternion.LookRotation(foot - knee, off);
            lower.localScale = new Vector3(1f, 1f, stretch);
        }

        /// <summary>The start-and-stop ease of motion that is asked to accelerate and decelerate.</summary>
        protected static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            // Smoothstep: Smooth(0.25) = 0.15625, Smooth(0.5) = 0.5, with zero slope at 0 and 1.
            return t * t * (3f - 2f * t);
        }

        /// <summary>A full sine hump over 0..1.</summary>
        protected static float Arc(float t) => Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI);
    }
}
