// Stand-in for the Unity API (UnityEngine): Camera with real projection math, Light, RenderSettings and GL; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        // Every camera made, in the order made: Camera.main is the first one that is active and enabled.
        static readonly List<Camera> s_cameras = new List<Camera>();

        static Camera()
        {
            Engine.Resetting += () => s_cameras.Clear();
        }

        public Camera()
        {
            s_cameras.Add(this);
        }

        public static Camera main
        {
            get
            {
                s_cameras.RemoveAll(c => c == null);
                foreach (var camera in s_cameras)
                    if (camera.isActiveAndEnabled) return camera;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }

        // The width over the height of what the camera draws into: its target, else the screen.
        internal float Aspect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                return h > 0f ? w / h : 1f;
            }
        }

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            depth = other.depth;
            targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        // Nothing is drawn: the target keeps whatever pixels it has.
        public void Render() { }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float z = Mathf.Abs(local.z) < 1e-7f ? (local.z < 0f ? -1e-7f : 1e-7f) : local.z;
            float tan = (float)System.Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(0.5f + 0.5f * local.x / (z * tan * Aspect), 0.5f + 0.5f * local.y / (z * tan), local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            float w = targetTexture != null ? targetTexture.width : Screen.width;
            float h = targetTexture != null ? targetTexture.height : Screen.height;
            return new Vector3(v.x * w, v.y * h, v.z);
        }
    }

    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightShadows shadows { get; set; }
    }

    public static class RenderSettings
    {
        static RenderSettings()
        {
            Engine.Resetting += () => sun = null;
        }

        public static Light sun { get; set; }
    }

    public static class GL
    {
        // Clears the active render texture's kept pixels; the screen keeps none.
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor && RenderTexture.active != null) RenderTexture.active.Fill(backgroundColor);
        }
    }
}
