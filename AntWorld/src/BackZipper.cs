using System.Collections.Generic;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// The zipper along the back, drawn from two strips of cloth: one carrying a
    /// row of teeth per side, and a little slider riding between them.
    ///
    /// The cloth is cut in two, one strip per side of the seam, and each strip is
    /// built with a top and two walls so it keeps a thickness when seen from its
    /// edge. A dark band of cloth lies under both and shows where the rows part.
    /// </summary>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class BackZipper : MonoBehaviour
    {
        [Header("The back it runs over: an egg shape, in this object's own space")]
        public Vector3 centre = new Vector3(0f, 0.07f, -0.5f);
        [Tooltip("Half the egg's width, height and length.")]
        public Vector3 radii = new Vector3(0.34f, 0.31f, 0.49f);
        [Tooltip("Where the zip begins and ends, in degrees from the top of the "
               + "back towards the tail.")]
        public float fromAngle = -40f;
        public float toAngle = 78f;

        [Header("Cloth strips (units)")]
        [Tooltip("From the middle of the zip to the near edge of each strip, and to its far edge.")]
        public float tapeInner = 0.016f;
        public float tapeOuter = 0.07f;
        public float tapeHeight = 0.006f;

        [Header("Teeth (units)")]
        public float toothPitch = 0.044f;
        public float toothLength = 0.024f;
        [Tooltip("How far a tooth reaches past the middle of the zip, between the teeth of the other row.")]
        public float toothReach = 0.01f;
        public float toothHeight = 0.016f;

        [Header("Slider (units)")]
        public float sliderLength = 0.12f;
        [Tooltip("Its width at the end the closed teeth leave it, and at the end where the rows part.")]
        public float sliderNarrow = 0.11f;
        public float sliderWide = 0.15f;
        public float sliderHeight = 0.052f;
        public float tabLength = 0.16f;
        public float tabWidth = 0.064f;

        [Header("Opening")]
        [Tooltip("How much of the zip's length the slider runs when the zip opens.")]
        [Range(0.1f, 0.9f)] public float travel = 0.6f;
        [Tooltip("How far each row moves aside where the zip stands widest open, in units.")]
        public float gap = 0.08f;
        [Tooltip("How much the edges of the opening rise, as a share of how far they have moved aside.")]
        public float lipLift = 0.30f;

        // Teeth, stops and slider are blocks: eight corners, six quads. Every quad has
        // corners of its own, so each face keeps its own normal. The cloth is quads
        // written the same way, one submesh per material.
        readonly List<Vector3> _points = new List<Vector3>();
        /// <summary>
        /// One entry per vertex in _points, in the same order. Rebuild clears and fills both
        /// together, and the mesh needs their counts equal.
        /// </summary>
        readonly List<Vector3> _rounded = new List<Vector3>();
        readonly List<int>[] _triangles =
            { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
        /// <summary>
        /// Submesh indices, so the renderer's materials go in this order: tape, teeth, slider,
        /// inside.
        /// </summary>
        const int Tape = 0, Teeth = 1, Slider = 2, Inside = 3;

        Mesh _mesh;
        MeshRenderer _renderer;

        // What the mesh was last built for, so an unchanged state does not rebuild it.
        float _shown = -1f;
        /// <summary>
        /// -1 can never equal a clamped state, so the first Draw always gets past its early return.
        /// </summary>
        float _open = -1f;

        // The arc can only reach the back's own surface, and how different radii
        // change its length is not solvable in closed form — but it is measured once,
        // in Awake, and never again.
        const int Samples = 96;
        const int Pieces = 48;
        const int Across = 6;

        // The zip's closed end sits this far from the end of the arc.
        const float EndMargin = 0.07f;

        // How long the opening must be before the rows stand fully apart, in units.
        const float WideAt = 0.3f;

        // How far behind the closed end the far end of the zip comes up, as a share of
        // the whole build.
        const float Stagger = 0.6f;

        // Kept above the body's own surface so the strips never sit inside it.
        const float Skin = 0.0006f;

        /// <summary>
        /// World-space middle of the opening, 0.03 off the surface. Until the zip opens, _openFrom
        /// and _openTo are both the closed end, so this is that point.
        /// </summary>
        public Vector3 Opening => transform.TransformPoint(On((_openFrom + _openTo) * 0.5f, 0f, 0.03f));

        void Awake()
        {
            _renderer = GetComponent<MeshRenderer>();
            _mesh = new Mesh { name = "Zip" };
            // Rebuilt whenever the state changes. The mesh belongs to this component and is
            // destroyed with it.
            _mesh.MarkDynamic();
            GetComponent<MeshFilter>().sharedMesh = _mesh;

            // Measure must come first, because On reads _angleAt and _length. Show(0, 0) also
            // resets the screen state; any item state set earlier is kept.
            Measure();
            Show(0f, 0f);
        }

        void OnDestroy()
        {
            if (_mesh != null) Destroy(_mesh);
        }

        /// <summary>How much of the zip there is, and how far the slider has run along it.</summary>
        public void Show(float shown, float open)
        {
            _screenShown = Mathf.Clamp01(shown);
            _screenOpen = Mathf.Clamp01(open);
            Draw();
        }

        /// <summary>
        /// The same, on behalf of an item: the zip is drawn as far as either asks for.
        /// </summary>
        public void ShowForItem(float shown, float open)
        {
            _itemShown = Mathf.Clamp01(shown);
            _itemOpen = Mathf.Clamp01(open);
            Draw();
        }

        float _screenShown, _screenOpen;
        float _itemShown, _itemOpen;

        void Draw()
        {
            // Each caller keeps its own state and the larger one wins, so the zip stays out while
            // either wants it.
            float shown = Mathf.Max(_screenShown, _itemShown);
            float open = Mathf.Max(_screenOpen, _itemOpen);

            // Before Awake there is no mesh, so the state is only stored.
            if (_mesh == null || (Mathf.Approximately(shown, _shown) && Mathf.Approximately(open, _open))) return;

            _shown = shown;
            _open = open;

            // Hidden below 0.001 and not rebuilt, but the state is still recorded, so asking for
            // the same amounts again does nothing.
            _renderer.enabled = shown > 0.001f;
            if (_renderer.enabled) Rebuild();
        }

        // The arc, by distance along it: _angleAt[i] is the angle at i/Samples of the
        // arc's length. Measuring by parameter instead crowds the teeth wherever the
        // radii differ, and 'the closed end' stops meaning the same place every time
        // the shape is edited.
        readonly float[] _angleAt = new float[Samples + 1];
        float _length;

        void Measure()
        {
            float from = fromAngle * Mathf.Deg2Rad, to = toAngle * Mathf.Deg2Rad;

            // 720 straight segments approximate the arc, and their running sum gives the length at
            // each fine step.
            const int Fine = 720;
            var lengths = new float[Fine + 1];
            Vector3 previous = OnEgg(from, 0f);
            for (int i = 1; i <= Fine; i++)
            {
                Vector3 now = OnEgg(Mathf.Lerp(from, to, (float)i / Fine), 0f);
                lengths[i] = lengths[i - 1] + (now - previous).magnitude;
                previous = now;
            }
            _length = lengths[Fine];

            int j = 0;
            // s only grows, so j never moves back. j stays below Fine, so j + 1 is always a valid
            // index. With 96 samples, _angleAt[48] is the angle halfway along the arc's length.
            for (int i = 0; i <= Samples; i++)
            {
                float s = _length * i / Samples;
                while (j < Fine - 1 && lengths[j + 1] < s) j++;
                // A zero-length segment gives a share of 0 rather than a division by zero.
                float share = Mathf.InverseLerp(lengths[j], lengths[j + 1], s);
                _angleAt[i] = Mathf.Lerp(from, to, (j + share) / Fine);
            }

            // Collapsed at the closed end, so Apart returns 0 until the first Rebuild sets a real
            // opening.
            _openFrom = _openTo = _length - EndMargin;
        }

        /// <summary>
        /// A point on the back itself (its surface, before anything is raised off it):
        /// `angle` along the arc, `across` from its middle.
        ///
        /// x = across, y = cos(angle) * b, z = -sin(angle) * b for b = sqrt(1 - across^2/x^2),
        /// with `across` held inside the egg's own width.
        /// </summary>
        Vector3 OnEgg(float angle, float across)
        {
            // Held to 95% of the half width, so b never drops below about 0.31. Points further out
            // than that land on the same line instead of on the egg's sides. With radii.x 0.34 the
            // limit is 0.323.
            float reach = Mathf.Clamp(across / radii.x, -0.95f, 0.95f);
            float b = Mathf.Sqrt(1f - reach * reach);
            return new Vector3(reach * radii.x,
                               radii.y * Mathf.Cos(angle) * b,
                               -radii.z * Mathf.Sin(angle) * b);
        }

        /// <summary>A point `height` off the surface, `across` from the middle of the zip and `along` of its way.</summary>
        Vector3 On(float along, float across, float height)
        {
            return On(along, across, height, out _);
        }

        /// <summary>Same, and the surface's own outward normal at it — which is what the cloth displaces along.</summary>
        Vector3 On(float along, float across, float height, out Vector3 up)
        {
            // An along outside 0.._length is clamped to the ends, which the teeth, stops and the
            // slider's tangent rely on near the arc's ends. step tops out at Samples - 1 so step +
            // 1 stays in range: along == _length gives step 95 and a blend of 1.
            float at = Mathf.Clamp01(along / Mathf.Max(_length, 1e-4f)) * Samples;
            int step = Mathf.Min((int)at, Samples - 1);
            Vector3 surface = OnEgg(Mathf.Lerp(_angleAt[step], _angleAt[step + 1], at - step), across);

            // The ellipsoid's gradient: 2·p/r² — dividing out the 2s and renormalising.
            up = new Vector3(surface.x / (radii.x * radii.x),
                             surface.y / (radii.y * radii.y),
                             surface.z / (radii.z * radii.z)).normalized;

            return centre + surface + up * height;
        }

        float _openFrom, _openTo;

        /// <summary>How far the rows are moved aside at `along` by the opening.</summary>
        float Apart(float along)
        {
            // Both ends come from the last Rebuild, which sets them before anything is built.
            float from = _openFrom, to = _openTo, width = _openTo - _openFrom;

            // Closed, there is nothing to move.
            if (width < 5e-4f) return 0f;
            // The power 0.65 flattens the top: a quarter of the way in, the rows stand at about
            // 0.80 of their widest rather than 0.71. The local gap hides the field, hence
            // this.gap. An opening 0.15 long spreads to half of gap.
            if (along <= from || along >= to) return 0f;

            // Zero at both ends of the opening, widest at its middle.
            float gap = Mathf.Pow(Mathf.Sin((along - from) / width * Mathf.PI), 0.65f);

            // And only once the rows actually open: a closed zip is flat all along.
            return this.gap * Mathf.Clamp01(width / WideAt) * gap;
        }

        /// <summary>
        /// How much of the cloth has stood up at `along` already — the zip comes up as one
        /// stroke sweeping from its closed end.
        /// </summary>
        float Grown(float along)
        {
            // This is 0 at the arc's far end, the closed end's side, and 1 at its start. The
            // argument to OutBack is _shown × 1.6 − 0.6 × this. At _shown 0.5 it runs from 0.8 at
            // the far end down to 0.2 at the start, so the cloth near the closed end leads.
            float fromClosedEnd = 1f - Mathf.Clamp01(along / Mathf.Max(_length, 1e-4f));

            // OutBack's overshoot reads as the cloth snapping up into place.
            return Ease.OutBack(_shown * (1f + Stagger) - Stagger * fromClosedEnd, 1.4f);
        }

        void Rebuild()
        {
            _points.Clear();
            _rounded.Clear();
            foreach (var list in _triangles) list.Clear();

            // The 0.14 is twice EndMargin. With travel at most 1 and InOut within 0..1, the slider
            // never comes nearer than EndMargin to the arc's start. For _length 0.9, travel 0.6
            // and InOut giving 1: closed is 0.83 and the slider sits at 0.83 − 0.456 = 0.374.
            float closed = _length - EndMargin;

            // The slider runs from the closed end towards the tail as the zip opens, and
            // the rows part as it passes under it.
            float slider = closed - (_length - 0.14f) * travel * Ease.InOut(_open);
            // Set before any cloth, strip or tooth is built, since all of them call Apart.
            _openFrom = slider;
            _openTo = closed;

            // The dark cloth under the zip, seen between the rows where they part.
            for (int i = 0; i < Pieces; i++)
            {
                float fromA = Mathf.Lerp(0.01f, _length - 0.01f, (float)i / Pieces);
                float fromB = Mathf.Lerp(0.01f, _length - 0.01f, (float)(i + 1) / Pieces);
                // 0.006 wider than the strips' inner edge, so the dark cloth runs on under them
                // and no gap shows at the seam.
                float a = (tapeInner + 0.006f) * Grown(fromA) + Apart(fromA);
                float b = (tapeInner + 0.006f) * Grown(fromB) + Apart(fromB);

                for (int s = 0; s < Across; s++)
                {
                    // Six bands from −1 to 1, so the piece spans −a..a at one end and −b..b at the
                    // other.
                    float edgeLow = Mathf.Lerp(-1f, 1f, (float)s / Across);
                    float edgeHigh = Mathf.Lerp(-1f, 1f, (float)(s + 1) / Across);
                    Vector3 middle = On((fromA + fromB) * 0.5f, (a + b) * 0.25f * (edgeLow + edgeHigh), 0f, out Vector3 up);
                    Face(Inside,
                        On(fromA, a * edgeLow, 0.0024f), On(fromA, a * edgeHigh, 0.0024f),
                        On(fromB, b * edgeHigh, 0.0024f), On(fromB, b * edgeLow, 0.0024f),
                        up, middle);
                }
            }

            // Each strip: its top and both its walls, on one side of the seam at a time.
            for (int side = -1; side <= 1; side += 2)
                for (int i = 0; i < Pieces; i++)
                {
                    float alongA = _length * i / Pieces, alongB = _length * (i + 1) / Pieces;
                    Strip(alongA, side, out Vector3 outerLowA, out Vector3 outerA, out Vector3 innerA, out Vector3 innerLowA);
                    Strip(alongB, side, out Vector3 outerLowB, out Vector3 outerB, out Vector3 innerB, out Vector3 innerLowB);

                    Vector3 middle = On((alongA + alongB) * 0.5f, side * (tapeInner + tapeOuter) * 0.5f, 0f, out Vector3 up);
                    // In OnEgg across is the object's x, so the walls face along ±x rather than
                    // off the curved surface.
                    Vector3 outward = Vector3.right * side;

                    Face(Tape, outerA, innerA, innerB, outerB, up, middle);
                    Face(Tape, outerLowA, outerA, outerB, outerLowB, outward, middle);
                    Face(Tape, innerLowA, innerA, innerB, innerLowB, -outward, middle);
                }

            // The teeth, staggered between the two rows, leave out the stretch the slider's
            // housing covers: [slider - sliderLength/2, slider + sliderLength*0.35].
            {
                // The teeth run from 0.04 to about 0.04 short of the far end, and the second row
                // sits half a pitch on. A _length of 0.9 and a pitch of 0.044 give 18 teeth per
                // row.
                int teeth = Mathf.FloorToInt((_length - 0.08f) / toothPitch);

                for (int i = 0; i < teeth; i++)
                {
                    Tooth(0.04f + i * toothPitch, -1f, slider);
                    Tooth(0.04f + (i + 0.5f) * toothPitch, 1f, slider);
                }
            }

            // The zip's own stops at either end.
            Stop(0.026f);
            Stop(_length - 0.026f);

            BuildSlider(slider);

            // Cleared first, so the old triangles never index past a new, shorter vertex list.
            _mesh.Clear();
            _mesh.SetVertices(_points);

            // Each corner's direction out from the middle of its piece, for the shader
            // to push the outline along.
            _mesh.SetUVs(3, _rounded);

            // Bounds are skipped per submesh and computed once below. Every quad has its own four
            // corners, so RecalculateNormals gives flat faces with no smoothing across edges.
            // Under the default 16-bit index format all pieces together must stay below 65536
            // corners, and each tooth costs 24.
            _mesh.subMeshCount = _triangles.Length;
            for (int i = 0; i < _triangles.Length; i++)
                _mesh.SetTriangles(_triangles[i], i, false);

            _mesh.RecalculateNormals();
            _mesh.RecalculateBounds();
        }

        // One block per call, so the same eight corners per call too: one array kept
        // and refilled rather than a new one each time.
        readonly Vector3[] _corners = new Vector3[8];

        /// <summary>The four corners of a strip's cross-section at `along`, on one side of the seam.</summary>
        void Strip(float along, float side, out Vector3 outerLow, out Vector3 outer, out Vector3 inner, out Vector3 innerLow)
        {
            float grow = Grown(along);
            float apart = Apart(along);
            float outerAt = side * (tapeOuter * grow + apart);
            float innerAt = side * (tapeInner * grow + apart);

            // At grow 0 the top corners drop to the surface and both edges meet at apart, so the
            // strip collapses to a line.
            outerLow = On(along, outerAt, Skin);
            outer = On(along, outerAt, tapeHeight * grow);
            // The edge of the opening rises as it moves aside.
            inner = On(along, innerAt, (tapeHeight + apart * lipLift) * grow);
            innerLow = On(along, innerAt, Skin);
        }

        /// <summary>One tooth of one row, unless the slider's housing stands over it.</summary>
        void Tooth(float along, float side, float slider)
        {
            // The housing spans −0.58 to +0.42 of sliderLength, so the cut teeth end hidden under
            // it.
            if (along > slider - sliderLength * 0.5f && along < slider + sliderLength * 0.35f) return;

            float grow = Grown(along);
            if (grow < 0.02f) return;

            float apart = Apart(along);
            float lift = apart * lipLift * grow;
            // Closed and fully grown, a tooth on the +1 side runs from 0.03 at its root to −0.01,
            // which is 0.01 past the middle into the other row. Parting moves both ends out by
            // apart.
            float root = side * ((tapeInner + 0.014f) * grow + apart);
            float tip = side * (apart - toothReach * grow);
            float low = tapeHeight * 0.5f * grow + lift;
            float high = (tapeHeight + toothHeight) * grow + lift;
            float half = toothLength * 0.5f * grow;

            for (int i = 0; i < 8; i++)
                _corners[i] = On(along + ((i & 4) == 0 ? -half : half),
                                 (i & 1) == 0 ? root : tip,
                                 (i & 2) == 0 ? low : high);

            Block(Teeth, _corners);
        }

        /// <summary>A stop across both rows at `along`.</summary>
        void Stop(float along)
        {
            float grow = Grown(along);
            if (grow < 0.02f) return;

            for (int i = 0; i < 8; i++)
                _corners[i] = On(along + ((i & 4) == 0 ? -0.011f : 0.011f) * grow,
                                 ((i & 1) == 0 ? -0.034f : 0.034f) * grow,
                                 ((i & 2) == 0 ? tapeHeight * 0.5f : tapeHeight + toothHeight * 1.2f) * grow);

            Block(Teeth, _corners);
        }

        /// <summary>The slider at `along`: its housing, the boss on top and the pull tab.</summary>
        void BuildSlider(float along)
        {
            float grown = Grown(along);
            if (grown < 0.02f) return;

            Vector3 at = On(along, 0f, 0f, out Vector3 up);
            // Central difference over 0.02 units. Near the arc's ends On clamps along, which
            // shortens the step but not the normalised direction.
            Vector3 toTail = (On(along + 0.01f, 0f, 0f) - On(along - 0.01f, 0f, 0f)).normalized;
            // At across 0 the surface point has x 0, so up and toTail lie in the y–z plane and the
            // object's x is square to both.
            Vector3 aside = Vector3.right;

            Vector3 Place(float x, float y, float z)
            {
                // Everything scales about the slider's foot with grown, so the slider comes up
                // with the cloth under it.
                return at + (aside * x + up * y + toTail * z) * grown;
            }

            // The housing sits 0.58 behind and 0.42 ahead of along, with its wide end towards
            // larger along, the side where the rows part.
            float rear = -sliderLength * 0.58f;
            float front = sliderLength * 0.42f;
            // Shares _corners with Tooth and Stop. Block reads all eight corners before the next
            // fill, and nothing keeps the array.
            Vector3[] c = _corners;

            // The housing: narrow where the closed teeth leave it, wide where the rows part.
            for (int i = 0; i < 8; i++)
            {
                bool wideEnd = (i & 4) != 0;
                float half = (wideEnd ? sliderWide : sliderNarrow) * 0.5f;
                c[i] = Place((i & 1) == 0 ? -half : half,
                             (i & 2) == 0 ? tapeHeight : sliderHeight,
                             wideEnd ? front : rear);
            }
            Block(Slider, c);

            // The boss the tab hangs from.
            for (int i = 0; i < 8; i++)
                c[i] = Place((i & 1) == 0 ? -0.022f : 0.022f,
                             (i & 2) == 0 ? sliderHeight - 0.004f : sliderHeight + 0.016f,
                             (i & 4) == 0 ? -0.012f : front * 0.7f);
            Block(Slider, c);

            // The pull tab, lifted furthest while the zip is halfway open.
            float tilt = (12f + 40f * Mathf.Sin(_open * Mathf.PI)) * Mathf.Deg2Rad;
            // The tilt is 12° with the zip closed or fully open, and 52° at open 0.5.
            Vector3 pivot = Place(0f, sliderHeight + 0.006f, front * 0.45f);
            // toTail and up, turned by tilt within their plane; the two stay square to each other.
            Vector3 lengthwise = toTail * Mathf.Cos(tilt) + up * Mathf.Sin(tilt);
            Vector3 thickness = up * Mathf.Cos(tilt) - toTail * Mathf.Sin(tilt);
            // The tab starts at the pivot and reaches tabLength out, rather than being centred on
            // it.
            for (int i = 0; i < 8; i++)
                c[i] = pivot + (aside * ((i & 1) == 0 ? -tabWidth : tabWidth) * 0.5f
                              + thickness * ((i & 2) == 0 ? -0.007f : 0.007f)
                              + lengthwise * ((i & 4) == 0 ? 0f : tabLength)) * grown;
            Block(Slider, c);
        }

        /// <summary>One block: a tooth, a stop, a piece of the slider — eight corners, bit 1 across, bit 2 up, bit 4 along.</summary>
        void Block(int kind, Vector3[] c)
        {
            // Each face's outward direction: from the middle of the block to the middle
            // of the face.
            Vector3 middle = Vector3.zero;
            foreach (var corner in c) middle += corner * 0.125f;

            // Each quad lists its corners round the loop (0, 1, 3, 2 and alike). In 0, 1, 2, 3
            // order, the two triangles Face makes would cross.
            Face(kind, c[0], c[1], c[3], c[2], (c[0] + c[1] + c[2] + c[3]) * 0.25f - middle, middle);
            Face(kind, c[4], c[5], c[7], c[6], (c[4] + c[5] + c[6] + c[7]) * 0.25f - middle, middle);
            Face(kind, c[0], c[1], c[5], c[4], (c[0] + c[1] + c[4] + c[5]) * 0.25f - middle, middle);
            Face(kind, c[2], c[3], c[7], c[6], (c[2] + c[3] + c[6] + c[7]) * 0.25f - middle, middle);
            Face(kind, c[0], c[2], c[6], c[4], (c[0] + c[2] + c[4] + c[6]) * 0.25f - middle, middle);
            Face(kind, c[1], c[3], c[7], c[5], (c[1] + c[3] + c[5] + c[7]) * 0.25f - middle, middle);
        }

        /// <summary>
        /// One quad, turned so that its front faces `outward`: the other way round it
        /// would be read from inside.
        /// </summary>
        void Face(int kind, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward, Vector3 middle)
        {
            // Swapping b and d reverses the loop, so the winding's cross product points along
            // outward.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) < 0f) (b, d) = (d, b);

            int start = _points.Count;

            Corner(a, middle); Corner(b, middle); Corner(c, middle); Corner(d, middle);

            var t = _triangles[kind];
            t.Add(start); t.Add(start + 1); t.Add(start + 2);
            t.Add(start); t.Add(start + 2); t.Add(start + 3);
        }

        void Corner(Vector3 corner, Vector3 middle)
        {
            _points.Add(corner);
            // This is zero if a corner lands on the middle. Blocks under 0.02 grown are skipped
            // before they get here.
            _rounded.Add((corner - middle).normalized);
        }
    }
}
