using UnityEngine;

namespace AntWorld
{
    /// <summary>What kind of surface a thing is.</summary>
    public class Surface : MonoBehaviour
    {
        /// <summary>Whether it can be climbed.</summary>
        public bool climbable = true;
    }
}
