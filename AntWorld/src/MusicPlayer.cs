using System;
using System.Collections;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// Plays, one after another in order of their names, every clip from the "Music" folder in
    /// Assets/Resources, with a wait between one and the next, forever. A piece put in the
    /// folder is simply played too. Volume, and muting it altogether, are driven from outside.
    /// </summary>
    public class MusicPlayer : MonoBehaviour
    {
        public const string Folder = "Music";

        public AudioSource source;

        /// <summary>Seconds of silence between two pieces.</summary>
        [Tooltip("Seconds of silence between two pieces.")]
        public float gap = 1.5f;

        [Range(0f, 1f)] public float volume = 0.4f;

        /// <summary>Turns the music off without losing track of what is playing.</summary>
        public static bool Audible = true;

        /// <summary>
        /// Empty until Start has loaded the folder.
        /// </summary>
        public AudioClip[] Pieces { get; private set; } = Array.Empty<AudioClip>();

        IEnumerator Start()
        {
            Pieces = Resources.LoadAll<AudioClip>(Folder);
            // Sorted so the playing order follows the names, whatever their case.
            Array.Sort(Pieces, (a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
            // With no clips or no source, nothing ever plays.
            if (Pieces.Length == 0 || source == null) yield break;

            // Looping must stay off, or isPlaying would never go false.
            source.loop = false;

            int next = 0;
            while (true)
            {
                source.clip = Pieces[next];
                source.Play();
                // The source gets a frame before isPlaying is first polled.
                yield return null;

                // isPlaying goes false on its own while the game is paused, which would
                // otherwise skip straight on to the next piece rather than resuming.
                while (source.isPlaying || AudioListener.pause) yield return null;

                // Real time, so the gap is not stretched or frozen by the time scale.
                yield return new WaitForSecondsRealtime(gap);
                next = (next + 1) % Pieces.Length;
            }
        }

        void Update()
        {
            if (source == null) return;
            // Applied every frame, so changes made from outside take hold. Muting leaves the piece
            // running silently.
            source.volume = volume;
            source.mute = !Audible;
        }
    }
}
