using System;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// A toy train that runs round a ring of track, slowing for anybody on the track ahead and stopping short of
    /// them or of anybody a car would come too near. Where it is along the track is kept in the story.
    /// </summary>
    public class ToyTrain : MonoBehaviour
    {
        [Tooltip("Where the engine's middle is along the track before the train has gone: up against the marble.")]
        public float start;

        public Story story;

        [Tooltip("The middle of the track along its top, in the world, round the ring the way the train goes. The last point is joined to the first.")]
        public Vector3[] track = Array.Empty<Vector3>();

        [Tooltip("The engine, then the waggons.")]
        public Transform[] cars = Array.Empty<Transform>();

        [Tooltip("How far each car's middle is behind the engine's, along the track (the engine's is 0).")]
        public float[] behind = Array.Empty<float>();

        [Tooltip("Half the length and half the width of each car, wheels included.")]
        public Vector2[] halfSize = Array.Empty<Vector2>();

        [Tooltip("How a car is turned against the way it goes (the engine's front is its own -z).")]
        public Quaternion facing = Quaternion.identity;

        [Tooltip("Half the distance between a car's front and back wheels.")]
        public float wheels = 2.1f;

        public float speed = 5f;

        [Tooltip("How quickly it gets up to speed.")]
        public float pickUp = 4f;

        [Tooltip("How near a car may come to anybody beside it or on it; and how far in front of the engine it stops for somebody on the track.")]
        public float room = 0.12f;

        [Tooltip("How near a car may come to anybody beside it or on it; and how far in front of the engine it stops for somebody on the track.")]
        public float roomAhead = 0.6f;

        [Tooltip("How far along the track in front of the engine it looks: within this it goes the slower the nearer somebody on the track is.")]
        public float lookAhead = 2.4f;

        [Tooltip("Others than the party it keeps clear of (Bram), and how wide they are.")]
        public Transform[] others = Array.Empty<Transform>();

        public float othersRadius = 1f;

        [Tooltip("The story's mark that keeps where it is along the track, in tenths of a unit, plus one (0: not kept).")]
        public string mark = "bram.train";

        /// <summary>
        /// _sums[i] is the distance round the ring to point i; the last entry is the whole ring.
        /// </summary>
        float[] _sums;
        float _length;
        float _at;
        float _speed;
        float _nextKeep;
        float _keptAt = -1f;
        PartyMember[] _party;

        /// <summary>Whether it goes.</summary>
        public bool Running { get; set; }

        /// <summary>How fast it goes now (units a second).</summary>
        public float Speed => _speed;

        /// <summary>The engine, or the train itself if it has none.</summary>
        public Transform Engine => cars.Length == 0 || cars[0] == null ? transform : cars[0];

        /// <summary>
        /// Sets it going or stopped, standing still, where the story keeps it if it runs and otherwise at the start.
        /// </summary>
        public void Settle(bool running)
        {
            Running = running;
            _speed = 0f;
            var kept = running && story != null && mark.Length > 0 ? story[mark] : 0;
            // Kept as tenths plus one, so 0 means nothing kept; 124 gives 12.3.
            _at = kept > 0 ? (kept - 1) * 0.1f : start;
            PlaceAt(_at);
        }

        void Update()
        {
            if (!Running || cars.Length == 0) return;
            var dt = Time.deltaTime;
            if (dt <= 0f) return;

            Gaps(_at, out var ahead, out _);
            // Someone at half of lookAhead halves the wanted speed. Clear ahead at 0 or less means
            // stop.
            var want = speed * Mathf.Clamp01(ahead / Mathf.Max(lookAhead, 0.01f));
            // It slows three times as fast as it speeds up.
            _speed = Mathf.MoveTowards(_speed, want, pickUp * dt * (want < _speed ? 3f : 1f));

            var next = _at + _speed * dt;
            // The step is tested before it is taken. If it would bring anyone within room or
            // roomAhead, the train stops where it is.
            Gaps(next, out var aheadThere, out var touchThere);
            if (_speed > 0f && aheadThere > 0f && touchThere > 0f)
            {
                // Wrapped so _at stays within one round of the ring.
                _at = Mathf.Repeat(next, Length);
                PlaceAt(_at);
            }
            else
            {
                _speed = 0f;
            }
            Keep();
        }

        /// <summary>Writes where it is into the story, at most twice a second and only once it has gone on a bit.</summary>
        void Keep()
        {
            // Writes at most every 0.5 s, and only after moving at least 0.05 units since the last
            // write.
            if (story == null || mark.Length == 0 || Time.time < _nextKeep || Mathf.Abs(_at - _keptAt) < 0.05f) return;
            _nextKeep = Time.time + 0.5f;
            _keptAt = _at;
            // 12.34 is stored as 124.
            story[mark] = Mathf.RoundToInt(_at * 10f) + 1;
        }

        /// <summary>Puts every car on the track with the engine's middle <paramref name="along"/> it.</summary>
        public void PlaceAt(float along)
        {
            for (var i = 0; i < cars.Length; i++)
            {
                if (cars[i] == null) continue;
                Lay(along - (i < behind.Length ? behind[i] : 0f), out var middle, out var turn);
                cars[i].SetPositionAndRotation(middle, turn);
            }
        }

        /// <summary>Where a car whose middle is <paramref name="along"/> the track is, and how it is turned.</summary>
        void Lay(float along, out Vector3 middle, out Quaternion turn)
        {
            // Front and back wheels sit on the track. The middle is the midpoint of the chord
            // between them, so it lies inside a curve, not on it.
            var front = Point(along + wheels);
            var back = Point(along - wheels);
            middle = (front + back) * 0.5f;
            var flat = Vector3.ProjectOnPlane(front - back, Vector3.up);
            // When the wheels are straight above each other there is no flat heading, so the turn
            // is just facing.
            turn = (flat.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(flat.normalized, Vector3.up) : Quaternion.identity) * facing;
        }

        /// <summary>
        /// With the engine's middle <paramref name="along"/> the track: how far the track in front of the engine is
        /// clear of anybody (<paramref name="ahead"/>), and how far the nearest body is from any car, less
        /// <see cref="room"/> (<paramref name="touch"/>).
        /// </summary>
        void Gaps(float along, out float ahead, out float touch)
        {
            // Party members are found once, on the first call.
            if (_party == null) _party = FindObjectsByType<PartyMember>(FindObjectsSortMode.None);
            var clear = float.MaxValue;
            var near = float.MaxValue;
            // The engine's front is its middle plus its half length.
            var front = along + (halfSize.Length != 0 ? halfSize[0].x : 1f);
            var wide = halfSize.Length != 0 ? halfSize[0].y : 1f;

            void Body(Vector3 point, float radius)
            {
                for (var s = 0; s < cars.Length; s++)
                {
                    var back = s < behind.Length ? behind[s] : 0f;
                    var wheelsFront = Point(along - back + wheels);
                    var wheelsBack = Point(along - back - wheels);
                    var middle = (wheelsFront + wheelsBack) * 0.5f;
                    var way = Vector3.ProjectOnPlane(wheelsFront - wheelsBack, Vector3.up).normalized;
                    var size = s < halfSize.Length ? halfSize[s] : new Vector2(1f, 1f);
                    near = Mathf.Min(near, Away(point, radius, middle, way, Vector3.Cross(Vector3.up, way), size.x, size.x, size.y) - room);
                }
                // Bodies more than 12 units above or below the track ahead are not looked for.
                if (Mathf.Abs(point.y - Point(front).y) > 12f) return;
                // The track ahead is sampled every 0.25 units. The first sample within the
                // engine's half width plus the body's radius ends the search.
                for (var step = 0f; step <= lookAhead + roomAhead + radius; step += 0.25f)
                {
                    var onTrack = Point(front + step);
                    if (!(Vector3.ProjectOnPlane(point - onTrack, Vector3.up).magnitude > wide + radius))
                    {
                        // Less radius and roomAhead, so this goes to zero or below once someone is
                        // within roomAhead of the front.
                        clear = Mathf.Min(clear, step - radius - roomAhead);
                        return;
                    }
                }
            }

            foreach (var member in _party)
            {
                if (member == null || !member.isActiveAndEnabled) continue;
                var body = member.transform;
                // Each member is three circles of halfWidth: behind, at and ahead of its position
                // along its own forward.
                for (var part = -1; part <= 1; part++)
                    Body(body.position + body.forward * (part < 0 ? -member.behind : part > 0 ? member.ahead : 0f), member.halfWidth);
            }
            foreach (var other in others)
                if (other != null && other.gameObject.activeInHierarchy) Body(other.position, othersRadius);

            // With nobody about both stay at MaxValue, and the train wants full speed.
            ahead = clear;
            touch = near;
        }

        /// <summary>
        /// How far a round body at <paramref name="point"/> is from a car's box, seen from above; nowhere near if it
        /// is far above or below the car.
        /// </summary>
        static float Away(Vector3 point, float radius, Vector3 middle, Vector3 ahead, Vector3 across, float forward, float back, float side)
        {
            var rise = point.y - middle.y;
            // Only bodies from 3 below to 12 above the car's middle count.
            if (rise > 12f || rise < -3f) return float.MaxValue;
            var offset = point - middle;
            var along = Vector3.Dot(offset, ahead);
            var aside = Mathf.Abs(Vector3.Dot(offset, across));
            // Distance past the box's end and past its side. At a corner both combine: along 3,
            // forward 2, aside 1.5, side 1 gives √1.25 ≈ 1.12, less radius.
            var past = along > forward ? along - forward : along < -back ? -back - along : 0f;
            var beside = Mathf.Max(0f, aside - side);
            return Mathf.Sqrt(past * past + beside * beside) - radius;
        }

        /// <summary>How long the ring of track is.</summary>
        float Length
        {
            get
            {
                Measure();
                return _length;
            }
        }

        /// <summary>Works out how far along the ring each point of the track is, once.</summary>
        void Measure()
        {
            // Sums are kept while the number of points stays the same.
            if (_sums != null && _sums.Length == track.Length + 1) return;
            _sums = new float[track.Length + 1];
            for (var i = 0; i < track.Length; i++)
                _sums[i + 1] = _sums[i] + Vector3.Distance(track[i], track[(i + 1) % track.Length]);
            _length = _sums[track.Length];
        }

        /// <summary>The point <paramref name="along"/> the ring of track, going round as often as it takes.</summary>
        public Vector3 Point(float along)
        {
            Measure();
            if (track.Length == 0) return transform.position;
            if (_length <= 0f) return track[0];
            along = Mathf.Repeat(along, _length);
            var low = 0;
            var high = track.Length;
            // Finds the last point whose sum is at or below along. low stays below track.Length,
            // so low + 1 is a valid sum.
            while (high - low > 1)
            {
                var mid = (low + high) / 2;
                if (_sums[mid] <= along) low = mid;
                else high = mid;
            }
            var span = _sums[low + 1] - _sums[low];
            // A zero-length span, from a repeated point, gives that point.
            return Vector3.Lerp(track[low], track[(low + 1) % track.Length], span > 0f ? (along - _sums[low]) / span : 0f);
        }
    }
}
