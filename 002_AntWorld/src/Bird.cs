using System.Collections;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// The bird on the window sill. (A stand-in until the bird's own issue fills it: just what the
    /// other scripts ask of it.)
    /// </summary>
    public class Bird : Creature
    {
        [Tooltip("Where it stands once it has stepped aside for the glider, and the way it faces there.")]
        public Vector3 aside;
        public Quaternion asideTurn = Quaternion.identity;

        /// <summary>Whether it has been made a friend.</summary>
        public bool Friendly => false;

        public override bool Content => Friendly;

        protected override void Settle() { }

        public override void Pose() { }

        protected override void Meet(Interactor player, string offered) { }

        /// <summary>Steps aside, out of the glider's way.</summary>
        public IEnumerator StepAside()
        {
            yield break;
        }

        /// <summary>Answers the cricket's song.</summary>
        public void Answer() { }
    }
}
