using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AntWorld
{
    /// <summary>
    /// Who travels with one: the ant is born of the game, the rest are bodies met on the way, and scripted
    /// ones in the story's own order.
    /// </summary>
    public class PartyMember : MonoBehaviour
    {
        /// <summary>
        /// What saved games call it: "ant", "roll" or "snip". Do not change it once games have been saved.
        /// </summary>
        [Tooltip("What saved games call it: \"ant\", \"roll\" or \"snip\". Do not change it once games have been saved.")]
        public string id = "ant";

        /// <summary>
        /// Until it joins it lives in this chapter's room, and is there to be seen only while the game is there.
        /// </summary>
        [Tooltip("Until it joins it lives in this chapter's room, and is there to be seen only while the game is there.")]
        public int homeChapter;

        /// <summary>
        /// The story's mark that says it travels with the ant. Empty for the ant itself.
        /// </summary>
        [Tooltip("The story's mark that says it travels with the ant. Empty for the ant itself.")]
        public string joinedMark = "";

        public AntController controller;

        /// <summary>
        /// Its dealings with the room: what the mouse button goes to while the player is it.
        /// </summary>
        [Tooltip("Its dealings with the room: what the mouse button goes to while the player is it.")]
        public Interactor hands;

        /// <summary>
        /// How far behind it the camera stays, before the player's own zoom.
        /// </summary>
        [Tooltip("How far behind it the camera stays, before the player's own zoom.")]
        public float cameraRadius = 5f;

        /// <summary>
        /// The place on it the camera looks at. It turns with it.
        /// </summary>
        [Tooltip("The place on it the camera looks at. It turns with it.")]
        public Transform cameraTarget;

        /// <summary>
        /// Its picture, for the row of those who travel together.
        /// </summary>
        [Tooltip("Its picture, for the row of those who travel together.")]
        public Sprite portrait;

        /// <summary>
        /// The ant's legs. (A creature's legs are walked by its own script.)
        /// </summary>
        [Tooltip("The ant's legs. (A creature's legs are walked by its own script.)")]
        public AntLegs legs;

        /// <summary>
        /// How much room those who travel together keep between one another.
        /// </summary>
        public const float Legroom = 0.4f;

        /// <summary>
        /// How far its body reaches ahead of its own place and behind it. Whoever follows keeps clear of that.
        /// </summary>
        [Tooltip("How far its body reaches ahead of its own place and behind it. Whoever follows keeps clear of that.")]
        public float ahead = 1.6f, behind = 1.6f;

        /// <summary>
        /// Half its width, legs and all. Whoever walks beside it keeps clear of that.
        /// </summary>
        [Tooltip("Half its width, legs and all. Whoever walks beside it keeps clear of that.")]
        public float halfWidth = 0.8f;

        /// <summary>
        /// What is in the way of it while it lives in its room. Those who travel together are in nobody's way:
        /// these are off then, and the party keeps them out of each other by their shapes (see Body).
        /// </summary>
        [Tooltip("What is in the way of it while it lives in its room. Those who travel together are in nobody's way: these are off then, and the party keeps them out of each other by their shapes (see Body).")]
        public Collider[] solid = new Collider[0];

        internal string noRoom = "";

        /// <summary>
        /// One piece of a body: a capsule from one point to another, this radius round it.
        /// </summary>
        public struct BodyPart
        {
            /// <summary>
            /// A ball of this radius round here.
            /// </summary>
            public static BodyPart Ball(Vector3 centre, float radius)
            {
                // A segment of no length, which Nearest treats as a point.
                return new BodyPart { from = centre, to = centre, radius = radius };
            }

            public Vector3 from, to;
            public float radius;

            /// <summary>
            /// How far this is into the other one, when the two should keep at least
            /// <paramref name="apart"/> between their surfaces: the way away from it.
            /// </summary>
            public float Into(BodyPart other, float apart, out Vector3 away)
            {
                // clear is the gap between the two axes at their nearest points. away points from
                // the other's axis towards this one's, and is zero when the axes are under 0.001
                // apart, since no way away can be told then.
                float clear = Nearest(from, to, other.from, other.to, out Vector3 nearHere, out Vector3 nearOther);
                away = clear > 0.001f ? (nearHere - nearOther) / clear : Vector3.zero;
                // Above zero means too close by that much: radii 0.5 and 0.3, apart 0.4 (Legroom)
                // and axes 1.0 apart give 0.2 to move.
                return radius + other.radius + apart - clear;
            }

            /// <summary>
            /// The nearest points of two segments, each kept within its own ends (s and t in 0..1).
            /// A segment shorter than about 1e-4 counts as a point. Returns the distance between
            /// the two points.
            /// </summary>
            private static float Nearest(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
            {
                Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
                float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
                float s = 0, t = 0;
                // Both are points: s and t stay 0, so the answer is p1 to p2.
                if (a > 1e-8f || e > 1e-8f)
                {
                    // The first is a point: t is where p1 falls along the second, held to its
                    // ends.
                    if (a <= 1e-8f) t = Mathf.Clamp01(f / e);
                    else
                    {
                        float c = Vector3.Dot(d1, r);
                        // The second is a point. For example p1 (0,0,0), q1 (2,0,0) and point
                        // (1,1,0) give s = 0.5, nearest (1,0,0), distance 1.
                        if (e <= 1e-8f) s = Mathf.Clamp01(-c / a);
                        else
                        {
                            float b = Vector3.Dot(d1, d2);
                            float den = a * e - b * b;
                            // Parallel segments (den near 0) have many nearest pairs; s = 0 picks
                            // the one at the first's start.
                            s = den > 1e-8f ? Mathf.Clamp01((b * f - c * e) / den) : 0;
                            t = (b * s + f) / e;
                            // t fell beyond an end of the second: it is held at that end, and s is
                            // found again for it.
                            if (t < 0) { t = 0; s = Mathf.Clamp01(-c / a); }
                            else if (t > 1) { t = 1; s = Mathf.Clamp01((b - c) / a); }
                        }
                    }
                }
                c1 = p1 + d1 * s;
                c2 = p2 + d2 * t;
                return (c1 - c2).magnitude;
            }
        }

        /// <summary>
        /// What the game's own rules get to know of the body of this one somewhere in the room. An empty list
        /// copies the body the rest of the world sees it through (a former of those who travel together
        /// with no body in the room of their own): a capsule per solid collider, a ball for a sphere.
        /// </summary>
        public int Body(Vector3 position, Quaternion rotation, BodyPart[] into)
        {
            // Returns how many parts were written. Parts past the end of into are dropped, and
            // null colliders and any that are neither capsule nor sphere give none.
            int n = 0;
            Vector3 s = transform.lossyScale;
            foreach (var c in solid)
            {
                if (c == null || n >= into.Length) continue;
                if (c is CapsuleCollider cap)
                {
                    // Unity's capsule direction: 0 is x, 1 is y, 2 is z.
                    int d = Mathf.Clamp(cap.direction, 0, 2);
                    Vector3 along = d == 1 ? Vector3.up : d == 0 ? Vector3.right : Vector3.forward;
                    // The radius grows with the larger of the two scales across the axis, so a
                    // capsule scaled unevenly across is taken as round at its widest.
                    float across = Mathf.Max(Mathf.Abs(s[(d + 1) % 3]), Mathf.Abs(s[(d + 2) % 3]));
                    float radius = cap.radius * across;
                    // From the middle to each end's centre. Height 2, radius 0.5 and scale 1 give
                    // 0.5, a segment 1 long. It is never below 0, so a capsule no longer than it
                    // is wide becomes a ball.
                    float half = Mathf.Max(0, cap.height * Mathf.Abs(s[d]) * 0.5f - radius);
                    // Placed with the position and rotation given, not the transform's, so the
                    // body can be asked for where it is about to be. Only lossyScale comes from
                    // the transform.
                    Vector3 centre = position + rotation * Vector3.Scale(s, cap.center);
                    Vector3 halfAxis = rotation * along * half;
                    into[n++] = new BodyPart { from = centre - halfAxis, to = centre + halfAxis, radius = radius };
                }
                else if (c is SphereCollider sp)
                {
                    // A sphere takes the largest scale on any axis.
                    float radius = sp.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                    into[n++] = BodyPart.Ball(position + rotation * Vector3.Scale(s, sp.center), radius);
                }
            }
            if (n == 0 && controller != null)
            {
                // A former of those who travel together has no body in the room: the one the world sees
                // it through stands for it (the capsule it moves and meets things through, its feet to
                // its head), so that what comes near keeps clear of them, and of each other.
                Vector3 up = rotation * Vector3.up;
                n = controller.Balls(position + up * controller.rideHeight, rotation * Vector3.forward, up, into, 0);
            }
            return n;
        }

        /// <summary>
        /// Who it travels with, while it is with them (<see cref="Joined"/>).
        /// </summary>
        public Party Party { get; internal set; }

        /// <summary>
        /// Someone else is going about it, in a scene (see <see cref="BeginScene"/>): it takes no
        /// step of its own.
        /// </summary>
        public bool Scripted { get; internal set; }

        /// <summary>
        /// What it is doing about the room: carrying something, getting at something sealed, getting
        /// through something.
        /// </summary>
        public IPartyJob Job { get; internal set; }

        public bool Joined => Party != null && Party.Joined(this);

        public bool Selected => Party != null && Party.Selected == this;

        /// <summary>
        /// The one the ant itself is.
        /// </summary>
        public bool IsAnt => joinedMark.Length == 0;

        // How it travels, kept about by whoever carries it.
        public Vector3 Velocity { get; internal set; }
        public float Crouch { get; internal set; }
        public bool Airborne { get; internal set; }

        /// <summary>
        /// Someone else moves it, in a scene: its own walking stops.
        /// </summary>
        public void BeginScene()
        {
            // A second BeginScene does nothing: scenes are not counted, and one EndScene ends it.
            if (Scripted) return;
            Scripted = true;
            if (controller != null && controller.enabled) controller.enabled = false;
        }

        /// <summary>
        /// The scene is over: its own again, and the party's.
        /// </summary>
        public void EndScene()
        {
            if (!Scripted) return;
            Scripted = false;
            // EndScene does not turn the controller back on itself; it hands the member to
            // Party.Released. Without a Party only the flag is cleared, and the controller turned
            // off in BeginScene stays off.
            if (Party != null) Party.Released(this);
        }

        // How far along its way it is, and whether it turned back.
        internal float arc;
        internal bool turnedBack;

        // While those who travel together follow one another: whether this one walks to one side, until
        // it is free to come back.
        internal bool aside;
        internal Vector3 asideFrom;           // where it was coming to, when it went aside
        internal Quaternion asideFacing;         // which way it was going, when then
        internal float asideArc;               // where along its way then, for when that is gone
        internal float side;                    // which side it takes (every one its own): +1 is the ant's right
        internal float noRoomUntil;            // it stopped going ahead behind this one, for a while
        internal float dodgeUntil;             // ... and away: it minds its own side, where it was
        internal float pressedBy;              // it is that one's way to come: it keeps out of the ant's way
        internal float lookAcrossAt;           // ... and so looks across, at where the ant is going
        internal Vector3 stoodAt;              // the place it was standing at, while the ant came
        internal bool stoodKnown;
    }
}
