using System;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// What someone says or thinks, with no words: a row of pictures, each two of them joined by a sign.
    /// <see cref="BubbleScreen"/> shows it.
    /// </summary>
    [Serializable]
    public class Bubble
    {
        [Tooltip("The pictures, in the order they are read.")]
        public Sprite[] pictures = new Sprite[0];
        [Tooltip("The sign between each picture and the next, one letter a join: '=' equals, '+' plus, "
                 + "anything else (or none) an arrow.")]
        public string signs = "";
        [Tooltip("Thought, with puffs under it, rather than said, with a point.")]
        public bool thought;
        [Tooltip("The number of the picture that pulses (0 the first), or -1 for none.")]
        public int stress = -1;
        [Tooltip("Pictures that play: each shows its frames in turn, in place of one of the pictures.")]
        public Film[] films = new Film[0];

        /// <summary>
        /// The same bubble with another picture pulsing (-1 for none). The bubble itself is left as it
        /// was; the copy shares its pictures and films.
        /// </summary>
        public Bubble Stressing(int picture)
        {
            var copy = (Bubble)MemberwiseClone();
            copy.stress = picture;
            return copy;
        }
    }
}
