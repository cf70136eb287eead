using UnityEngine;
using Y = UnityEngine.Mathf;

namespace AntWorld
{
    /// <summary>Timing curves for how a character comes to a thing, holds it, and lets go.</summary>
    public static class Ease
    {
        /// <summary>Rises from zero past one and settles back on one.</summary>
        public static float OutBack(float t, float overshoot = 1.4f)
        {
            // Shifts t to -1..0. It gives 0 at t = 0 and 1 at t = 1. With 1.4 it reaches about
            // 1.037 at t = 0.8.
            t = Y.Clamp01(t) - 1;
            return 1 + (overshoot + 1) * t * t * t + overshoot * t * t;
        }

        /// <summary>A quiet both-ways curve, for things merely put down rather than given up.</summary>
        public static float InOut(float t)
        {
            t = Y.Clamp01(t);
            // Smoothstep, flat at both ends: 0.25 gives 0.15625.
            return t * t * (3f - 2f * t);
        }
    }
}
