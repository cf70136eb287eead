using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// The thin, long parts of this world (cloth, string, hair, grass) moving in the
    /// wind: a short gust of small turns a few degrees each way, every so often.
    /// </summary>
    public class Flutter : MonoBehaviour
    {
        [Tooltip("Seconds between two breaths of wind, at least and at most.")]
        public Vector2 every = new Vector2(4f, 9f);
        [Tooltip("How far it swings in one, degrees.")]
        public float swing = 14f;

        Quaternion _rest;        // the turn it swings about
        float _next, _since = -1f;   // until the next breath; how far into this one, -1 while still

        void Start()
        {
            _rest = transform.localRotation;
            // The first breath comes at a random time, so many of these do not move together.
            _next = Random.Range(every.x, every.y);
        }

        void Update()
        {
            _next -= Time.deltaTime;
            // A new breath starts over even when one is still under way.
            if (_next <= 0f)
            {
                _next = Random.Range(every.x, every.y);
                _since = 0f;
            }
            if (_since < 0f) return;
            _since += Time.deltaTime;
            // A gust a second or so long, dying away to rest.
            float envelope = Mathf.Clamp01(1f - _since / GustTime);
            // Three rates that do not line up, so the swing does not repeat. The other two axes
            // turn 0.4 and 0.6 as far as the first.
            transform.localRotation = _rest * Quaternion.Euler(
                Mathf.Sin(_since * 23f) * swing * envelope,
                Mathf.Sin(_since * 17f + 1f) * swing * 0.4f * envelope,
                Mathf.Sin(_since * 29f) * swing * 0.6f * envelope);
            // The last frame has an envelope of 0, so the gust ends exactly at rest.
            if (envelope <= 0f) _since = -1f;
        }

        const float GustTime = 1.4f;
    }
}
