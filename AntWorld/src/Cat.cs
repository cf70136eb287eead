using System.Collections;
using UnityEngine;

namespace AntWorld
{
    /// A cat, lying on his chest with his head on his paws.
    ///
    /// The pose is one script: `Pose` writes every joint of his four legs, his
    /// spine, his head, eyes and ears, whiskers and tail from a few numbers (how
    /// much of him is standing, where he is looking, how awake he is, whether he
    /// is crouching, stretching, yawning or batting). Whenever one of those
    /// numbers moves the pose is re-written.
    ///
    /// When he is not being acted on he lives: once every so often the tip of
    /// his tail flicks, he opens his eyes a little, and one of his front paws
    /// flexes.
    public class Cat : Creature
    {
        // Its parts.

        [Header("Its parts")]
        [Tooltip("Chest, belly and hips, from the front: each hangs from the one " +
                 "before and turns a little, which curls the body up when it lies.")]
        public Transform[] spine = new Transform[0];
        public Transform[] ears = new Transform[0];
        public Transform[] eyes = new Transform[0];
        [Tooltip("The lids over its eyes, which come down when it sleeps.")]
        public Transform[] lids = new Transform[0];
        public Transform[] whiskers = new Transform[0];
        public Transform[] tail = new Transform[0];
        [Tooltip("Its legs: the front ones (left, right) and the hind ones.")]
        public Gait front = new Gait();
        [Tooltip("Its legs: the front ones (left, right) and the hind ones.")]
        public Gait hind = new Gait();
        [Tooltip("Where each paw is when it lies curled up (front left, front right, " +
                 "hind left, hind right), in its own measure.")]
        public Vector3[] lyingFeet = new Vector3[4];
        [Tooltip("How high the body is when it stands, and when it lies.")]
        public float standHeight = 19f;
        [Tooltip("How high the body is when it stands, and when it lies.")]
        public float lieHeight = 7f;
        public float walkSpeed = 14f;

        [Header("What is in the way of it")]
        [Tooltip("What is under its body as it lies (chest, belly, hips: from the " +
                 "floor up to the middle of each, inside its outline seen from above): " +
                 "on while it lies, off while it stands. Drawn round, its body touches " +
                 "the floor only here and there, and an ant would walk in under it.")]
        public Collider[] lying = new Collider[0];


        public KitchenChapter kitchen;

        // What the body is showing, each by its own rule: how much of the
        // creature is up, where the head points, how awake.
        float _stand;            // 0 lying, 1 standing
        float _head;             // lifting his head off his paws
        float _look;             // extra turn of the head, degrees: - left, + right
        float _lookUntil = -1f;  // and the moment the watching ends
        Vector3 _lookAt;         // what he is watching, while _lookUntil has not come
        float _eye;              // held open
        float _paw;
        float _tailUp;           // raised like a flag
        float _stretch;          // body reaching out, front legs forward
        float _crouch;           // bum up, chest down
        float _yawn;             // jaw dropped, eyes shut
        float _bat;              // the key being struck

        // His own little movements at rest.
        float _nextFlick;
        float _flick;            // the tip of his tail, the one ear

        float _nextEye;
        float _nextPaw;
        float _pawFlex;

        float _batSide = 1f;     // which paw, this strike

        /// <summary>
        /// With no story he is never content.
        /// </summary>
        public override bool Content { get { return story != null && story["kit.run"] != 0; } }
        public override bool Open { get { return false; } }
        public bool Busy { get { return Acting; } }

        /// He is lying down and not awake at the start; the kitchen says where
        /// he lies.
        protected override void Settle()
        {
            _stand = _paw = _bat = _stretch = _crouch = _yawn = 0f;
            _head = 0f;
            _eye = 0f;
            _tailUp = 0f;
            _lookUntil = -1f;
            // The kitchen places him before Curl, so the sync there finds the colliders at his
            // lying place.
            if (kitchen != null) kitchen.PlaceCat();
            Curl(true);
        }

        protected override void Meet(Interactor player, string offered)
        {
        }


        // What is under him while he lies: on when curled, off when he stands.
        public void Curl(bool curled)
        {
            foreach (var c in lying) if (c != null) c.enabled = curled;
            // This pushes the switched colliders, and any transform moved before this call, to the
            // physics scene now. Queries this frame then see him as he lies.
            Physics.SyncTransforms();
        }

        protected override void Rest()
        {
            _bat = _crouch = _stretch = _yawn = 0f;
        }

        /// What is going on. While he is busy the scene moves all this; the
        /// rest of the time his own little movements run here.
        protected override void Idle()
        {
            float dt = Time.deltaTime;

            // Where he is watching is read fresh each frame, so turning to watch
            // something keeps him on it.
            float look = Time.time < _lookUntil ? LookFor(_lookAt) : 0f;
            // At 120 degrees a second, a full 75-degree turn takes about 0.6 s.
            _look = Mathf.MoveTowards(_look, look, dt * 120f);

            // The head turn above runs during scenes too, so LookAt works while he is acting. The
            // idle movements below do not.
            if (Acting) return;

            // The tip of his tail flicks, sometimes, and his ear turns with it.
            if (Clock > _nextFlick)
            {
                // |sin| keeps the gap between 2.6 and 5.6 s, and the clock varies it without a
                // random generator.
                _nextFlick = Clock + 2.6f + 3f * Mathf.Abs(Mathf.Sin(Clock * 7.3f));
                _flick = 1f;
            }
            // A flick fades out over 1 / 1.6 = 0.625 s.
            _flick = Mathf.MoveTowards(_flick, 0f, dt * 1.6f);

            // Every so often he opens his eyes a little, and a paw flexes.
            if (Clock > _nextEye)
            {
                // The next peek comes between 9 and 15 s later.
                _nextEye = Clock + 9f + 6f * Mathf.Abs(Mathf.Sin(Clock * 3.7f));
                StartCoroutine(Peek());
            }
            if (Clock > _nextPaw)
            {
                // The next flex comes between 6 and 11 s later.
                _nextPaw = Clock + 6f + 5f * Mathf.Abs(Mathf.Sin(Clock * 5.1f));
                StartCoroutine(Flex());
            }
        }

        IEnumerator Peek()
        {
            // Max keeps eyes that something else has opened wider.
            yield return Over(0.4f, t => _eye = Mathf.Max(_eye, 0.45f * t));
            yield return Wait(1.1f);
            // A scene that has begun meanwhile has the eyes now, and they are left to it.
            yield return Over(0.5f, t => { if (!Acting) _eye = Mathf.Min(_eye, 0.45f * (1f - t)); });
        }

        IEnumerator Flex()
        {
            yield return Over(0.9f, t => _pawFlex = Arc(t));
            _pawFlex = 0f;
        }

        // --- things he does -------------------------------------------------

        public Coroutine Perform(IEnumerator scene) { return Play(scene); }

        /// Turns the head toward a point until `seconds` have passed. Calling
        /// it again while he is looking keeps him on the new point.
        public void LookAt(Vector3 at, float seconds = 1.2f)
        {
            _lookAt = at;
            _lookUntil = Time.time + seconds;
        }

        /// How far round, in degrees, his head has to turn (negative to the
        /// left) to be on `at`, held to 75 degrees either way.
        float LookFor(Vector3 at)
        {
            // The turn is relative to the body.
            Vector3 body = Vector3.ProjectOnPlane((spine.Length > 0 && spine[0] != null ? spine[0] : transform).forward, Vector3.up);
            Vector3 to = Vector3.ProjectOnPlane(at - head.position, Vector3.up);
            // A body pointing straight up or down, or a target straight above or below the head,
            // leaves no direction on the floor, so there is no turn.
            if (body.sqrMagnitude < 1e-6f || to.sqrMagnitude < 1e-6f) return 0f;
            // This takes off the same lying turn that Pose gives the head, Lerp(-28 × lying, 0,
            // up), so `_look` is only the extra turn. Lying with his head down, a target 10
            // degrees right of the body gives 10 + 28 = 38 degrees.
            float lying = 1f - _stand;
            float headUp = Mathf.Max(_head, _stand);
            // less the turn his head already has while it lies.
            float local = Vector3.SignedAngle(body, to, Vector3.up)
                - Mathf.Lerp(-28f * lying, 0f, headUp);
            return Mathf.Clamp(local, -75f, 75f);
        }

        /// Watches a thing: lifts his head and keeps his eyes on it for a
        /// while, then puts his head down.
        public IEnumerator Watch(Transform thing, float seconds)
        {
            if (thing == null) yield break;
            // Each frame renews the look for 0.5 s, so he follows a moving thing and stays on it
            // 0.5 s after the loop ends.
            yield return Over(0.5f, t => { _head = Smooth(t); _eye = Mathf.Max(_eye, t); LookAt(thing.position, 0.5f); });
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                LookAt(thing.position, 0.5f);
                yield return null;
            }
            yield return Over(0.9f, t => { _head = 1f - Smooth(t); _eye = 1f - t; });
            // These set exact rest values after the easing.
            _head = 0f; _eye = 0f;
        }

        public IEnumerator Notice(Vector3 at, float seconds = 2.4f)
        {
            // The look lasts seconds + 0.6. The 0.5 s rise and the wait take seconds + 0.5, so he
            // still watches 0.1 s into putting his head down.
            LookAt(at, seconds + 0.6f);
            yield return Over(0.5f, t => { _head = Smooth(t); _eye = Mathf.Max(_eye, t); });
            yield return Wait(seconds);
            yield return Over(0.9f, t => { _head = 1f - Smooth(t); _eye = 1f - t; });
            _head = 0f; _eye = 0f;
        }

        /// A flick of the tail and an ear: a little notice of something.
        public IEnumerator Twitch()
        {
            float was = _flick;
            yield return Over(0.35f, t => _flick = Mathf.Max(was, Arc(t)));
        }

        /// He was lying down and something wakes him: lifts his head and opens
        /// his eyes.
        public IEnumerator Wake(Vector3 at)
        {
            LookAt(at, 30f); // until something turns him away
            yield return Over(0.6f, t => { _head = Smooth(t); _eye = Smooth(t); });
        }

        /// He gets himself up: a stretch first, then up.
        public IEnumerator Rise()
        {
            yield return Over(0.5f, t => { _stand = 0.45f * Smooth(t); _stretch = Smooth(t); });
            // The lying colliders stay on through the stretch, while he is still below half up,
            // and go off before he rises the rest of the way.
            Curl(false);
            yield return Over(0.6f, t => { _stand = 0.45f + 0.55f * Smooth(t); _stretch = 1f - Smooth(t); _tailUp = Smooth(t); });
            _stand = 1f; _stretch = 0f;
        }

        /// Walks to a point and stops there.
        public IEnumerator Go(Vector3 to, float speed = -1f) { return WalkTo(to, speed > 0f ? speed : walkSpeed); }
        public IEnumerator Face(Vector3 at, float speed = 160f) { return TurnTo(at, speed); }

        /// The bat: he crouches, and cuffs a few times with alternate paws,
        /// then settles again.
        public IEnumerator Bat(Vector3 at, int times)
        {
            // Each strike takes 0.54 s, and the look covers them all with a second to spare. With
            // `times` at 0 or less he only crouches and rises.
            LookAt(at, times * 0.8f + 1f);
            yield return Over(0.4f, t => _crouch = Smooth(t));
            for (int i = 0; i < times; i++)
            {
                // Even strikes use +1, which is his right paw (k = 1); odd strikes use the left.
                _batSide = i % 2 == 0 ? 1f : -1f;
                yield return Over(0.36f, t => _bat = Arc(t));
                yield return Wait(0.18f);
            }
            _bat = 0f;
            yield return Over(0.4f, t => _crouch = 1f - Smooth(t));
        }

        /// Goes down, and puts his head down too if asked.
        public IEnumerator LieDown(bool headDown)
        {
            yield return Over(0.9f, t => { _stand = 1f - Smooth(t); _tailUp = 1f - Smooth(t); });
            _stand = 0f;
            // The colliders come back only once he is fully down.
            Curl(true);
            if (headDown)
            {
                // Min only ever closes the head and eyes, from wherever they are.
                yield return Over(1.0f, t => { _head = Mathf.Min(_head, 1f - t); _eye = Mathf.Min(_eye, 1f - t); });
            }
        }

        public IEnumerator Yawn()
        {
            yield return Over(1.2f, t => _yawn = Arc(t));
            _yawn = 0f;
        }

        // --------------------------------------------------------------------

        /// Puts him down somewhere and lets him lie there.
        public void Put(Vector3 at, Quaternion turn, bool headUp)
        {
            transform.SetPositionAndRotation(at, turn);
            _stand = 0f;
            _head = headUp ? 0.6f : 0f;
            _eye = headUp ? 0.6f : 0f;
            _tailUp = 0f;
            _bat = _crouch = _stretch = 0f;
            Curl(true);
            front.Stand(transform);
            hind.Stand(transform);
        }

        /// Sets the pose from a named look: lying asleep by default, or awake,
        /// curious, standing, batting or content.
        public void Strike(string look, Vector3 at) { Strike(look); _look = LookFor(at); Pose(); }
        public void Strike(string look)
        {
            Learn();
            // Everything is cleared, so a name not listed gives him lying asleep.
            _stand = _head = _eye = _paw = _bat = _crouch = _stretch = _yawn = _tailUp = _look = 0f;
            if (look == "awake") { _head = 1f; _eye = 1f; }
            else if (look == "curious") { _head = 1f; _eye = 0.8f; _look = 35f; }
            else if (look == "stand") { _stand = 1f; _head = 1f; _eye = 1f; _tailUp = 1f; }
            else if (look == "bat") { _stand = 1f; _head = 1f; _eye = 1f; _tailUp = 1f; _crouch = 1f; _bat = 1f; }
            else if (look == "content") { _head = 0.4f; _eye = 0.25f; }
            Pose();
        }

        Quaternion[] _spineRest, _earRest, _tailRest, _whiskerRest;
        Quaternion _headRest;
        Vector3[] _lidRest;

        void Learn()
        {
            // This runs once. The rest values are read from the transforms before any pose is
            // written onto them; read later, they would already hold a pose.
            if (_spineRest != null) return;
            _spineRest = RestOf(spine);
            _earRest = RestOf(ears);
            _tailRest = RestOf(tail);
            _whiskerRest = RestOf(whiskers);
            _headRest = head.localRotation;
            _lidRest = new Vector3[lids.Length];
            for (int i = 0; i < lids.Length; i++) _lidRest[i] = lids[i].localScale;
        }

        /// Writes the pose from `_stand`, `_head`, `_look`, `_eye`, `_tailUp`,
        /// `_stretch`, `_crouch`, `_yawn` and `_bat`, with the breathing on top.
        public override void Pose()
        {
            // This needs `head` and at least one spine part, since spine[0] carries the whole
            // body.
            Learn();
            float away = 1f - _stand; // how much of the pose is the laid-out shape
            // Breathing is deeper lying (0.6) than standing (0.35), with one breath about every
            // 3.9 s.
            float breath = Mathf.Sin(Clock * 1.6f) * (0.35f + 0.25f * away);
            float wave = hind.Step * (Mathf.PI * 2f);
            float walk = Mathf.Max(front.Going, hind.Going);

            // The whole body.
            var chest = spine[0];
            // Body height goes from 7 lying to 19 standing, which is 13 at half up. A crouch
            // lowers it by 5, but only while he stands.
            chest.localPosition = new Vector3(0f,
                Mathf.Lerp(lieHeight, standHeight, _stand) + breath * 0.3f + Mathf.Sin(wave * 2f) * 0.4f * walk - 5f * _crouch * _stand,
                0f);
            // Turned to the side when he lies; `_stretch` arches it flat; `_crouch` points it down.
            chest.localRotation = _spineRest[0] * Quaternion.Euler(
                -6f * _stretch + 8f * _crouch * _stand,
                34f * away,
                Mathf.Sin(wave) * 2f * walk);

            // While he lies each later part turns a little sharper the same way: an arc down the
            // whole length is what curls him up on himself.
            for (int i = 1; i < spine.Length; i++)
            {
                // Fully lying, a three-part spine turns 34 degrees at the chest, then -30 and -36
                // on top of each other. The hips end about -32 degrees from his heading.
                float curl = (i == 1 ? -30f : -36f) * away;
                spine[i].localRotation = _spineRest[i] * Quaternion.Euler(
                    (i == spine.Length - 1 ? -10f * _crouch * _stand : 0f) + 5f * _stretch, // hips, when `_crouch` is high: bum up.
                    curl,
                    Mathf.Sin(wave - i) * 1.5f * walk);
                spine[i].localScale = new Vector3(1f + breath * 0.02f, 1f + breath * 0.025f, 1f);
            }

            float up = Mathf.Max(_head, _stand);
            head.localRotation = _headRest * Quaternion.Euler(
                Mathf.Lerp(26f, -4f, up) - 18f * _yawn + 8f * _crouch * _stand,
                Mathf.Lerp(-28f * away, 0f, up) + _look,
                Mathf.Lerp(12f * away, 0f, up));

            // One ear twitches on a flick, the other only a little.
            for (int i = 0; i < ears.Length; i++)
            {
                float side = i == 0 ? -1f : 1f;
                float twitch = (i == 1 ? _flick : _flick * 0.3f) * Mathf.Sin(Clock * 40f) * 14f;
                float headLift = -10f * _head ;
                ears[i].localRotation = _earRest[i] * Quaternion.Euler(headLift + twitch, side * (14f * away - 6f * _head), side * twitch * 0.5f);
            }

            // Whiskers: a slight quiver, more when he yawns.
            for (int i = 0; i < whiskers.Length; i++)
                whiskers[i].localRotation = _whiskerRest[i] * Quaternion.Euler(Mathf.Sin(Clock * 2.6f + i * 1.3f) * 3f + 6f * _yawn, 0f, 0f);

            // Lids: open by `_eye`, and blinking while they are mostly open.
            float open = Mathf.Clamp01(Mathf.Max(_eye, _stand * 0.9f));
            // He blinks only once the lids are more than half open.
            float shut = open > 0.5f ? Blink() : 1f;
            for (int i = 0; i < lids.Length; i++) lids[i].localScale = Vector3.Scale(_lidRest[i], new Vector3(1f, Mathf.Lerp(1f, 0.05f, open * shut), 1f));

            // The tail: swept round to one side while he lies, lifted when he
            // stands, flicking at the tip.
            for (int i = 0; i < tail.Length; i++)
            {
                // With five parts this runs from 0.2 to 1, and only parts past 0.6 flick.
                float along = (i + 1f) / tail.Length; // bigger toward the tip
                float sweep = -16f * away * (0.6f + along);
                float flick = along > 0.6f ? _flick * Mathf.Sin(Clock * 18f + i) * 18f : 0f;
                float flop = Mathf.Sin(Clock * 6f - i * 0.6f) * 12f * _crouch * _stand + Mathf.Sin(Clock * 2f - i * 0.5f) * 5f * walk;
                // The first three parts lift up, and the rest bend back down.
                float lift = (i < 3 ? -22f : 6f) * _tailUp;
                tail[i].localRotation = _tailRest[i] * Quaternion.Euler(lift, sweep + flick + flop, 0f);
            }

            // The legs: they stand while he lies or outside play, and walk otherwise.

            if (!Application.isPlaying || _stand < 0.5f)
            {
                front.Stand(transform);
                hind.Stand(transform);
            }
            else
            {
                front.Walk(transform, Time.deltaTime);
                hind.Walk(transform, Time.deltaTime);
            }

            // Each paw: where it lies curled, or under the leg when he stands.
            int leg = 0;
            // `leg` counts legs across both gaits, front then hind, in the order of `lyingFeet`.
            foreach (var gait in new[] { front, hind })
                for (int k = 0; k < gait.uppers.Length && k < gait.lowers.Length; k++, leg++)
                {
                    // Legs beyond `lyingFeet` are skipped, and the loop still advances `leg`.
                    if (leg >= lyingFeet.Length) continue;
                    // Only the x scale is used, so the cat is taken as uniformly scaled.
                    float s = transform.lossyScale.x;
                    var lower = gait.lowers[k];
                    // This is where the gait has the paw: the far end of the lower bone.
                    Vector3 upright = lower.position + lower.forward * gait.lowerLength * s * lower.localScale.z;

                    // The paw as he lies, the front right one flexing now and then.
                    Vector3 flat = transform.TransformPoint(lyingFeet[leg]
                        + (leg < 2 && leg == 1 ? new Vector3(0f, 0.6f * _pawFlex, 1.2f * _pawFlex) : Vector3.zero));
                    Vector3 rest = Vector3.Lerp(flat, upright, _stand);

                    // On a bat the paw of this strike's side reaches out in front.
                    if (leg < 2 && _bat > 0.001f) // front legs only
                    {
                        float pawSide = (k == 0 ? -1f : 1f);
                        // The striking paw reaches 3 to its side, 9 up and 24 in front, in his own
                        // measure.
                        if (pawSide == _batSide) rest = Vector3.Lerp(rest, transform.TransformPoint(new Vector3(_batSide * 3f, 9f, 24f)), _bat);
                    }

                    float side = k == 0 ? -1f : 1f; // `k = 0` is his left
                    // This is the knee hint: front knees point back and hind knees forward, both a
                    // little out and up.
                    Vector3 bend = transform.TransformDirection(new Vector3(side * 0.2f, 0.3f, gait == front ? -1f : 1f));
                    Reach(gait.uppers[k], gait.lowers[k], gait.upperLength, gait.lowerLength, rest, bend);
                }
        }
    }
}
