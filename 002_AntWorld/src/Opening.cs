using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// The film a new game opens with. (A stand-in until the opening's own issue fills it: just what
    /// the other scripts ask of it.)
    /// </summary>
    public class Opening : MonoBehaviour
    {
        [Tooltip("How long the film is, in seconds.")]
        public float duration;

        /// <summary>Whether it is playing.</summary>
        public bool Playing => false;

        /// <summary>Seconds it has played.</summary>
        public float Elapsed => 0f;

        /// <summary>Plays the opening: at the start of a game, or again from the menu.</summary>
        public void Play(bool replay) { }

        /// <summary>Skips what is left of it.</summary>
        public void Skip() { }

        /// <summary>Holds the film still at a time, in seconds.</summary>
        public void HoldAt(float seconds) { }
    }
}
