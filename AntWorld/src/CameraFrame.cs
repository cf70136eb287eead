using UnityEngine;
using Unity.Cinemachine;

namespace AntWorld
{
    /// <summary>
    /// Where the camera looks: at a place on the ant, turning with the ant.
    /// 
    /// When the ant turns, the view at once turns the same amount about its own
    /// up, so what was in front stays in front. It then settles onto the
    /// target's rotation over settleTime.
    /// 
    /// Retarget moves it to a new target over a given time. Watch points it at
    /// something in the world for a moment, level with the world, until a null
    /// gives it back to the target. A watched thing that jumps far in one frame
    /// is followed at once.
    /// </summary>
    [DefaultExecutionOrder(-5)]
    public class CameraFrame : MonoBehaviour
    {
        public AntController ant;
        [Tooltip("The place on the ant the camera looks at. It turns with the ant.")]
        public Transform target;
        [Tooltip("Seconds until the view has almost fully followed the ant onto a new surface. 0 = at once.")]
        public float settleTime = 0.6f;

        float _over = -1f; // How far it has gone towards where it is going (0..1), or -1 while not going.
        float _overSeconds;
        Vector3 _fromPlace;
        Quaternion _fromTurn;

        // What the view is being pointed at for a moment, when it is not the
        // ant's head.
        Transform _watched;
        /// <summary>
        /// Where the watched thing was last frame, so a leap can be told from ordinary motion.
        /// </summary>
        Vector3 _watchedWas;

        // How far the watched thing may move in one frame before the view jumps with it.
        const float Leap = 4f;

        /// <summary>
        /// Being turned on puts the view in place without travelling there.
        /// </summary>
        void OnEnable() { Snap(); }

        /// <summary>
        /// Puts it at once where it belongs, without going there. That is on the
        /// watched thing, level with the world, if something is watched, or else
        /// on the target.
        /// </summary>
        public void Snap()
        {
            _over = -1f;
            // A watched thing comes before the target.
            if (_watched != null) { transform.SetPositionAndRotation(_watched.position, Level(_watched)); return; }
            if (target != null) transform.SetPositionAndRotation(target.position, target.rotation);
        }

        /// <summary>
        /// True while the view is being pointed at something in the world rather
        /// than at the ant's head.
        /// </summary>
        public bool Watching => _watched != null;

        /// <summary>What the view is being pointed at rather than the ant's head, or null.</summary>
        public Transform Watched => _watched;

        /// <summary>
        /// Points the view at something in the world rather than at the ant's
        /// head, going there over 'seconds'. A null goes back to the ant's head.
        /// </summary>
        public void Watch(Transform at, float seconds)
        {
            // Watching the same thing again does not restart the travel.
            if (at == _watched) return;
            _watched = at;
            // Keeps the old watched thing's position from counting as a leap on the first frame.
            if (at != null) _watchedWas = at.position;
            if (seconds <= 0f || (at == null && target == null)) { Snap(); return; }
            _over = 0f;
            _overSeconds = seconds;
            // Travel starts from wherever the view is now, even partway through an earlier travel.
            _fromPlace = transform.position;
            _fromTurn = transform.rotation;
        }

        // The way 't' faces, turned level with the world's up.
        static Quaternion Level(Transform t)
        {
            // A thing facing straight up or down has no flat direction, so the view faces the
            // world's forward.
            Vector3 flat = Vector3.ProjectOnPlane(t.forward, Vector3.up);
            return flat.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(flat.normalized, Vector3.up)
                                             : Quaternion.identity;
        }

        /// <summary>
        /// Replaces the ant and the place the view follows. It goes there over
        /// 'seconds', or at once when 'seconds' is 0 or less.
        /// </summary>
        public void Retarget(AntController who, Transform at, float seconds)
        {
            ant = who;
            target = at;
            if (seconds <= 0f || at == null) { Snap(); return; }
            _over = 0f;
            _overSeconds = seconds;
            _fromPlace = transform.position;
            _fromTurn = transform.rotation;
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            // A paused frame, or one with no time passing, leaves the view exactly where it is.
            if (dt <= 0f) return;

            if (_watched != null) { GoWithWatched(dt); return; }

            if (ant == null || target == null) return;
            if (_over >= 0f)
            {
                // Going to the target, eased from where it was over _overSeconds.
                _over += dt / Mathf.Max(_overSeconds, 0.01f);
                float t = Mathf.Clamp01(_over);
                // This eases in and out: t = 0.25 becomes 0.156, and 0.5 stays 0.5.
                t = t * t * (3f - 2f * t); // Ease in and out, arriving softly rather than snapping there.
                transform.SetPositionAndRotation(
                    Vector3.Lerp(_fromPlace, target.position, t),
                    Quaternion.Slerp(_fromTurn, target.rotation, t));
                // When the travel is done, plain following takes over on the next frame.
                if (_over >= 1f) _over = -1f;
                return;
            }

            // While the ant turns, the view is turned the same amount about its own
            // up, so what was in front stays in front, and then settles onto the
            // target's rotation.
            Quaternion turned = Quaternion.AngleAxis(ant.Turned, transform.up) * transform.rotation;
            // e^(−4.6) ≈ 0.01, so the view is 99% settled after settleTime. With 0.6 s at 60
            // frames a second, that is about 12% each frame.
            float toHere = settleTime > 0.001f ? 1f - Mathf.Exp(-4.6f * dt / settleTime) : 1f;
            transform.SetPositionAndRotation(target.position,
                Quaternion.Slerp(turned, target.rotation, toHere));
        }

        // The view is pointed at something in the world for a moment, level
        // with the world.
        void GoWithWatched(float dt)
        {
            Vector3 at = _watched.position;
            Quaternion level = Level(_watched);

            // A thing that jumps further than Leap in one frame is not travelled
            // to: the view is put on it at once, and Cinemachine is told of the jump.
            bool jumped = (at - _watchedWas).sqrMagnitude > Leap * Leap;
            _watchedWas = at;
            if (jumped)
            {
                Vector3 was = transform.position;
                _over = -1f;
                transform.SetPositionAndRotation(at, level);
                // Cameras following this transform move by the same amount at once instead of
                // easing across the jump.
                CinemachineCore.OnTargetObjectWarped(transform, at - was);
                return;
            }

            if (_over >= 0f)
            {
                _over += dt / Mathf.Max(_overSeconds, 0.01f);
                float t = Mathf.Clamp01(_over);
                t = t * t * (3f - 2f * t);

                transform.SetPositionAndRotation(
                    Vector3.Lerp(_fromPlace, at, t),
                    Quaternion.Slerp(_fromTurn, level, t));
                if (_over >= 1f) _over = -1f;
                return;
            }

            float toHere = settleTime > 0.001f ? 1f - Mathf.Exp(-4.6f * dt / settleTime) : 1f;
            // The position is held exactly on the watched thing. Only the turn is settled.
            transform.SetPositionAndRotation(at,
                Quaternion.Slerp(transform.rotation, level, toHere));
        }
    }
}
