using UnityEngine;

namespace AntWorld
{
    // The towel of the Opening: a flat piece of cloth laid on the ground, lifted up
    // by the middle of one edge, gathered into folds and turned as it hangs.
    //
    // The mesh is reshaped from scratch for any given time, so the animation can be
    // scrubbed, paused and reversed. The lift is pure arithmetic: the lifted part
    // bends over along a quarter-circle whose shape is measured once into two small
    // tables, and the rest of the length lies on the ground beyond it.
    public class OpeningTowel : MonoBehaviour
    {
        [Header("The cloth")]
        public float width = 22f;       // along the table, the way it is lifted
        public float length = 22f;      // away from the edge held
        public float thickness = 0.16f;
        [Tooltip("How many squares the grid has across and along.")]
        public int columns = 22;        // along the table
        public int rows = 32;           // away from the edge held
        [Tooltip("The white hem at each end is this many rows of squares wide.")]
        public int hemRows = 2;

        [Header("How it is picked up (seconds, units, degrees)")]
        [Tooltip("First a tug at the edge: this high, in this time.")]
        public float tug = 1.2f;
        public float tugTime = 0.35f;
        [Tooltip("Then, after a moment, up at this speed.")]
        public float pause = 0.2f;
        public float liftSpeed = 7.2f;
        public float liftEase = 0.7f;            // seconds of the lift into its full speed
        [Tooltip("Meanwhile the hands go this far back, towards whoever lifts it.")]
        public float pull = 4.5f;
        [Tooltip("The hands come together: the top of the cloth ends up this share of its width.")]
        [Range(0.1f, 1f)]
        public float gatherTo = 0.2f;
        [Tooltip("How deep the folds of the gathered cloth are, and how many there are across it.")]
        public float foldDepth = 2f;
        public float folds = 4f;
        [Tooltip("It is held by the middle of its edge: the corners of that edge hang this much lower.")]
        public float droop = 4.5f;
        [Tooltip("By the end the top of the cloth has turned this far.")]
        public float twist = 50f;
        [Tooltip("How much it swings from side to side as it hangs.")]
        public float sway = 1.6f;

        [Header("The objects on it")]
        public MeshFilter cloth;
        [Tooltip("What the ant stands on while the towel lies flat. Switched off once it is lifted.")]
        public Collider ground;
        [Tooltip("The crumb that lay on it. It goes with the cloth until the cloth is too steep, then it falls.")]
        public Transform crumb;
        public Vector2 crumbAt;     // across / down from the hinged edge

        /// <summary>
        /// The exponent on the share. With 2.1, halfway along the lifted part has turned 90° ×
        /// 0.5^2.1, about 21°.
        /// </summary>
        const float Bend = 2.1f;    // how sharply the lifted part bends over
        /// <summary>
        /// The last index of the lift tables; _down[Steps] is how far a lifted length of one drops
        /// in all.
        /// </summary>
        const int Steps = 64;

        // The lift, measured once: for each share of the lifted length away from the
        // edge held, how far down it has come (`_down`) and how far forward (`_out`),
        // both for a lifted length of one.
        static float[] _down, _out;

        Mesh _mesh;
        Vector3[] _middle;
        Vector3[] _facing;

        static void Tables()
        {
            if (_down != null) return;
            // Must equal Steps and the 64 in From, or lookups run past the filled entries.
            const int n = 64;
            _down = new float[n + 1];
            _out = new float[n + 1];
            float down = 0f, up = 0f;
            for (int k = 1; k <= 512; k++)
            {
                // Midpoint rule over 512 slices, keeping every eighth running sum, so index k
                // holds the integral up to k/64. Index 0 stays zero.
                float p = (k - 0.5f) / 512f;
                float a = Mathf.PI / 2f * Mathf.Pow(p, Bend); // the angle from horizontal
                down += Mathf.Cos(a) / 512f;
                up += Mathf.Sin(a) / 512f;
                if ((k & 7) == 0)
                {
                    _down[k >> 3] = down;
                    _out[k >> 3] = up;
                }
            }
        }

        static float From(float[] table, float share)
        {
            // Index capped at 63 so i + 1 stays inside the table; a share of 1 gives v = 64, i =
            // 63, and lerps fully to entry 64.
            float v = Mathf.Clamp01(share) * 64f;
            int i = Mathf.Min((int)v, 63);
            return Mathf.Lerp(table[i], table[i + 1], v - i);
        }

        static float Ease(float t)
        {
            // Clamped, so input below 0 gives 0 and above 1 gives 1; callers pass unclamped ratios
            // of time.
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        // How far up the hand has got: at first a tug, then, after a pause, up at
        // `liftSpeed`, easing in.
        public float Height(float seconds)
        {
            if (seconds <= 0f) return 0f;
            float u = Mathf.Clamp01(seconds / tugTime);
            // Eases out: rises fastest at first and reaches `tug` exactly at `tugTime`.
            float tugged = tug * (1f - (1f - u) * (1f - u));
            float later = seconds - tugTime - pause;
            if (later <= 0f) return tugged;
            // The integral of a speed of liftSpeed × (1 − e^(−t/liftEase)), so it starts at zero
            // speed. One liftEase in, 7.2 × 0.7 × e^−1 ≈ 1.85 has been added.
            return tugged + liftSpeed * (later - liftEase * (1f - Mathf.Exp(-later / liftEase)));
        }

        // The lift itself, in the towel's own space: a point of the cloth laid flat as
        // `across, down` (across along the held edge, down away from it) moves back by
        // `pull`, is gathered in towards the middle, folded, drooped at the corners,
        // swayed and twisted. `hanging` comes out 1 at the held edge and falls to 0
        // where the cloth still lies on the ground.
        public Vector3 Lifted(float across, float down, float seconds, out float hanging)
        {
            Tables();
            hanging = 0f;
            float z = length / 2f;

            if (seconds <= 0f)
                return new Vector3(across, thickness / 2f, z - down);

            float height = Height(seconds);
            // A lifted length of one drops only _down[Steps], so this is the length whose drop
            // equals the height of the hand.
            float wentUp = height / _down[Steps]; // how much of the length is off the ground

            // The hands going back as it is lifted.
            float pulled = pull * Ease((seconds - 0.4f) / 3.5f);

            float y, thrown;
            float angle;
            if (down < wentUp)
            {
                // Off the ground, bending over from the held edge.
                float share = down / wentUp;
                hanging = 1f - share;
                // At share 1 this is exactly 0, and `thrown` equals the ground branch at down =
                // wentUp, so the two parts meet without a step.
                y = height - wentUp * From(_down, share);
                thrown = wentUp * From(_out, share);

                // up to start with, over onto its side by the end of the lifted part
                angle = Mathf.PI / 2f * Mathf.Pow(share, Bend);
            }
            else
            {
                // Still on the ground: it lies out beyond the lifted part, with a
                // small ripple running along it early on.
                y = 0f;
                thrown = wentUp * _out[Steps] + (down - wentUp);
                angle = Mathf.PI / 2f;

                // A bump about 2.2 wide running along the length at 15 units a second, faded in by
                // 0.2 s and out by 1.6 s.
                float from = down - 15f * seconds;
                y += 0.5f * Mathf.Exp(-from * from / (2.2f * 2.2f))
                     * Ease(seconds / 0.2f) * (1f - Ease(seconds / 1.6f));
            }

            // The corners come in over time, more so the nearer the held edge.
            float fold = Mathf.Pow(hanging, 0.8f);
            // Full gather where it hangs from the edge, none on the ground. With gatherTo 0.2
            // fully eased and hanging 0.5: fold ≈ 0.57, gather ≈ 1 − 0.8 × 0.57 ≈ 0.54.
            float gather = 1f - (1f - Mathf.Lerp(1f, gatherTo, Ease((seconds - 0.2f) / 2.2f))) * fold;
            float gathered = across * gather;
            // `folds` whole waves across the width, deeper the more it is gathered.
            float waist = (1f - gather) * foldDepth
                          * Mathf.Sin(across / width * folds * 2f * Mathf.PI + 0.9f + 0.5f * Mathf.Sin(seconds * 1.3f));

            // The panel is held by the middle of its edge, so its corners hang lower.
            float edgeShare = across / (width / 2f);
            // edgeShare runs −1 to 1 across the width, so the droop is zero at the middle and full
            // at the corners; it grows in over 1.8 × droop of height.
            y -= droop * edgeShare * edgeShare * fold * Ease(height / (droop * 1.8f));
            // Pushes the fold out along the normal of the bent profile, whose tangent is (sin a,
            // −cos a).
            thrown += waist * Mathf.Cos(angle);
            y += waist * Mathf.Sin(angle);

            // A side-to-side swing of the lifted part, fading.
            float into = (down < wentUp ? (1f - hanging) * Mathf.Clamp01(wentUp / length) : 0f);
            float swing = gathered
                          + sway * Mathf.Sin(seconds * 2.6f) * Mathf.Exp(-0.3f * seconds) * into
                            * Ease(seconds / 1.2f);

            // The top of the cloth turns about the vertical.
            float twisting = twist * Ease((seconds - 1.4f) / 3.4f) * Mathf.Pow(hanging, 1.2f)
                             * Mathf.Deg2Rad;
            // hanging^1.2 keeps the held edge fully turned and the ground part unturned.
            float turn = Mathf.Sin(twisting), turnc = Mathf.Cos(twisting);

            float outward = swing * turnc - thrown * turn;
            float withCamera = swing * turn + thrown * turnc;

            // Positive `thrown` moves towards −z, matching z − down at rest.
            return new Vector3(outward, y + thickness / 2f, z + pulled - withCamera);
        }

        // Where a point of the cloth is at `seconds`, in world space, which way its
        // upper side faces, and which way runs down its length. The normal comes from
        // the cross of the two tangents of the lift.
        public Vector3 Place(float across, float down, float seconds,
                             out Vector3 facing, out Vector3 downwards)
        {
            float hanging;
            Vector3 there = Lifted(across, down, seconds, out hanging);

            const float wide = 0.5f;
            // Central differences 0.5 either side; `hanging` from these calls is discarded.
            Vector3 around = Lifted(across + wide, down, seconds, out hanging)
                             - Lifted(across - wide, down, seconds, out hanging);
            Vector3 along = Lifted(across, down + wide, seconds, out hanging)
                            - Lifted(across, down - wide, seconds, out hanging);

            Vector3 sideways = Vector3.Cross(around, along);
            facing = transform.TransformDirection(
                sideways.sqrMagnitude > 1e-10f ? sideways.normalized : Vector3.up);
            // Made square to `facing` so the two form a frame for LookRotation.
            downwards = Vector3.ProjectOnPlane(
                transform.TransformDirection(along), facing).normalized;
            return transform.TransformPoint(there);
        }

        // Carries something that rested on the flat cloth at `restAt`, turned
        // `restTurn`, to where and how it is on the cloth at `seconds`.
        public void Carry(Vector3 restAt, Quaternion restTurn, float seconds,
                          out Vector3 at, out Quaternion turn)
        {
            // In the cloth's own frame.
            Vector3 flat = transform.InverseTransformPoint(restAt);
            float across = flat.x;
            // Undoes the rest layout z − down.
            float down = length / 2f - flat.z;
            // Height above the top face, which lies at `thickness` when flat.
            float rest = flat.y - thickness;

            Vector3 facingNow, downNow;
            Place(across, down, 0f, out facingNow, out downNow);
            Vector3 facingThen, downThen;
            Vector3 placedThen = Place(across, down, seconds, out facingThen, out downThen);

            Quaternion whenFlat = Quaternion.LookRotation(downNow, facingNow);
            Quaternion whenLifted = Quaternion.LookRotation(downThen, facingThen);
            at = placedThen + facingThen * (thickness * 0.5f + rest);
            // Applies the turn from the flat frame to the lifted frame on top of the resting
            // orientation.
            turn = whenLifted * Quaternion.Inverse(whenFlat) * restTurn;
        }

        // The mesh at rest, laid on the ground. `unitsPerCentimetre` scales the UVs
        // so the texture tiles in world units.
        public Mesh Build(float unitsPerCentimetre)
        {
            int across = Across, along = Along;
            // Upper face vertices 0..face−1, lower face the next `face`, then four hem strips of
            // `rim` each. Shape writes them in this same order.
            int face = across * along;
            int rim = across * (hemRows + 1);

            // The two faces of the cloth, then four strips for the hems.
            Vector3[] vertices = new Vector3[face * 2 + rim * 4];
            // Only the two faces get UVs; hem vertices keep (0, 0).
            Vector2[] uvs = new Vector2[vertices.Length];

            for (int i = 0; i < along; i++)
            {
                for (int j = 0; j < across; j++)
                {
                    Vector2 map = new Vector2(j * width / columns, i * length / rows) / unitsPerCentimetre;
                    uvs[i * across + j] = map;
                    uvs[face + i * across + j] = map;
                }
            }

            System.Collections.Generic.List<int> clothTriangles = new System.Collections.Generic.List<int>();

            // The two faces, each wound its own way...
            void Quads(System.Collections.Generic.List<int> into, int first, int rowsOfSquares, bool upper)
            {
                for (int i = 0; i < rowsOfSquares; i++)
                    for (int j = 0; j < columns; j++)
                    {
                        int a = first + i * across + j, b = a + 1, c = a + across, d = c + 1;
                        // The two faces are wound opposite ways so each faces outward.
                        if (upper) { into.Add(a); into.Add(b); into.Add(c); into.Add(b); into.Add(d); into.Add(c); }
                        else { into.Add(a); into.Add(c); into.Add(b); into.Add(b); into.Add(c); into.Add(d); }
                    }
            }

            // ...and edge strips joining them all the way round.
            void Edge(int a, int b)
            {
                clothTriangles.Add(a); clothTriangles.Add(a + face); clothTriangles.Add(b);
                clothTriangles.Add(b); clothTriangles.Add(a + face); clothTriangles.Add(b + face);
            }

            System.Collections.Generic.List<int> hem = new System.Collections.Generic.List<int>();
            Quads(clothTriangles, 0, rows, true);
            Quads(clothTriangles, face, rows, false);
            for (int j = 0; j < columns; j++)
            {
                Edge(j, j + 1);
                // Far-row and side strips take their pair in reverse so they wind outward like the
                // first row.
                Edge(rows * across + j + 1, rows * across + j);
            }
            for (int i = 0; i < rows; i++)
            {
                Edge((i + 1) * across, i * across);
                Edge(i * across + columns, (i + 1) * across + columns);
            }

            // The hems, two facing up and two facing down.
            for (int hemEnd = 0; hemEnd < 4; hemEnd++)
            {
                // Hems 0 and 1 are the upper side, 2 and 3 the lower; Shape offsets them the same
                // way.
                Quads(hem, face * 2 + hemEnd * rim, hemRows, hemEnd < 2);
            }

            Mesh mesh = new Mesh { name = "Opening towel" };
            mesh.vertices = vertices;
            mesh.uv = uvs;

            // One sub-mesh for the cloth and one for the white hem.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(clothTriangles, 0);
            mesh.SetTriangles(hem, 1);

            _mesh = mesh;
            // Fills the still-zero vertices. Shape(0f) also switches the ground collider back on
            // and puts the crumb back.
            Shape(0f);           // now laid on the ground
            // Cleared so the next Shape makes its own copy from cloth.sharedMesh instead of
            // deforming the mesh returned here.
            _mesh = null;
            mesh.RecalculateBounds();
            return mesh;
        }

        // The mesh as it is at `seconds`, on `cloth`, together with the crumb on it
        // and the ground collider under it.
        public void Shape(float seconds)
        {
            if (cloth == null) { return; }
            if (_mesh == null)
            {
                // A deformable copy of the cloth's mesh.
                _mesh = Instantiate(cloth.sharedMesh);
                _mesh.name = "Opening towel (in the film)";
                _mesh.hideFlags = HideFlags.HideAndDontSave;
                _mesh.MarkDynamic();
                cloth.sharedMesh = _mesh;
            }

            int across = Across, along = Along;
            int face = across * along;
            int rim = across * (hemRows + 1);

            // The two sides stand off the middle surface by half the thickness each,
            // along its normal; the hems a little further.
            float in_half = thickness / 2f;
            // The hems sit 0.02 beyond the face they cover, so they lie just over it rather than
            // in it.
            float out_half = in_half + 0.02f;

            // Reallocated only when the grid size changes.
            if (_middle == null || _middle.Length != face)
            {
                _middle = new Vector3[face];
                _facing = new Vector3[face];
            }
            for (int i = 0; i < along; i++)
            {
                for (int j = 0; j < across; j++)
                {
                    float ignored;
                    _middle[i * across + j] = Lifted(
                        -width / 2f + j * width / columns, i * length / rows, seconds, out ignored);
                }
            }
            for (int i = 0; i < along; i++)
            {
                for (int j = 0; j < across; j++)
                {
                    // Neighbours clamped at the border, giving one-sided differences along the
                    // edges.
                    Vector3 u = _middle[i * across + Mathf.Min(j + 1, columns)]
                                - _middle[i * across + Mathf.Max(j - 1, 0)];
                    Vector3 v = _middle[Mathf.Min(i + 1, rows) * across + j]
                                - _middle[Mathf.Max(i - 1, 0) * across + j];
                    Vector3 sideways = Vector3.Cross(u, v);
                    _facing[i * across + j] =
                        sideways.sqrMagnitude > 1e-12f ? sideways.normalized : Vector3.up;
                }
            }

            _points.Clear();
            _normals.Clear();
            for (int k = 0; k < face; k++)
            {
                _points.Add(_middle[k] + _facing[k] * in_half);
                _normals.Add(_facing[k]);
            }
            for (int k = 0; k < face; k++)
            {
                _points.Add(_middle[k] - _facing[k] * in_half);
                _normals.Add(-_facing[k]);
            }

            // The hems, at both ends, each standing off the same middle surface on
            // its own side.
            for (int hem = 0; hem < 4; hem++)
            {
                bool start = hem < 2;
                // Even hems take the first hemRows + 1 rows, odd ones the last.
                int first = hem % 2 == 0 ? 0 : (rows - hemRows) * across;
                for (int k = 0; k < rim; k++)
                {
                    int m = first + k;
                    _points.Add(_middle[m] + _facing[m] * (start ? out_half : -out_half));
                    _normals.Add(start ? _facing[m] : -_facing[m]);
                }
            }

            _mesh.SetVertices(_points);
            _mesh.SetNormals(_normals);

            // The normals again, in the fourth UV channel, for the shader.
            _mesh.SetUVs(3, _normals);
            // A fixed box in local space that holds every pose, so bounds are never recalculated
            // per frame.
            _mesh.bounds = new Bounds(new Vector3(0f, 30f, 0f),
                                      new Vector3(width + 30f, 90f, length + 40f));

            // The ground under the cloth is only there while it lies flat.
            if (ground != null && ground.enabled != (seconds <= 0f)) { ground.enabled = seconds <= 0f; }

            MoveCrumb(seconds);
        }

        // Back to rest, laid flat.
        public void Forget() { Shape(0f); }

        void OnDestroy() { if (_mesh != null) { Destroy(_mesh); } }

        // When the whole length is off the ground; found once, -1 until then.
        float _allOff = -1f;

        // The crumb rides on the cloth until the lifted part reaches it, then falls
        // off the front edge, spinning and bouncing, and comes to rest.
        void MoveCrumb(float seconds)
        {
            if (crumb == null) return;
            Tables();

            // Cached once; changing the lift fields afterwards does not update it. The search
            // stops at 20 seconds.
            if (_allOff < 0f)
            {
                _allOff = 0f;
                while (_allOff < 20f && Height(_allOff) / _down[Steps] < length) _allOff += 0.01f;
            }
            float t = Mathf.Max(seconds, 0f);
            float up = Height(t), off = up / _down[Steps];

            // Still on the cloth, carried with it.
            if (off < crumbAt.y)
            {
                Vector3 facingNow, downNow;
                Vector3 placedNow = Place(crumbAt.x, crumbAt.y, t, out facingNow, out downNow);
                crumb.SetPositionAndRotation(
                    placedNow + facingNow * (thickness / 2f + 0.06f),
                    Quaternion.LookRotation(downNow, facingNow));
                return;
            }

            // Frozen once the whole cloth is off the ground, so the crumb's motion stops there.
            float lifted = Mathf.Min(t, _allOff);
            up = Height(lifted);
            off = up / _down[Steps];

            const float spot = 0.1f;   // the height it comes to rest at
            // 1 when the lifted part reaches the crumb, 0 after another 1.5 units of length have
            // come up.
            float fallen = 1f - Ease((off - crumbAt.y) / 1.5f);
            float settled = Ease((t - _allOff) / 0.25f);
            // The z where the cloth leaves the ground, from the ground branch of Lifted, less 0.3
            // while still falling.
            float front = length / 2f + pull * Ease((lifted - 0.4f) / 3.5f)
                          - off * _out[Steps] - 0.3f * fallen;

            // A little bounce as it falls, gone once it has settled.
            float bounce = 0.1f * Mathf.Abs(Mathf.Sin(lifted * 9f)) * fallen * (1f - settled);
            Vector3 local = new Vector3(crumbAt.x,
                Mathf.Lerp(thickness + 0.06f, spot, settled) + bounce, front);

            crumb.SetPositionAndRotation(transform.TransformPoint(local),
                transform.rotation * Quaternion.Euler(lifted * 300f * fallen, 40f, 0f));
        }
        /// <summary>
        /// Reused every frame to avoid allocating.
        /// </summary>
        readonly System.Collections.Generic.List<Vector3> _points = new System.Collections.Generic.List<Vector3>();
        readonly System.Collections.Generic.List<Vector3> _normals = new System.Collections.Generic.List<Vector3>();
        /// <summary>
        /// Vertices per row: one more than the squares.
        /// </summary>
        int Across { get { return columns + 1; } }
        int Along { get { return rows + 1; } }
    }
}
