// Stand-in for the Unity API (Unity.Cinemachine): virtual cameras, an orbit, extensions, and a brain that puts the Unity camera where the live one looks from.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Unity.Cinemachine
{
    public struct CameraState
    {
        public Vector3 RawPosition;
        public Quaternion RawOrientation;
        public Vector3 PositionCorrection;
        public Quaternion OrientationCorrection;
        public Vector3 ReferenceUp;

        public Vector3 GetCorrectedPosition() => RawPosition + PositionCorrection;

        public Quaternion GetCorrectedOrientation() => RawOrientation * OrientationCorrection;
    }

    public struct CinemachineBlendDefinition
    {
        public enum Styles { Cut, EaseInOut }

        public Styles Style;
        public float Time;

        public CinemachineBlendDefinition(Styles style, float time)
        {
            Style = style;
            Time = time;
        }
    }

    public struct InputAxis
    {
        public float Value;
        /// <summary>The least and the most the player's hand takes Value to.</summary>
        public Vector2 Range;
    }

    public static class CinemachineCore
    {
        public enum Stage { Body, Aim, Noise, Finalize }

        // No camera here eases after its target, so nothing lags behind a jump and nothing needs telling.
        public static void OnTargetObjectWarped(Transform target, Vector3 positionDelta) { }
    }

    public class CinemachineVirtualCameraBase : MonoBehaviour
    {
        // The enabled cameras, in the order they were enabled.
        static readonly List<CinemachineVirtualCameraBase> s_enabled = new List<CinemachineVirtualCameraBase>();

        static CinemachineVirtualCameraBase()
        {
            Engine.Resetting += () => s_enabled.Clear();
        }

        public int Priority;
        public Transform Follow { get; set; }

        // False makes the next update start afresh: extensions are given a deltaTime of -1.
        public bool PreviousStateIsValid { get; set; }

        protected virtual void OnEnable()
        {
            s_enabled.Remove(this);
            s_enabled.Add(this);
        }

        protected virtual void OnDisable()
        {
            s_enabled.Remove(this);
            PreviousStateIsValid = false;
        }

        // The enabled camera of the highest Priority; of equals, the one enabled last.
        internal static CinemachineVirtualCameraBase Live()
        {
            CinemachineVirtualCameraBase live = null;
            s_enabled.RemoveAll(c => c == null);
            foreach (var camera in s_enabled)
                if (camera.isActiveAndEnabled && (live == null || camera.Priority >= live.Priority)) live = camera;
            return live;
        }

        // Body (the orbit round Follow, else where the camera stands), Aim (at Follow, else as the camera is turned),
        // Noise and Finalize, with every enabled extension on this GameObject called after each stage.
        internal CameraState Compute(float deltaTime)
        {
            if (!PreviousStateIsValid) deltaTime = -1f;
            var state = new CameraState
            {
                RawPosition = transform.position,
                RawOrientation = transform.rotation,
                PositionCorrection = Vector3.zero,
                OrientationCorrection = Quaternion.identity,
                ReferenceUp = Vector3.up,
            };
            var orbit = GetComponent<CinemachineOrbitalFollow>();
            if (Follow != null && orbit != null && orbit.enabled)
            {
                state.ReferenceUp = Follow.up;
                state.RawPosition = orbit.Place(Follow);
            }
            var extensions = GetComponents<CinemachineExtension>();
            Stages(extensions, CinemachineCore.Stage.Body, ref state, deltaTime);
            if (Follow != null)
            {
                Vector3 look = Follow.position - state.RawPosition;
                if (look.sqrMagnitude > 1e-10f) state.RawOrientation = Quaternion.LookRotation(look, state.ReferenceUp);
            }
            Stages(extensions, CinemachineCore.Stage.Aim, ref state, deltaTime);
            Stages(extensions, CinemachineCore.Stage.Noise, ref state, deltaTime);
            Stages(extensions, CinemachineCore.Stage.Finalize, ref state, deltaTime);
            PreviousStateIsValid = true;
            return state;
        }

        void Stages(CinemachineExtension[] extensions, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
        {
            foreach (var extension in extensions)
                if (extension != null && extension.enabled) extension.Call(this, stage, ref state, deltaTime);
        }
    }

    public class CinemachineCamera : CinemachineVirtualCameraBase
    {
    }

    public class CinemachineExtension : MonoBehaviour
    {
        protected virtual void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage,
            ref CameraState state, float deltaTime)
        {
        }

        internal void Call(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
            => PostPipelineStageCallback(vcam, stage, ref state, deltaTime);
    }

    // Stands at Radius times RadialAxis from the Follow target, turned by HorizontalAxis (about its up) and
    // VerticalAxis (above its level), in degrees, in the target's own frame.
    public class CinemachineOrbitalFollow : MonoBehaviour
    {
        public float Radius = 10f;
        public InputAxis VerticalAxis = new InputAxis { Value = 17.5f, Range = new Vector2(-10f, 45f) };
        public InputAxis RadialAxis = new InputAxis { Value = 1f };

        internal Vector3 Place(Transform target)
            => target.position + target.rotation * (Quaternion.Euler(VerticalAxis.Value, 0f, 0f)
                * new Vector3(0f, 0f, -Radius * RadialAxis.Value));
    }

    // The player's hand on the orbit beside it: while enabled, the y of the look action the scene gives it tilts the
    // orbit's VerticalAxis, within its Range. A pointer's count (the mouse's delta) tilts PointerGain degrees, a stick
    // pushed all the way StickGain degrees a second; pushed up, the camera comes down to look up. Not laid out as Unity
    // lays it (a list of controllers, one an axis): only the tilt is kept.
    public class CinemachineInputAxisController : MonoBehaviour
    {
        public InputActionReference Look;
        public float PointerGain = -0.1f, StickGain = -100f;

        void Update()
        {
            var orbit = GetComponent<CinemachineOrbitalFollow>();
            var action = Look != null ? Look.action : null;
            if (orbit == null || action == null) return;
            float y = action.ReadValue<Vector2>().y;
            if (y == 0f) return;
            bool pointer = action.activeControl == null || action.activeControl.device is Pointer;
            var axis = orbit.VerticalAxis;
            axis.Value = Mathf.Clamp(axis.Value + y * (pointer ? PointerGain : StickGain * Time.deltaTime), axis.Range.x, axis.Range.y);
            orbit.VerticalAxis = axis;
        }
    }

    // Each LateUpdate puts its own transform (the Unity camera's) where the live virtual camera looks from. A change of
    // live camera cuts, or blends over DefaultBlend's time from where the view was.
    public class CinemachineBrain : MonoBehaviour
    {
        public CinemachineBlendDefinition DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, 2f);

        CinemachineVirtualCameraBase m_live;
        Vector3 m_fromPosition;
        Quaternion m_fromRotation;
        float m_blended, m_blendTime;

        void LateUpdate()
        {
            var live = CinemachineVirtualCameraBase.Live();
            if (live == null) return;
            float dt = Time.deltaTime;
            if (live != m_live)
            {
                bool blend = !(m_live is null) && DefaultBlend.Style != CinemachineBlendDefinition.Styles.Cut && DefaultBlend.Time > 0f;
                m_blendTime = blend ? DefaultBlend.Time : 0f;
                m_blended = 0f;
                m_fromPosition = transform.position;
                m_fromRotation = transform.rotation;
                m_live = live;
            }
            else if (m_blended < m_blendTime) m_blended += dt;
            var state = live.Compute(dt);
            Vector3 position = state.GetCorrectedPosition();
            Quaternion rotation = state.GetCorrectedOrientation();
            if (m_blended < m_blendTime)
            {
                float t = Mathf.SmoothStep(0f, 1f, m_blended / m_blendTime);
                position = Vector3.Lerp(m_fromPosition, position, t);
                rotation = Quaternion.Slerp(m_fromRotation, rotation, t);
            }
            transform.SetPositionAndRotation(position, rotation);
        }
    }
}
