using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// LateUpdate runs after scripts with a lower execution order, so the values read from
    /// controller and legs are the ones set this frame by scripts that run first.
    /// </summary>
    [DefaultExecutionOrder(20)]
    public class AntSecondaryMotion : MonoBehaviour
    {
        [Tooltip("Left and right antenna, at the joint with the head.")]
        public Transform[] antennaBases = new Transform[0];
        [Tooltip("Left and right antenna, at the elbow.")]
        public Transform[] antennaElbows = new Transform[0];
        public Transform[] eyes = new Transform[0];

        [Header("Antennae (degrees)")]
        public float antennaSweep = 22f;
        public float antennaLift = 16f;
        public float antennaElbowFlex = 14f;
        [Tooltip("How fast the antennae move while standing. They speed up when the ant walks.")]
        public float antennaSpeed = 1.4f;
        [Tooltip("How far the antennae dip towards the ground, in turn, while walking.")]
        public float antennaTap = 10f;

        [Header("An antenna that carries something")]
        [Tooltip("Left and right elbow, as they are held while that antenna carries something: the far half " +
                 "of the antenna points straight ahead.")]
        public Quaternion[] antennaElbowsCarrying = new Quaternion[0];
        [Range(0f, 1f), Tooltip("How much of its feeling around a carrying antenna gives up (1 = it holds quite still).")]
        public float carrySteadiness = 0.8f;
        [Tooltip("Seconds an antenna takes to go into the carrying pose, or out of it.")]
        public float carryTime = 0.25f;

        [Header("Antennae and what stands in their way")]
        [Tooltip("An antenna bends away from whatever the ant cannot walk through, instead of going into it. " +
                 "Off: the antennae go through walls.")]
        public bool antennaeGiveWay = true;
        [Tooltip("How far the middle line of an antenna stays from what it bends away from, in units: half its " +
                 "own thickness and a little air.")]
        public float antennaClearance = 0.06f;
        [Tooltip("How far from a surface an antenna begins to bend away from it, in units. 0 = only when it " +
                 "touches: then it is thrown round in the frame in which the ant arrives at a wall.")]
        public float antennaFeelsAhead = 0.3f;
        [Tooltip("How fast an antenna turns further out of something's way: the share of what is left that it " +
                 "turns per second. Where that would still leave it in the thing, it goes all the way at once.")]
        public float antennaGivesWay = 60f;
        [Tooltip("How fast it goes back towards its own pose while the way there is clear. Slower, so that it " +
                 "does not go to and fro.")]
        public float antennaComesBack = 12f;
        [Tooltip("An antenna that bends away from something comes round to lie up and outwards along it. It has " +
                 "come round by the time it has to point this much further out of the thing than it did, as a " +
                 "share of its length. Less, and it comes round faster on its way to a wall.")]
        public float antennaUpAndOut = 0.5f;

        [Header("Head")]
        [Tooltip("Degrees the head turns per degree/second of body turn rate.")]
        public float headTurn = 0.06f;
        public float maxHeadTurn = 25f;

        [Header("Abdomen")]
        [Tooltip("Degrees the abdomen trails behind per degree/second of body turn rate.")]
        public float abdomenSwing = 0.05f;
        public float maxAbdomenSwing = 18f;
        public float abdomenBounce = 3f;

        [Header("Jump (degrees)")]
        [Tooltip("How far the air bends the antennae per unit/s of vertical speed: back while rising, up while falling.")]
        public float antennaAirBend = 2.2f;
        [Tooltip("How far the abdomen lags behind per unit/s of vertical speed.")]
        public float abdomenAirLag = 1.2f;
        [Tooltip("How far head and abdomen droop per unit the body is pressed down before a jump or by a landing.")]
        public float droopPerSquash = 35f;

        [Header("Eyes")]
        public float blinkTime = 0.12f;
        public Vector2 blinkEvery = new Vector2(2f, 6f);
        /// <summary>
        /// Negative means no blink is in progress.
        /// </summary>
        private float _blink = -1f;

        public AntController controller;
        public AntLegs legs;

        [Header("Parts")]
        public Transform head;
        public Transform abdomen;

        /// <summary>
        /// Per-antenna state is sized for two antennae. Indices past 1 skip carrying, dipping and
        /// giving way.
        /// </summary>
        private readonly bool[] _carrying = new bool[2];

        // 0 to 1 how far each antenna has gone into its carrying pose.
        private readonly float[] _carry = new float[2];

        // how far each antenna, and the part of it past the elbow, was turned out of what stood in its way
        // in the last frame, on top of its own pose.
        private readonly Quaternion[] _firstAway = { Quaternion.identity, Quaternion.identity };
        private readonly Quaternion[] _whipAway = { Quaternion.identity, Quaternion.identity };

        // how long each antenna is from the elbow to its tip, measured off the meshes themselves.
        private float[] _whipLength = new float[0];

        // how far what an antenna carries reaches past its elbow, and how far it sticks out to the side.
        // Measured again whenever the antenna takes something up or lets it go.
        private readonly float[] _wornReach = new float[2];
        private readonly float[] _wornGirth = new float[2];
        /// <summary>
        /// This starts as true, so nothing is measured until SetCarrying is called.
        /// </summary>
        private readonly bool[] _wornKnown = { true, true };

        // scratch the surface search works in: the surfaces met so far, and how far out of each of them the
        // way has to point. Only one antenna bends at a time, so one pair is kept, not one per antenna.
        private static readonly Vector3[] Met = new Vector3[3];
        private static readonly float[] Outward = new float[3];

        public void SetCarrying(int antenna, bool carrying)
        {
            if (antenna < 0 || antenna >= _carrying.Length)
            {
                return;
            }
            _carrying[antenna] = carrying;
            // This forces the carried item to be measured again the next time this antenna gives
            // way.
            _wornKnown[antenna] = false;
        }

        private Quaternion _headRest;
        private Quaternion _abdomenRest;
        private Quaternion[] _baseRest;
        private Quaternion[] _elbowRest;
        private Vector3[] _eyeRest;
        private float _headYaw;
        private float _headYawVelocity;
        private float _abdomenYaw;
        private float _abdomenYawVelocity;
        private float _antennaClock;
        private float _airSpeed;
        private float _airSpeedVelocity;
        private float _nextBlink;

        // things the ant does on purpose, on top of what it does by itself.
        private float _nodFrom = -1f;
        private float _nodSeconds;
        private float _nodAngle;
        private float _glance;
        private float _glanceVelocity;
        private float _glanceUntil = -1f;
        private float _shakeFrom = -1f;
        private float _shakeSeconds;
        private Vector3 _glanceAt;

        private void Awake()
        {
            if (head != null)
            {
                _headRest = head.localRotation;
            }
            if (abdomen != null)
            {
                _abdomenRest = abdomen.localRotation;
            }
            _baseRest = RestRotations(antennaBases);
            _elbowRest = RestRotations(antennaElbows);
            _eyeRest = new Vector3[eyes.Length];
            for (int i = 0; i < eyes.Length; i++)
            {
                _eyeRest[i] = eyes[i].localScale;
            }
            _nextBlink = Time.time + Random.Range(blinkEvery.x, blinkEvery.y);

            _whipLength = new float[antennaElbows.Length];
            for (int a = 0; a < antennaElbows.Length; a++)
            {
                float girth = 0f;
                foreach (Transform part in antennaElbows[a])
                {
                    MeshFilter shape = part.GetComponent<MeshFilter>();
                    if (shape != null)
                    {
                        Measure(shape, antennaElbows[a].worldToLocalMatrix * part.localToWorldMatrix, ref _whipLength[a], ref girth);
                    }
                }
            }
        }

        private static Quaternion[] RestRotations(Transform[] parts)
        {
            Quaternion[] rest = new Quaternion[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                rest[i] = parts[i].localRotation;
            }
            return rest;
        }

        /// <summary>Nod once: the head goes down by <paramref name="degrees"/> and back up, over
        /// <paramref name="seconds"/>.</summary>
        public void Nod(float degrees = 26f, float seconds = 0.4f)
        {
            _nodFrom = Time.time;
            // The floor keeps the division by the duration finite. Shake does the same.
            _nodSeconds = Mathf.Max(seconds, 0.05f);
            _nodAngle = degrees;
        }

        /// <summary>Turn to look at something, and hold that look for a moment.</summary>
        public void Glance(Vector3 at, float seconds = 1.1f)
        {
            _glanceAt = at;
            _glanceUntil = Time.time + seconds;
        }

        /// <summary>Shake the head: quick turns to either side that die away.</summary>
        public void Shake(float seconds = 0.7f)
        {
            _shakeFrom = Time.time;
            _shakeSeconds = Mathf.Max(seconds, 0.05f);
        }

        // per antenna: while it scrubs, how far down it is meant to dip, and how far down it is this frame.
        private readonly float[] _scrubUntil = new float[2];
        private readonly float[] _dip = new float[2];
        private readonly float[] _dipNow = new float[2];

        /// <summary>For a little while, <paramref name="antenna"/> works quickly up and down and to the sides,
        /// and comes down onto what is in front of it instead of bending away from it.</summary>
        public void Scrub(int antenna, float seconds)
        {
            if (antenna >= 0 && antenna < _scrubUntil.Length)
            {
                _scrubUntil[antenna] = Time.time + seconds;
            }
        }

        /// <summary>Have <paramref name="antenna"/> come down until it is <paramref name="degrees"/> lower.
        /// While it is down it does not bend away from what it meets.</summary>
        public void Dip(int antenna, float degrees)
        {
            if (antenna >= 0 && antenna < _dip.Length)
            {
                _dip[antenna] = degrees;
            }
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // With time paused, nothing moves and no state advances.
            if (dt <= 0f)
            {
                return;
            }
            float speed01 = legs != null ? legs.Speed01 : 0f;
            float yawRate = controller != null ? controller.YawRate : 0f;
            float verticalSpeed = controller != null && controller.IsAirborne ? controller.VerticalSpeed : 0f;
            // The vertical speed is read only while airborne, so on landing the smoothed value
            // eases back to 0 instead of snapping.
            _airSpeed = Mathf.SmoothDamp(_airSpeed, verticalSpeed, ref _airSpeedVelocity, 0.06f);
            float droop = legs != null ? legs.Squash * droopPerSquash : 0f;

            // head: looks into the turn, lags the body.
            if (head != null)
            {
                // At a turn rate of 200°/s the head turns 12°. The cap of 25 is reached at about
                // 417°/s.
                float wantedYaw = Mathf.Clamp(yawRate * headTurn, -maxHeadTurn, maxHeadTurn);
                _headYaw = Mathf.SmoothDamp(_headYaw, wantedYaw, ref _headYawVelocity, 0.12f);
                float nod = (Mathf.PerlinNoise(Time.time * 0.7f, 3.1f) - 0.5f) * 6f;

                // a nod: once, down and back up, over Seconds.
                if (_nodFrom >= 0f)
                {
                    float t = (Time.time - _nodFrom) / _nodSeconds;
                    if (t >= 1f)
                    {
                        _nodFrom = -1f;
                    }
                    else
                    {
                        // sin(tπ) goes from 0 up to the full angle and back to 0 over the nod.
                        nod += Mathf.Sin(t * Mathf.PI) * _nodAngle;
                    }
                }

                // a glance: turn towards the point, and let go of it after a bit.
                float wantedGlance = 0f;
                if (Time.time < _glanceUntil)
                {
                    Vector3 local = transform.InverseTransformPoint(_glanceAt);
                    // The yaw of the point in the ant's own frame, limited to 70° either side.
                    wantedGlance = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -70f, 70f);
                }
                _glance = Mathf.SmoothDamp(_glance, wantedGlance, ref _glanceVelocity, 0.12f);

                // a shake of the head: two quick turns, the first the widest.
                float shake = 0f;
                if (_shakeFrom >= 0f)
                {
                    float t = (Time.time - _shakeFrom) / _shakeSeconds;
                    if (t >= 1f)
                    {
                        _shakeFrom = -1f;
                    }
                    else
                    {
                        // Two full waves over the shake, starting at 17° and decaying linearly to
                        // 0.
                        shake = Mathf.Sin(t * Mathf.PI * 4f) * 17f * (1f - t);
                    }
                }

                head.localRotation = _headRest * Quaternion.Euler(nod + droop * 0.6f, _headYaw + _glance + shake, 0f);
            }

            // abdomen: trails behind the body turn, bounces a little with each step.
            if (abdomen != null)
            {
                // The sign is negative, so the abdomen swings opposite to the turn.
                float wantedSwing = Mathf.Clamp(-yawRate * abdomenSwing, -maxAbdomenSwing, maxAbdomenSwing);
                _abdomenYaw = Mathf.SmoothDamp(_abdomenYaw, wantedSwing, ref _abdomenYawVelocity, 0.18f);
                // Two sine periods per unit of legs.Cycle.
                float bounce = legs != null ? Mathf.Sin(legs.Cycle * Mathf.PI * 4f - 1f) * abdomenBounce * legs.BodyMotion : 0f;
                // A droop lowers the abdomen by its full amount, while the head takes only 0.6 of
                // it.
                float airLag = Mathf.Clamp(-_airSpeed * abdomenAirLag, -14f, 14f) - droop;
                abdomen.localRotation = _abdomenRest * Quaternion.Euler(bounce + airLag, _abdomenYaw, 0f);
            }

            // antennae: slow, independent sweeps; faster and lower while walking.
            _antennaClock += dt * Mathf.Lerp(antennaSpeed, antennaSpeed * 2.5f, speed01);
            for (int i = 0; i < antennaBases.Length; i++)
            {
                // how far this one has gone into the carrying pose, and the seconds it takes to get there.
                float charge = 0f;
                if (i < _carry.Length)
                {
                    float wanted = i < _carrying.Length && _carrying[i] ? 1f : 0f;
                    // The rate is linear over carryTime: 0.25 s takes it from 0 to 1 in 0.25 s.
                    // SmoothStep below eases the ends. The 0.01 floor prevents dividing by zero.
                    _carry[i] = Mathf.MoveTowards(_carry[i], wanted, dt / Mathf.Max(carryTime, 0.01f));
                    charge = Mathf.SmoothStep(0f, 1f, _carry[i]);
                }

                // a carrying antenna holds much more still: the sweep and the lift are spent on feeling around.
                float steady = 1f - charge * carrySteadiness;
                // Separate offsets make each antenna sample its own stretch of noise.
                float phase = 11.7f + i * 17.3f;
                float sweep = (Mathf.PerlinNoise(_antennaClock, phase) - 0.5f) * 2f * antennaSweep * steady;
                float lift = (Mathf.PerlinNoise(phase, _antennaClock * 1.3f) - 0.5f) * 2f * antennaLift * steady;
                // This is a half-wave sine with the antennae π apart, so they tap in turn. It
                // scales with walking speed and fades out while carrying.
                float tap = Mathf.Max(0f, Mathf.Sin(_antennaClock * 5f + i * Mathf.PI)) * antennaTap * speed01 * (1f - charge);
                // the air bends the antennae: back while rising, up while falling.
                float airBend = Mathf.Clamp(_airSpeed * antennaAirBend, -28f, 28f) * steady;
                // a dip lowers the antenna, eased in; a scrub works it quickly up and down and to the sides.
                if (i < _dip.Length)
                {
                    // A dip eases in and out at 150° per second.
                    _dipNow[i] = Mathf.MoveTowards(_dipNow[i], _dip[i], dt * 150f);
                    lift += _dipNow[i];
                    if (Time.time < _scrubUntil[i])
                    {
                        lift += Mathf.Sin(Time.time * 26f) * 7f;
                        sweep += Mathf.Sin(Time.time * 19f) * 12f;
                    }
                }
                antennaBases[i].localRotation = _baseRest[i] * Quaternion.Euler(lift + tap + airBend, sweep, 0f);

                if (i < antennaElbows.Length)
                {
                    float flex = (Mathf.PerlinNoise(_antennaClock * 1.7f, phase + 5f) - 0.5f) * 2f * antennaElbowFlex * steady;
                    // while carrying, the elbow blends into its carrying pose before the giving way below, so
                    // that the carrying pose bends round what stands in the way, too.
                    Quaternion rest = charge > 0f && i < antennaElbowsCarrying.Length
                        ? Quaternion.Slerp(_elbowRest[i], antennaElbowsCarrying[i], charge)
                        : _elbowRest[i];
                    // The elbow pose has to be written before GiveWay, which reads it back as the
                    // pose to turn.
                    antennaElbows[i].localRotation = rest * Quaternion.Euler(flex + tap * 0.5f, 0f, 0f);
                    if (i < _firstAway.Length)
                    {
                        GiveWay(i, dt, charge);
                    }
                }
            }

            Blink(dt);
        }

        // bends an antenna, and the part of it past the elbow, out of whatever is in the ant's ground mask, so
        // that it feels around walls instead of going into them. It turns quickly away from things and slowly
        // back; where the eased turn would still leave it inside something, it turns faster, and at last goes
        // all the way at once.
        private void GiveWay(int i, float dt, float carry)
        {
            Transform baseBone = antennaBases[i];
            Transform elbowBone = antennaElbows[i];
            if (!_wornKnown[i])
            {
                MeasureWorn(i);
            }
            // while it dips or scrubs it is meant to come down onto things, so it does not give way then.
            bool scrubbing = _dipNow[i] > 0.5f || Time.time < _scrubUntil[i];
            bool giving = antennaeGiveWay && !scrubbing;
            // Without a controller, every layer counts as something to bend away from.
            int mask = controller != null ? controller.groundMask.value : ~0;
            float reach = i < _whipLength.Length ? _whipLength[i] : 0f;
            // The reach never drops below the antenna's own far half. It grows towards the item's
            // reach as the carrying pose comes in.
            reach = Mathf.Max(reach, Mathf.Lerp(reach, _wornReach[i], carry));
            Quaternion wantedFirst = Quaternion.identity;
            Quaternion wantedWhip = Quaternion.identity;
            Vector3 first = elbowBone.position - baseBone.position;
            float firstLength = first.magnitude;
            // what tells up from down and left from right: the head, or the ant itself without one.
            Transform seen = head != null ? head : transform;
            // A parent is required because the turn is converted into the parent's space below.
            if (giving && firstLength > 0.0001f && baseBone.parent != null)
            {
                // how far the middle line stays from a surface, wider by what the antenna carries.
                float girth = antennaClearance + _wornGirth[i] * carry;
                // the side this antenna is on, and the way it would rather go: up and out.
                Vector3 aside = seen.right * (i == 0 ? -1f : 1f);
                Vector3 above = seen.up * 0.8f + aside * 0.6f;
                // a wall between the head and the antenna's base: the antenna stays further out of it, the
                // deeper the base lies in it.
                bool inWall = Physics.Linecast(seen.position, baseBone.position, out RaycastHit wall, mask, QueryTriggerInteraction.Ignore);
                // Three times the depth of the base behind the wall. A base 0.02 in adds 0.06 to
                // the clearance.
                float wallClearance = inWall ? 3f * Mathf.Max(0f, Vector3.Dot(wall.point - baseBone.position, wall.normal)) : 0f;
                Vector3 wayHave = first / firstLength;
                Vector3 wayHas = WayClear(baseBone.position, wayHave, firstLength, girth + wallClearance, above, aside,
                    mask, inWall, wall.point, wall.normal, antennaFeelsAhead, antennaUpAndOut, seen);
                Quaternion chosen = Quaternion.FromToRotation(wayHave, wayHas);
                // the world space turn, carried into the parent's space.
                Quaternion space = baseBone.parent.rotation;
                // A world space turn `chosen` becomes the parent space turn P⁻¹·chosen·P, so that
                // prepending it to the local rotation turns the bone in world space by `chosen`.
                wantedFirst = Quaternion.Inverse(space) * chosen * space;
                if (reach > 0.0001f)
                {
                    Vector3 wayUsed = chosen * elbowBone.forward;
                    Vector3 wayCan = WayClear(baseBone.position + wayHas * firstLength, wayUsed,
                        reach, girth, above, aside, mask, inWall, wall.point, wall.normal, antennaFeelsAhead, antennaUpAndOut, seen);
                    Quaternion spaceW = baseBone.rotation;
                    // The base's world rotation as it will be once the first turn is applied;
                    // wrapping the world space turn of the far half in it expresses that turn in
                    // the frame the elbow's local rotation is written in.
                    wantedWhip = Quaternion.Inverse(chosen * spaceW) * Quaternion.FromToRotation(wayUsed, wayCan) * (chosen * spaceW);
                }
            }
            // These hold the pose LateUpdate wrote this frame, so each frame the eased turn is put
            // on top of a fresh pose and never piles up.
            Quaternion firstPose = baseBone.localRotation;
            Quaternion whipPose = elbowBone.localRotation;
            // whether what is wanted now is turned less far than last frame: then it is coming back, slowly.
            bool comingIn = Quaternion.Angle(Quaternion.identity, wantedFirst) + Quaternion.Angle(Quaternion.identity, wantedWhip)
                          < Quaternion.Angle(Quaternion.identity, _firstAway[i]) + Quaternion.Angle(Quaternion.identity, _whipAway[i]);
            // The share of the remaining turn taken this frame, independent of frame rate. At 60
            // per second and dt 1/60 it is 1 − e⁻¹ ≈ 0.63. At 12 it is about 0.18.
            float share = 1f - Mathf.Exp(-(comingIn ? antennaComesBack : antennaGivesWay) * dt);
            // where the eased turn leaves it in something: once more at the rate it gives way, then all the way.
            int attempt = comingIn ? 0 : 1;
            while (true)
            {
                Quaternion firstTurn = Quaternion.Slerp(_firstAway[i], wantedFirst, share);
                Quaternion whipTurn = Quaternion.Slerp(_whipAway[i], wantedWhip, share);
                baseBone.localRotation = firstTurn * firstPose;
                elbowBone.localRotation = whipTurn * whipPose;
                // The turn is kept once the base to elbow segment and the far half, out to
                // `reach`, hit nothing. It is also kept without checking when not giving way,
                // since the wanted turns are then identity and it is only easing back.
                if (attempt >= 2 || !giving
                    || (!Physics.Linecast(baseBone.position, elbowBone.position, mask, QueryTriggerInteraction.Ignore)
                        && (!(reach > 0.0001f)
                            || !Physics.Raycast(elbowBone.position, elbowBone.forward, reach, mask, QueryTriggerInteraction.Ignore))))
                {
                    _firstAway[i] = firstTurn;
                    _whipAway[i] = whipTurn;
                    return;
                }
                share = attempt == 0 ? 1f - Mathf.Exp(-antennaGivesWay * dt) : 1f;
                attempt++;
            }
        }

        /// <summary>The way for an antenna: the way it was asked for, where nothing stands in it, and otherwise
        /// the way closest to it that stays out of every surface met. <paramref name="clear"/> is how far its
        /// middle line stays from a surface.</summary>
        internal static Vector3 WayClear(Vector3 from, Vector3 wanted, float length, float clear, Vector3 rather,
            Vector3 outer, int mask, bool inWall, Vector3 wallAt, Vector3 wallFaces, float feelsAhead, float upAndOut,
            Transform face)
        {
            Vector3 chosen = wanted;
            // how many surfaces it is known to have to be kept out of already.
            int metCount = 0;

            // a wall between the head and the antenna's base: not found by the ray below, which starts at the
            // base. Away from it as far as the clearance takes it, and no further.
            if (inWall)
            {
                Met[0] = wallFaces;
                // The least dot product with the wall's normal that puts the tip `clear` out of
                // the wall's plane. With the base 0.02 behind the wall, clear 0.12 and length 0.5,
                // it is 0.28, about 16° out of the plane.
                Outward[0] = Mathf.Min((clear - Vector3.Dot(from - wallAt, wallFaces)) / length, 1f);
                metCount = 1;
                chosen = Suit(wanted, metCount, rather, outer, upAndOut);
            }

            // The floor keeps the divisions by `near` finite when antennaFeelsAhead is 0.
            float near = Mathf.Max(feelsAhead, 0.001f);
            bool found = false;
            // one more attempt than there are surfaces, so that the last way chosen is checked, too.
            for (int attempt = 0; attempt <= Met.Length; attempt++)
            {
                if (!Physics.Raycast(from, chosen, out var hit, length + clear + near, mask, QueryTriggerInteraction.Ignore))
                {
                    found = true;
                    break;
                }

                // Signed distance of the start from the hit plane, positive on the side the normal
                // faces. `wouldBeMet` is the same distance for the tip of the wanted way.
                float met = Vector3.Dot(from - hit.point, hit.normal);
                float wouldBeMet = met + length * Vector3.Dot(wanted, hit.normal);
                float by = clear;
                // Inside the feel-ahead zone the tip is kept further out than `clear`, and this
                // easing lets the wanted way bend gradually. With clear 0.06 and near 0.3, a
                // wanted tip 0.36 out needs 0.36. At 0.06 out it needs about 0.17, and at 0.24 in
                // about 0.10.
                if (wouldBeMet < clear + near)
                {
                    by += near * Mathf.Exp(-(clear + near - wouldBeMet) / near);
                }
                // The least dot product with the normal that keeps the tip `by` out of the plane.
                // It is capped at 1, which means straight out.
                float away = Mathf.Min((by - met) / length, 1f);

                // already far enough out of this one.
                if (Vector3.Dot(chosen, hit.normal) >= away - 0.001f)
                {
                    found = true;
                    break;
                }

                // All slots are full, so `found` stays false and the way is folded back instead.
                if (metCount == Met.Length)
                {
                    break;
                }
                Met[metCount] = hit.normal;
                Outward[metCount] = away;
                metCount++;
                chosen = Suit(wanted, metCount, rather, outer, upAndOut);
            }
            if (!found)
            {
                return FoldBack(from, chosen, length + clear, rather, mask, face);
            }
            return chosen;
        }

        /// <summary>When no way out of every surface was found: the way between the one it would rather go and
        /// the blocked one that comes closest to the blocked one while staying clear.</summary>
        private static Vector3 FoldBack(Vector3 from, Vector3 blocked, float reach, Vector3 rather, int mask,
            Transform face)
        {
            Vector3 liking = rather.normalized;
            // The search below needs one end of the arc to be clear. If neither that way nor up
            // and back is clear, the blocked way is returned unchanged.
            if (Physics.Raycast(from, liking, reach, mask, QueryTriggerInteraction.Ignore))
            {
                // that way is blocked, too: try up and back instead, once.
                liking = (face.up * 0.8f - face.forward * 0.6f).normalized;
                if (Physics.Raycast(from, liking, reach, mask, QueryTriggerInteraction.Ignore))
                {
                    return blocked;
                }
            }
            // narrow in on where between the two the surface begins, then keep a little further out of it
            // so as to clear it.
            float clearFrom = 0f;
            float clearTo = 1f;
            // Five halvings narrow the edge to 1/32 of the arc. The 0.06 back-off then keeps it
            // about two steps clear. Over a 90° arc that is about 2.8° of precision and 5.4° of
            // margin.
            for (int step = 0; step < 5; step++)
            {
                float mid = (clearFrom + clearTo) * 0.5f;
                if (Physics.Raycast(from, Vector3.Slerp(liking, blocked, mid), reach, mask, QueryTriggerInteraction.Ignore))
                {
                    clearTo = mid;
                }
                else
                {
                    clearFrom = mid;
                }
            }
            return Vector3.Slerp(liking, blocked, Mathf.Max(0f, clearFrom - 0.06f));
        }

        /// <summary>The way that is turned out of every surface met, as far as each asks, staying as close to
        /// the way given as that can be. Where no such way is left, the one that is least far in.</summary>
        private static Vector3 Suit(Vector3 way, int met, Vector3 rather, Vector3 outer, float upAndOut)
        {
            if (FarIn(way, met) <= 0.0005f)
            {
                return way;
            }
            Vector3 best = way;
            Vector3 leastBad = way;
            // Ways are ranked by closeness to the given way, leaning half a unit towards `rather`.
            Vector3 liking = way + rather.normalized * 0.5f;
            float nearest = float.NegativeInfinity;
            float least = float.MaxValue;

            void Try(Vector3 tried)
            {
                float by = FarIn(tried, met);
                if (by < least)
                {
                    least = by;
                    leastBad = tried;
                }
                // A candidate counts as open only within 0.002 of every surface. Otherwise it can
                // still become `leastBad`.
                if (by > 0.002f)
                {
                    return;
                }
                float wanted = Vector3.Dot(tried, liking);
                if (wanted > nearest)
                {
                    nearest = wanted;
                    best = tried;
                }
            }

            for (int m = 0; m < met; m++)
            {
                float along = Vector3.Dot(way, Met[m]);
                // already turned out of this one far enough.
                if (along >= Outward[m] - 0.0005f)
                {
                    continue;
                }
                Vector3 across = way - Met[m] * along;
                Vector3 ratherAcross = Vector3.ProjectOnPlane(rather, Met[m]);
                // round along the surface towards the way it would rather go.
                Vector3 raise = across;
                if (ratherAcross.sqrMagnitude > 1e-6f)
                {
                    Vector3 want = ratherAcross.normalized + across * 0.35f;
                    if (across.sqrMagnitude < 1e-6f)
                    {
                        raise = want;
                    }
                    else
                    {
                        float swing = Vector3.SignedAngle(across, want, Met[m]);
                        // nearly straight back: go round on the outer side, not the inner.
                        if (Mathf.Abs(swing) > 165f && Vector3.SignedAngle(across, Vector3.ProjectOnPlane(outer, Met[m]), Met[m]) * swing < 0f)
                        {
                            swing += swing > 0f ? -360f : 360f;
                        }
                        // round further the further it has to be turned out of the surface.
                        float round = Mathf.SmoothStep(0f, 1f, (Outward[m] - along) / Mathf.Max(upAndOut, 0.001f));
                        raise = Quaternion.AngleAxis(swing * round, Met[m]) * across;
                    }
                }
                if (raise.sqrMagnitude < 1e-8f)
                {
                    // straight into the surface: any way along it will do.
                    raise = Vector3.Cross(Met[m], Mathf.Abs(Met[m].y) < 0.9f ? Vector3.up : Vector3.right);
                }
                // This gives a unit vector whose dot product with the normal is `clear`, since
                // `raise` lies in the surface. For clear 0.6 that is 0.8 along the surface and 0.6
                // out.
                float clear = Mathf.Clamp(Outward[m], -1f, 1f);
                Try(raise.normalized * Mathf.Sqrt(1f - clear * clear) + Met[m] * clear);
            }
            if (nearest > float.NegativeInfinity)
            {
                return best;
            }

            // out of every pair of surfaces at once: the ways along the line where both are just cleared.
            for (int a = 0; a < met; a++)
            {
                for (int b = a + 1; b < met; b++)
                {
                    // `pull` is the cosine between the normals and `base2` is the sine squared.
                    // Normals that are nearly parallel give no single crossing line and are
                    // skipped.
                    float pull = Vector3.Dot(Met[a], Met[b]);
                    float base2 = 1f - pull * pull;
                    if (base2 < 0.0001f)
                    {
                        continue;
                    }
                    // The point in the plane of both normals whose dot product with each equals
                    // its Outward. `left` is what remains of unit length, taken along their cross
                    // product in both senses.
                    Vector3 point = Met[a] * ((Outward[a] - pull * Outward[b]) / base2)
                                  + Met[b] * ((Outward[b] - pull * Outward[a]) / base2);
                    float left = 1f - point.sqrMagnitude;
                    if (left < 0f)
                    {
                        continue;
                    }
                    Vector3 along = Vector3.Cross(Met[a], Met[b]).normalized * Mathf.Sqrt(left);
                    Try(point + along);
                    Try(point - along);
                }
            }

            // at a corner with no open way at all: the one that is least far in.
            return nearest > float.NegativeInfinity ? best : leastBad;
        }

        private static float FarIn(Vector3 way, int met)
        {
            float by = float.NegativeInfinity;
            for (int m = 0; m < met; m++)
            {
                // how much further it still has to turn out of this one.
                by = Mathf.Max(by, Outward[m] - Vector3.Dot(way, Met[m]));
            }
            // With no surfaces, 0 is returned rather than negative infinity, so the caller's
            // threshold test passes.
            return met <= 0 ? 0f : by;
        }

        // how far what an antenna carries reaches past its elbow, and how far it sticks out to the side,
        // measured off the meshes of the item's shape in the elbow's frame.
        private void MeasureWorn(int i)
        {
            // This is marked known before the early returns, so a missing item or shape leaves
            // zeros and is not searched again every frame.
            _wornKnown[i] = true;
            _wornReach[i] = _wornGirth[i] = 0f;
            Transform elbow = antennaElbows[i];
            Item item = _carrying[i] ? elbow.GetComponentInChildren<Item>() : null;
            Transform shape = item != null ? item.Shape : null;
            if (shape == null || item.transform.parent == null)
            {
                return;
            }

            // in the antenna's own frame, leaving the item's own scale to the meshes below it.
            Matrix4x4 toElbow = elbow.worldToLocalMatrix
                              * item.transform.parent.localToWorldMatrix
                              * Matrix4x4.TRS(item.transform.localPosition, item.transform.localRotation, Vector3.one);
            foreach (MeshFilter mesh in shape.GetComponentsInChildren<MeshFilter>())
            {
                Matrix4x4 inItem = Matrix4x4.identity;
                // This chains local transforms from the mesh up to, but not including, the item.
                // The item's own transform is covered by `toElbow`.
                for (Transform below = mesh.transform; below != null && below != item.transform; below = below.parent)
                {
                    inItem = Matrix4x4.TRS(below.localPosition, below.localRotation, below.localScale) * inItem;
                }
                Measure(mesh, toElbow * inItem, ref _wornReach[i], ref _wornGirth[i]);
            }
        }

        // along the antenna (reach), and across it (girth: the mesh's x and y in the antenna's frame), how far
        // the corners of a mesh's bounding box lie.
        internal static void Measure(MeshFilter shape, Matrix4x4 toLimb, ref float reach, ref float girth)
        {
            if (shape.sharedMesh == null)
            {
                return;
            }
            Bounds bounds = shape.sharedMesh.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                // The bits of `corner` pick −1 or +1 per axis, which visits all 8 corners of the
                // box.
                Vector3 sign = new Vector3(corner & 1, corner >> 1 & 1, corner >> 2 & 1) * 2f - Vector3.one;
                Vector3 point = toLimb.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, sign));
                // Both values are maxima folded into what the caller passes in, so they have to
                // start from zero. Reach counts only the forward (+z) extent.
                reach = Mathf.Max(reach, point.z);
                girth = Mathf.Max(girth, Mathf.Max(Mathf.Abs(point.x), Mathf.Abs(point.y)));
            }
        }

        private void Blink(float dt)
        {
            if (_blink < 0f && Time.time >= _nextBlink)
            {
                _blink = 0f;
                // The next blink is timed from the start of this one.
                _nextBlink = Time.time + Random.Range(blinkEvery.x, blinkEvery.y);
            }
            if (_blink < 0f)
            {
                return;
            }
            _blink += dt / Mathf.Max(blinkTime, 0.01f);
            // |cos(πt)| closes fully at half the blink and opens again. The 0.08 floor keeps the
            // eye from scaling to zero. With blinkTime 0.12 it is shut at 0.06 s.
            float open = _blink >= 1f ? 1f : Mathf.Max(0.08f, Mathf.Abs(Mathf.Cos(_blink * Mathf.PI)));
            for (int i = 0; i < eyes.Length; i++)
            {
                eyes[i].localScale = Vector3.Scale(_eyeRest[i], new Vector3(1f, open, 1f));
            }
            if (_blink >= 1f)
            {
                _blink = -1f;
            }
        }
    }
}
