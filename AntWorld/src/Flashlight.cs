using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// A light the player has in hand, switched on and off with Use. When it is on,
    /// what is near it in front of the lens is brighter, with no light on this object:
    /// its place, direction and colour are handed to the shaders as global values.
    /// </summary>
    [DefaultExecutionOrder(30)]
    public class Flashlight : Item
    {
        [Header("Parts")]
        [Tooltip("Where the light leaves the flashlight. It shines along this object's forward (blue) axis.")]
        public Transform lens;
        [Tooltip("The glass in front. It changes material when the light goes on.")]
        public Renderer glass;
        public Material glassOff, glassOn;
        [Tooltip("The cone of light seen in the air.")]
        public Renderer beam;
        [Tooltip("The part that gives a little jump when the switch is pressed.")]
        public Transform model;

        [Header("Light")]
        /// <summary>The colour of the light.</summary>
        public Color color = new Color(1f, 0.93f, 0.68f);
        [Tooltip("How much brighter things get in the middle of the light. 1 = as bright again as in daylight.")]
        public float strength = 0.75f;
        [Tooltip("How far the light reaches, in units. It fades out over the second half of that.")]
        public float range = 30f;
        [Tooltip("The angle of the cone of light, in degrees.")]
        [Range(5f, 90f)] public float angle = 34f;
        [Tooltip("The angle of the brighter middle of the cone, in degrees.")]
        [Range(1f, 90f)] public float middleAngle = 16f;
        public bool IsOn { get; private set; }
        public override bool HasOwnUse => true;

        static readonly int LampPosition = Shader.PropertyToID("_AntLampPosition");
        static readonly int LampDirection = Shader.PropertyToID("_AntLampDirection");
        static readonly int LampColor = Shader.PropertyToID("_AntLampColor");

        public override void Use()
        {
            Switch(!IsOn);
            _sincePress = 0f;
        }

        /// <summary>Turn the light on or off, the glass and the beam with it.</summary>
        public void Switch(bool on)
        {
            IsOn = on;
            if (glass != null) glass.sharedMaterial = on ? glassOn : glassOff;
            if (beam != null) beam.enabled = on;
            if (on) Shine();
            else Dark();
        }

        /// <summary>
        /// The lamp lives in global shader values that outlast this object, so it is put out
        /// whenever this is switched on or off.
        /// </summary>
        void OnEnable() => Switch(false);
        void OnDisable() => Switch(false);

        void LateUpdate()
        {
            // Sent every frame while on, because the lens moves with the hand.
            if (IsOn) Shine();
            if (_sincePress < JumpTime && model != null)
            {
                _sincePress = Mathf.Min(JumpTime, _sincePress + Time.unscaledDeltaTime);
                // It grows to 1.14 times its size halfway, at 0.07 s, and is back to 1 at 0.14 s.
                // It uses unscaled time, so it jumps while the game is paused too.
                model.localScale = Vector3.one * (1f + JumpTime * Mathf.Sin(_sincePress / JumpTime * Mathf.PI));
            }
        }

        // Where and which way, set each frame for the shaders to read.
        void Shine()
        {
            Vector3 from = lens.position, way = lens.forward;
            // The colour is turned to linear when the project works in linear colour, then dimmed
            // by strength.
            Color c = (QualitySettings.activeColorSpace == ColorSpace.Linear ? color.linear : color) * strength;
            // The range rides in w and is kept above zero.
            Shader.SetGlobalVector(LampPosition, new Vector4(from.x, from.y, from.z, Mathf.Max(range, 0.01f)));
            // The cone as cosines, so the shader compares dot products instead of
            // taking angles: the outer edge with the direction, the middle with the colour.
            Shader.SetGlobalVector(LampDirection, new Vector4(way.x, way.y, way.z,
                Mathf.Cos(angle * 0.5f * Mathf.Deg2Rad)));
            // With 34 and 16 degrees these are cos 17° ≈ 0.956 and cos 8° ≈ 0.990. The nearer to
            // 1, the narrower the cone.
            Shader.SetGlobalVector(LampColor,
                new Vector4(c.r, c.g, c.b, Mathf.Cos(middleAngle * 0.5f * Mathf.Deg2Rad)));
        }

        /// <summary>
        /// Only the place is cleared. Its range becomes zero, which Shine never sends; the
        /// direction and colour keep their last values.
        /// </summary>
        static void Dark() => Shader.SetGlobalVector(LampPosition, Vector4.zero);

        const float JumpTime = 0.14f;
        /// <summary>
        /// It starts at its end, so nothing jumps until the first press.
        /// </summary>
        float _sincePress = JumpTime;
    }
}
