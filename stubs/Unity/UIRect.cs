// Stand-in for the Unity API (UnityEngine): RectTransform, Canvas, CanvasGroup, RectTransformUtility: the 2D layout math of the UI.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's RectTransform, Canvas, CanvasGroup and RectTransformUtility on top of the
    /// stub Transform. A root canvas that is not world-space is sized from Screen and an enabled
    /// CanvasScaler. Rects are derived from the parent's size and the anchors, and screen points
    /// are mapped through the chain of local transforms.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    // localPosition (the core's) is the truth; anchoredPosition is read and written through it, and kept
    // when a rect it is measured in changes.
    public class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_SizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set { if (value != m_AnchorMin) Keep(() => m_AnchorMin = value); }
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set { if (value != m_AnchorMax) Keep(() => m_AnchorMax = value); }
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set { if (value != m_Pivot) Keep(() => m_Pivot = value); }
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set { if (value != m_SizeDelta) Keep(() => m_SizeDelta = value); }
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Vector2 r = AnchorReference();
                return new Vector2(m_localPosition.x - r.x, m_localPosition.y - r.y);
            }
            set
            {
                Vector2 r = AnchorReference();
                m_localPosition = new Vector3(r.x + value.x, r.y + value.y, m_localPosition.z);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                Vector2 position = anchoredPosition;
                sizeDelta = m_SizeDelta - offset;
                anchoredPosition = position + Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                Vector2 position = anchoredPosition;
                sizeDelta = m_SizeDelta + offset;
                anchoredPosition = position + Vector2.Scale(offset, m_Pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        internal Vector2 Size()
        {
            Canvas root = Canvas.RootOn(this);
            if (root != null) return root.Size();
            Vector2 parent = m_parent is RectTransform p ? p.Size() : Vector2.zero;
            return new Vector2(parent.x * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x,
                parent.y * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
        }

        // The point in the parent's space that anchoredPosition is measured from.
        Vector2 AnchorReference()
        {
            if (!(m_parent is RectTransform p) || Canvas.RootOn(this) != null) return Vector2.zero;
            Rect r = p.rect;
            return new Vector2(r.x + r.width * Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x),
                r.y + r.height * Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
        }

        // Applies a change to this rect, keeping the anchored positions of it and everything laid out in it.
        void Keep(Action change)
        {
            var kept = new List<(RectTransform, Vector2)>();
            Collect(this, kept);
            change();
            foreach (var (rt, position) in kept) rt.anchoredPosition = position;
        }

        internal static void Collect(RectTransform rt, List<(RectTransform, Vector2)> kept)
        {
            kept.Add((rt, rt.anchoredPosition));
            foreach (var child in rt.m_children)
                if (child is RectTransform c) Collect(c, kept);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        Vector2 m_Size;
        bool m_Sized, m_Resizing;

        public RenderMode renderMode { get; set; }
        /// <summary>
        /// worldCamera and planeDistance are only stored. Size always places a screen-space canvas
        /// at screen pixels, unlike Unity, where a Screen Space - Camera canvas is placed
        /// planeDistance in front of worldCamera.
        /// </summary>
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; }
        public int sortingOrder { get; set; }

        // The canvas on t when it is a root canvas laid over the screen.
        internal static Canvas RootOn(Transform t)
        {
            var canvas = t.GetComponent<Canvas>();
            if (canvas == null || canvas.renderMode == RenderMode.WorldSpace) return null;
            for (var p = t.parent; p != null; p = p.parent)
                if (p.GetComponent<Canvas>() != null) return null;
            return canvas;
        }

        internal static Canvas RootAbove(Transform t)
        {
            for (; t != null; t = t.parent)
                if (RootOn(t) is Canvas c) return c;
            return null;
        }

        internal float ScaleFactor()
        {
            var scaler = GetComponent<CanvasScaler>();
            return scaler != null && scaler.enabled ? scaler.Factor(Screen.width, Screen.height) : 1f;
        }

        // The root canvas covers the screen, in its own units; when the screen or scale changes, what is laid
        // out in it keeps its anchored positions.
        internal Vector2 Size()
        {
            if (m_Resizing) return m_Size;
            float scale = ScaleFactor();
            var size = new Vector2(Screen.width / scale, Screen.height / scale);
            if (m_Sized && size == m_Size) return m_Size;
            var rt = transform as RectTransform;
            if (rt == null) { m_Size = size; m_Sized = true; return size; }
            var kept = new List<(RectTransform, Vector2)>();
            m_Resizing = true;
            try
            {
                if (m_Sized)
                    foreach (var child in rt.m_children)
                        if (child is RectTransform c) RectTransform.Collect(c, kept);
                m_Size = size;
                m_Sized = true;
                Vector2 pivot = rt.pivot;
                rt.position = new Vector3(Screen.width * pivot.x, Screen.height * pivot.y, 0f);
                rt.localScale = new Vector3(scale, scale, scale);
                foreach (var (c, position) in kept) c.anchoredPosition = position;
            }
            finally { m_Resizing = false; }
            return m_Size;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;

        // The enabled groups on t and its parents.
        internal static IEnumerable<CanvasGroup> Above(Transform t)
        {
            for (; t != null; t = t.parent)
                foreach (var group in t.GetComponents<CanvasGroup>())
                    if (group.enabled) yield return group;
        }

        internal static float Alpha(Transform t)
        {
            float alpha = 1f;
            foreach (var group in Above(t)) alpha *= group.alpha;
            return alpha;
        }

        internal static bool Interactable(Transform t)
        {
            foreach (var group in Above(t)) if (!group.interactable) return false;
            return true;
        }

        internal static bool BlocksRaycasts(Transform t)
        {
            foreach (var group in Above(t)) if (!group.blocksRaycasts) return false;
            return true;
        }
    }

    public static class RectTransformUtility
    {
        // A screen-space canvas fills the screen whether or not it has a camera, so both map the same way.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            var chain = new List<Transform>();
            Canvas root = null;
            for (Transform t = rect; t != null; t = t.parent)
            {
                if ((root = Canvas.RootOn(t)) != null) break;
                chain.Add(t);
            }
            Vector3 p = screenPoint;
            if (root != null)
            {
                Vector2 size = root.Size(), pivot = root.transform is RectTransform r ? r.pivot : new Vector2(0.5f, 0.5f);
                float scale = root.ScaleFactor();
                p = new Vector3(screenPoint.x / scale - pivot.x * size.x, screenPoint.y / scale - pivot.y * size.y, 0f);
            }
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                Transform t = chain[i];
                p = Quaternion.Inverse(t.localRotation) * (p - t.localPosition);
                Vector3 s = t.localScale;
                p = new Vector3(s.x == 0f ? 0f : p.x / s.x, s.y == 0f ? 0f : p.y / s.y, 0f);
            }
            localPoint = new Vector2(p.x, p.y);
            return true;
        }

        // Not a Unity member: the way back, from a point in rect's space to the screen.
        internal static Vector2 LocalPointToScreenPoint(RectTransform rect, Vector2 localPoint)
        {
            Vector3 p = localPoint;
            Transform t = rect;
            Canvas root = null;
            for (; t != null; t = t.parent)
            {
                if ((root = Canvas.RootOn(t)) != null) break;
                p = t.localRotation * Vector3.Scale(t.localScale, p) + t.localPosition;
            }
            if (root == null) return p;
            Vector2 size = root.Size(), pivot = root.transform is RectTransform r ? r.pivot : new Vector2(0.5f, 0.5f);
            float scale = root.ScaleFactor();
            return new Vector2((p.x + pivot.x * size.x) * scale, (p.y + pivot.y * size.y) * scale);
        }
    }
}
