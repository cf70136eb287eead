using System;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// The ant's six legs, walked every frame from what its <see cref="AntController"/> says.
    ///
    /// The walk itself is a <see cref="Gait"/>, the one the creatures' legs have: the feet stand
    /// where they are put, on what they feel under them, and step in turn as the body moves. On
    /// top of it, this tells when a foot comes down, how hard the body is pressed down by a jump
    /// gathering or a landing, and draws the legs in while the ant is in the air or carried.
    ///
    /// With no leg bones wired in the gait, bare ones (transforms with nothing to show) are made
    /// for it, so the feet are worked out all the same.
    /// </summary>
    public class AntLegs : MonoBehaviour
    {
        [Tooltip("The ant's own movement: its speed, its jump and its crouch are read off it. Left empty, the one beside this is taken.")]
        public AntController controller;

        [Tooltip("The walk of the six legs, in pairs from the front: left, right. The tripods take turns: left front, right middle and left hind together, then the other three.")]
        public Gait gait = new Gait
        {
            feet = new[]
            {
                new Vector3(-0.55f, 0f, 0.55f), new Vector3(0.55f, 0f, 0.55f),
                new Vector3(-0.7f, 0f, 0f), new Vector3(0.7f, 0f, 0f),
                new Vector3(-0.55f, 0f, -0.6f), new Vector3(0.55f, 0f, -0.6f),
            },
            turns = new[] { 0f, 0.5f, 0.5f, 0f, 0f, 0.5f },
            upperLength = 0.5f,
            lowerLength = 0.6f,
            stride = 0.5f,
            lift = 0.12f,
            comesDown = 0.08f,
            feels = true,
        };

        [Tooltip("The part the legs hang from: it is pressed down by Squash and by crouching, while the feet stay where they stand. Left empty, nothing is pressed down.")]
        public Transform body;
        [Tooltip("How far the body goes down when fully crouched, in units.")]
        public float crouchDrop = 0.2f;
        [Tooltip("How far the body is pressed down at the end of a jump's gathering, in units.")]
        public float gatherSquash = 0.12f;
        [Tooltip("How far a landing presses the body down, in units, when it lands as fast as a jump leaves.")]
        public float landSquash = 0.15f;
        [Tooltip("Seconds the body takes to come back up from a landing.")]
        public float landRecovery = 0.18f;
        [Tooltip("How far the legs are drawn in while the ant is in the air, 0 to 1.")]
        [Range(0f, 1f)] public float airTuck = 0.5f;

        [Tooltip("Carried by something else (the glider): the feet move with the body and take no steps.")]
        public bool carried;

        /// <summary>Raised when a foot comes down at the end of its step.</summary>
        public event Action<AntLeg> FootPlanted;

        /// <summary>How fast the ant goes along what it walks on, from 0 (still) to 1 (running).</summary>
        public float Speed01 { get; private set; }
        /// <summary>How far the body is pressed down, in units: while a jump gathers, and on landing.</summary>
        public float Squash { get; private set; }
        /// <summary>Where the walk is in its cycle, from 0 to 1: each tripod steps once in it.</summary>
        public float Cycle => gait.Step;
        /// <summary>How much the body moves with the steps, from 0 (standing) to 1 (walking).</summary>
        public float BodyMotion { get; private set; }
        /// <summary>The six legs, in the gait's order.</summary>
        public AntLeg[] Legs { get; private set; } = new AntLeg[0];

        Vector3 _bodyRest;
        float _landing;

        void Awake()
        {
            if (controller == null) controller = GetComponent<AntController>();
            if (body != null) _bodyRest = body.localPosition;
            if (gait.uppers.Length == 0 || gait.lowers.Length == 0) BareBones();
            Legs = new AntLeg[Mathf.Min(gait.lowers.Length, gait.feet.Length)];
            for (int i = 0; i < Legs.Length; i++) Legs[i] = new AntLeg(i);
        }

        // A hip and a shin for each foot, with nothing to show: the hip above the foot, drawn
        // in to a fifth of the way across and a third of the way along, at the middle of the body.
        void BareBones()
        {
            Transform from = body != null ? body : transform;
            float height = controller != null ? controller.rideHeight : 0.5f;
            int n = gait.feet.Length;
            gait.uppers = new Transform[n];
            gait.lowers = new Transform[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 foot = gait.feet[i];
                gait.uppers[i] = new GameObject("Hip " + i).transform;
                gait.uppers[i].SetParent(from, false);
                gait.uppers[i].localPosition = new Vector3(foot.x * 0.2f, height, foot.z * 0.3f);
                gait.lowers[i] = new GameObject("Shin " + i).transform;
                gait.lowers[i].SetParent(from, false);
            }
        }

        void OnEnable()
        {
            if (controller != null) controller.Landed += OnLanded;
        }

        void OnDisable()
        {
            if (controller != null) controller.Landed -= OnLanded;
        }

        void OnLanded(float impact)
        {
            _landing = landSquash * Mathf.Clamp01(impact / Mathf.Max(controller.JumpSpeed, 0.01f));
        }

        /// <summary>Sets every foot down at rest under the body where it stands: after a teleport or a load.</summary>
        public void PoseAtRest()
        {
            _landing = 0f;
            Squash = Speed01 = BodyMotion = 0f;
            Press(0f);
            gait.Stand(transform);
            foreach (var leg in Legs) { leg.Foot = FootOf(leg.Index); leg.stepping = false; }
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            bool airborne = controller != null && controller.IsAirborne;
            bool gathering = controller != null && controller.Phase == AntController.JumpPhase.Gathering;

            _landing = Mathf.MoveTowards(_landing, 0f, dt * landSquash / Mathf.Max(landRecovery, 0.01f));
            Squash = Mathf.Max(_landing, gathering ? controller.GatherProgress * gatherSquash : 0f);
            Press(controller != null ? controller.Crouch * crouchDrop : 0f);

            bool walking = !carried && !airborne;
            if (carried) gait.Carry(transform, 0f);
            else if (airborne) gait.Carry(transform, airTuck);
            else gait.Walk(transform, dt);
            // A walk that had to stand the feet up again (after the air, a ride or a jump across
            // more than a stride) leaves Going at 0: those feet were set down, not stepped.
            bool stepped = walking && gait.Going > 0f;

            Vector3 velocity = controller != null ? controller.Velocity : Vector3.zero;
            Speed01 = walking && controller != null
                ? Mathf.Clamp01(Vector3.ProjectOnPlane(velocity, transform.up).magnitude / Mathf.Max(controller.runSpeed, 0.01f))
                : 0f;
            BodyMotion = walking ? gait.Going : 0f;

            // A standing foot does not move; one that moved in the last frame and stands now has
            // just come down.
            float still = 1e-4f * transform.lossyScale.x;
            foreach (var leg in Legs)
            {
                Vector3 foot = FootOf(leg.Index);
                bool moved = (foot - leg.Foot).sqrMagnitude > still * still;
                bool planted = stepped && leg.stepping && !moved;
                leg.stepping = stepped && moved;
                leg.Foot = foot;
                if (planted) FootPlanted?.Invoke(leg);
            }
        }

        void Press(float down)
        {
            if (body != null) body.localPosition = _bodyRest - Vector3.up * (Squash + down);
        }

        // The end of the leg's lower part, as Creature.Reach leaves it: its length at the scale
        // of the leg's parent, stretched along its own z.
        Vector3 FootOf(int leg)
        {
            Transform upper = gait.uppers[leg], lower = gait.lowers[leg];
            float scale = upper.parent != null ? upper.parent.lossyScale.x : 1f;
            return lower.position + lower.forward * (gait.lowerLength * scale * lower.localScale.z);
        }
    }

    /// <summary>One of the ant's legs: the argument of <see cref="AntLegs.FootPlanted"/>.</summary>
    public class AntLeg
    {
        /// <summary>Its place in the gait's lists: in pairs from the front, left then right.</summary>
        public int Index { get; }
        /// <summary>Where its foot is, in the world.</summary>
        public Vector3 Foot { get; internal set; }

        // Moved in the last frame of a walk: in the air.
        internal bool stepping;

        internal AntLeg(int index)
        {
            Index = index;
        }
    }
}
