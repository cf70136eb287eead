using System;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// One of a bubble's pictures that plays: its frames shown one after another, over and over, from
    /// the moment the bubble goes up.
    /// </summary>
    [Serializable]
    public class Film
    {
        [Tooltip("The number of the bubble's picture it plays in (0 the first).")]
        public int picture;
        [Tooltip("The frames, in order. A missing frame leaves the one before it showing.")]
        public Sprite[] frames = new Sprite[0];
        [Tooltip("How many frames it shows a second. It never goes slower than 0.1.")]
        public float perSecond = 4f;
    }
}
