// Stand-in for the Unity API (UnityEngine): Transform, with world values computed through the parent chain.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition = Vector3.zero;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        /// <summary>
        /// The parent can only be read here. In Unity it can also be set, which keeps the world
        /// position, rotation and scale as SetParent(parent, true) does.
        /// </summary>
        public Transform parent
        {
            get => m_parent;
        }


        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_parent)) return;
            if (parent is object && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make a transform a child of itself or of one of its children.");
                return;
            }
            Vector3 wp = default, ws = default;
            Quaternion wr = default;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            bool keptAcrossScenes = root.gameObject.m_dontDestroy;
            if (m_parent is object) m_parent.m_children.Remove(this);
            m_parent = parent;
            if (parent is object) parent.m_children.Add(this);
            else gameObject.m_dontDestroy = keptAcrossScenes;
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                if (parent is object)
                {
                    Vector3 ps = parent.lossyScale;
                    m_localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
                }
                else m_localScale = ws;
            }
            Engine.UpdateActive(gameObject);
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        internal Transform root
        {
            get
            {
                var t = this;
                while (t.m_parent is object) t = t.m_parent;
                return t;
            }
        }

        public int childCount => m_children.Count;

        public Transform GetChild(int index) => m_children[index];

        /// <summary>
        /// A transform without a parent always gives 0 here; Unity gives its place among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => m_parent is object ? m_parent.m_children.IndexOf(this) : 0;

        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t is object; t = t.m_parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t.m_children) if (c.gameObject.name == part) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        public Vector3 localPosition
        {
            get => m_localPosition;
            set => m_localPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_localRotation;
            set => m_localRotation = value;
        }

        public Vector3 localScale
        {
            get => m_localScale;
            set => m_localScale = value;
        }

        public Vector3 position
        {
            get => m_parent is object ? m_parent.TransformPoint(m_localPosition) : m_localPosition;
            set => m_localPosition = m_parent is object ? m_parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => m_parent is object ? m_parent.rotation * m_localRotation : m_localRotation;
            set => m_localRotation = m_parent is object ? Quaternion.Inverse(m_parent.rotation) * value : value;
        }

        /// <summary>
        /// This is read-only here; Unity's eulerAngles can also be set.
        /// </summary>
        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
        }

        /// <summary>
        /// This is write-only here; Unity's localEulerAngles can also be read.
        /// </summary>
        public Vector3 localEulerAngles
        {
            set => m_localRotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = m_localScale;
                for (var t = m_parent; t is object; t = t.m_parent) s = Vector3.Scale(s, t.m_localScale);
                return s;
            }
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent is object ? m_parent.localToWorldMatrix * m : m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = m_localRotation * Vector3.Scale(m_localScale, point) + m_localPosition;
            return m_parent is object ? m_parent.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = m_parent is object ? m_parent.InverseTransformPoint(point) : point;
            p = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return new Vector3(Div(p.x, m_localScale.x), Div(p.y, m_localScale.y), Div(p.z, m_localScale.z));
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;


        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) m_localRotation = m_localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }


        public void LookAt(Vector3 worldPosition)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(d, Vector3.up);
        }
    }
}
