// Stand-in for the Unity API (UnityEngine): Mesh, MeshFilter, Renderer, Material, MaterialPropertyBlock and Shader, keeping the state that is read; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    // The arrays held are never changed in place, only replaced, so a copy made member by member stays apart.
    public class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        int[][] m_triangles = { new int[0] };

        /// <summary>
        /// Always true in this stub, while in Unity a mesh loaded or uploaded as not readable
        /// reports false.
        /// </summary>
        public bool isReadable => true;

        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set => m_vertices = (Vector3[])value.Clone();
        }

        public Vector2[] uv { get; set; }

        public int subMeshCount
        {
            set
            {
                var triangles = new int[Math.Max(value, 0)][];
                for (int i = 0; i < triangles.Length; i++) triangles[i] = i < m_triangles.Length ? m_triangles[i] : new int[0];
                m_triangles = triangles;
            }
        }

        public void MarkDynamic() { }

        /// <summary>
        /// Here uv survives Clear, while Unity's Clear drops all vertex data, UVs included.
        /// </summary>
        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_triangles = new[] { new int[0] };
            bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => m_vertices = inVertices.ToArray();

        /// <summary>
        /// Normals are dropped here, where Unity keeps them on the mesh, and RecalculateNormals
        /// below does nothing either.
        /// </summary>
        public void SetNormals(List<Vector3> inNormals) { }

        public void SetUVs(int channel, List<Vector3> uvs) { }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= m_triangles.Length)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            foreach (int index in triangles)
                if (index < 0 || index >= m_vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
            var all = (int[][])m_triangles.Clone();
            all[submesh] = triangles.ToArray();
            m_triangles = all;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = m_vertices[0], hi = m_vertices[0];
            foreach (var v in m_vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        public void RecalculateNormals() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        // The world box round the mesh of the MeshFilter beside it; a point at the transform without one.
        public Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = filter.sharedMesh.bounds;
                Matrix4x4 toWorld = transform.localToWorldMatrix;
                Vector3 first = toWorld.MultiplyPoint3x4(local.min);
                var world = new Bounds(first, Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y,
                        (i & 4) == 0 ? local.min.z : local.max.z);
                    world.Encapsulate(new Bounds(toWorld.MultiplyPoint3x4(corner), Vector3.zero));
                }
                return world;
            }
        }

        /// <summary>
        /// Both calls do nothing here: no block is kept, unlike Unity, where GetPropertyBlock fills
        /// the block with the values last set on the renderer.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties) { }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MaterialPropertyBlock
    {
        public void SetColor(string name, Color value) { }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
        }

        public Material(Material source)
        {
            if (source is null) return;
            name = source.name;
        }

        /// <summary>
        /// The shader and all property values are ignored in this stub, where Unity keeps them on
        /// the material.
        /// </summary>
        public void SetFloat(int nameID, float value) { }

        public void SetTexture(int nameID, Texture value) { }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        // The same name always gives the same number, for the whole run.
        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
                return id;
            }
        }

        public static void SetGlobalVector(int nameID, Vector4 value) { }
    }
}
