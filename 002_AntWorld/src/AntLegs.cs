using System;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// The ant's six legs, which step as the body moves. (A stand-in until the legs' own issue
    /// fills it: just what the other scripts ask of it.)
    /// </summary>
    public class AntLegs : MonoBehaviour
    {
        [Tooltip("Carried by something else (the glider): the feet are not set down.")]
        public bool carried;

        /// <summary>Raised when a foot comes down.</summary>
        public event Action<AntLeg> FootPlanted;

        /// <summary>How fast the ant goes, from 0 (still) to 1 (running).</summary>
        public float Speed01 => 0f;
        /// <summary>How far the body is pressed down by the step, from 0.</summary>
        public float Squash => 0f;
        /// <summary>Where the walk is in its cycle, from 0 to 1.</summary>
        public float Cycle => 0f;
        /// <summary>How much the body moves with the steps, from 0 to 1.</summary>
        public float BodyMotion => 0f;

        /// <summary>Sets every foot down under the body where it stands.</summary>
        public void PoseAtRest() { }
    }

    /// <summary>One of the ant's legs.</summary>
    public class AntLeg
    {
    }
}
