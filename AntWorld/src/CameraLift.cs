using UnityEngine;
using Unity.Cinemachine;

namespace AntWorld
{
    /// <summary>
    /// Keeps the view of the ant clear. When the line from the followed point
    /// to the camera is blocked, the camera tilts up over the ant, about the
    /// sideways axis of its view, until the line is clear. It comes back down
    /// when the line clears, easing or at a steady pace.
    /// 
    /// When no tilt clears the line with the full room around it, a narrow
    /// look is tried. In that look the camera stands back from whatever is in
    /// the way until it has its room again. The camera is brought in closer
    /// while something is still in the way, and eased back out after.
    /// 
    /// The camera's up tilts with it. Nothing is lifted while the exterior
    /// view is active.
    /// </summary>
    [AddComponentMenu("AntWorld/Camera Lift")]
    public class CameraLift : CinemachineExtension
    {
        [Tooltip("What can block the view. Thin things like cords are left out.")]
        public LayerMask obstacles = ~0;
        [Tooltip("How much room the camera wants around its line of sight, in units.")]
        public float room = 0.28f;
        [Tooltip("This close to the ant nothing counts as in the way, and the camera never comes closer, in units.")]
        public float nearest = 0.75f;
        [Tooltip("The highest the camera rises over the ant's back, in degrees from level with it. 90 = straight above its back.")]
        [Range(30f, 90f)]
        public float highest = 90f;
        [Tooltip("Degrees per second the camera rises when its view is blocked.")]
        public float riseSpeed = 600f;
        [Tooltip("How quickly the camera comes back down, and back out after it had to move in (higher = quicker).")]
        public float easeBack = 4f;

        const float Step = 6f; // Degrees it looks for a clear view by, each time.
        float _rise;
        float _share = 1f; // How far out along its line the camera stands, of its full distance (1 = all the way).
        bool _tight; // Whether the narrow look is in use because the full one found no clear view.

        protected override void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam,
            CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
        {
            // Works only after the Body stage has placed the camera, and only when there is
            // something followed.
            if (stage != CinemachineCore.Stage.Body || vcam.Follow == null) return;
            // Nothing is lifted while the exterior view is active.
            if (Exterior.Now != null && Exterior.Now.Active) return;

            Vector3 target = vcam.Follow.position;
            Vector3 offset = state.RawPosition - target;
            float distance = offset.magnitude;
            if (distance < 0.01f) return;
            Vector3 dir = offset / distance;
            Vector3 up = state.ReferenceUp;

            // How far the camera is looking up or down already, read off the direction it is in.
            Vector3 level = Vector3.ProjectOnPlane(dir, up);
            if (level.sqrMagnitude < 1e-6f) return; // Straight up or down: nothing to turn between.
            level.Normalize();
            // The angle of the camera's direction above the level plane. A direction 30° above
            // level gives asin(0.5) = 30.
            float tilt = Mathf.Asin(Mathf.Clamp(Vector3.Dot(dir, up), -1f, 1f)) * Mathf.Rad2Deg;
            // A negative deltaTime is how Cinemachine marks a frame with no previous one to ease
            // from.
            if (deltaTime < 0f) _tight = false; // New camera or a jump: look freely again.

            // A camera that has already risen asks for more room, so it does not
            // drop and rise again at the edge of what blocks it.
            float margin = _rise > 1f ? 1.5f : 1f;
            bool done;
            float wanted = Rise(target, level, up, tilt, distance, margin, _tight, out done);
            // The narrow look is tried only when no tilt with full room is clear. Once it is
            // chosen, it stays until the check below.
            if (!_tight && !done)
            {
                bool forced;
                float minimum = Rise(target, level, up, tilt, distance, margin, true, out forced);
                if (forced) { _tight = true; wanted = minimum; done = true; }
            }
            else if (_tight && Reach(target, Tipped(level, up, Mathf.Min(tilt + _rise, highest)),
                distance, margin, false) >= distance)
            {
                _tight = false;
                wanted = Rise(target, level, up, tilt, distance, margin, false, out done);
            }

            // With no previous frame, the rise is taken at once.
            if (deltaTime < 0f) _rise = wanted;
            else
            {
                float towards = Mathf.MoveTowards(_rise, wanted, riseSpeed * deltaTime);   // Steady rise when the view is blocked.
                float back = Mathf.Lerp(_rise, wanted, 1f - Mathf.Exp(-easeBack * deltaTime)); // Smooth settle when it clears.
                // Down at the steady pace only where the eased step down would be blocked.
                bool down = wanted < _rise && done
                    && Reach(target, Tipped(level, up, Mathf.Min(tilt + back, highest)),
                        distance, 1f, _tight) < distance;
                // Rising always goes at the steady pace.
                _rise = (wanted > _rise || down) ? towards : back;
            }

            // While the rise is still under way to a clear view, the camera keeps its full distance.
            bool rising = done && Mathf.Abs(wanted - _rise) > 0.01f;
            tilt = Mathf.Min(tilt + _rise, highest);
            Vector3 outward = Tipped(level, up, tilt);

            // If the camera can stand 2.4 units out of 4, share is 0.6.
            float share = rising ? 1f : Reach(target, outward,
                distance, 1f, _tight) / distance;
            if (deltaTime < 0f || share < _share) _share = share;   // Pulled in at once, only eased back out.
            else _share = Mathf.Lerp(_share, share, 1f - Mathf.Exp(-easeBack * deltaTime));
            // With almost no rise and the full distance, the Body stage's position is left
            // untouched.
            if (_rise >= 0.05f || _share < 0.999f)
                state.RawPosition = target + outward * (distance * _share);

            // The camera's up tilts with it.
            state.ReferenceUp = Tipped(up, -level, tilt);
        }

        // 'degrees' turned away from 'level' towards 'up', in that sense.
        static Vector3 Tipped(Vector3 level, Vector3 up, float degrees)
        {
            float a = degrees * Mathf.Deg2Rad;
            // With level and up at right angles and both of length 1, the result has length 1. 90
            // gives up itself.
            return level * Mathf.Cos(a) + up * Mathf.Sin(a);
        }

        // How many degrees above 'tilt' the camera has to rise to see clear,
        // up to 'highest'. 'found' tells whether any tilt did. When none does,
        // the current rise is kept. With 'tight', a clear tilt is raised by up
        // to 8 more degrees if that is clear too.
        float Rise(Vector3 target, Vector3 level, Vector3 up, float tilt, float distance, float margin,
            bool tight, out bool found)
        {
            found = true;
            // Already at or above highest: no rise is asked for.
            if (tilt >= highest) return 0f;
            float needed = tilt;
            if (Reach(target, Tipped(level, up, tilt), distance, margin, tight) < distance)
            {
                float blocked = tilt, clear = highest;
                found = false;
                // Tries tilts 6° apart and always ends with exactly highest. From 20° it tries
                // 26°, 32° and on.
                for (float look = Mathf.Min(tilt + Step, highest);; look = Mathf.Min(look + Step, highest))
                {
                    if (Reach(target, Tipped(level, up, look), distance, margin, tight) >= distance)
                    { clear = look; found = true; break; }
                    blocked = look;
                    if (look >= highest) break;
                }
                // found stays false here, which is what makes the caller try the narrow look.
                if (!found) return _rise;     // No clear view at any tilt: stay where the view already is this frame.
                // Four halvings bring the 6° step down to 0.375°. The clear end is kept, so the
                // result is always a clear tilt.
                for (int i = 0; i < 4; i++)
                {
                    float middle = (blocked + clear) * 0.5f;
                    if (Reach(target, Tipped(level, up, middle),
                        distance, margin, tight) < distance) blocked = middle;
                    else clear = middle;
                }
                needed = clear;
            }
            if (tight)
            {
                float grant = Mathf.Min(needed + 8f, highest);
                if (Reach(target, Tipped(level, up, grant), distance, margin, true) >= distance)
                    needed = grant;
            }
            return needed - tilt;
        }

        // How far along 'direction' from 'from' the camera can stand before
        // something is in the way, never less than 'nearest'. With 'tight', a
        // thin look finds the first thing in the way. The camera is then
        // stepped back from it until it has its full room.
        float Reach(Vector3 from, Vector3 direction, float distance, float margin, bool tight)
        {
            // Within nearest, the whole distance counts as clear.
            if (distance <= nearest) return distance;
            Vector3 start = from + direction * nearest;
            float width = room * margin;
            if (!tight)
            {
                // Already touching something at nearest, the camera can go no further out.
                if (Physics.CheckSphere(start, width, obstacles, QueryTriggerInteraction.Ignore)) return nearest;
                if (!Physics.SphereCast(start, width, direction, out RaycastHit hit,
                    distance - nearest, obstacles, QueryTriggerInteraction.Ignore)) return distance;
                // hit.distance is measured from start, which is already nearest out from the ant.
                return nearest + hit.distance;
            }
            // With the default room this look is 0.056 units wide.
            float thinnest = width * 0.2f;
            float reach = distance;
            if (Physics.CheckSphere(start, thinnest, obstacles, QueryTriggerInteraction.Ignore)) return nearest;
            if (Physics.SphereCast(start, thinnest, direction, out RaycastHit firstHit,
                distance - nearest, obstacles, QueryTriggerInteraction.Ignore))
                reach = nearest + firstHit.distance;
            float where = reach;
            // From the first thing the narrow look meets, steps towards the ant one width at a
            // time, stopping at the first spot with full room. Reaching 3 with width 0.28, it
            // tries 3, 2.72, 2.44 and so on.
            while (where > nearest)
            {
                if (!Physics.CheckSphere(from + direction * where, width,
                    obstacles, QueryTriggerInteraction.Ignore)) return where;
                where -= width;
            }
            return nearest;
        }
    }
}
