/*
 * Rocks an object about its starting local rotation with three out-of-step sine waves, made
 * stronger for a moment after each gust, and can also drift its local position about where it
 * started and flap its first two children. Start records the rest pose, a seed from its world
 * position and the first gust time; Update works from these each frame.
 */
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// Swings a thing gently about its resting turn, now and then harder in a gust; it may also drift about its
    /// place and beat two wings.
    /// </summary>
    public class Sway : MonoBehaviour
    {
        [Tooltip("A butterfly: it drifts about its place (this far, in units) and beats its two wings (the first two children).")]
        public float drift;
        public float beat;

        [Tooltip("How far it swings round each axis at most, in degrees.")]
        public Vector3 swing = new Vector3(4f, 2f, 3f);

        [Tooltip("How fast: swings a second.")]
        public float pace = 0.45f;

        Quaternion _rest;
        Vector3 _home;
        float _seed;
        float _gust;
        float _nextGust;
        Transform[] _wings;

        void Start()
        {
            _rest = transform.localRotation;
            _home = transform.localPosition;
            // Objects at different x and z get different phases, so neighbours do not swing in
            // step.
            _seed = (transform.position.x * 13.1f + transform.position.z * 7.7f) % 6.283f;
            _nextGust = 3f + Mathf.Abs(_seed) * 1.3f;
            // Wings are taken once here, so setting beat later has no effect.
            if (beat > 0f && transform.childCount >= 2)
                _wings = new[] { transform.GetChild(0), transform.GetChild(1) };
        }

        void Update()
        {
            var phase = Time.time * pace * 6.283f + _seed;
            _nextGust -= Time.deltaTime;
            if (_nextGust <= 0f)
            {
                _nextGust = 5f + Random.value * 7f;
                _gust = 1f;
            }
            _gust = Mathf.MoveTowards(_gust, 0f, Time.deltaTime * 0.7f);
            // The gust falls from 1 to 0 in about 1.4 seconds; the sine makes strength rise from 1
            // to 2.8 at gust 0.5 and settle back smoothly.
            var strength = 1f + 1.8f * Mathf.Sin(_gust * Mathf.PI);
            var angles = new Vector3(
                Mathf.Sin(phase) * swing.x,
                Mathf.Sin(phase * 0.73f + 1.3f) * swing.y,
                Mathf.Sin(phase * 1.21f + 2.1f) * swing.z) * strength;
            transform.localRotation = _rest * Quaternion.Euler(angles);

            if (drift > 0f)
            {
                var wander = Time.time * 0.37f + _seed;
                transform.localPosition = _home + new Vector3(
                    Mathf.Sin(wander) * drift,
                    Mathf.Sin(wander * 1.7f + 0.4f) * drift * 0.4f,
                    Mathf.Sin(wander * 0.8f + 2f) * drift);
            }

            if (_wings != null)
            {
                // Both wings swing up to 55 degrees about z, mirrored, beat times a second.
                var flap = Mathf.Sin(Time.time * beat * 6.283f + _seed) * 55f;
                _wings[0].localRotation = Quaternion.Euler(0f, 0f, flap);
                _wings[1].localRotation = Quaternion.Euler(0f, 0f, -flap);
            }
        }
    }
}
