using System.Collections.Generic;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// Something the ant can do something to, by standing near it and
    /// pressing the mouse button: the same command always.
    /// </summary>
    public abstract class Interactable : MonoBehaviour
    {
        /// <summary>
        /// These are every enabled thing, which Interactor searches each frame. An override of
        /// OnEnable or OnDisable must call the base, or the thing is never found or lingers once
        /// disabled.
        /// </summary>
        public static readonly List<Interactable> All = new List<Interactable>();

        [Tooltip("How near the ant has to be, in world units, from the middle of the ant to the point below.")]
        public float reach = 3f;
        [Tooltip("Of two things in reach, how much more this one is what the mouse button goes to: the marble beside Bram, rather than Bram.")]
        public float priority;
        [Tooltip("How far above its point the sign for the player floats, in world units.")]
        public float signHeight = 1f;

        /// <summary>
        /// Interactor calls this for its target only while it is not busy.
        /// </summary>
        public abstract void Use(Interactor ant);

        protected virtual void OnEnable() => All.Add(this);
        protected virtual void OnDisable() => All.Remove(this);

        /// <summary>
        /// The point the thing is at.
        /// </summary>
        public virtual Vector3 Point => transform.position;

        /// <summary>
        /// The point to measure from for an ant standing at a given place.
        /// </summary>
        public virtual Vector3 PointNear(Vector3 ant) => Point;

        /// <summary>
        /// False for something that will not be had or done just now.
        /// </summary>
        public virtual bool Open => true;

        /// <summary>
        /// The id of what the thing asks of the one using it, or "" for
        /// nothing.
        /// </summary>
        public virtual string Needs(Interactor who) => "";

        /// <summary>
        /// The number of places the ant can act at here, with none being
        /// one.
        /// </summary>
        public virtual int Spots => 0;

        /// <summary>
        /// The point for one of them, which the ant walks to and acts on,
        /// and whether that one is open just now.
        /// </summary>
        public virtual Vector3 Spot(int index) => Point;
        /// <summary>
        /// With no spots, none is open.
        /// </summary>
        public virtual bool SpotOpen(int index) => false;

        /// <summary>
        /// How far one of them is from a given point.
        /// </summary>
        public virtual float SpotAway(int index, Vector3 from)
            => (Spot(index) - from).magnitude;
    }
}
