using Unity.Cinemachine;
using UnityEngine;
using System.Collections.Generic;

namespace AntWorld
{
    /// <summary>
    /// The outside scenes' camera: it keeps out of the house's walls, windows and ledge,
    /// shortening its line or tipping up over the back of the one it follows; it looks over the
    /// back of one that stands up a wall; and it takes set views while one hangs on the vine or
    /// while a piece of work is watched.
    /// </summary>
    [AddComponentMenu("AntWorld/Exterior Camera")]
    public class ExteriorCamera : CinemachineExtension
    {
        /// <summary>
        /// One place on the house's faces, the face it belongs to and, when steady, the vine's set
        /// view that goes with it.
        /// </summary>
        [System.Serializable]
        public class Key
        {
            [Tooltip("A place on the way (world).")]
            public Vector3 at;
            [Tooltip("Which face of the house this is on. Views on one face glide into each other; to another face the picture blinks.")]
            public int stretch;
            [Tooltip("The vine's set view: from where it looks at what (world), while the one it follows hangs on the vine.")]
            public bool steady;
            public Vector3 steadyFrom, steadyAt;
        }

        public Key[] keys = new Key[0];
        /// <summary>Views on one face this near each other come as one.</summary>
        const float Radius = 34f;
        [Tooltip("The house: its walls, the windows set in them and the ledge under the first one. The camera never comes into these, nor sees through them.")]
        public Collider[] walls = new Collider[0];
        [Tooltip("What may stand between the camera and the one it follows, for others that ask (the slim things, a stalk or a cord, do not count). The camera itself goes only by the walls.")]
        public LayerMask obstacles = ~(1 << 2);
        [Tooltip("The rooms' orbit: its distance, the player's tilt and zoom, for the view on a wall.")]
        public CinemachineOrbitalFollow orbit;

        [Header("Giving way to the house")]
        [Tooltip("How much room the camera keeps from the wall (world units).")]
        public float room = 0.35f;
        [Tooltip("How far in front of anything else solid it would otherwise be inside it comes to (world units): it is never left inside one.")]
        public float solidRoom = 0.12f;
        [Tooltip("For how many frames, at most, it may touch the inside of something on its way in.")]
        public int insideFrames = 6;
        [Tooltip("This near the one it follows the wall does not count: what that one stands against is no matter.")]
        public float nearest = 0.6f;
        [Tooltip("How near it comes along its line, as a share of its distance, before it tips up over the back instead."), Range(0.2f, 1f)]
        public float least = 0.6f;
        [Tooltip("The highest it tips over the back, in degrees above the one it follows' level."), Range(30f, 89f)]
        public float highest = 84f;
        [Tooltip("Where what the wall asks of it changes all at once (a corner of the house, the edge of a niche, coming across its line): how fast it goes out of the way, in degrees a second and shares of its distance a second; and how fast back again.")]
        public float awayRate = 900f, awayShare = 8f;
        public float backRate = 300f, backShare = 3f;
        [Tooltip("How long the vine's view takes to come in and to go (seconds).")]
        public float steadyTime = 0.55f;

        /// <summary>
        /// _share is the held part of the orbit distance (1 is the whole line) and _tip the held
        /// degrees over the back; both ease toward what the walls ask.
        /// </summary>
        float _share = 1f, _tip;
        /// <summary>
        /// Frames in a row spent inside something solid while on the way; cleared once it settles.
        /// </summary>
        int _inside;
        float _steadiness;
        bool _onVine;
        /// <summary>
        /// Starts true so the very first frame jumps straight to its place instead of easing in.
        /// </summary>
        bool _snap = true;
        Vector3 _heldFrom, _heldAt;
        float _held, _holding, _heldTime = 1.5f;
        /// <summary>
        /// The floor of 0.05 seconds keeps the easing rate dt / _heldTime finite.
        /// </summary>
        public void Hold(Vector3 from, Vector3 at, float seconds = 1.5f) { _heldFrom = from; _heldAt = at; _holding = 1f; _heldTime = Mathf.Max(seconds, 0.05f); }
        /// <summary>
        /// Eases the held view out over the same seconds it came in with.
        /// </summary>
        public void Let() { _holding = 0f; }
        /// <summary>
        /// Drops the held view at once, with no easing out.
        /// </summary>
        public void Release() { _holding = 0f; _held = 0f; }

        /// <summary>
        /// The next frame jumps straight to where everything wants to be, as if no time had passed.
        /// </summary>
        public void Cut() { _snap = true; }
        /// <summary>
        /// A held view keeps the camera working even while the exterior is not active.
        /// </summary>
        bool Active => exterior != null && (exterior.Active || _holding > 0f || _held > 0f) && party != null && party.view != null && party.view.target != null;
        public Exterior exterior;
        public Party party;

        /// <summary>
        /// With no keys every place counts as one stretch. Otherwise both places must be nearest to
        /// keys on the same face and less than Radius apart: on one face, 30 apart glides and 40
        /// apart blinks.
        /// </summary>
        public bool SameStretch(Vector3 a, Vector3 b)
        {
            if (keys.Length == 0) return true;
            return Nearest(a).stretch == Nearest(b).stretch && (a - b).magnitude < Radius;
        }
        /// <summary>
        /// Only called with at least one key. On a tie the earlier key wins, since only a strictly
        /// nearer one replaces it.
        /// </summary>
        Key Nearest(Vector3 at)
        {
            var best = keys[0]; var d = float.MaxValue;
            foreach (var k in keys) { var m = (k.at - at).sqrMagnitude; if (m < d) { d = m; best = k; }}
            return best;
        }

        /// <summary>
        /// The first steady key gives the vine's view; any later steady key is not looked at.
        /// </summary>
        bool VineView(out Vector3 from, out Vector3 at)
        {
            foreach (var k in keys) if (k.steady) { from = k.steadyFrom; at = k.steadyAt; return true; }
            from = at = Vector3.zero; return false;
        }

        protected override void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam,
            CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
        {
            // Works only at Finalize, so it starts from the place and look the earlier stages have
            // made.
            if (stage != CinemachineCore.Stage.Finalize || !Active) return;
            // A negative deltaTime counts as a cut too; a dt of zero makes every easing below jump
            // to its goal.
            bool snap = _snap || deltaTime < 0f; _snap = false;
            float dt = snap ? 0f : deltaTime;
            var target = party.view.transform.position;
            var eye = state.GetCorrectedPosition();
            var turn = state.GetCorrectedOrientation();
            var up = state.ReferenceUp;
            // Onto the wall first, so the giving way below tests the place over the back and not
            // the one it left.
            OnAWall(target, ref eye, ref turn, ref up);
            GiveWay(target, up, ref eye, ref turn, dt);
            // A held steady view comes in while the one it follows hangs on the vine, and goes when it lets go.
            var followed = Followed();
            var vine = exterior != null ? exterior.vine : null;
            bool held = vine != null && followed != null && vine.Holds(followed);
            bool along = followed != null && followed.controller != null && followed.controller.enabled && followed.controller.IsAirborne;
            // Once on the vine it stays so while the one it follows is in the air after letting
            // go, and leaves when it lands or its controller is off.
            _onVine = held || (_onVine && along);
            // Without a steady key there is no vine view to come in.
            float wantVine = _onVine && VineView(out _, out _) ? 1f : 0f;
            // Goes from none to all of the vine's view in steadyTime seconds; the 0.01 floor keeps
            // the rate finite.
            _steadiness = snap ? wantVine : Mathf.MoveTowards(_steadiness, wantVine, dt / Mathf.Max(steadyTime, 0.01f));
            if (_steadiness > 0.001f && VineView(out var wantFrom, out var wantAt))
            {
                float t = Mathf.SmoothStep(0f, 1f, _steadiness);
                // The vine's view is set: where the camera is and where it looks come together, with the held eye's own distance.
                var wantTurn = Quaternion.LookRotation(Vector3.Lerp(eye + (turn * Vector3.forward) *
                    (target - eye).magnitude, wantAt, t) - Vector3.Lerp(eye, wantFrom, t), Vector3.up);
                eye = Vector3.Lerp(eye, wantFrom, t);
                turn = wantTurn;
            }
            // A held view comes in over a moment and goes again.
            _held = snap ? _holding : Mathf.MoveTowards(_held, _holding, dt / _heldTime);
            float heldT = Mathf.SmoothStep(0f, 1f, _held);
            if (heldT > 0.001f)
            {
                // Starts from the point now looked at, at the target's distance, so the look
                // sweeps over instead of jumping.
                var start = eye + (turn * Vector3.forward) * (target - eye).magnitude;
                eye = Vector3.Lerp(eye, _heldFrom, heldT);
                turn = Quaternion.LookRotation(Vector3.Lerp(start, _heldAt, heldT) - eye, Vector3.up);
            }
            // Written as the raw place and turn with the corrections cleared, since the corrected
            // values already hold them and would otherwise be added again.
            state.RawPosition = eye;
            state.RawOrientation = turn;
            state.PositionCorrection = Vector3.zero;
            state.OrientationCorrection = Quaternion.identity;
        }

        /// <summary>When the one it follows stands up a wall, the camera comes round to look over its back (out from the wall, at the orbit's tilt) and turns upright again.</summary>
        void OnAWall(Vector3 target, ref Vector3 eye, ref Quaternion turn, ref Vector3 up)
        {
            var followedUp = party.view.transform.up;
            // None of it while its up has y of 0.75 or more (about 41 degrees off upright), all of
            // it at 0.35 or less (about 70 degrees); y 0.55 gives half.
            float sideOver = Mathf.InverseLerp(0.75f, 0.35f, followedUp.y);
            if (sideOver <= 0f) return;
            // The flat part of its up points out from the wall it stands on.
            var outward = Vector3.ProjectOnPlane(followedUp, Vector3.up);
            // With no flat part, out is the way the camera looks from; with none there either it
            // stays as it is.
            if (outward.sqrMagnitude < 0.0001f) outward = Vector3.ProjectOnPlane(-(turn * Vector3.forward), Vector3.up);
            if (outward.sqrMagnitude < 0.0001f) return;
            outward.Normalize();
            var distance = (eye - target).magnitude;
            // The orbit's vertical axis in degrees, or 20 without an orbit.
            float tip = (orbit != null ? orbit.VerticalAxis.Value : 20f) * Mathf.Deg2Rad;
            // Same distance, out and up by the tip: 5 units at 20 degrees is about 4.70 out and
            // 1.71 up.
            var over = (outward * Mathf.Cos(tip) + Vector3.up * Mathf.Sin(tip)) * distance;
            var overTurn = Quaternion.LookRotation(-over, Vector3.up);
            float t = Mathf.SmoothStep(0f, 1f, sideOver);
            // Slerp of the offset swings it round the one it follows at its own distance rather
            // than cutting straight across.
            eye = target + Vector3.Slerp(eye - target, over, t);
            turn = Quaternion.Slerp(turn, overTurn, t);
            up = Vector3.Slerp(up, Vector3.up, t).normalized;
        }

        // Going out of the way and going back.
        readonly RaycastHit[] _hits = new RaycastHit[32];
        readonly Collider[] _near = new Collider[32];
        HashSet<Collider> _walls;

        /// <summary>Going out of the way: where the walls are in its line the camera comes nearer along it, and if there is no room that way at all it tips up over the back; it settles in front of anything solid it would be inside. It goes out of the way quickly and back slowly, and jumps straight there when the way between would be in a wall or stays inside something too long.</summary>
        public void GiveWay(Vector3 target, Vector3 up, ref Vector3 eye, ref Quaternion turn, float dt)
        {
            var offset = eye - target;
            float distance = offset.magnitude;
            // Already on the one it follows: there is no line to test.
            if (distance < 0.01f) return;
            var back = offset / distance;
            var axis = Vector3.Cross(back, up);
            // Straight above or below there is no axis to tip round, so it can only come nearer.
            bool tips = axis.sqrMagnitude > 1e-6f;
            // The local function reads axis when it is called, so it uses it normalized.
            Quaternion Over(float degrees) => !tips || degrees <= 0.01f
                ? Quaternion.identity : Quaternion.AngleAxis(degrees, axis);
            if (tips) axis.Normalize();
            float wantTip = 0f;
            var share = 1f;
            float reach = Reach(target, back, distance);
            if (reach < distance)
            {
                // Distance 5, least 0.6: a wall at 4 keeps a share of 0.8; a wall at 2 gives 0.6,
                // which is short of the wall, so it tips.
                share = Mathf.Max(reach / distance, least);
                if (reach < distance * least)
                {
                    // No room that way: round over the back, as low as it comes free.
                    wantTip = Tip(target, back, up, distance * least, out bool found);
                    // Not even the highest tip is free: it stays there and comes in as far as the
                    // walls allow on that line, never nearer than nearest.
                    if (!found) share = Mathf.Max(Reach(target, Over(wantTip) * back, distance * least), nearest) / distance;
                }
            }
            // And never on the other side of anything else solid: pulled forward, never closer.
            var followed = Followed();
            // Three tries, since coming forward out of one thing can leave it inside another.
            for (int i = 0; i < 3; i++)
            {
                if (!Inside(target, Over(wantTip) * back, distance * share, followed, out var inside)) break;
                // Stops solidRoom in front of that face: a face 4.2 from the one followed, at
                // distance 5, gives (4.2 - 0.12) / 5, about 0.82.
                share = Mathf.Max(inside - solidRoom, nearest) / distance;
            }

            // No time passed: it is where it wants to be at once.
            if (dt <= 0f) { _tip = wantTip; _share = share; }
            else
            {
                // Away is tipping higher or coming nearer and uses the away rates (900 degrees and
                // 8 shares a second as set); back uses the slower ones (300 and 3).
                bool awayTip = wantTip > _tip, awayShare = share < _share;
                _tip = Mathf.MoveTowards(_tip, wantTip, (awayTip ? awayRate : backRate) * dt);
                _share = Mathf.MoveTowards(_share, share, (awayShare ? this.awayShare : backShare) * dt);
                if (_tip != wantTip || _share != share)
                {
                    // On its way: going away never into a wall, coming back never with a wall in between, and never long inside something.
                    var tippedBack = Over(_tip) * back;
                    float heldShare = distance * _share;
                    // Going away only its own place must be clear of walls; coming back the whole
                    // line from the one it follows must be free.
                    bool into = awayTip || awayShare ? InWall(target + tippedBack * heldShare) : !Free(target, tippedBack, heldShare);
                    _inside = Inside(target, tippedBack, heldShare, followed, out _) ? _inside + 1 : 0;
                    // Either way it jumps to where it wants to be and the count starts again.
                    if (into || _inside > insideFrames) { _tip = wantTip; _share = share; _inside = 0; }
                }
                else _inside = 0;
            }

            // At rest, at full distance and not tipped, it leaves the eye and turn as they came.
            if (_tip < 0.01f && _share > 0.9999f) return;
            var over = Over(_tip);
            eye = target + over * back * (distance * _share);
            // The look turns with the same rotation, so the one it follows keeps its place in the
            // picture.
            turn = over * turn;
        }

        /// <summary>How far along a line the camera may come before the walls: the first stretch by the one it follows does not count, and if that stretch already ends in a wall it comes no further.</summary>
        float Reach(Vector3 target, Vector3 direction, float distance)
        {
            // Within nearest of the one followed no wall counts.
            if (distance <= nearest) return distance;
            // The set is built again only when the number of walls changes.
            if (_walls == null || _walls.Count != walls.Length) _walls = new HashSet<Collider>(walls);
            var from = target + direction * nearest;
            // All layers are asked and only the house's walls kept, so obstacles plays no part
            // here. The overlap catches a wall the start of the cast already touches, which the
            // cast does not report.
            int touching = Physics.OverlapSphereNonAlloc(from, room, _near, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < touching; i++) if (_walls.Contains(_near[i])) return nearest;
            float reach = distance;
            int hits = Physics.SphereCastNonAlloc(from, room, direction, _hits, distance - nearest, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
                if (_walls.Contains(_hits[i].collider)) reach = Mathf.Min(reach, nearest + _hits[i].distance);
            return reach;
        }
        bool Free(Vector3 target, Vector3 direction, float distance) => Reach(target, direction, distance) >= distance - 1e-4f;

        /// <summary>Whether the camera's place along a line is inside something solid, and how far from the one it follows that thing's face is: a ray back from that place, back faces counted, finds the nearest face. The one it follows does not count.</summary>
        bool Inside(Vector3 target, Vector3 direction, float distance, PartyMember followed, out float into)
        {
            into = distance;
            if (distance <= nearest) return false;
            bool back = Physics.queriesHitBackfaces;
            // Back faces are turned on for this one ray and put back straight after, since the
            // setting is shared by every query.
            Physics.queriesHitBackfaces = true;
            // Cast from the camera's place back toward the one it follows, stopping nearest short
            // of it.
            int hits = Physics.RaycastNonAlloc(target + direction * distance, -direction, _hits,
                distance - nearest, obstacles.value, QueryTriggerInteraction.Ignore);
            Physics.queriesHitBackfaces = back;
            float first = float.MaxValue;
            Vector3 normal = Vector3.zero;
            for (int i = 0; i < hits; i++)
                if (_hits[i].distance < first)
                {
                    var hit = _hits[i].collider.GetComponentInParent<PartyMember>();
                    // Hits on the one it follows are passed over, so it never counts as being
                    // inside.
                    if (hit != null && hit == followed) continue;
                    first = _hits[i].distance; normal = _hits[i].normal;
                }
            // Only a back face means the camera's place is inside it.
            if (first == float.MaxValue || Vector3.Dot(normal, direction) >= 0f) return false;
            // From the one followed to that face: at distance 5, with the face 0.8 back from the
            // camera, 4.2.
            into = distance - first;
            return true;
        }
        bool InWall(Vector3 point)
        {
            if (_walls == null || _walls.Count != walls.Length) _walls = new HashSet<Collider>(walls);
            // A wall within room of the point counts.
            int touching = Physics.OverlapSphereNonAlloc(point, room, _near, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < touching; i++) if (_walls.Contains(_near[i])) return true;
            return false;
        }

        /// <summary>How far it must round up over the back for its line to be free: searched up in steps of three degrees, then narrowed down; the highest it may go if none is free.</summary>
        float Tip(Vector3 target, Vector3 back, Vector3 up, float distance, out bool found)
        {
            found = false;
            var axis = Vector3.Cross(back, up);
            Vector3 Tipped(float degrees) => Quaternion.AngleAxis(degrees, axis) * back;
            // Straight above or below no tip can be found; it gives 0, not found.
            if (axis.sqrMagnitude < 1e-6f) return 0f;
            axis.Normalize();
            // How high the line already is, so highest is kept from the one followed's level: 20
            // degrees up with highest 84 leaves 64 to tip.
            float tipped = Mathf.Asin(Mathf.Clamp(Vector3.Dot(back, up), -1f, 1f)) * Mathf.Rad2Deg;
            float top = Mathf.Max(0f, highest - tipped);
            if (top <= 0f) return 0f;
            float low = 0f;
            float free = -1f;
            // Steps of 3, 6, 9 and on, the last one exactly top.
            for (float degrees = Mathf.Min(3f, top); ; degrees = Mathf.Min(degrees + 3f, top))
            {
                if (Free(target, Tipped(degrees), distance)) { free = degrees; break; }
                low = degrees;
                if (degrees >= top) break;
            }
            // Nothing free up to the top: it goes to the highest anyway and says none was found.
            if (free < 0f) return top;
            found = true;
            // low is not free (at first the untipped line, which is why this is asked) and free
            // is; ten halvings narrow the 3 degree gap to under 0.003.
            for (int i = 0; i < 10; i++)
            {
                float middle = (low + free) * 0.5f;
                if (Free(target, Tipped(middle), distance)) free = middle; else low = middle;
            }
            return free;
        }

        PartyMember Followed()
        {
            if (party == null || party.view == null) return null;
            // The member whose camera target the view follows; when none matches, whoever is
            // selected.
            foreach (var member in party.members)
                if (member != null && member.cameraTarget == party.view.target) return member;
            return party.Selected;
        }
    }
}
