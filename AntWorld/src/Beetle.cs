/*
 * Runs Beetle's part in the story. While the Stage is Stuck he shows that the marble blocks his
 * train. When Roll comes to the marble, either through its StoryPoint or by meeting him after
 * hearing him, Cleared plays the scene that rolls the marble away, starts the train, tosses the
 * spar off and moves the Stage to Running. Settle puts the marble, spar, train and his pose back
 * in line with the Stage. Idle and the coroutines set pose weights, which Pose reads each frame on
 * top of the rest rotations that Learn captured once.
 */
using System.Collections;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// Beetle stands by his toy railway. His train is stuck against a marble on the track
    /// until Roll pushes it off; then the train runs, and the spar lying on the blue waggon
    /// is thrown to the floor, where it can be taken.
    /// </summary>
    public class Beetle : Creature
    {
        /// <summary>
        /// Stage values: Content is true from Running on, and Settle treats any Stage at or above
        /// Running as done.
        /// </summary>
        public const int Stuck = 0;
        public const int Running = 1;
        /// <summary>
        /// Indices into his bubbles, passed to Say: the blocked line while stuck, the glad line
        /// after.
        /// </summary>
        const int Blocked = 0;
        const int Glad = 1;
        /// <summary>
        /// Length in seconds of one habit cycle in Idle; _habit is wrapped by it into a fraction c.
        /// </summary>
        const float Round = 6.4f;

        public Transform[] antennae = new Transform[0];
        public Transform[] eyes = new Transform[0];
        [Tooltip("His six legs, as he walks on them. The first pair are his hands as well: they point, tap, wave and pull.")]
        public Gait gait = new Gait();

        [Header("His parts")]
        public Transform body;
        public Transform hat;
        public float bodyHeight = 0.42f;
        [Header("His railway")]
        public ToyTrain train;
        public Transform marble;
        [Tooltip("Where the marble lies: on the track, against the front of the engine.")]
        public Vector3 marbleAt;
        [Tooltip("The way the marble rolls when Roll pushes it: across the track's top, over its edge, and on the floor inside the ring to where it comes to rest (the last place).")]
        public Vector3[] marbleWay = new Vector3[0];
        /// <summary>
        /// Used to turn the marble by distance over radius as it rolls; values under 0.01 are
        /// raised to 0.01.
        /// </summary>
        public float marbleRadius = 0.9f;
        [Tooltip("The spar as it lies loose on the logs of the blue waggon, until the train's first jolt throws it off.")]
        public Transform spar;
        public Vector3 sparOnWaggon;
        public Quaternion sparOnWaggonTurn = Quaternion.identity;
        public Vector3 sparOnFloor;
        public Quaternion sparOnFloorTurn = Quaternion.identity;
        [Tooltip("The spar as a thing to take: a piece of a Source, which shows once it has landed.")]
        public GameObject sparPiece;
        [Tooltip("Where he stands, by the track: he watches the marble while it is there, and his train once it runs.")]
        public Vector3 home;
        public Quaternion homeTurn = Quaternion.identity;
        [Tooltip("Where he stands, by the track: he watches the marble while it is there, and his train once it runs.")]
        public Vector3 rollPushes;
        public Quaternion rollPushesTurn = Quaternion.identity;
        [Tooltip("The marble, as a place where the mouse button does something: Roll's work.")]
        public StoryPoint marblePoint;

        // Until when his head keeps turned to what he looks at.
        float _lookUntil = -1;

        public override bool Content => Stage >= Running;
        /// <summary>
        /// True once the story counts at least one thing said under his id. PointOpen and Meet
        /// require this before Roll can clear the marble.
        /// </summary>
        bool Heard => story != null && story[id + ".says"] > 0;

        /// <summary>
        /// The last point of marbleWay, or marbleAt when the way is empty; Settle puts the marble
        /// here once the train runs.
        /// </summary>
        Vector3 MarbleRest => marbleWay.Length == 0 ? marbleAt : marbleWay[marbleWay.Length - 1];

        /// <summary>
        /// Pose weights, set by Idle, the coroutines, Strike and Calm, and read by Pose; _look is
        /// the head's yaw in degrees.
        /// </summary>
        float _walking, _peer, _point, _tap, _spin, _pull, _hips, _wave, _sketch, _nod,
              _shake, _bounce, _sag, _habit, _look;
        // What his head turns to: the marble, his train, or the spar.
        Vector3 _lookAt;
        /// <summary>
        /// How many times Meet has shown the trouble since Settle. From the second time on,
        /// ShowTrouble plays its shorter, head-shaking form.
        /// </summary>
        int _asked;

        /// <summary>
        /// Rest values taken by Learn, so Pose multiplies each frame's offsets onto them rather
        /// than onto the last frame's pose.
        /// </summary>
        Quaternion[] _antennaRest;
        Quaternion _headRest, _hatRest;
        Vector3[] _eyeRest;
        bool _learned;

        protected override void Settle()
        {
            // Learn comes first so rest values are taken before anything is posed. The spar is put
            // back on the waggon even when it is hidden.
            Learn();
            _walking = _peer = _point = _tap = _spin = _pull = _hips = _wave = _sketch = _nod =
                _shake = _bounce = _sag = _habit = 0;
            _look = 0;
            _lookUntil = -1;
            _asked = 0;
            bool done = Stage >= Running;
            transform.SetPositionAndRotation(home, homeTurn);
            if (marble != null)
            {
                marble.position = done ? MarbleRest : marbleAt;
                marble.rotation = Quaternion.identity;
            }
            if (spar != null)
            {
                spar.gameObject.SetActive(!done);
                spar.SetPositionAndRotation(sparOnWaggon, sparOnWaggonTurn);
            }
            if (train != null) train.Settle(done);
            // Keep the count of what he has said within what he has to say.
            if (story != null && story[id + ".says"] > bubbles.Length) story[id + ".says"] = bubbles.Length;
        }

        void Learn()
        {
            // Guarded so the rest values come from the parts as they first stood and are never
            // retaken from a posed frame.
            if (_learned) return;
            _learned = true;
            _antennaRest = RestOf(antennae);
            _headRest = head != null ? head.localRotation : Quaternion.identity;
            _hatRest = hat != null ? hat.localRotation : Quaternion.identity;
            _eyeRest = new Vector3[eyes.Length];
            for (int i = 0; i < eyes.Length; i++) _eyeRest[i] = eyes[i].localScale;
        }

        // --- Offering the marble ---------------------------------------------

        public override bool PointOpen(StoryPoint point)
            => point == marblePoint && Stage == Stuck && Heard && !Acting;

        /// <summary>
        /// Roll is let through with no name; anyone else is told the point needs roll.
        /// </summary>
        public override string PointNeeds(StoryPoint point, Interactor who)
            => who.Who == "roll" ? "" : "roll";

        public override void AtPoint(StoryPoint point, Interactor who)
        {
            // Roll with a party member plays the clearing scene. Anyone else is made to fail at
            // the marble, and he explains the trouble the first-time way.
            if (Acting || Stage != Stuck) return;
            if (who.Who == "roll" && who.member != null)
            {
                Act(Cleared(who));
            }
            else
            {
                // Anyone else tries the marble and fails.
                who.Do(who.Fail(marbleAt, "roll"));
                Act(ShowTrouble(false));
            }
        }

        protected override void Meet(Interactor player, string offered)
        {
            if (Stage == Stuck)
            {
                // Roll with a member, having heard him and offering nothing, clears the marble.
                // Any offer gets NoThanks. Otherwise _asked++ makes the first showing false and
                // later ones true. offered.Length is read, so offered must not be null.
                if (player.Who == "roll" && player.member != null && Heard && offered.Length == 0)
                    Act(Cleared(player));
                else if (offered.Length > 0)
                    Act(NoThanks());
                else
                    Act(ShowTrouble(_asked++ > 0));
            }
            else
            {
                // After running, an offer is refused with the glad line and a plain meeting
                // becomes a chat.
                Act(offered.Length > 0 ? NoThanks() : Chat());
            }
        }

        // --- What he does settled -------------------------------------------

        protected override void Idle()
        {
            float dt = Time.deltaTime;
            _walking = Mathf.MoveTowards(_walking, 0, dt * 4);
            // While the train runs and he is free, each frame aims his look at the engine for
            // another 0.3 s, so his head keeps following it.
            if (Stage >= Running && train != null && !Acting)
            {
                _lookAt = train.Engine.position;
                _lookUntil = Time.time + 0.3f;
            }
            // His head turns towards what he looks at (clamped), and back once the time
            // is up.
            float target = 0;
            if (Time.time < _lookUntil)
            {
                Vector3 local = transform.InverseTransformPoint(_lookAt);
                // Yaw in degrees from his forward to the target, in his own space. A point at
                // local (1, 0, 1) gives 45; anything beyond 70 on either side is held at 70.
                target = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -70, 70);
            }
            // Turns at 240 degrees a second, so going from 0 to 70 takes about 0.29 s. This runs
            // even while acting, so scenes can aim his head through _lookAt and _lookUntil.
            _look = Mathf.MoveTowards(_look, target, dt * 240);

            // The habit cycle only advances when no scene is acting, which leaves the weights to
            // the coroutines.
            if (Acting) return;
            _habit += dt;
            // Example: _habit 8.0 gives 8 % 6.4 = 1.6 and c = 0.25, which falls inside both the
            // peer window (below 0.3) and the tap window (0.12 to 0.28).
            float c = (_habit % Round) / Round;
            if (Stage == Stuck)
            {
                _peer = c < 0.3f ? Arc(c / 0.3f) : 0;
                // The tap window is scaled by 3 and wrapped, giving three taps; at c = 0.25 that
                // is (0.13 / 0.16 × 3) % 1 = 0.4375 into the second tap.
                _tap = c >= 0.12f && c < 0.28f ? Arc((c - 0.12f) / 0.16f * 3 % 1) : 0;
                _pull = c >= 0.4f && c < 0.62f ? 0.6f * Arc((c - 0.4f) / 0.22f) : 0;
                _sag = c >= 0.64f && c < 0.86f ? Arc((c - 0.64f) / 0.22f) : 0;
            }
            else
            {
                _peer = _pull = _sag = _tap = 0;
                _hips = c >= 0.5f && c < 0.8f ? Arc((c - 0.5f) / 0.3f) : 0;
                // Two bounces at 0.6 height, inside the hips window.
                _bounce = c >= 0.56f && c < 0.74f ? Arc((c - 0.56f) / 0.18f * 2 % 1) * 0.6f : 0;
            }
        }

        IEnumerator ShowTrouble(bool again)
        {
            // He turns to the Lead (or straight ahead without one), points, and looks at the
            // marble for 1.4 s. Told again, he waits 0.7 s instead of 1.2 s and shakes his head
            // before lowering his hand.
            Calm();
            Vector3 lead = Lead != null ? Lead.transform.position : transform.position + transform.forward;
            yield return TurnTo(lead, 360);
            yield return Over(0.3f, t => _point = Smooth(t));
            _lookAt = marbleAt;
            _lookUntil = Time.time + 1.4f;
            Say(Blocked, -1);
            yield return Wait(again ? 0.7f : 1.2f);
            if (again) yield return Over(0.5f, t => _shake = Arc(t));
            yield return Over(0.3f, t => _point = 1 - Smooth(t));
            yield return TurnTo(homeTurn, 300);
        }

        IEnumerator NoThanks()
        {
            Calm();
            Vector3 lead = Lead != null ? Lead.transform.position : transform.position + transform.forward;
            yield return TurnTo(lead, 360);
            yield return Over(0.3f, t => _peer = 0.5f * Arc(t));
            yield return Over(0.6f, t => _shake = Arc(t));
            yield return Wait(0.2f);
            Say(Stage == Stuck ? Blocked : Glad, -1);
            yield return TurnTo(homeTurn, 300);
        }

        IEnumerator Chat()
        {
            Calm();
            Vector3 lead = Lead != null ? Lead.transform.position : transform.position + transform.forward;
            yield return TurnTo(lead, 360);
            Say(Glad, -1);
            yield return Over(0.8f, t =>
            {
                _bounce = Arc(t * 2 % 1);
                _hips = Smooth(t * 2);
            });
            yield return Over(0.3f, t => _hips = 1 - t);
            _bounce = 0;
            yield return TurnTo(homeTurn, 260);
        }

        IEnumerator Cleared(Interactor who)
        {
            // Calm and Hush clear his own pose and speech first. BeginScene and EndScene bracket
            // Roll's part, and party.Overview runs alongside as its own coroutine until
            // OverviewDone is started at the end.
            Calm();
            Hush();
            PartyMember member = who.member;
            Party party = member.Party;
            var roll = who.Creature as Woodlouse;
            member.BeginScene();
            StartCoroutine(party.Overview(22, 1.6f, 0.8f));
            _lookAt = marbleAt;
            _lookUntil = Time.time + 9;

            // Roll goes to the marble at the track.
            yield return party.Walk(member, rollPushes, 3.4f, 0,
                (rollPushes - member.transform.position).sqrMagnitude < 1f ? (Quaternion?)rollPushesTurn : null);
            yield return party.Turn(member, rollPushesTurn, 260);
            // roll is null when the creature is not a Woodlouse; the walk and push still play, and
            // only its bracing, straining and brow wipe are skipped.
            if (roll != null) yield return Over(0.35f, t => roll.Braced = Smooth(t));
            if (roll != null) yield return Over(0.7f, t => roll.Strained = 0.9f * t);
            // Braced and straining, Roll leans in and pushes while the marble rolls.
            Coroutine lunge = StartCoroutine(party.Walk(member, rollPushes + rollPushesTurn * Vector3.forward * 0.45f, 0.6f, 0, rollPushesTurn));
            // The 0.45 lunge forward runs as its own coroutine alongside the roll; yielding it
            // afterwards waits until it has ended too.
            yield return RollTheMarble(1.9f);
            yield return lunge;
            if (roll != null) yield return Over(0.3f, t =>
            {
                roll.Braced = 1 - t;
                roll.Strained = 0.9f * (1 - t);
            });
            // Roll steps back and wipes its brow; then the train runs.
            yield return party.Walk(member, rollPushes - rollPushesTurn * Vector3.forward * 2.4f, 2.2f, 0, rollPushesTurn);
            if (roll != null) yield return roll.WipeBrow();
            member.EndScene();
            _lookUntil = -1;

            // The train runs before the toss, and Stage becomes Running only once the spar has
            // landed, so Content and Settle see the new stage only after the toss.
            if (train != null) train.Running = true;
            yield return Toss();
            Stage = Running;
            if (spar != null) spar.gameObject.SetActive(false);
            yield return Over(0.9f, t =>
            {
                _bounce = Arc(t * 2 % 1);
                _hips = Smooth(t * 2);
            });
            yield return Over(0.3f, t => _hips = 1 - t);
            _bounce = 0;
            // He points at the piece to take, or at sparOnFloor when there is none.
            _lookAt = sparPiece != null ? sparPiece.transform.position : sparOnFloor;
            _lookUntil = Time.time + 1.6f;
            yield return Over(0.25f, t => _point = Smooth(t));
            yield return Wait(1);
            yield return Over(0.25f, t => _point = 1 - Smooth(t));
            StartCoroutine(party.OverviewDone(1));
        }

        IEnumerator RollTheMarble(float seconds)
        {
            // The marble is driven along marbleWay by distance rather than by point count, so long
            // segments take longer.
            if (marble == null || marbleWay.Length == 0) yield break;
            float total = 0;
            // Total path length; a single-point way gives 0.
            for (int i = 1; i < marbleWay.Length; i++)
                total += Vector3.Distance(marbleWay[i - 1], marbleWay[i]);
            Vector3 travelled = marble.position;
            Vector3 axis = Vector3.right;
            // Push it along the way, turning it as it rolls; it wobbles a little once it
            // comes to rest.
            Vector3 AlongWay(float distance)
            {
                // Takes each segment's length off the distance until it fits. For a way (0,0,0),
                // (3,0,0), (3,0,4) and distance 5, the first segment leaves 2, and the second
                // gives (3,0,2). A zero-length segment returns its end, and a distance past the
                // total returns the last point.
                for (int i = 1; i < marbleWay.Length; i++)
                {
                    float step = Vector3.Distance(marbleWay[i - 1], marbleWay[i]);
                    if (distance <= step)
                        return Vector3.Lerp(marbleWay[i - 1], marbleWay[i], step > 0 ? distance / step : 1);
                    distance -= step;
                }
                return marbleWay[marbleWay.Length - 1];
            }
            yield return Over(seconds, t =>
            {
                // In the first quarter of the time p is 0.125 × Smooth(t / 0.25). After that it
                // starts from 0.125 and adds 0.875 × Smooth of the remaining fraction, so the
                // marble edges an eighth of the way, then rolls the rest.
                float p = t < 0.25f
                    ? 0.25f * Smooth(t / 0.25f) * 0.5f
                    : 0.125f + 0.875f * Smooth((t - 0.25f) / 0.75f);
                Vector3 at = AlongWay(p * total);
                // The step since the last frame, measured from the marble's own position on the
                // first frame.
                Vector3 rolled = at - travelled;
                Vector3 flat = Vector3.ProjectOnPlane(rolled, Vector3.up);
                // Only the sideways part of the step turns the marble. A drop straight down, as
                // over the track's edge, moves it without turning and keeps the last axis.
                if (flat.sqrMagnitude > 1e-8f)
                {
                    // Rolling along +z gives up × forward = right. The angle is distance over
                    // radius in radians: 0.9 rolled with radius 0.9 is 1 radian, about 57.3
                    // degrees, put on top of the current rotation.
                    axis = Vector3.Cross(Vector3.up, flat.normalized);
                    marble.rotation = Quaternion.AngleAxis(
                        rolled.magnitude / Mathf.Max(marbleRadius, 0.01f) * Mathf.Rad2Deg, axis)
                        * marble.rotation;
                }
                marble.position = at;
                travelled = at;
            });
            // The wobble turns about where it came to rest, so it ends there.
            Quaternion rest = marble.rotation;
            // The sine makes one full rock scaled by 1 - t, so the 8-degree swing dies away to
            // none over 0.5 s.
            yield return Over(0.5f, t => marble.rotation =
                Quaternion.AngleAxis(Mathf.Sin(t * Mathf.PI * 2) * 8 * (1 - t), axis) * rest);
        }

        IEnumerator Toss()
        {
            if (spar == null) yield break;
            Vector3 from = spar.position;
            Quaternion fromTurn = spar.rotation;
            yield return Over(0.55f, t =>
            {
                Vector3 at = Vector3.Lerp(from, sparOnFloor, t);
                // Height follows t × t so the spar falls late, plus a 0.4 hop peaking at t = 0.5;
                // it also spins 360 degrees about its own z in flight.
                at.y = Mathf.Lerp(from.y, sparOnFloor.y, t * t) + Mathf.Sin(t * Mathf.PI) * 0.4f;
                spar.SetPositionAndRotation(at,
                    Quaternion.Slerp(fromTurn, sparOnFloorTurn, t) * Quaternion.Euler(0, 0, 360 * t));
            });
            // The landing bounce rises up to 0.3 and tips up to 5 degrees, then the spar is set
            // exactly in its floor place.
            yield return Over(0.28f, t => spar.SetPositionAndRotation(
                sparOnFloor + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.3f,
                sparOnFloorTurn * Quaternion.Euler(Mathf.Sin(t * Mathf.PI) * 5, 0, 0)));
            spar.SetPositionAndRotation(sparOnFloor, sparOnFloorTurn);
        }

        /// <summary>
        /// Clears the acted weights but not _walking, _look or _habit, so the head turn and the
        /// habit cycle carry on.
        /// </summary>
        void Calm() => _peer = _point = _tap = _spin = _pull = _hips = _wave = _sketch = _nod = _shake = _bounce = _sag = 0;
        protected override void Rest() { Calm(); }

        // Held poses for frames and tests.
        public void Strike(string look)
        {
            // Sets one weight fully (wave at 0.8), faces the head straight and draws at once; an
            // unknown look gives the calm pose.
            Learn();
            Calm();
            _look = 0;
            if (look == "peer") _peer = 1;
            else if (look == "point") _point = 1;
            else if (look == "sag") _sag = 1;
            else if (look == "glad") _hips = 1;
            else if (look == "wave") _wave = 0.8f;
            else if (look == "sketch") _sketch = 1;
            else if (look == "pull") _pull = 1;
            Pose();
        }

        // --- Drawing ---------------------------------------------------------

        public override void Pose()
        {
            // Learn runs here too, so drawing in the editor before Settle still has rest values.
            Learn();
            float phase = gait.Step * Mathf.PI * 2;
            float going = gait.Going;
            float shy = _peer;
            // Bounce lifts the body 0.12 and sag lowers it 0.05; peering moves it 0.06 forward
            // and, below, tips it 16 degrees.
            body.localPosition = new Vector3(
                0, bodyHeight + Mathf.Sin(Clock * 2) * 0.01f + Mathf.Sin(phase * 2) * 0.01f * going + 0.12f * _bounce - 0.05f * _sag,
                0.06f * shy);
            // _shake swings the yaw up to 9 degrees at Clock × 20; the roll sways with the step
            // only while going.
            body.localRotation = Quaternion.Euler(
                16 * shy - 14 * _pull + 6 * _sag - 8 * _hips - 6 * _bounce,
                _shake * Mathf.Sin(Clock * 20) * 9,
                Mathf.Sin(phase) * 2 * going);

            // His head: bowed when he peers, sags, sketches or nods, raised when glad, and
            // turned towards what he looks at.
            if (head != null)
            {
                // The head's yaw is 0.8 of _look, so the 70-degree limit turns the head 56
                // degrees.
                head.localRotation = _headRest * Quaternion.Euler(10 * shy + 18 * _sag - 12 * _hips - 8 * _sketch + 18 * _nod, _look * 0.8f, _sketch * 14 + shy * 8);
            }
            if (hat != null)
            {
                hat.localRotation = _hatRest * Quaternion.Euler(-4 * _bounce, 0, Mathf.Sin(Clock * 1.3f) * 1.5f);
            }
            for (int i = 0; i < antennae.Length; i++)
            {
                // Each antenna sways on its own phase (i × 1.7), faster while walking; sag adds 34
                // degrees.
                antennae[i].localRotation = _antennaRest[i] * Quaternion.Euler(
                    Mathf.Sin(Clock * (2.4f + 6 * going) + i * 1.7f) * 10 + 34 * _sag - 18 * _bounce - 10 * shy,
                    Mathf.Sin(Clock * 1.9f + i) * 8, 0);
            }

            // The gait places the legs first, and the hand poses below start from where it left
            // each lower leg.
            if (!Application.isPlaying) gait.Stand(transform); else gait.Walk(transform, Time.deltaTime);
            float size = transform.lossyScale.x;

            // His first pair of legs as hands: pointing, spinning, waving, pulling, hands
            // on hips, tapping at the track and holding up a sketch. Each pose blends into
            // the one before by its weight.
            if (gait.uppers.Length >= 2)
            {
                Vector3 right = V(0.42f, 0.32f, 1.05f), left = V(-0.42f, 0.32f, 1.05f);
                float rightOn = 0, leftOn = 0;
                // The first weighted pose replaces the default outright; each later one lerps
                // toward its place by its weight, and on keeps the largest weight. Example: _point
                // 1 then _pull 0.6 puts the right hand 60% of the way from the point place to the
                // pull place, at weight 1.
                void Blend(ref Vector3 target, ref float on, Vector3 to, float weight)
                {
                    if (weight <= 0.001f) return;
                    target = on <= 0.001f ? to : Vector3.Lerp(target, to, weight);
                    on = Mathf.Max(on, weight);
                }

                Blend(ref right, ref rightOn, V(0.32f, 0.95f, 1.3f), _point);
                // Spin and tap are on or off: any weight above 0.01 counts fully, and spin's place
                // swings with its cosine.
                Blend(ref right, ref rightOn, V(0.1f + 0.5f * Mathf.Cos(_spin * Mathf.PI), 0.55f, 1.25f), _spin > 0.01f ? 1 : 0);
                Blend(ref right, ref rightOn, V(0.78f, 1.4f + 0.14f * Mathf.Sin(Clock * 10), 0.62f + 0.18f * Mathf.Cos(Clock * 10)), _wave);
                Blend(ref right, ref rightOn, V(0.28f, 1.05f, 0.95f), _pull);
                Blend(ref right, ref rightOn, V(0.78f, 0.5f, 0.15f), _hips);

                Blend(ref left, ref leftOn, V(-0.3f, 0.5f + 0.16f * Mathf.Abs(Mathf.Sin(Clock * 16)), 1.28f), _tap > 0.01f ? 1 : 0);
                Blend(ref left, ref leftOn, V(-0.12f, 0.78f, 0.82f), _sketch);
                Blend(ref left, ref leftOn, V(-0.28f, 1.05f, 0.95f), _pull);
                Blend(ref left, ref leftOn, V(-0.78f, 0.5f, 0.15f), _hips);

                // Leg 0 is his left, leg 1 his right; an arm with no weight is left as the gait
                // placed it.
                Arm(0, left, leftOn, -1, size);
                Arm(1, right, rightOn, 1, size);
            }

            // His eyes blink, narrow when he sags and widen when he bounces.
            float open = Blink() * (1 - 0.35f * _sag) * (1 + 0.2f * _bounce);
            for (int i = 0; i < eyes.Length; i++)
            {
                eyes[i].localScale = Vector3.Scale(_eyeRest[i], new Vector3(1, open, 1));
            }
        }

        static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

        void Arm(int leg, Vector3 local, float weight, float side, float size)
        {
            // Blends the hand by weight from the lower leg's tip, where the gait placed it, toward
            // the target. Reach bends the two segments to it, given a direction out to that side
            // (0.6) and up.
            if (weight <= 0.001f) return;
            Transform shoulder = gait.uppers[leg];
            Transform wrist = gait.lowers[leg];
            Vector3 hand = Vector3.Lerp(
                wrist.position + wrist.forward * gait.lowerLength * size * wrist.localScale.z,
                transform.TransformPoint(local), Mathf.Clamp01(weight));
            Reach(shoulder, wrist, gait.upperLength, gait.lowerLength, hand, transform.right * side * 0.6f + transform.up);
        }
    }
}
