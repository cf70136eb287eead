// Stand-in for the Unity API (UnityEngine): Mesh, MeshFilter, Renderer, Material, MaterialPropertyBlock and Shader, keeping their state; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    // The arrays held are never changed in place, only replaced, so a copy made member by member stays apart.
    public partial class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        Vector3[] m_normals = new Vector3[0];
        Vector4[][] m_uvs = new Vector4[8][];
        int[][] m_triangles = { new int[0] };

        public bool isReadable => true;

        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set => m_vertices = (Vector3[])value.Clone();
        }

        public Vector2[] uv
        {
            get
            {
                var uvs = m_uvs[0] ?? new Vector4[0];
                var result = new Vector2[uvs.Length];
                for (int i = 0; i < uvs.Length; i++) result[i] = new Vector2(uvs[i].x, uvs[i].y);
                return result;
            }
            set
            {
                var uvs = new Vector4[value.Length];
                for (int i = 0; i < value.Length; i++) uvs[i] = new Vector4(value[i].x, value[i].y, 0f, 0f);
                m_uvs = (Vector4[][])m_uvs.Clone();
                m_uvs[0] = uvs;
            }
        }

        public int subMeshCount
        {
            get => m_triangles.Length;
            set
            {
                var triangles = new int[Math.Max(value, 0)][];
                for (int i = 0; i < triangles.Length; i++) triangles[i] = i < m_triangles.Length ? m_triangles[i] : new int[0];
                m_triangles = triangles;
            }
        }

        public void MarkDynamic() { }

        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_normals = new Vector3[0];
            m_uvs = new Vector4[8][];
            m_triangles = new[] { new int[0] };
            bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => m_vertices = inVertices.ToArray();

        public void SetNormals(List<Vector3> inNormals) => m_normals = inNormals.ToArray();

        public void SetUVs(int channel, List<Vector3> uvs)
        {
            var values = new Vector4[uvs.Count];
            for (int i = 0; i < values.Length; i++) values[i] = new Vector4(uvs[i].x, uvs[i].y, uvs[i].z, 0f);
            m_uvs = (Vector4[][])m_uvs.Clone();
            m_uvs[channel] = values;
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
            => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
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
            all[submesh] = (int[])triangles.Clone();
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

        // Each vertex gets the sum of its triangles' area-weighted normals, made unit length.
        public void RecalculateNormals()
        {
            var normals = new Vector3[m_vertices.Length];
            foreach (var triangles in m_triangles)
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                    Vector3 n = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    normals[a] += n; normals[b] += n; normals[c] += n;
                }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
            m_normals = normals;
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Renderer : Component
    {
        readonly MaterialPropertyBlock m_block = new MaterialPropertyBlock();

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

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(m_block);

        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_block.CopyFrom(properties);
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_values.Clear();
            if (other == null) return;
            foreach (var pair in other.m_values) m_values[pair.Key] = pair.Value;
        }

        public void SetColor(string name, Color value) => m_values[Shader.PropertyToID(name)] = value;
    }

    public partial class Material : Object
    {
        readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

        public Material(Shader shader)
        {
        }

        public Material(Material source)
        {
            if (source is null) return;
            name = source.name;
            foreach (var pair in source.m_values) m_values[pair.Key] = pair.Value;
        }

        public void SetFloat(int nameID, float value) => m_values[nameID] = value;

        public void SetTexture(int nameID, Texture value) => m_values[nameID] = value;
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly Dictionary<int, Vector4> s_globalVectors = new Dictionary<int, Vector4>();

        static Shader()
        {
            Engine.Resetting += () => s_globalVectors.Clear();
        }

        // The same name always gives the same number, for the whole run.
        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
                return id;
            }
        }

        public static void SetGlobalVector(int nameID, Vector4 value) => s_globalVectors[nameID] = value;
    }
}
