// Stand-in for the Unity API (UnityEngine): physics queries (rays, sphere and capsule casts, overlaps) against the scene's colliders. Nothing is simulated.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct LayerMask
    {
        private int _mask;

        /// <summary>
        /// Get only: Unity's LayerMask.value can also be set, so build a mask here through the
        /// implicit conversion from int.
        /// </summary>
        public int value
        {
            get => _mask;
        }

        public static implicit operator int(LayerMask mask) => mask._mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { _mask = mask };
    }

    /// <summary>
    /// Only point, normal, distance and collider; Unity's RaycastHit also exposes transform,
    /// rigidbody, barycentricCoordinate, triangleIndex and textureCoord.
    /// </summary>
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>
        /// Stored, and put back to false on Engine.Resetting, but no query below reads it; in Unity
        /// it lets queries hit the back faces of mesh colliders.
        /// </summary>
        public static bool queriesHitBackfaces { get; set; }

        static Physics()
        {
            Engine.Resetting += () => queriesHitBackfaces = false;
        }

        // Colliders read their transforms at every query, so there is nothing to bring up to date.
        public static void SyncTransforms()
        {
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Nearest(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Nearest(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, out _);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Cast(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            // Cast leaves Found sorted nearest first, so these hits come back in that order; Unity
            // documents no order for RaycastAll results.
            return Found.ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Cast(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            return Fill(results);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var way = end - start;
            return Nearest(start, start, 0f, way, way.magnitude, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // A sphere that already overlaps a collider gives a hit at distance 0 through Sweep,
            // and that hit sorts first; Unity documents that SphereCast does not detect colliders
            // the sphere already overlaps.
            return Nearest(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Cast(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            return Fill(results);
        }

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Cast(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            return Found.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Overlap(position, position, radius, layerMask, queryTriggerInteraction, null) > 0;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Overlap(start, end, radius, layerMask, queryTriggerInteraction, null) > 0;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Overlap(position, position, radius, layerMask, queryTriggerInteraction, results);
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Overlap(point0, point1, radius, layerMask, queryTriggerInteraction, results);
        }

        // ---- The scene: enabled colliders on active objects, by layer and trigger ----

        private static readonly List<RaycastHit> Found = new List<RaycastHit>();

        private static bool Counts(Collider c, int mask, QueryTriggerInteraction q)
        {
            // UseGlobal counts triggers the same as Collide, because only Ignore drops them here.
            // Unity instead follows Physics.queriesHitTriggers, which is true by default and which
            // this stub does not have.
            if (!c.enabled || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) return false;
            var go = c.gameObject;
            return go.activeInHierarchy && (mask & (1 << go.layer)) != 0;
        }

        // The colliders still alive, the destroyed ones dropped on the way.
        private static List<Collider> Scene()
        {
            var all = Collider.All;
            int n = 0;
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null) all[n++] = all[i];
            all.RemoveRange(n, all.Count - n);
            return all;
        }

        private static int Fill(RaycastHit[] results)
        {
            int n = Mathf.Min(results.Length, Found.Count);
            for (int i = 0; i < n; i++) results[i] = Found[i];
            return n;
        }

        private static bool Nearest(Vector3 p0, Vector3 p1, float radius, Vector3 direction, float maxDistance, int mask,
            QueryTriggerInteraction q, out RaycastHit hit)
        {
            Cast(p0, p1, radius, direction, maxDistance, mask, q);
            hit = Found.Count > 0 ? Found[0] : default;
            return Found.Count > 0;
        }

        // Every hit of the ray (p0 == p1, radius 0), sphere (p0 == p1) or capsule swept along
        // direction, nearest first, into Found.
        private static void Cast(Vector3 p0, Vector3 p1, float radius, Vector3 direction, float maxDistance, int mask,
            QueryTriggerInteraction q)
        {
            Found.Clear();
            float length = direction.magnitude;
            if (length < 1e-8f || !(maxDistance >= 0f)) return;
            var d = direction / length;
            var mid = (p0 + p1) * 0.5f;
            float reach = (p1 - p0).magnitude * 0.5f + radius;
            foreach (var c in Scene())
            {
                if (!Counts(c, mask, q)) continue;
                ref readonly var s = ref c.World();
                // Passed over when the swept volume cannot come near the collider.
                float x = s.c.x - mid.x, y = s.c.y - mid.y, z = s.c.z - mid.z;
                float along = x * d.x + y * d.y + z * d.z;
                along = along < 0f ? 0f : along > maxDistance ? maxDistance : along;
                x -= d.x * along;
                y -= d.y * along;
                z -= d.z * along;
                float room = s.size + reach + 1e-3f;
                if (x * x + y * y + z * z > room * room) continue;
                if (Sweep(s, p0, p1, radius, d, maxDistance, out var hit))
                {
                    hit.collider = c;
                    Found.Add(hit);
                }
            }
            if (Found.Count > 1) Found.Sort((a, b) => a.distance.CompareTo(b.distance));
        }

        private static int Overlap(Vector3 p0, Vector3 p1, float radius, int mask, QueryTriggerInteraction q, Collider[] results)
        {
            int n = 0;
            foreach (var c in Scene())
            {
                if (results != null && n >= results.Length) break;
                if (!Counts(c, mask, q)) continue;
                ref readonly var s = ref c.World();
                if (Far(s, p0, p1, radius)) continue;
                Pair(s, p0, p1, out var on, out var at);
                float r = radius + (s.box ? 0f : s.r);
                if ((on - at).sqrMagnitude > r * r) continue;
                if (results == null) return 1;
                results[n++] = c;
            }
            return n;
        }

        // ---- Geometry ----

        // Whether the segment p0-p1 grown by radius stays clear of the shape's bounding ball.
        private static bool Far(in Collider.Shape s, Vector3 p0, Vector3 p1, float radius)
        {
            float x = s.c.x - (p0.x + p1.x) * 0.5f, y = s.c.y - (p0.y + p1.y) * 0.5f, z = s.c.z - (p0.z + p1.z) * 0.5f;
            float hx = (p1.x - p0.x) * 0.5f, hy = (p1.y - p0.y) * 0.5f, hz = (p1.z - p0.z) * 0.5f;
            float room = s.size + radius + Mathf.Sqrt(hx * hx + hy * hy + hz * hz) + 1e-3f;
            return x * x + y * y + z * z > room * room;
        }

        private static bool Sweep(in Collider.Shape s, Vector3 p0, Vector3 p1, float radius, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            float t;
            Vector3 n;
            if (radius <= 0f && p0 == p1)
            {
                // A ray: one starting inside a shape does not hit it.
                if (!(s.box ? RayBox(p0, d, s.a, s.q, s.h, out t, out n) : RayCapsule(p0, d, s.a, s.b, s.r, out t, out n))
                    || t > max) return false;
                hit = new RaycastHit { point = p0 + d * t, normal = n, distance = t };
                return true;
            }

            Pair(s, p0, p1, out var on, out var at);
            var apart = on - at;
            float gap = apart.magnitude - radius - (s.box ? 0f : s.r);
            if (gap < 0f)
            {
                // Overlapping at the start: distance 0, the normal against the way and no point, as Unity gives.
                hit = new RaycastHit { point = Vector3.zero, normal = -d, distance = 0f };
                return true;
            }
            if (p0 != p1) return Advance(s, p0, p1, radius, d, max, out hit);

            if (gap <= 1e-5f)
            {
                // Touching at the start: a hit only when moving into it.
                n = apart.normalized;
                if (Vector3.Dot(n, d) >= 0f) return false;
                hit = new RaycastHit { point = p0 - n * radius, normal = n, distance = 0f };
                return true;
            }

            // A sphere: the ray of its centre against the shape grown by its radius.
            bool found;
            if (!s.box)
            {
                found = RayCapsule(p0, d, s.a, s.b, s.r + radius, out t, out n);
            }
            else
            {
                found = false;
                t = float.MaxValue;
                n = default;
                for (int i = 0; i < 3; i++)
                {
                    var grown = s.h + Axis(i) * radius;
                    if (RayBox(p0, d, s.a, s.q, grown, out var ti, out var ni) && ti < t)
                    {
                        found = true;
                        t = ti;
                        n = ni;
                    }
                }
                // The twelve edges, rounded.
                for (int i = 0; i < 3; i++)
                {
                    var half = Axis(i) * s.h[i];
                    var u = Axis((i + 1) % 3) * s.h[(i + 1) % 3];
                    var v = Axis((i + 2) % 3) * s.h[(i + 2) % 3];
                    for (int k = 0; k < 4; k++)
                    {
                        var side = ((k & 1) == 0 ? u : -u) + ((k & 2) == 0 ? v : -v);
                        var a = s.a + s.q * (side - half);
                        var b = s.a + s.q * (side + half);
                        if (RayCapsule(p0, d, a, b, radius, out var ti, out var ni) && ti < t)
                        {
                            found = true;
                            t = ti;
                            n = ni;
                        }
                    }
                }
            }
            if (!found || t > max) return false;
            hit = new RaycastHit { point = p0 + d * t - n * radius, normal = n, distance = t };
            return true;
        }

        // A capsule swept: stepped forward by the gap left each time (the gap shrinks no faster
        // than the capsule moves, so it never steps into the shape).
        private static bool Advance(in Collider.Shape s, Vector3 p0, Vector3 p1, float radius, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            float t = 0f;
            for (int i = 0; i < 100; i++)
            {
                Pair(s, p0 + d * t, p1 + d * t, out var on, out var at);
                var apart = on - at;
                float gap = apart.magnitude - radius - (s.box ? 0f : s.r);
                if (gap < 1e-4f)
                {
                    var n = apart.normalized;
                    if (Vector3.Dot(n, d) >= 0f) return false;
                    hit = new RaycastHit { point = at + n * (s.box ? 0f : s.r), normal = n, distance = t };
                    return true;
                }
                t += gap;
                if (t > max) return false;
            }
            return false;
        }

        private static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;

        // The nearest points of the segment p0-p1 (on) and of the box or the capsule's segment (at).
        private static void Pair(in Collider.Shape s, Vector3 p0, Vector3 p1, out Vector3 on, out Vector3 at)
        {
            if (!s.box)
            {
                Segments(p0, p1, s.a, s.b, out on, out at);
                return;
            }
            if (p0 == p1)
            {
                on = p0;
                at = s.Closest(p0);
                return;
            }
            // The distance to a box along a segment is convex: a golden-section search finds its least.
            float lo = 0f, hi = 1f;
            const float g = 0.618034f;
            float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
            float f1 = BoxGap(s, p0, p1, x1), f2 = BoxGap(s, p0, p1, x2);
            for (int i = 0; i < 40; i++)
            {
                if (f1 <= f2)
                {
                    hi = x2;
                    x2 = x1;
                    f2 = f1;
                    x1 = hi - g * (hi - lo);
                    f1 = BoxGap(s, p0, p1, x1);
                }
                else
                {
                    lo = x1;
                    x1 = x2;
                    f1 = f2;
                    x2 = lo + g * (hi - lo);
                    f2 = BoxGap(s, p0, p1, x2);
                }
            }
            float best = (lo + hi) * 0.5f;
            if (BoxGap(s, p0, p1, 0f) <= BoxGap(s, p0, p1, best)) best = 0f;
            if (BoxGap(s, p0, p1, 1f) < BoxGap(s, p0, p1, best)) best = 1f;
            on = p0 + (p1 - p0) * best;
            at = s.Closest(on);
        }

        private static float BoxGap(in Collider.Shape s, Vector3 p0, Vector3 p1, float x)
        {
            var p = p0 + (p1 - p0) * x;
            return (s.Closest(p) - p).sqrMagnitude;
        }

        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float l = ab.sqrMagnitude;
            if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        // The nearest points of segments p-q (on) and a-b (at).
        private static void Segments(Vector3 p, Vector3 q, Vector3 a, Vector3 b, out Vector3 on, out Vector3 at)
        {
            var d1 = q - p;
            var d2 = b - a;
            var r = p - a;
            float l1 = d1.sqrMagnitude, l2 = d2.sqrMagnitude, f = Vector3.Dot(d2, r);
            float s, t;
            if (l1 < 1e-12f && l2 < 1e-12f)
            {
                on = p;
                at = a;
                return;
            }
            if (l1 < 1e-12f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / l2);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (l2 < 1e-12f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / l1);
                }
                else
                {
                    float e = Vector3.Dot(d1, d2);
                    float den = l1 * l2 - e * e;
                    s = den > 1e-12f ? Mathf.Clamp01((e * f - c * l2) / den) : 0f;
                    t = (e * s + f) / l2;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / l1);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((e - c) / l1);
                    }
                }
            }
            on = p + d1 * s;
            at = a + d2 * t;
        }

        // A ray (d of length 1) entering a box from outside: the slab test in the box's own space.
        private static bool RayBox(Vector3 o, Vector3 d, Vector3 centre, Quaternion rotation, Vector3 half, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = default;
            var back = Quaternion.Inverse(rotation);
            var lo = back * (o - centre);
            var ld = back * d;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float oi = lo[i], di = ld[i], hi = half[i];
                if (Mathf.Abs(di) < 1e-9f)
                {
                    if (oi < -hi || oi > hi) return false;
                    continue;
                }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    axis = i;
                }
                if (t2 < far) far = t2;
                if (near > far) return false;
            }
            if (axis < 0 || near < 0f) return false;
            t = near;
            normal = rotation * (Axis(axis) * (ld[axis] > 0f ? -1f : 1f));
            return true;
        }

        // A ray (d of length 1) entering a capsule from outside: the sides, then the two end balls.
        private static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 normal)
        {
            t = float.MaxValue;
            normal = default;
            if ((o - OnSegment(o, a, b)).sqrMagnitude <= r * r) return false;
            bool found = RayBall(o, d, a, r, ref t, ref normal);
            var ab = b - a;
            float length = ab.magnitude;
            if (length < 1e-6f) return found;
            found |= RayBall(o, d, b, r, ref t, ref normal);
            var u = ab / length;
            var m = o - a;
            var mp = m - u * Vector3.Dot(m, u);
            var dp = d - u * Vector3.Dot(d, u);
            float qa = dp.sqrMagnitude;
            if (qa < 1e-12f) return found;
            float qb = Vector3.Dot(mp, dp), qc = mp.sqrMagnitude - r * r;
            float disc = qb * qb - qa * qc;
            if (disc < 0f) return found;
            float ts = (-qb - Mathf.Sqrt(disc)) / qa;
            if (ts < 0f || ts >= t) return found;
            float along = Vector3.Dot(m + d * ts, u);
            if (along < 0f || along > length) return found;
            t = ts;
            normal = (mp + dp * ts) / r;
            return true;
        }

        private static bool RayBall(Vector3 o, Vector3 d, Vector3 c, float r, ref float t, ref Vector3 normal)
        {
            var m = o - c;
            float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r;
            if (cc > 0f && b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float tb = -b - Mathf.Sqrt(disc);
            if (tb < 0f || tb >= t) return false;
            t = tb;
            normal = (m + d * tb) / r;
            return true;
        }
    }
}
