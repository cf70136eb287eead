using System;
using System.Collections.Generic;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// A wire (or a dragline of spider silk, or anything like it) strung between anchor points that are objects in
    /// the world. Its path is the line through the anchors, bent: there is a <see cref="sag"/> after each anchor but
    /// the last, a dip in the middle of the run to the next anchor rather than a curve fitted through them, so every
    /// anchor stays on the line, and where there is none the line is pulled taut. An anchor that is missing or
    /// switched off is passed over: the line runs on to the next one.
    /// </summary>
    /// 
    /// <remarks>
    /// The mesh is made in code the first time the strand is rebuilt, and rebuilt by <see cref="Follow"/> whenever
    /// one of its anchors has moved or a sag has changed.
    /// </remarks>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class Strand : MonoBehaviour
    {
        /// <summary>Where it runs, from one end to the other.</summary>
        [Tooltip("Where it runs, from one end to the other.")]
        public Transform[] anchors = Array.Empty<Transform>();

        /// <summary>
        /// How far the stretch after each anchor hangs down in its middle (world units). Missing: taut.
        /// </summary>
        [Tooltip("How far the stretch after each anchor hangs down in its middle (world units). Missing: taut.")]
        public float[] sag = Array.Empty<float>();

        /// <summary>How thick it is (world units).</summary>
        [Tooltip("How thick it is (world units).")]
        public float radius = 0.06f;

        /// <summary>How many sides the tube has.</summary>
        public int sides = 6;

        /// <summary>
        /// Anchor positions and sags as last built. Follow compares against these, and an anchor
        /// that is nothing is recorded as zero.
        /// </summary>
        Vector3[] _was = Array.Empty<Vector3>();
        float[] _sagWas = Array.Empty<float>();

        Mesh _mesh;
        /// <summary>The points the line runs through, as it was last built.</summary>
        readonly List<Vector3> _line = new List<Vector3>();
        /// <summary>The buffers the mesh is made of, kept between rebuilds rather than made new each time.</summary>
        readonly List<Vector3> _vertices = new List<Vector3>(), _normals = new List<Vector3>();
        readonly List<int> _triangles = new List<int>();

        /// <summary>
        /// Checks whether an anchor has moved or a sag has changed since the strand was last built, and rebuilds it
        /// if so; otherwise does nothing.
        /// </summary>
        public void Follow()
        {
            // A change in either array's length counts as a move. It also keeps the index loops
            // below inside _was and _sagWas.
            var moved = _was.Length != anchors.Length || _sagWas.Length != sag.Length;
            // An anchor must move more than 0.01 units to count: the threshold is on the squared
            // distance, 1e-8 squared units.
            for (var i = 0; !moved && i < anchors.Length; i++)
                if (((anchors[i] != null ? anchors[i].position : Vector3.zero) - _was[i]).sqrMagnitude > 1e-8f) moved = true;
            for (var i = 0; !moved && i < sag.Length; i++)
                if (!Mathf.Approximately(sag[i], _sagWas[i])) moved = true;
            if (moved) Rebuild();
        }

        /// <summary>
        /// Makes the mesh from the anchors and sags as they are now.
        /// </summary>
        public void Rebuild()
        {
            if (_mesh == null)
            {
                // The mesh is made once and kept. Later rebuilds refill this same mesh.
                _mesh = new Mesh { name = name + " strand" };
                // Marked dynamic because Follow may refill it often.
                _mesh.MarkDynamic();
                GetComponent<MeshFilter>().sharedMesh = _mesh;
            }
            // Records what this build uses before building, so the next Follow sees no change.
            if (_was.Length != anchors.Length) _was = new Vector3[anchors.Length];
            if (_sagWas.Length != sag.Length) _sagWas = new float[sag.Length];
            for (var i = 0; i < anchors.Length; i++)
                _was[i] = anchors[i] != null ? anchors[i].position : Vector3.zero;
            for (var i = 0; i < sag.Length; i++) _sagWas[i] = sag[i];

            _line.Clear();
            for (var i = 0; i < anchors.Length; i++)
            {
                var anchor = anchors[i];
                if (anchor == null || !anchor.gameObject.activeInHierarchy) continue;
                var here = anchor.position;
                // Only the first live anchor is added here. Each later one arrives as the last
                // step (t = 1) of the stretch before it, so none is added twice.
                if (_line.Count == 0) _line.Add(here);

                // The next anchor that is not nothing, on; a switched-off one is nowhere on the string.
                Transform next = null;
                for (var j = i + 1; j < anchors.Length && next == null; j++)
                    if (anchors[j] != null && anchors[j].gameObject.activeInHierarchy) next = anchors[j];
                // The last live anchor has no stretch after it.
                if (next == null) break;
                var there = next.position;
                // How far this stretch dips in its middle.
                var dip = i < sag.Length ? sag[i] : 0f;
                // A stretch that hangs is ten steps, so it keeps its curve; a taut one is one.
                var steps = dip > 0.001f ? 10 : 1;
                for (var s = 1; s <= steps; s++)
                {
                    var t = (float)s / steps;
                    // 4t(1-t) is 0 at both ends and 1 at t = 0.5, so anchors stay on the line and
                    // the middle dips by exactly dip. For dip 0.5: t 0.1 drops 0.18, t 0.5 drops
                    // 0.5. sag is indexed by anchor, skipped ones included.
                    _line.Add(Vector3.Lerp(here, there, t) + Vector3.down * (dip * 4f * t * (1 - t)));
                }
            }

            _vertices.Clear(); _normals.Clear(); _triangles.Clear();
            // With fewer than two live anchors the mesh is left empty.
            if (_line.Count >= 2)
            {
                // A ring of points round each point of the line, pointing the way the line goes at it.
                var across = Vector3.zero;
                for (var i = 0; i < _line.Count; i++)
                {
                    // The direction spans the points either side. The ends use themselves as the
                    // missing neighbour.
                    var dir = (i + 1 < _line.Count ? _line[i + 1] : _line[i]) - (i > 0 ? _line[i - 1] : _line[i]);
                    // Two points in the same place give no direction, so one is picked so
                    // Normalize has something to work on.
                    if (dir.sqrMagnitude < 1e-10f) dir = Vector3.forward;
                    dir.Normalize();
                    // Only the first ring picks a sideways axis from scratch, avoiding one nearly
                    // parallel to the line.
                    if (across == Vector3.zero)
                        across = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                    // Later rings carry the previous axis over, projected square to the new
                    // direction, so the tube does not twist between rings.
                    across = Vector3.ProjectOnPlane(across, dir).normalized;
                    // If the carried axis lay along the line, projecting it leaves nothing, so one
                    // is made afresh.
                    if (across.sqrMagnitude < 0.5f) across = Vector3.Cross(dir, Vector3.right).normalized;
                    var binormal = Vector3.Cross(dir, across);
                    for (var j = 0; j < sides; j++)
                    {
                        var f = j * Mathf.PI * 2 / sides;
                        var outward = across * Mathf.Cos(f) + binormal * Mathf.Sin(f);
                        // The line is in world space but the mesh is drawn through this transform,
                        // so points and normals are turned into local space.
                        _vertices.Add(transform.InverseTransformPoint(_line[i] + outward * radius));
                        _normals.Add(transform.InverseTransformDirection(outward));
                    }
                }
                for (var i = 0; i + 1 < _line.Count; i++)
                    for (var j = 0; j < sides; j++)
                    {
                        // Ring i, side j is vertex i*sides+j. q wraps to side 0, and r and s are
                        // the same sides on the next ring. For sides 6, i 1, j 5: p 11, q 6, r 17,
                        // s 12.
                        var p = i * sides + j;
                        var q = i * sides + (j + 1) % sides;
                        var r = p + sides;
                        var s = q + sides;
                        _triangles.Add(p); _triangles.Add(r); _triangles.Add(q);
                        _triangles.Add(q); _triangles.Add(r); _triangles.Add(s);
                    }
            }
            // Cleared first, so old triangles never index past a shorter vertex list.
            _mesh.Clear();
            _mesh.SetVertices(_vertices);
            _mesh.SetNormals(_normals);
            // UV channel 3 holds the normals too.
            _mesh.SetUVs(3, _normals);
            _mesh.SetTriangles(_triangles, 0);
            _mesh.RecalculateBounds();
        }

        /// <summary>How long the line is as it was last built (world units).</summary>
        public float Length
        {
            // Measures _line, so it reflects the last Rebuild, not where the anchors are now.
            get { var n = 0f; for (var i = 1; i < _line.Count; i++) n += (_line[i] - _line[i - 1]).magnitude; return n; }
        }
    }
}
