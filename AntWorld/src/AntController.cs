using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AntWorld
{
    /// <summary>
    /// The ant. It keeps the middle of its body a ride height above the surface it stands on
    /// and leans its up onto that surface, so it walks up walls and things it can grip. While
    /// it drives it turns itself along a cord or straight up a steep surface; in the air it
    /// falls under its own gravity until it lands.
    ///
    /// What it stands on is found by a sweep of rays around itself against the physics world.
    /// </summary>
    [DefaultExecutionOrder(-10)]
    public class AntController : MonoBehaviour
    {
        [Header("Input")]
        public InputActionReference moveAction;
        [Tooltip("The mouse, or a gamepad's right stick. Only left and right are read here: they turn the ant.")]
        public InputActionReference lookAction;
        public InputActionReference sprintAction;
        public InputActionReference jumpAction;
        public InputActionReference crouchAction;
        [Tooltip("Off while a menu is open: the ant ignores keys and mouse and comes to a stop.")]
        public bool inputEnabled = true;
        [Tooltip("Off while the mouse is needed for something else (it points at a companion's picture): the keys still move the ant, the mouse does not turn it.")]
        public bool turnEnabled = true;

        [Header("Speed (units per second)")]
        public float walkSpeed = 3.5f;
        public float runSpeed = 9f;
        [Tooltip("Sideways the ant goes at this share of its speed.")]
        [Range(0.1f, 1f)] public float sideSpeed = 0.8f;
        [Tooltip("Backwards it goes at this share of its speed.")]
        [Range(0.1f, 1f)] public float backSpeed = 0.6f;
        public float acceleration = 25f;
        public float deceleration = 40f;

        [Header("Turning by the player")]
        [Tooltip("Degrees the ant turns for each step the mouse reports.")]
        public float mouseTurn = 0.1f;
        [Tooltip("Degrees per second the ant turns with a gamepad's stick pushed all the way.")]
        public float stickTurn = 100f;
        [Tooltip("Seconds until a movement of the mouse has come through almost fully. 0 = at once.")]
        public float turnSmoothing = 0.2f;

        [Header("Turning by itself (degrees)")]
        [Tooltip("The fastest the ant turns itself, to follow a cord or to go straight up a towel, per second.")]
        public float maxTurnRate = 360f;
        public float turnAcceleration = 2500f;
        [Tooltip("How hard the ant steers itself. Turn rate = remaining angle x this.")]
        public float turnSharpness = 6f;
        [Tooltip("The ant starts to slow down when it still has to turn itself more than this.")]
        public float slowDownAngle = 35f;
        [Tooltip("Beyond this angle the ant stops walking until it has turned.")]
        public float pivotAngle = 110f;

        [Header("Jump")]
        [Tooltip("How high a jump lifts the ant, in units.")]
        public float jumpHeight = 1.6f;
        [Tooltip("Pull towards the ground, in units per second squared. Higher makes jumps shorter and snappier.")]
        public float gravity = 28f;
        [Tooltip("Seconds the ant gathers itself before it leaves the ground. Less when it is running.")]
        public float gatherTime = 0.08f;
        [Tooltip("Share of its normal acceleration the ant keeps while in the air (0 = none).")]
        [Range(0f, 1f)] public float airControl = 0.2f;
        [Tooltip("A jump asked for this many seconds before landing still happens on landing.")]
        public float jumpBuffer = 0.12f;
        [Tooltip("Jumping off a wall, how much of the push goes upwards instead of straight away from the wall.")]
        public float wallJumpLift = 0.8f;
        [Tooltip("The fastest the ant falls, in units per second. An ant is light: the air holds it back.")]
        public float maxFallSpeed = 30f;

        [Header("Crouch")]
        [Tooltip("Top speed while crouched, in units per second.")]
        public float crouchSpeed = 1.6f;
        [Tooltip("Seconds to get all the way down, or back up.")]
        public float crouchTime = 0.15f;

        [Header("Surfaces")]
        public LayerMask groundMask = ~0;
        [Tooltip("Height of the middle of the body above the surface the ant stands on.")]
        public float rideHeight = 0.5f;
        [Tooltip("How far around itself the ant feels for surfaces, from the middle of its body.")]
        public float senseRange = 1.6f;
        [Tooltip("The steepest smooth surface the ant can stand on, in degrees from level. Things it can grip have no limit.")]
        [Range(0f, 89f)] public float maxSlope = 50f;
        [Tooltip("The ant lets go when the surface is further than this beyond its feet.")]
        public float gripRange = 0.3f;
        [Tooltip("How quickly the body follows a change of slope.")]
        public float slopeFollowSpeed = 12f;
        [Tooltip("How eagerly the ant turns its body onto a surface it walks straight into (a towel hanging in its way). 0 = it only ever leans by what is nearest.")]
        public float climbEagerness = 2f;
        [Tooltip("How thin a thing the ant grips must be for the ant to follow it like a cord: how much what the ant feels of it is spread across it, as a share of the spread along it. Lower = only really thin things.")]
        [Range(0.05f, 0.6f)] public float cordThinness = 0.35f;

        [Tooltip("How far in front of the middle of the body the head is. Keeps the head out of walls.")]
        public float noseLength = 0.5f;
        public float noseRadius = 0.4f;
        [Tooltip("How far behind the middle of the body the abdomen is. Keeps it out of walls.")]
        public float tailLength = 0.95f;
        public float tailRadius = 0.42f;
        [Tooltip("For a body that is wider than an ant's (a woodlouse's): how far to each side of the middle of the body its flanks are, and how round. 0 = no wider than the ant.")]
        public float sideReach;
        public float sideRadius;

        [Header("Demo")]
        [Tooltip("Ignore the player and let the ant wander, jump and crouch by itself, to watch it move.")]
        public bool autoWalk;
        // Set by something that steers the ant in the player's place: movement, turn, run, jump, crouch.
        public Func<(Vector2, float, bool, bool, bool)> pilot;

        /// <summary>
        /// Parallel arrays that Sense fills for indices below _count: one slot per ray, plus the
        /// ray straight down.
        /// </summary>
        private readonly Vector3[] _points = new Vector3[RayCount + 1];
        private readonly Vector3[] _normals = new Vector3[RayCount + 1];
        private readonly bool[] _footing = new bool[RayCount + 1];
        private readonly Collider[] _felt = new Collider[RayCount + 1];
        private readonly bool[] _gripped = new bool[RayCount + 1];
        private readonly Dictionary<Collider, bool> _grip = new Dictionary<Collider, bool>();
        private readonly Dictionary<Collider, bool> _alive = new Dictionary<Collider, bool>();
        private Vector3 _up = Vector3.up;
        private Vector3 _forward = Vector3.forward;
        private int _count;
        private Collider _standingOn;
        private float _level;
        private Vector3 _centre;
        private Vector2 _drive;
        private Vector3 _velocity;
        private float _jumpWantedUntil = -1f;
        private float _turn;
        private float _help;
        private Vector2 _lastKeys;
        private Vector3 _cord;
        private float _ledFor;
        private bool _steady;
        private float _alignFreelyUntil = -1f;
        private bool _flung;
        private Vector2 _line;
        private bool _lineKnown;
        private float _stuckFor;
        private Vector3 _heldBy;
        private bool _squeezedOut;
        private float _blockedFor;

        public Vector3 Velocity { get; private set; }
        public float YawRate { get; private set; }
        public float Turned { get; private set; }
        public Vector3 Up => _up;
        /// <summary>
        /// While disabled, the middle of the body is read off the transform.
        /// </summary>
        public Vector3 Centre => enabled ? _centre : transform.position + transform.up * rideHeight;
        public JumpPhase Phase { get; private set; }
        public bool IsAirborne => Phase == JumpPhase.Airborne;
        public float GatherProgress { get; private set; }
        // Only read while off the ground: on it the spring is settled and says nothing.
        public float VerticalSpeed => Phase == JumpPhase.Airborne ? _velocity.y : 0f;
        /// <summary>
        /// The speed that rises exactly jumpHeight under gravity, from v squared = 2gh. With 28 and
        /// 1.6 that is about 9.47 units per second.
        /// </summary>
        public float JumpSpeed => Mathf.Sqrt(2f * gravity * jumpHeight);
        public event Action JumpStarted;
        public event Action<float> Landed;
        private bool _jumpHeld;
        private bool _runHeld;
        private bool _crouchHeld;
        private bool _crouchOn;
        private static bool s_runOn;
        // How far down the ant is crouched: 0 standing, 1 all the way down.
        public float Crouch { get; private set; }
        private float _gatherDuration;

        public enum JumpPhase
        {
            Grounded = 0,
            Gathering = 1,
            Airborne = 2,
        }

        private void OnEnable()
        {
            if (moveAction != null) moveAction.action.Enable();
            if (lookAction != null) lookAction.action.Enable();
            if (sprintAction != null) sprintAction.action.Enable();
            if (jumpAction != null) jumpAction.action.Enable();
            if (crouchAction != null) crouchAction.action.Enable();
            Adopt(transform.position, transform.rotation);
        }

        /// <summary>
        /// A body set down in a place as if it had been left there: all motion is forgotten,
        /// and it stands on what is under it there, or falls.
        /// </summary>
        public void Teleport(Vector3 position, Quaternion rotation)
        {
            Adopt(position, rotation);
            _drive = Vector2.zero;
            _velocity = Vector3.zero;
            _flung = false;
            _standingOn = null;
            _turn = 0f;
            _help = 0f;
            _jumpWantedUntil = -1f;
            _stuckFor = 0f;
            _blockedFor = 0f;
            _crouchOn = false;
            GatherProgress = 0f;
            Crouch = 0f;
            YawRate = 0f;
            Turned = 0f;
            Velocity = Vector3.zero;
            // With dt zero, Settle sets the body onto what is under it but does not lean it.
            Phase = Settle(0f, Vector3.zero, 0f) ? JumpPhase.Grounded : JumpPhase.Airborne;
            Place();
        }

        /// <summary>
        /// Throws the body from where it is with the given velocity. In the air it keeps at
        /// least the speed it was thrown with.
        /// </summary>
        public void Launch(Vector3 velocity)
        {
            // Starts from the transform as it stands now, as it may have been moved from outside.
            Adopt(transform.position, transform.rotation);
            TakeOff(velocity);
            _drive = Vector2.zero;
            _jumpWantedUntil = -1f;
            Velocity = velocity;
            _flung = true;
            JumpStarted?.Invoke();
        }

        /// <summary>
        /// The collider the ant is standing on, or null in the air. Available the moment the
        /// jump is gathering, so a thing standing on the ant can decide to leapfrog before the
        /// ant lets go.
        /// </summary>
        public Collider StandingOn => Phase == JumpPhase.Airborne ? null : _standingOn;

        /// <summary>
        /// What the ant is standing on going by what is beneath it now, rather than by what it
        /// last settled on.
        /// </summary>
        public Collider Ground
        {
            get
            {
                if (Phase == JumpPhase.Airborne) return null;
                var centre = Centre;
                var up = enabled ? _up : transform.up;
                // With the defaults this reaches 0.5 + 0.3 + 0.2 = 1 unit along the body's own
                // down.
                return Physics.Raycast(centre, -up, out var hit, rideHeight + gripRange + 0.2f, groundMask,
                           QueryTriggerInteraction.Ignore)
                    ? hit.collider
                    : null;
            }
        }

        /// <summary>
        /// Carried along by something else: the ant takes up its body where it has been put, and
        /// reports the given velocity and crouch, on the ground or in the air.
        /// </summary>
        public void Led(Vector3 velocity, float crouch, bool airborne = false)
        {
            Adopt(transform.position, transform.rotation);
            Velocity = velocity;
            // On the ground the internal velocity stays zero, while Velocity still reports what
            // was given.
            _velocity = airborne ? velocity : Vector3.zero;
            Crouch = Mathf.Clamp01(crouch);
            YawRate = 0f;
            Turned = 0f;
            GatherProgress = 0f;
            Phase = airborne ? JumpPhase.Airborne : JumpPhase.Grounded;
        }

        private void Adopt(Vector3 position, Quaternion rotation)
        {
            _up = rotation * Vector3.up;
            _forward = rotation * Vector3.forward;
            // The middle of the body rides above its feet, so what it walks on is read off where
            // it is now.
            _centre = position + _up * rideHeight;
            // Memory of keys, cord and steep-surface line is cleared, since the body may have been
            // moved or turned from outside.
            _lastKeys = Vector2.zero;
            _ledFor = 0f;
            _steady = false;
            _lineKnown = false;
        }

        /// <summary>
        /// Puts the transform at the feet, below the middle of the body, facing its way with its
        /// own up.
        /// </summary>
        private void Place()
        {
            transform.SetPositionAndRotation(
                _centre - _up * rideHeight,
                Quaternion.LookRotation(_forward, _up));
        }

        private void Update()
        {
            var dt = Time.deltaTime;
            if (dt <= 0f)
            {
                Turned = 0f;
                return;
            }

            var keys = ReadInput(dt, out var turnIntent, out var sprint, out var jumpPressed, out var crouchPressed);
            // A press is remembered for jumpBuffer (0.12 s), so a press just before landing jumps
            // on landing.
            if (jumpPressed) _jumpWantedUntil = Time.time + jumpBuffer;

            var flying = Phase == JumpPhase.Airborne;
            // All the way down in crouchTime (0.15 s). In the air it always rises back to
            // standing. The 0.01 floor avoids dividing by zero.
            Crouch = Mathf.MoveTowards(Crouch, crouchPressed && !flying ? 1f : 0f, dt / Mathf.Max(crouchTime, 0.01f));

            // Who is being pushed out of, before the body moves at all: the others ticked after
            // this one, on what they were standing in at the end of the frame before.
            LookForOthers();

            // The player's turn, about the ant's own up.
            Turned = turnIntent * dt;
            _forward = Quaternion.AngleAxis(Turned, _up) * _forward;

            var centre = _centre;
            var tookOff = -1f;
            if (flying)
            {
                tookOff = Fly(keys, sprint, dt);
            }
            else
            {
                // A turn faster than TurningRate (10 degrees per second) counts as the player
                // turning, which stops the ant steering itself along a cord.
                Walk(keys, Mathf.Abs(turnIntent) > TurningRate, sprint, dt);
                UpdateJump(dt);
            }

            _lastKeys = keys;
            // The reported yaw rate includes the ant's own steering.
            YawRate = turnIntent + _help;
            Place();
            // Velocity is how the middle of the body actually moved, pushes and settling included.
            Velocity = (_centre - centre) / dt;
            // After Place, so listeners see the landed pose. The value is the speed it hit the
            // surface with.
            if (tookOff >= 0f) Landed?.Invoke(tookOff);
        }

        private void Walk(Vector2 keys, bool turning, bool sprint, float dt)
        {
            var wanted = Pace(keys);
            var path = SteerItself(wanted, keys, turning, dt);

            // The way it turns now is the way it was asked to turn, capped at how fast it can:
            // from one way into another, a body turns onto the new way rather than having it.
            var want = Mathf.Clamp(path * turnSharpness, -maxTurnRate, maxTurnRate);
            _help = Mathf.MoveTowards(_help, want, turnAcceleration * dt);
            _forward = Quaternion.AngleAxis(_help * dt, _up) * _forward;

            // With much still to turn: slower, down to a stop.
            var speedShare =
                1f - Mathf.InverseLerp(slowDownAngle, pivotAngle, Mathf.Abs(path));
            var top = sprint ? runSpeed : walkSpeed;
            // Fully crouched, the top speed becomes crouchSpeed; Min keeps a top that is already
            // slower from being raised to it.
            top = Mathf.Lerp(top, Mathf.Min(top, crouchSpeed), Crouch);
            var goal = wanted * (top * speedShare);
            _drive = Vector2.MoveTowards(_drive, goal,
                (goal.sqrMagnitude > _drive.sqrMagnitude ? acceleration : deceleration) * dt);

            var speed = _drive.magnitude;
            var distance = speed * dt;
            // 1 at walking speed or faster; it sets how eagerly what it walks into is leaned onto.
            var paced = Mathf.Clamp01(speed / Mathf.Max(walkSpeed, 0.01f));
            // Steps are no longer than MaxStep (0.12 units), so each one is settled before the
            // next: running at 9 units per second at 30 frames a second covers 0.3 units, in three
            // steps. At most 8 steps, so beyond 0.96 units a frame the steps grow longer.
            var steps = Mathf.Clamp(Mathf.CeilToInt(distance / MaxStep), 1, 8);

            // In short steps, each settled onto what it walks on.
            var before = _centre;
            for (var step = 0; step < steps; step++)
            {
                // Worked out again each step, because Settle leans up and forward in between. The
                // length is speed, since right and forward are unit vectors at right angles.
                var heading = Along(_drive);
                var moving = _centre;
                _centre += heading * (dt / steps);
                // Out of the others first, then onto what it walks on.
                KeepOutOfOthers(moving, false);

                if (Settle(dt / steps, speed > 0.001f ? heading / speed : Vector3.zero, paced)) continue;

                // Its footing was lost only by being pushed out of something: the step is taken
                // back instead of falling.
                if (_squeezedOut)
                {
                    _centre = moving;
                    break;
                }

                // Nothing to stand on, and not pushed off it: it leaves the edge with its walking
                // velocity.
                TakeOff(heading);
                return;
            }

            // Blocked means it moved less than 30% of what it should have. That time counts up to
            // 1 s and unwinds three times as fast.
            _blockedFor = distance > 0.001f && (_centre - before).magnitude < distance * 0.3f
                ? Mathf.Min(_blockedFor + dt, 1f)
                : Mathf.Max(0f, _blockedFor - dt * 3f);
        }

        /// <summary>
        /// The share of its own speed it goes one way with: sideways and backwards slower,
        /// forwards unchanged.
        /// </summary>
        private Vector2 Pace(Vector2 keys) =>
            new Vector2(keys.x * sideSpeed, keys.y * (keys.y < 0f ? backSpeed : 1f));

        /// <summary>
        /// Turns keys into a direction on the surface: forwards on a flat floor, up on a wall,
        /// and "left" is left as the body sees it and not as the world does.
        /// </summary>
        private Vector3 Along(Vector2 own) =>
            Vector3.Cross(_up, _forward) * own.x + _forward * own.y;

        /// <summary>
        /// How far, in degrees about its up, the ant turns itself: onto a cord it is walking
        /// along, or on a steep surface onto the line up or across it that it walks.
        /// </summary>
        private float SteerItself(Vector2 wanted, Vector2 keys, bool turning, float dt)
        {
            var awayFromUp = Vector3.ProjectOnPlane(Vector3.up, _up);
            // With SteepUp at 0.75, a surface is steep once up is about 41 degrees from world up.
            // The second test drops only a nearly upside-down surface (up.y below about -0.975),
            // where "up the surface" has no clear direction.
            var steepSurface = _up.y < SteepUp && awayFromUp.sqrMagnitude >= 0.05f;
            var wasSteady = _steady;
            _steady = steepSurface;

            // Not walking: nothing to steer by, and nothing to remember.
            if (wanted.sqrMagnitude < 0.0001f)
            {
                _ledFor = 0f;
                _lineKnown = false;
                return 0f;
            }

            var heading = Along(wanted).normalized;
            // Keys count as held when some were pressed last frame and they now point within 25
            // degrees of that.
            var held = _lastKeys != Vector2.zero && Vector2.Angle(_lastKeys, keys) <= 25f;

            // The line is kept in the ant's own frame: turn it by how far the ant has turned.
            if (_lineKnown)
            {
                var t = Turned * Mathf.Deg2Rad;
                var c = Mathf.Cos(t);
                var s = Mathf.Sin(t);
                // The kept line is turned by this frame's player turn: a 90 degree turn takes (0,
                // 1) to (1, 0).
                _line = new Vector2(_line.x * c + _line.y * s, _line.y * c - _line.x * s);
            }

            // A cord underfoot that runs roughly the way it walks: it follows the cord, forwards
            // or backwards along it.
            var tail = Vector3.zero;
            var there = Vector3.ProjectOnPlane(_cord, _up);
            // Half the cord's length must lie in the surface plane; a face of 0.5 or more means
            // the cord runs within 60 degrees of the heading, forwards or backwards.
            if (there.sqrMagnitude > 0.25f)
            {
                var face = Vector3.Dot(heading, there.normalized);
                if (Mathf.Abs(face) >= 0.5f) tail = there.normalized * Mathf.Sign(face);
            }

            if (tail != Vector3.zero)
            {
                _ledFor += dt;
                // Once it has been led along a cord for longer than CordLead (0.25 s), the
                // steep-surface line is forgotten. Before that the steady flag is carried over, so
                // a brief touch of a cord does not reset it.
                if (_ledFor > CordLead) _steady = _lineKnown = false;
                else _steady = wasSteady;
            }
            else
            {
                // On a steep surface: the line it walks, read against the way up the surface, and
                // kept while the keys are held.
                if (steepSurface)
                {
                    _ledFor = 0f;
                    awayFromUp.Normalize();
                    var right = Vector3.Cross(_up, awayFromUp);
                    var line = new Vector2(Vector3.Dot(heading, right), Vector3.Dot(heading, awayFromUp));

                    // The first frame on the steep surface, with the keys still held.
                    if (!wasSteady && held)
                    {
                        // Just got onto it: straight up, or straight down if it was heading down.
                        _line = line.y < -0.3f ? new Vector2(0f, -1f) : new Vector2(0f, 1f);
                    }
                    else if (!_lineKnown || !held)
                    {
                        _line = line;
                    }

                    _lineKnown = true;
                    return Vector3.SignedAngle(heading, right * _line.x + awayFromUp * _line.y, _up);
                }

                _ledFor = 0f;
                _lineKnown = false;
            }

            // The player turning, or no cord: nothing to steer by.
            if (turning || tail == Vector3.zero) return 0f;
            return Vector3.SignedAngle(heading, tail, _up);
        }

        private void UpdateJump(float dt)
        {
            // A jump asked for while standing: it gathers itself first.
            if (Phase == JumpPhase.Grounded && Time.time <= _jumpWantedUntil)
            {
                Phase = JumpPhase.Gathering;
                GatherProgress = 0f;
                _jumpWantedUntil = -1f;
                // The faster it is going, the less it has to gather.
                _gatherDuration = gatherTime * Mathf.Lerp(1f, 0.4f, Mathf.Clamp01(_drive.magnitude / Mathf.Max(runSpeed, 0.01f)));
                JumpStarted?.Invoke();
            }

            if (Phase != JumpPhase.Gathering) return;
            // A gather time of zero takes off in the same frame.
            GatherProgress = _gatherDuration > 0f ? Mathf.Clamp01(GatherProgress + dt / _gatherDuration) : 1f;
            if (GatherProgress < 1f) return;

            // Off a floor (up.y 1) the push goes straight along up. Off a vertical wall with
            // normal (1,0,0) it becomes (1, 0.8, 0) normalised, about (0.78, 0.62, 0). Under an
            // overhang (up.y below 0) the full lift is added.
            var away = (_up + Vector3.up * (wallJumpLift * (1f - Mathf.Max(0f, _up.y)))).normalized;
            TakeOff(Along(_drive) + away * JumpSpeed);
        }

        /// <summary>
        /// Lets go, with the velocity it leaves with.
        /// </summary>
        private void TakeOff(Vector3 velocity)
        {
            Phase = JumpPhase.Airborne;
            _flung = false;
            GatherProgress = 0f;
            _velocity = velocity;
            _stuckFor = 0f;
            _help = 0f;
            // A new flight starts with no memory of the ground.
            _ledFor = 0f;
            _steady = false;
            _lineKnown = false;
        }

        /// <summary>
        /// Holds the middle of the body at ride height above the nearest surface it can stand
        /// on, keeps it out of everything else it touches, and leans its up onto what it stands
        /// on.
        /// </summary>
        /// <param name="going">Where the body is trying to go on the surface (a unit vector, or zero).</param>
        /// <param name="pace">How fast it is going, from 0 (standing) to 1 (walking pace or faster), for leaning onto what it walks into.</param>
        /// <returns>Whether there is something to stand on at all.</returns>
        private bool Settle(float dt, Vector3 going, float pace)
        {
            Sense();

            // A few passes, as a push out of one thing may bring it into another.
            var reach = rideHeight + gripRange;
            for (var pass = 0; pass < 4; pass++)
            {

                var holding = -1;
                var best = float.MaxValue;
                for (var i = 0; i < _count; i++)
                {
                    if (!_footing[i]) continue;
                    var pull = _centre - _points[i];
                    var sum = pull.sqrMagnitude;
                    if (sum >= best) continue;

                    // What it can grip counts from any side; anything else only when it lies
                    // below the body within the steepest slope.
                    if (!_gripped[i] && pull.y < _level * Mathf.Sqrt(sum)) continue;
                    best = sum;
                    holding = i;
                }

                // A later pass runs only after a push, so footing lost there was taken away by the
                // push. Walk reads this to take the step back instead of falling.
                _squeezedOut = pass > 0;
                if (holding < 0) return false;
                best = Mathf.Sqrt(best);
                if (best > reach) return false;
                // Only the first pass reads what is really underfoot; after pushes a different
                // point may be nearest.
                if (pass == 0) _standingOn = _felt[holding];

                var settled = false;
                // Together with the 0.0005 slack in PushOut, this leaves a band 0.001 wide where
                // neither pull nor push acts, so the two cannot take turns every frame.
                if (best > rideHeight + 0.0005f)
                {
                    _centre += PullIn(_centre, _points[holding], _normals[holding], rideHeight);
                }

                var nose = _centre + _forward * noseLength;
                var tail = _centre - _forward * tailLength;
                var flanks = sideRadius > 0f ? Vector3.Cross(_up, _forward) * sideReach : Vector3.zero;
                for (var i = 0; i < _count; i++)
                {
                    // The middle ball is pushed out of every felt point, footing included; the
                    // footing it was just pulled onto sits at ride height and gives no push.
                    var push = PushOut(_centre, _points[i], _normals[i], rideHeight);
                    if (!_footing[i])
                    {
                        // Head, abdomen and flanks only against what it cannot stand on.
                        push += PushOut(nose + push, _points[i], _normals[i], noseRadius);
                        push += PushOut(tail + push, _points[i], _normals[i], tailRadius);
                        if (sideRadius > 0f)
                        {
                            push += PushOut(_centre + flanks + push, _points[i], _normals[i], sideRadius);
                            push += PushOut(_centre - flanks + push, _points[i], _normals[i], sideRadius);
                        }
                    }

                    if (push == Vector3.zero) continue;
                    _centre += push;
                    // The ends move with the body.
                    nose += push;
                    tail += push;
                    settled = true;
                }

                if (!settled) break;
            }

            // The body leans towards the surfaces it can stand on, the nearer the more. One it
            // walks into counts extra, the more so after being blocked, so a wall walked into is
            // climbed. Just after landing, every one of them counts fully.
            var freely = Time.time < _alignFreelyUntil;
            // After a full second blocked, the eagerness is eleven times as much: 2 x 1 x 11 = 22
            // at walking pace. TurningRate's 10 serves here as the factor.
            var eager = climbEagerness * pace * (1f + TurningRate * _blockedFor);
            var climbing = Vector3.zero;
            for (var i = 0; i < _count; i++)
            {
                if (!_footing[i]) continue;
                // 1 at the middle of the body, 0 at senseRange, and squared for the weight: a
                // point half of the default 1.6 away weighs 0.25.
                var near = 1f - (_points[i] - _centre).magnitude / senseRange;
                if (near <= 0f) continue;

                var readiness = freely
                    ? 1f
                    : Mathf.Clamp01((Vector3.Dot(_normals[i], _up) + 0.35f) / 1.35f);
                // How directly the way it goes runs into the surface; a surface it is moving away
                // from gets nothing.
                var against = Mathf.Max(0f, -Vector3.Dot(_normals[i], going));
                climbing += _normals[i] * (near * near * (readiness + eager * against));
            }

            if (climbing.sqrMagnitude > 1e-8f)
                Lean(climbing.normalized, slopeFollowSpeed * dt);

            FindCord();
            return true;
        }

        /// <summary>
        /// Whether what the ant grips around it is a thin cord, and if so which way it runs along
        /// the ant's surface. The felt points are weighed by nearness; their spread along the
        /// widest direction and across it tells a cord from a wide surface.
        /// </summary>
        private void FindCord()
        {
            _cord = Vector3.zero;
            var centre = Vector3.zero;
            var weight = 0f;
            var seen = 0;
            for (var i = 0; i < _count; i++)
            {
                var w = CordWeight(i);
                if (w <= 0f) continue;
                centre += _points[i] * w;
                weight += w;
                seen++;
            }

            // Fewer than six gripped points are too few to tell a line from a patch.
            if (seen < 6) return;
            centre /= weight;

            // How the felt points are spread about their centre.
            float xx = 0f, xy = 0f, xz = 0f, yy = 0f, yz = 0f, zz = 0f;
            for (var i = 0; i < _count; i++)
            {
                var w = CordWeight(i);
                if (w <= 0f) continue;
                var r = _points[i] - centre;
                xx += w * r.x * r.x;
                xy += w * r.x * r.y;
                xz += w * r.x * r.z;
                yy += w * r.y * r.y;
                yz += w * r.y * r.z;
                zz += w * r.z * r.z;
            }

            // The way it runs, and the spread along it; with that taken out, what is left is how
            // wide it is.
            var along = WidestSpread(xx, xy, xz, yy, yz, zz, out var length);
            // Takes the widest direction out of the spread, so the second search finds the next
            // widest, which is taken as the width.
            xx -= length * along.x * along.x;
            xy -= length * along.x * along.y;
            xz -= length * along.x * along.z;
            yy -= length * along.y * along.y;
            yz -= length * along.y * along.z;
            zz -= length * along.z * along.z;
            WidestSpread(xx, xy, xz, yy, yz, zz, out var width);

            // width / weight is the weighted mean square across the line. The second test rejects
            // anything whose root mean square across is more than CordWidth, 0.36 units, however
            // long it is; the first rejects what is not thin enough for its length.
            if (width > length * cordThinness || width > weight * CordWidth * CordWidth) return;
            along = Vector3.ProjectOnPlane(along, _up);
            // 0.25 means at least half of the cord's length lies in the surface plane, so it runs
            // no more than 60 degrees out of it.
            if (along.sqrMagnitude <= 0.25f) return;
            along.Normalize();

            // Only a cord that runs close by the middle of the body.
            if (Mathf.Abs(Vector3.Dot(centre - _centre, Vector3.Cross(_up, along))) > CordReach) return;
            _cord = along;
        }

        /// <summary>
        /// How much a felt point counts towards a cord: only what the ant grips, by the square of
        /// how near it is, and nothing beyond the sense range.
        /// </summary>
        private float CordWeight(int i)
        {
            if (!_gripped[i]) return 0f;
            var near = 1f - (_points[i] - _centre).magnitude / senseRange;
            return near <= 0f ? 0f : near * near;
        }

        /// <summary>
        /// The direction along which the gathered faced points are most spread out (dominant
        /// eigenvalue and eigenvector of the 3x3 covariance, by power iteration) and how spread
        /// it is.
        /// </summary>
        private static Vector3 WidestSpread(float xx, float xy, float xz, float yy, float yz, float zz,
            out float spread)
        {
            var v = new Vector3(1f, 0.7f, 0.4f);
            for (var i = 0; i < 16; i++)
            {
                v = new Vector3(
                    xx * v.x + xy * v.y + xz * v.z,
                    xy * v.x + yy * v.y + yz * v.z,
                    xz * v.x + yz * v.y + zz * v.z);
                var m = v.magnitude;
                // A spread of all zeros, every point in one place, has no widest direction: up
                // stands in, with no spread.
                if (m < 1e-12f)
                {
                    spread = 0f;
                    return Vector3.up;
                }

                v /= m;
            }

            // The spread along v (v transposed, times the spread matrix, times v), once v has
            // settled onto the widest direction.
            spread = v.x * (xx * v.x + xy * v.y + xz * v.z)
                   + v.y * (xy * v.x + yy * v.y + yz * v.z)
                   + v.z * (xz * v.x + yz * v.y + zz * v.z);
            return v;
        }

        /// <summary>
        /// Where a ball of the given radius overlaps a felt point, the push along the surface's
        /// normal that takes it out.
        /// </summary>
        private static Vector3 PushOut(Vector3 centre, Vector3 point, Vector3 facing, float radius)
        {
            var from = centre - point;
            var d2 = from.sqrMagnitude;
            var limit = radius - 0.0005f;
            if (d2 >= limit * limit) return Vector3.zero;

            var along = Vector3.Dot(from, facing);
            // The distance along the normal that puts the ball's centre exactly radius from the
            // point, the outward root of |from + facing*s| = radius. A point 0.3 straight below a
            // ball of radius 0.5 gives a push of 0.2 up.
            return facing * (-along + Mathf.Sqrt(Mathf.Max(0f, along * along - d2 + radius * radius)));
        }

        /// <summary>
        /// The move that brings a ball of the given radius back down onto a felt point: along the
        /// surface's normal where it can, otherwise straight towards the point.
        /// </summary>
        private static Vector3 PullIn(Vector3 centre, Vector3 point, Vector3 facing, float radius)
        {
            var from = centre - point;
            var d2 = from.sqrMagnitude;
            var along = Vector3.Dot(from, facing);
            var t = along * along - d2 + radius * radius;
            // Along the normal when the centre is on the surface's side and the normal line meets
            // the sphere of that radius. A point 0.8 straight below with radius 0.5 moves it 0.3
            // down.
            if (along > 0f && t >= 0f) return -facing * (along - Mathf.Sqrt(t));
            var d = Mathf.Sqrt(d2);
            // Otherwise straight at the point until it is radius away. Settle only calls this with
            // the point further than rideHeight, so d is not zero there.
            return -from * ((d - radius) / d);
        }

        private void Sense()
        {
            _count = 0;
            _level = Mathf.Cos(maxSlope * Mathf.Deg2Rad);
            for (var i = 0; i <= RayCount; i++)
            {
                // The extra last ray goes straight down along the body's own up, so what is
                // underfoot is felt even where no sphere ray points.
                var ray = i < RayCount ? Rays[i] : -_up;
                if (!Physics.Raycast(_centre, ray, out var hit, senseRange, groundMask,
                        QueryTriggerInteraction.Ignore)) continue;
                _points[_count] = hit.point;
                _normals[_count] = hit.normal;
                _felt[_count] = hit.collider;
                _gripped[_count] = Grips(hit.collider);
                _footing[_count] = _gripped[_count] || IsFooting(hit);
                _count++;
            }
        }

        private bool IsFooting(RaycastHit hit)
        {
            // What can be climbed never has a limit on how steep it is; a creature is never
            // something it can stand on, however level it comes out: that is a body in its way,
            // not a surface.
            return Grips(hit.collider) || hit.normal.y >= Mathf.Cos(maxSlope * Mathf.Deg2Rad) && !Alive(hit.collider);
        }

        /// <summary>
        /// Whether the collider is a living thing (a <see cref="Creature"/>), not part of the
        /// terrain: what you run into, not what you stand on. Cached per collider because it
        /// walks the object's parent chain and the sense asks it for every ray in a sweep.
        /// </summary>
        private bool Alive(Collider collider)
        {
            if (_alive.TryGetValue(collider, out var alive)) return alive;
            alive = collider.GetComponentInParent<Creature>() != null;
            _alive[collider] = alive;
            return alive;
        }

        private bool Grips(Collider collider)
        {
            if (_grip.TryGetValue(collider, out var grips)) return grips;
            var surface = collider.GetComponentInParent<Surface>();
            grips = surface != null && surface.climbable;
            _grip[collider] = grips;
            return grips;
        }


        private void Lean(Vector3 target, float amount)
        {
            // The up swings part of the way towards the target, and the heading is turned with
            // it, so leaning onto a wall does not drag the body's heading down with it.
            var previous = _up;
            // 1 - e^-amount gives a share of the way that compounds the same over many short
            // frames as over one long one. At 12 per second and 60 frames a second, that is about
            // 18% a frame.
            _up = Vector3.Slerp(_up, target, 1f - Mathf.Exp(-amount)).normalized;
            // Forward is turned by the same rotation as up, then laid flat again so it stays
            // exactly at right angles to it.
            _forward = Quaternion.FromToRotation(previous, _up) * _forward;
            _forward = Vector3.ProjectOnPlane(_forward, _up);
            if (_forward.sqrMagnitude < 1e-8f)
            {
                // Forward ended up along up; any direction at right angles to up stands in.
                _forward = Vector3.Cross(_up, Mathf.Abs(_up.y) < 0.9f ? Vector3.up : Vector3.right);
            }

            _forward.Normalize();
        }

        private float Fly(Vector2 keys, bool sprint, float dt)
        {
            _help = 0f;
            var wanted = Pace(keys);
            // The heading laid level by undoing the body's lean, so steering in the air is in
            // world horizontal whatever surface it left.
            var levelled = Quaternion.FromToRotation(_up, Vector3.up) * _forward;
            var towards = Vector3.Cross(Vector3.up, levelled) * wanted.x + levelled * wanted.y;

            var horizontal = new Vector3(_velocity.x, 0f, _velocity.z);
            if (towards.sqrMagnitude > 1e-4f)
            {
                var top = sprint ? runSpeed : walkSpeed;
                // A flung body is not slowed to running speed by steering: it keeps the speed it
                // was thrown with.
                if (_flung) top = Mathf.Max(top, horizontal.magnitude);
                // Only the horizontal part is steered, at acceleration x airControl, 5 units per
                // second squared by default. With no keys it keeps its horizontal speed.
                horizontal = Vector3.MoveTowards(horizontal, towards * top, acceleration * airControl * dt);
            }

            var vertical = _velocity.y;
            var next = Mathf.Max(vertical - gravity * dt, -maxFallSpeed);
            _velocity = new Vector3(horizontal.x, next, horizontal.z);
            // The vertical step uses the mean of the speeds at the start and the end of the frame.
            // Under steady gravity that is exact, so jump height does not depend on the frame rate
            // until the fall cap is reached.
            var step = new Vector3(horizontal.x * dt, (vertical + next) * 0.5f * dt, horizontal.z * dt);

            // Stuck in the air against something: a jump asked for, or being stuck long enough,
            // hops it free, the way the keys point or away from what holds it.
            if (_stuckFor > 0.25f && (Time.time <= _jumpWantedUntil || _stuckFor > FreesItself))
            {
                var backTowards = new Vector3(_heldBy.x, 0f, _heldBy.z);
                var away = towards.sqrMagnitude > 1e-4f ? towards
                    : backTowards.sqrMagnitude > 0.01f ? backTowards.normalized
                    : Vector3.zero;
                _jumpWantedUntil = -1f;
                _stuckFor = 0f;
                // A full jump upwards plus walking speed away; with no keys and no wall to push
                // from, it only goes up.
                _velocity = Vector3.up * JumpSpeed + away * walkSpeed;
                JumpStarted?.Invoke();
                return -1f;
            }

            // Swept in up to three legs, sliding along each wall it meets; a surface it can stand
            // on, met while closing in on it, lands it.
            var from = _centre;
            // The normals of everything it presses on this frame, added up, for the next frame to
            // hop away from.
            _heldBy = Vector3.zero;
            var moved = false;
            for (var leg = 0; leg < 3 && step.sqrMagnitude > 1e-10f; leg++)
            {
                var length = step.magnitude;
                var direction = step / length;
                // Skin (0.02 units) is kept between the ball and what it meets, so the next cast
                // does not start already touching.
                if (!Physics.SphereCast(_centre, FlightRadius, direction, out var hit, length + Skin, groundMask,
                        QueryTriggerInteraction.Ignore))
                {
                    _centre += step;
                    break;
                }

                var free = Mathf.Max(0f, hit.distance - Skin);
                _centre += direction * free;
                // The speed into the surface. Only a surface it is moving into can land it, and
                // this speed is what Landed reports.
                var closing = -Vector3.Dot(_velocity, hit.normal);
                if (closing > 0f && IsFooting(hit) && TouchDown(hit.normal, dt)) return closing;

                // Not landed: slide along it.
                moved = true;
                _heldBy += hit.normal;
                _velocity = Vector3.ProjectOnPlane(_velocity, hit.normal);
                // What is left of the step slides along the surface.
                step = Vector3.ProjectOnPlane(direction * (length - free), hit.normal);
            }

            if (KeepOffCreatures()) moved = true;
            if (KeepOutOfOthers(from, true)) moved = true;

            // Held back by what it presses on and hardly moving: it counts as stuck.
            _stuckFor = moved && (_centre - from).magnitude < HeldSpeed * dt ? _stuckFor + dt : 0f;

            // In the air the body slowly rights itself; a surface it can stand on just ahead is
            // leaned onto sooner, so it lands on it feet first.
            var normal = Vector3.up;
            var eagerness = 5f;

            var ahead = _velocity.magnitude;
            // It looks ahead a quarter second of travel plus the ride height. A surface there that
            // it can stand on is leaned onto at 14 per second instead of 5.
            if (ahead > 1f && Physics.SphereCast(_centre, FlightRadius, _velocity / ahead,
                    out var wall, ahead * 0.25f + rideHeight, groundMask,
                    QueryTriggerInteraction.Ignore) && IsFooting(wall))
            {
                normal = wall.normal;
                eagerness = 14f;
            }

            Lean(normal, eagerness * dt);
            return -1f;
        }

        /// <summary>
        /// In the air, keeps the head and abdomen out of creatures: each is pushed out, no
        /// further than the way is free, and stops moving into them.
        /// </summary>
        private bool KeepOffCreatures()
        {
            var pushed = false;
            for (var part = 0; part < 2; part++)
            {
                var radius = part == 0 ? noseRadius : tailRadius;
                var ahead = _forward * (part == 0 ? noseLength : -tailLength);
                var near = Physics.OverlapSphereNonAlloc(_centre + ahead, radius, Near, groundMask,
                    QueryTriggerInteraction.Ignore);
                for (var i = 0; i < near; i++)
                {
                    if (!Alive(Near[i])) continue;

                    var closest = _centre + ahead;
                    var from = closest - Near[i].ClosestPoint(closest);
                    var distance = from.magnitude;
                    if (distance >= radius) continue;
                    if (distance > 1e-3f)
                    {
                        from /= distance;
                    }
                    else
                    {
                        from = Vector3.ProjectOnPlane(closest - Near[i].bounds.center, Vector3.up);
                        // When the two coincide: level and away from the creature's bounds centre,
                        // or backwards if that gives no direction.
                        from = from.sqrMagnitude > 1e-4f ? from.normalized : -_forward;
                    }

                    // Pushed out no further than there is room.
                    var push = radius - distance;
                    // Pushed no further than the way is free, less Skin, so a creature does not
                    // push it into the terrain.
                    if (Physics.SphereCast(_centre, FlightRadius, from, out var way,
                        push + Skin, groundMask, QueryTriggerInteraction.Ignore))
                        push = Mathf.Min(push, Mathf.Max(0f, way.distance - Skin));
                    _centre += from * push;
                    var closing = -Vector3.Dot(_velocity, from);
                    // Only the part of the velocity that goes into the creature is taken out.
                    if (closing > 0f) _velocity += from * closing;
                    _heldBy += from;
                    pushed = true;
                }
            }

            return pushed;
        }

        /// <summary>
        /// The balls the ant's body is made of (its middle, its head, its abdomen, and its flanks
        /// when it is wider), appended to what is already there from count on. Returns the new
        /// count.
        /// </summary>
        public int Balls(Vector3 centre, Vector3 forward, Vector3 up, PartyMember.BodyPart[] into, int count = 0)
        {
            into[count++] = PartyMember.BodyPart.Ball(centre, rideHeight);
            into[count++] = PartyMember.BodyPart.Ball(centre + forward * noseLength, noseRadius);
            into[count++] = PartyMember.BodyPart.Ball(centre - forward * tailLength, tailRadius);
            if (sideRadius > 0f)
            {
                var side = Vector3.Cross(up, forward) * sideReach;
                into[count++] = PartyMember.BodyPart.Ball(centre + side, sideRadius);
                into[count++] = PartyMember.BodyPart.Ball(centre - side, sideRadius);
            }

            return count;
        }

        // The bodies to be pushed out of, as they stood at the end of the frame before: the
        // others are ticked after this one, on what they were standing in back then.
        private readonly List<PartyMember> _others = new List<PartyMember>();
        private readonly List<float> _wasIn = new List<float>();
        private readonly List<Vector3> _wasAway = new List<Vector3>();
        private PartyMember _self;

        private void LookForOthers()
        {
            _others.Clear();
            _wasIn.Clear();
            _wasAway.Clear();
            var party = Party.Now;
            if (party == null) return;
            if (_self == null) _self = GetComponent<PartyMember>();
            if (_self == null) return;

            foreach (var member in party.members)
            {
                if (member == null || member == _self || !member.gameObject.activeInHierarchy
                    || !party.Joined(member))
                    continue;
                // Only members that are busy or scripted, or all of them while the party waits.
                if (member.Job == null && !member.Scripted && !party.Waiting) continue;
                _others.Add(member);
                _wasIn.Add(Into(member, out var away));
                _wasAway.Add(away);
            }
        }

        private const int RayCount = 128;
        private const float MaxStep = 0.12f;
        private const float Skin = 0.02f;
        private const float FlightRadius = 0.45f;
        private const float CordWidth = 0.36f;
        private const float CordReach = 0.6f;
        private const float CordLead = 0.25f;
        private const float SteepUp = 0.75f;
        private const float TurningRate = 10f;
        private const float HeldSpeed = 0.25f;
        private const float FreesItself = 0.5f;
        /// <summary>
        /// OverlapSphereNonAlloc reports at most 16 colliders for each part.
        /// </summary>
        private static readonly Collider[] Near = new Collider[16];
        private static readonly PartyMember.BodyPart[] OwnParts = new PartyMember.BodyPart[8];
        private static readonly PartyMember.BodyPart[] TheirParts = new PartyMember.BodyPart[8];

        // Directions spread evenly over the whole sphere around the ant; the sense adds one more,
        // straight down along its own up.
        private static readonly Vector3[] Rays = BuildRays(RayCount);

        /// <summary>
        /// How deep the ant's body is in another's, and which way is out of it: the deepest
        /// overlap between any ball of the one and any ball of the other.
        /// </summary>
        private float Into(PartyMember other, out Vector3 away)
        {
            // This body as if standing at the feet, below the middle of its body.
            var ownCount = _self.Body(_centre - _up * rideHeight,
                Quaternion.LookRotation(_forward, _up), OwnParts);
            var body = other.transform;
            var theirCount = other.Body(body.position, body.rotation, TheirParts);
            // With no balls on either side this stays float.MinValue, which callers treat as not
            // inside.
            var depth = float.MinValue;
            away = Vector3.zero;
            for (var i = 0; i < ownCount; i++)
            for (var j = 0; j < theirCount; j++)
            {
                var my = OwnParts[i];
                var their = TheirParts[j];
                var overlap = my.Into(their, PartyMember.Legroom, out var way);
                if (overlap <= depth) continue;
                depth = overlap;
                // With no way out between the balls, away from the middle of the other's body.
                away = way != Vector3.zero ? way : (_centre - (body.position + body.up * rideHeight)).normalized;
            }

            return depth;
        }

        /// <summary>
        /// Keeps the body out of the other members' bodies: it may not sink further into one it
        /// already overlapped at the end of the last frame, and any new overlap is pushed out, at
        /// most half a unit per pass.
        /// </summary>
        private bool KeepOutOfOthers(Vector3 stood, bool flying)
        {
            var moved = false;
            // Where it was already inside another, no deeper along the way out of it.
            for (var i = 0; i < _others.Count; i++)
            {
                if (_wasIn[i] <= 0.001f) continue;
                var away = flying ? _wasAway[i] : Vector3.ProjectOnPlane(_wasAway[i], _up);
                // On the ground, a way out shorter than 0.3 once laid onto the surface is mostly
                // up or down, and is skipped.
                if (away.sqrMagnitude < 0.09f) continue;
                away.Normalize();
                // How far this move went deeper along the way out. Only that much is undone, so it
                // ends no deeper than where it stood.
                var need = -Vector3.Dot(_centre - stood, away);
                if (need <= 0f) continue;

                _centre += away * need;
                moved = true;
            }

            for (var pass = 0; pass < 3 && _others.Count > 0; pass++)
            {
                var released = false;
                for (var i = 0; i < _others.Count; i++)
                {
                    // Only what is deeper than it already was last frame.
                    var depth = Into(_others[i], out var away) - Mathf.Max(_wasIn[i], 0f);
                    if (depth <= 0.001f || away == Vector3.zero) continue;

                    away = flying ? away : Vector3.ProjectOnPlane(away, _up);
                    var length = away.magnitude;
                    if (length < 0.3f) continue;

                    away /= length;
                    // Divided by length so the overlap is still cleared after the way out is laid
                    // onto the surface: a depth of 0.1 along a way out of length 0.5 moves it 0.2.
                    // At most 0.5 per pass.
                    _centre += away * Mathf.Min(depth / length, 0.5f);
                    if (flying)
                    {
                        var outOf = -Vector3.Dot(_velocity, away);
                        if (outOf > 0f) _velocity += away * outOf;
                        _heldBy += away;
                    }

                    released = moved = true;
                }

                if (!released) break;
            }

            return moved;
        }

        /// <summary>
        /// Lands on a surface with the given normal, if there is something to stand on there.
        /// What it keeps of its speed along the surface becomes its drive.
        /// </summary>
        private bool TouchDown(Vector3 normal, float dt)
        {
            // The velocity along the surface, in the body's own right and forward, capped at
            // runSpeed, becomes its drive on landing.
            var alongSurface = Vector3.ProjectOnPlane(_velocity, normal);
            var drive = Vector2.ClampMagnitude(new Vector2(
                Vector3.Dot(alongSurface, Vector3.Cross(_up, _forward)),
                Vector3.Dot(alongSurface, _forward)), runSpeed);

            // For a moment after landing the body leans fully onto what it lands on.
            _alignFreelyUntil = Time.time + 0.3f;

            var speed = _velocity.magnitude;
            var going = speed > 1e-3f ? _velocity / speed : Vector3.zero;
            if (!Settle(dt, going, Mathf.Clamp01(speed / Mathf.Max(walkSpeed, 0.01f)))) return false;

            Phase = JumpPhase.Grounded;
            _flung = false;
            _drive = drive;
            _velocity = Vector3.zero;
            _stuckFor = 0f;
            return true;
        }

        /// <summary>
        /// Reads the player's controls: the movement keys or stick, and the turn, run, jump and
        /// crouch they ask for. A pilot, or the demo wander, takes the player's place.
        /// </summary>
        private Vector2 ReadInput(float dt, out float turn, out bool sprint, out bool jump, out bool crouch)
        {
            turn = 0f;
            sprint = false;
            jump = false;
            crouch = false;

            var jumpHeld = jumpAction != null && jumpAction.action.IsPressed();
            // A press counts once: on the frame it was pressed, or on the first read that finds it
            // held.
            var jumpEdge = jumpAction != null && (jumpAction.action.WasPressedThisFrame() || jumpHeld && !_jumpHeld);
            _jumpHeld = jumpHeld;
            var runHeld = sprintAction != null && sprintAction.action.IsPressed();
            var crouchHeld = crouchAction != null && crouchAction.action.IsPressed();
            var runEdge = runHeld && !_runHeld;
            var crouchEdge = crouchHeld && !_crouchHeld;
            _runHeld = runHeld;
            _crouchHeld = crouchHeld;
            // s_runOn is static, so there is one run switch for every AntController. It is cleared
            // whenever run is not a switch.
            if (!Controls.RunSwitches) s_runOn = false;
            if (!Controls.CrouchSwitches) _crouchOn = false;

            // Edges and held states have already been read, so a key held through a menu is not a
            // fresh press afterwards.
            if (!inputEnabled)
            {
                _turn = 0f;
                return Vector2.zero;
            }

            // Steered by something other than the player.
            if (pilot != null)
            {
                var (move, lean, run, spring, kneel) = pilot();
                turn = lean;
                sprint = run;
                jump = spring;
                crouch = kneel;
                // A pilot's turn skips the smoothing and turnEnabled, and is taken as degrees per
                // second.
                return Vector2.ClampMagnitude(move, 1f);
            }

            if (autoWalk) return AutoWalk(out turn, out sprint, out jump, out crouch);

            jump = jumpEdge;
            // Where run and crouch are switches, each press toggles them.
            if (runEdge) s_runOn = !s_runOn;
            if (crouchEdge) _crouchOn = !_crouchOn;
            sprint = Controls.RunSwitches ? s_runOn : runHeld;
            crouch = Controls.CrouchSwitches ? _crouchOn : crouchHeld;

            // The mouse or the stick turns the ant; not while turning is off.
            var turned = turnEnabled ? ReadTurn(dt) : 0f;

            // Smoothed over turnSmoothing seconds, averaged over the frame so it does not depend
            // on the frame rate.
            if (turnSmoothing > 0.001f)
            {
                const float Transient = 4.6f; // about 99% through after turnSmoothing seconds
                var k = Transient / turnSmoothing;
                var step = Mathf.Exp(-k * dt);
                // The mean of the decaying turn over this frame, not its value at the frame's end,
                // so the total turned does not depend on frame length. With turnSmoothing 0.2, k
                // is 23 per second. At 60 frames a second k*dt is about 0.38 and step about 0.68,
                // and the mean keeps about 0.84 of the remaining gap.
                turn = turned + (_turn - turned) * (1f - step) / (k * dt);
                // The value at the end of the frame, carried into the next one.
                _turn = turned + (_turn - turned) * step;
            }
            else
            {
                turn = _turn = turned;
            }

            // Keyboard and gamepad move the ant alike.
            var drive = moveAction != null ? moveAction.action.ReadValue<Vector2>() : Vector2.zero;
            // A stick pushed less than 0.01 reads as no input.
            return drive.sqrMagnitude < 1e-4f ? Vector2.zero : Vector2.ClampMagnitude(drive, 1f);
        }

        private float ReadTurn(float dt)
        {
            if (lookAction == null) return 0f;
            var action = lookAction.action;
            var movement = action.ReadValue<Vector2>().x;
            if (movement == 0f) return 0f;
            // A mouse (and any other pointer) says how far it has moved since the last frame,
            // which is then a speed; a stick, a gamepad's, says how far it is being pushed now,
            // which is then how hard it turns.
            var pointer = action.activeControl == null || action.activeControl.device is Pointer;
            // A pointer's count for one frame, divided by dt, becomes degrees per second. Update
            // multiplies by dt again, so a mouse move turns count x mouseTurn degrees whatever the
            // frame rate: 50 counts at 0.1 is 5 degrees, before smoothing spreads it out.
            return pointer ? movement * mouseTurn / dt : movement * stickTurn;
        }

        /// <summary>
        /// A stand-in for the player, to watch the ant move: it wanders on a slowly changing
        /// heading, jumps every so often, and now and then runs or crouches.
        /// </summary>
        private Vector2 AutoWalk(out float turn, out bool sprint, out bool jump, out bool crouch)
        {
            var t = Time.time;
            var phase = Mathf.Repeat(t, 16f);

            // In every sixteen seconds: running from the sixth to the tenth, crouching from the
            // twelfth to the fourteenth, and standing still for the last two.
            sprint = phase > 6f && phase < 10f;
            crouch = phase > 12f && phase < 14f;

            // A jump every so often, but not while crouched.
            jump = !crouch && Mathf.Floor(t / 3.7f) != Mathf.Floor((t - Time.deltaTime) / 3.7f);

            turn = 0f;
            if (phase > 14f) return Vector2.zero;

            // A slowly wandering heading, turned about for two seconds in every sixteen.
            var heading = t * 28f + Mathf.Sin(t * 0.9f) * 50f;
            if (phase > 10f && phase < 12f) heading += 180f;

            var wanted = Quaternion.Euler(0f, heading, 0f) * Vector3.forward;
            var ahead = Vector3.SignedAngle(Vector3.ProjectOnPlane(_forward, Vector3.up), wanted, Vector3.up);

            // Turned onto the heading, and walking only once it is not too far off it.
            turn = Mathf.Clamp(ahead * turnSharpness, -maxTurnRate, maxTurnRate);
            return Mathf.Abs(ahead) < pivotAngle ? Vector2.up : Vector2.zero;
        }

        /// <summary>
        /// Directions spread evenly over a sphere (Fibonacci lattice).
        /// </summary>
        private static Vector3[] BuildRays(int count)
        {
            var rays = new Vector3[count];
            // The golden angle, about 2.4 radians: each ray is turned by it about the vertical
            // from the one before.
            var golden = Mathf.PI * (3f - Mathf.Sqrt(5f));
            for (var i = 0; i < count; i++)
            {
                // Heights evenly spaced at the middles of count bands, from 1 - 1/count down to -1
                // + 1/count.
                var y = 1f - 2f * (i + 0.5f) / count;
                var ring = Mathf.Sqrt(1f - y * y);
                rays[i] = new Vector3(Mathf.Cos(golden * i) * ring, y, Mathf.Sin(golden * i) * ring);
            }

            return rays;
        }
    }
}
