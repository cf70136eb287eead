using System.Collections;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// The music box: winding it turns its crank, and playing it spins the dancer on the lid
    /// and sends its little notes up while the tune sounds.
    /// </summary>
    public class MusicBox : MonoBehaviour
    {
        /// <summary>The crank, which turns about its own x.</summary>
        [Tooltip("The crank, which turns about its own x.")]
        public Transform crank;

        /// <summary>The dancer on the lid, which turns about its own y.</summary>
        [Tooltip("The dancer on the lid, which turns about its own y.")]
        public Transform dancer;

        /// <summary>Little notes that rise from the box while it plays: hidden otherwise.</summary>
        [Tooltip("Little notes that rise from the box while it plays: hidden otherwise.")]
        public Transform[] notes = new Transform[0];

        /// <summary>When in the tune each note sounds, in seconds (the notes rise in this order).</summary>
        [Tooltip("When in the tune each note sounds, in seconds (the notes rise in this order).")]
        public float[] beats = { 0f, 0.3f, 0.6f, 1.1f, 1.4f, 1.7f };

        /// <summary>
        /// Both may be left empty, and the box still animates without sound.
        /// </summary>
        public AudioSource sound;
        public AudioClip tune;

        public bool Playing { get; private set; }

        Quaternion _crankRest, _dancerRest;
        Vector3[] _noteRest;
        bool _learned;
        float _crankTurn, _dancerTurn;

        void Learn()
        {
            if (_learned) return;
            _learned = true;
            _crankRest = crank != null ? crank.localRotation : Quaternion.identity;
            _dancerRest = dancer != null ? dancer.localRotation : Quaternion.identity;
            _noteRest = new Vector3[notes.Length];
            for (int i = 0; i < notes.Length; i++) _noteRest[i] = notes[i].localPosition;
        }

        void Awake()
        {
            Learn();
            // Notes stay hidden until the box plays.
            foreach (Transform note in notes) note.gameObject.SetActive(false);
        }

        /// <summary>
        /// Turns the crank <paramref name="rounds"/> times in <paramref name="seconds"/>,
        /// calling <paramref name="turns"/> now and then with how many times it has been turned
        /// in all.
        /// </summary>
        public IEnumerator Wind(float rounds, float seconds, System.Action<float> turns)
        {
            Learn();
            // Winding carries on from where the crank stopped, and turns reports the total. After
            // a 2-round wind, a 1-round wind reports 2 rising to 3.
            float from = _crankTurn;
            // The 0.01 floor stops a zero duration from dividing by zero. Such a wind ends after a
            // single frame.
            for (float t = 0f; t < 1f; t += Time.deltaTime / Mathf.Max(seconds, 0.01f))
            {
                _crankTurn = from + rounds * 360f * t;
                if (crank != null) crank.localRotation = _crankRest * Quaternion.Euler(_crankTurn, 0f, 0f);
                turns?.Invoke(_crankTurn / 360f);
                yield return null;
            }
            // Snaps to the exact end, which the loop's last frame may fall short of. The turns
            // callback is not called with this last value.
            _crankTurn = from + rounds * 360f;
            if (crank != null) crank.localRotation = _crankRest * Quaternion.Euler(_crankTurn, 0f, 0f);
        }

        /// <summary>Plays the tune once through: its notes rise from the box as the clip is heard.</summary>
        public IEnumerator Play()
        {
            Learn();
            Playing = true;

            if (sound != null && tune != null) sound.PlayOneShot(tune);

            const float glide = 1.4f;
            const float rise = 1.3f;
            // Timing comes from the beats, not the clip. The defaults end at 1.7 + 1.4 = 3.1 s,
            // and with no beats it is 1.5 + 1.4 = 2.9 s.
            float last = beats.Length != 0 ? beats[beats.Length - 1] : 1.5f;
            float length = last + glide;

            for (float t = 0f; t < length; t += Time.deltaTime)
            {
                // 200°/s, slowing to a stop over the last 0.6 s. The angle carries over between
                // plays, so the dancer never snaps back.
                _dancerTurn += Time.deltaTime * 200f * Mathf.Clamp01((length - t) / 0.6f);
                if (dancer != null) dancer.localRotation = _dancerRest * Quaternion.Euler(0f, _dancerTurn, 0f);

                for (int i = 0; i < notes.Length; i++)
                {
                    // Notes past the end of beats rise every 0.3 s by their index.
                    float at = t - (i < beats.Length ? beats[i] : i * 0.3f);
                    bool up = at >= 0f && at < rise;
                    // The active state is set only when it changes.
                    if (notes[i].gameObject.activeSelf != up) notes[i].gameObject.SetActive(up);
                    if (!up) continue;
                    float a = at / rise;
                    // Rises 7 and sways ±0.6 over its 1.3 s.
                    notes[i].localPosition = _noteRest[i]
                        + new Vector3(Mathf.Sin(a * 6f + i) * 0.6f, a * 7f, 0f);
                    // Grows in over the first quarter and shrinks out over the last. At a = 0.125
                    // the scale is about 0.71.
                    notes[i].localScale = Vector3.one * Mathf.Sin(Mathf.Min(1f, a * 4f) * Mathf.PI * 0.5f)
                        * (1f - Mathf.Clamp01((a - 0.75f) / 0.25f));
                }
                yield return null;
            }

            // Any note still up on the last frame is hidden.
            foreach (Transform note in notes) note.gameObject.SetActive(false);
            Playing = false;
        }
    }
}
