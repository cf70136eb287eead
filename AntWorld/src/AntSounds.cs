using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// The footsteps, the jump and the landing — and nothing else.
    ///
    /// Its own component, because leaving sound out of the ant until the ant stopped
    /// needing rewiring is how a project never gets any. Nothing in here *is* the
    /// ant: it listens to the leg rig and the movement body and plays clips, and it
    /// can be removed without anything else noticing.
    ///
    /// Footsteps are driven by the legs, not by a timer. The same rig that decides
    /// which foot is down decides that it has just come down — one source of truth,
    /// so the clicking is in time with the walking whatever the speed — and it stops
    /// when the ant does, because a stopped ant has no footfall.
    /// </summary>
    public class AntSounds : MonoBehaviour
    {
        /// <summary>
        /// Paired with OnDisable: the handlers come off the same legs and controller they went on,
        /// so these two fields should not be reassigned while the component is enabled.
        /// </summary>
        public AntController controller;
        public AntLegs legs;

        [Tooltip("Plays the footsteps.")]
        public AudioSource stepSource;
        [Tooltip("Plays the jump and the landing.")]
        public AudioSource jumpSource;

        [Header("Clips")]
        public AudioClip stepClip;
        public AudioClip jumpClip;
        public AudioClip landClip;

        [Header("Loudness (0..1)")]
        [Range(0f, 1f)] public float stepVolume = 0.3f;
        [Range(0f, 1f)] public float jumpVolume = 0.5f;
        [Range(0f, 1f)] public float landVolume = 0.4f;
        [Tooltip("How loud the steps are while crouched, compared to normal: sneaking is quiet.")]
        [Range(0f, 1f)] public float crouchedSteps = 0.45f;

        [Header("Pitch")]
        [Tooltip("Random change of pitch from one sound to the next, as a share "
               + "(0.05 = 5% up or down). Keeps the taps from sounding like a machine.")]
        [Range(0f, 0.3f)] public float pitchVariation = 0.05f;

        float _lastStep = -1f;

        void OnEnable()
        {
            if (legs != null) legs.FootPlanted += OnFootPlanted;
            if (controller != null)
            {
                controller.JumpStarted += OnJumpStarted;
                controller.Landed += OnLanded;
            }
        }

        void OnDisable()
        {
            if (legs != null) legs.FootPlanted -= OnFootPlanted;
            if (controller != null)
            {
                controller.JumpStarted -= OnJumpStarted;
                controller.Landed -= OnLanded;
            }
        }

        void OnFootPlanted(AntLeg leg)
        {
            if (stepSource == null || stepClip == null) return;

            // A definite cap, whatever the legs do: two footfalls on top of each other is
            // not a louder footfall, it is a sound that cost the same and taught nothing.
            if (Time.time - _lastStep < StepMinInterval) return;
            // _lastStep starts at -1, so the first footfall is never held back, even at time 0.
            _lastStep = Time.time;

            // Only attached when legs was set, so legs is not null here. A slow step still plays
            // at 55%: Speed01 0 gives 0.55 and 1 gives 1. Fully crouched with crouchedSteps 0.45,
            // a full-speed step plays at 0.3 × 0.45 = 0.135.
            float volume = Mathf.Lerp(0.55f, 1f, legs.Speed01);
            if (controller != null) volume *= Mathf.Lerp(1f, crouchedSteps, controller.Crouch);

            stepSource.pitch = Vary();
            stepSource.PlayOneShot(stepClip, stepVolume * volume);
        }

        void OnJumpStarted()
        {
            if (jumpSource == null || jumpClip == null) return;
            jumpSource.pitch = Vary();
            jumpSource.PlayOneShot(jumpClip, jumpVolume);
        }

        void OnLanded(float impact)
        {
            if (jumpSource == null || landClip == null) return;

            // A stumble is not a landing. Below this there was nothing worth a thud,
            // and playing one anyway is the steps in a second place.
            float strength = Mathf.Clamp01(impact / Mathf.Max(controller.JumpSpeed, 0.01f));
            // Only attached when controller was set. The 0.01 floor keeps a zero JumpSpeed from
            // dividing by zero. An impact of 3 against a JumpSpeed of 6 gives 0.5, which is above
            // the 0.15 floor, and a volume of 0.4 × Lerp(0.4, 1, 0.5) = 0.28.
            if (strength < LandingMinimum) return;

            jumpSource.pitch = Vary();
            jumpSource.PlayOneShot(landClip, landVolume * Mathf.Lerp(0.4f, 1f, strength));
        }

        // The fastest footfall will ever be, whatever the legs or the crouch say.
        const float StepMinInterval = 0.04f;

        // A landing under this share of the jump's own speed is a stumble: silent rather than a thud.
        const float LandingMinimum = 0.15f;

        float Vary()
        {
            // At the default 0.05 this gives a pitch of 0.95 to 1.05, for all three sounds alike.
            return 1f + Random.Range(-pitchVariation, pitchVariation);
        }
    }
}
