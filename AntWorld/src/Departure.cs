using Unity.Cinemachine;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace AntWorld
{
    // The ending. The ant, Roll and Snip board the glider on the sill. The bird
    // steps aside from the crack, the glider slides out to the launch and opens
    // its wings, and the cricket sings and the bird answers. The glider flies
    // the first stretch with a chase camera, then rides the gust, watched from
    // the garden, until its shape touches the wall or the flower box. The thorn
    // catches the bracket on a silk line, and the glider tears and comes down
    // turned over on the ledge. The three of them climb off over its nose and
    // take their places on the ledge. A chapter card follows, and control goes
    // back to the game. After the ending, whoever falls below the ledge is set
    // back on it behind a curtain.
    public class Departure : MonoBehaviour
    {
        public GameFlow flow;
        public Story story;
        public Party party;
        public Rooms rooms;
        public BubbleScreen bubbles;
        public CinemachineBrain brain;
        public Glider glider;
        public Bird bird;
        public Cricket chirp;
        public Moth flick;
        public ChapterCard card;

        [Tooltip("By the glider on the sill, for the boarding; outside the window, looking at the crack; the flight from beside the glider (moved by this script); the gust, seen from the garden; the bracket and the ledge under it; the glider on the ledge, close, for getting off it; the ledge and the wall, from further off.")]
        [Header("The views")]
        public GameObject boardingView, crackView, chaseView, gustView, catchView, landingView, ledgeView;

        [Tooltip("Where the glider stands at the site, the crack's line on the sill, and the launch on the stone ledge outside.")]
        [Header("The way")]
        public Vector3 site, crackLine, launch;
        public Quaternion siteTurn = Quaternion.identity;
        [Tooltip("The flight, point by point, from the launch to the bracket.")]
        public Vector3[] flight = new Vector3[0];
        [Tooltip("The bracket the thorn catches; where the glider comes to rest on the ledge.")]
        public Vector3 bracket;
        [Tooltip("The flower box over the ledge, as the space it fills: the glider's wing strikes its end, and nothing of the glider goes into it. And the wall's face (x; the garden is at less).")]
        public Bounds planter;
        /// <summary>
        /// At the default, no point is ever past the wall, so only the flower box can end the gust.
        /// </summary>
        public float wallX = float.MaxValue;
        public Vector3 landed;
        public Quaternion landedTurn = Quaternion.identity;
        [Tooltip("Where the three of them stand on the ledge at the end: the ant, Roll, Snip.")]
        public Vector3[] onLedge = new Vector3[3];
        public Quaternion[] onLedgeTurn = new Quaternion[3];
        [Tooltip("Where Roll stands aside, in front of the glider on the ledge, to steady the others as they get off it.")]
        public Vector3 steady;
        [Tooltip("The next window, a little open; what is below.")]
        public Vector3 kitchen, garden;
        [Tooltip("The silk line from the thorn to the bracket, while it holds the glider: stretched between the two.")]
        public Transform line;

        [Tooltip("What shows the gust, under one object: lines of wind that curl as they go, and petals from the flower box. Hidden but while it blows.")]
        [Header("The gust")]
        public Transform blowing;
        public Transform[] windLines = new Transform[0];
        public Transform[] windPetals = new Transform[0];

        [Tooltip("Below this height (world), whoever has gone over the ledge's edge is set back on it.")]
        [Header("The ledge")]
        public float fallenBelow;

        [Header("What they think")]
        public Bubble home = new Bubble();
        public Bubble nextWindow = new Bubble();

        public bool Playing { get; private set; }

        Coroutine _film;

        // The members parented to their seats on the glider.
        readonly List<PartyMember> _riders = new List<PartyMember>();

        // The glider's shape in its own frame: every vertex of its meshes,
        // learnt when the gust begins.
        readonly List<Vector3> _shape = new List<Vector3>();

        bool _roomsAsked;
        bool _blend;
        CinemachineBlendDefinition _keptBlend;

        // Until when a fall is not checked again, and whether the gust's watch
        // jumps to its spot on its next frame instead of easing there.
        float _recovering;
        bool _snapWatch;

        // Heights of the chase camera and of the gust's watch above the glider.
        const float ChaseHigh = 6f;
        const float WatchHigh = 4.5f;
        /// <summary>
        /// The number of members that have finished climbing off; Disembark waits for it to reach
        /// three.
        /// </summary>
        int _outOfIt;

        public void Begin()
        {
            if (Playing) return;
            // StartCoroutine runs Run up to its first yield at once, so Playing is already true
            // when Begin returns and a second Begin is ignored.
            _film = StartCoroutine(Run());
        }

        // Writes the places on the ledge into a save: the ant selected, Roll
        // and Snip beside it.
        public void Arrival(SaveGame game)
        {
            game.position = onLedge[0];
            game.rotation = onLedgeTurn[0];
            game.party = new SaveGame.PartyPlaces
            {
                selected = "ant",
                companions = new[]
                {
                    new SaveGame.Companion { id = "roll", position = onLedge[1], rotation = onLedgeTurn[1] },
                    new SaveGame.Companion { id = "snip", position = onLedge[2], rotation = onLedgeTurn[2] },
                },
            };
        }

        /// <summary>
        /// This stops the scene without a hand-over: nobody is placed on the ledge, EndScene and
        /// FinishEnding are not called, and CleanUp clears Playing itself.
        /// </summary>
        public void Forget()
        {
            if (!Playing) return;
            // StopAllCoroutines also stops the side tweens and any BackOnTheLedge in progress.
            StopAllCoroutines();
            _film = null;
            CleanUp(handOver: false);
        }

        public void Skip()
        {
            if (!Playing) return;
            // The card is the end already: it is taken away, and Finish ends the scene.
            if (card != null && card.Shown) { card.Hide(); return; }
            StopAllCoroutines();
            _film = null;
            // Straight to the end: Finish puts everyone in their place.
            StartCoroutine(Finish());
        }

        IEnumerator Run()
        {
            flow.BeginEnding();
            Playing = true;
            // The story is moved on before anything else, so a Skip or Forget at any point still
            // leaves chapter 2 and the landed flag set.
            story["landed"] = 1;
            story.Chapter = 2;
            bubbles.Clear();

            // The rooms are asked for the length of the scene and let go in CleanUp.
            if (rooms != null) { rooms.Both(true); _roomsAsked = true; }

            var ant = party.Ant;
            var roll = party.Member("roll");
            var snip = party.Member("snip");

            // The ant is selected, and each of the three drops its job, stops
            // what it is doing and goes into the scene.
            if (party.Selected != ant) party.Select(ant, false);
            foreach (var member in new[] { ant, roll, snip })
            {
                if (member == null) continue;
                if (member.Job != null) party.Drop(member);
                var body = member.GetComponent<Creature>();
                if (body != null) body.Interrupt();
                member.BeginScene();
            }
            glider.Flying = true;

            _keptBlend = brain.DefaultBlend;
            _blend = true;
            // Each Show cuts instead of blending. The kept blend is put back in CleanUp, and only
            // when _blend says it was taken.
            brain.DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.Cut, 0f);

            var rollBody = roll != null ? roll.GetComponent<Woodlouse>() : null;
            var snipBody = snip != null ? snip.GetComponent<Earwig>() : null;

            Show(boardingView);
            glider.transform.SetPositionAndRotation(site, siteTurn);
            glider.Wing(0, glider.folded);
            glider.Wing(1, glider.folded);
            if (ant.hands != null) ant.hands.Glance(glider.transform.position, 1.2f);
            yield return Hold(0.6f);

            // Roll boards first.
            yield return Board(roll, glider.rollSeat, 2.6f);
            if (rollBody != null) rollBody.Seated = true;
            // The glider dips under his weight.
            var rest = glider.transform.position;
            // The dip follows half a sine: it reaches 0.12 down at the midpoint and ends back at
            // rest.
            yield return Tween(0.5f, t => glider.transform.position = rest + Vector3.down * 0.12f * Mathf.Sin(t * Mathf.PI));

            // Snip comes beside the glider, works a moment and looks at Roll.
            if (snip != null)
            {
                yield return Beside(snip, glider.rollSeat.localPosition.z, 2.8f);
                if (snipBody != null)
                {
                    yield return Tween(0.6f, t => snipBody.Working = Mathf.Sin(t * Mathf.PI));
                    snipBody.LookAt(roll != null ? roll.transform.position : glider.transform.position, 1.2f);
                }
                yield return Hold(0.8f);
            }

            // Then the ant, and Snip last.
            yield return Board(ant, glider.antSeat, 2.6f);
            yield return Board(snip, glider.snipSeat, 2.6f);
            if (snipBody != null) snipBody.Seated = true;
            yield return Hold(0.6f);

            // The crack: the bird steps aside, the glider slides out to the
            // launch and opens its wings; the cricket sings and the bird answers.
            Show(crackView);
            if (bird != null) yield return bird.StepAside();
            yield return Slide(crackLine, 1.4f);
            yield return Slide(launch, 2.8f);
            yield return Hold(0.3f);
            yield return glider.Wings(glider.folded, glider.open, 1.1f);
            if (chirp != null && chirp.gameObject.activeInHierarchy) chirp.Sing();
            yield return Hold(0.9f);
            if (bird != null) bird.Answer();
            if (flick != null && flick.gameObject.activeInHierarchy)
                StartCoroutine(Tween(1.2f, t => flick.Wave(Mathf.Sin(t * Mathf.PI))));
            yield return Hold(1.2f);

            // Out along the first stretch of the flight, with the chase camera.
            Show(chaseView);
            if (ant.hands != null) ant.hands.Glance(flight.Length > 3 ? flight[3] : garden, 3f);
            // Points 0 to 3 make the chase stretch, and the gust runs from point 3 to the last
            // one.
            yield return Fly(0f, 3f, 6.5f, gust: false);

            // The gust, watched from the garden: Roll strains, Snip works, and
            // the glider rides the rest of the flight until it touches the wall
            // or the flower box.
            Show(gustView);
            if (rollBody != null) StartCoroutine(Tween(2f, t => rollBody.Strained = Mathf.Sin(t * Mathf.PI) * 0.7f));
            if (snipBody != null) StartCoroutine(Tween(2.4f, t => snipBody.Working = Mathf.Sin(t * Mathf.PI)));
            if (ant.hands != null) ant.hands.Nod(20f, 0.8f);
            // Fly also hides the gust's effects when it ends, whether by a touch or by time.
            yield return Fly(3f, flight.Length - 1f, 5.5f, gust: true);

            // The catch: the thorn takes the bracket, the wings tear, and the
            // glider comes to rest turned over on the ledge.
            Show(catchView);
            yield return Catch();

            // With no landing view, the catch view stays on through the climb-out.
            if (landingView != null) Show(landingView);

            // Off the glider and onto the ledge.
            yield return Disembark(new[] { ant, roll, snip });

            Show(ledgeView);
            if (ant.hands != null) ant.hands.Glance(garden, 1.6f);
            yield return Hold(1.6f);
            if (ant.hands != null) ant.hands.Think(home);
            yield return Hold(1.4f);
            if (roll != null)
            {
                // Roll walks from where he steadied the others to his own place.
                yield return party.Walk(roll, onLedge[1], 2.4f);
                yield return party.Turn(roll, onLedgeTurn[1]);
            }
            if (snipBody != null)
            {
                snipBody.LookAt(kitchen, 2.4f);
                yield return Tween(0.5f, t => snipBody.Working = t);
                if (snip != null && snip.hands != null) snip.hands.Think(nextWindow);
                yield return Hold(1.8f);
                yield return Tween(0.4f, t => snipBody.Working = 1f - t);
            }
            yield return Hold(1.2f);

            yield return Finish();
        }

        // One member from the site up onto the glider: walks beside it, hops
        // onto the spar, then walks along the spar into the seat.
        IEnumerator Board(PartyMember member, Transform seat, float speed)
        {
            if (member == null || seat == null) yield break;
            var frame = glider.transform;
            // Onto the spar no further forward than the boarding point.
            float on = Mathf.Min(seat.localPosition.z, glider.boardAt);
            yield return Beside(member, on, speed);

            var from = member.transform.position;
            var onSpar = frame.TransformPoint(new Vector3(0f, seat.localPosition.y, on));
            var turn = member.transform.rotation;
            var nose = frame.rotation;
            yield return Tween(0.5f, t =>
            {
                // The arc peaks 0.6 above the straight line at t = 0.5 and ends exactly on the
                // spar.
                member.transform.position = Vector3.Lerp(from, onSpar, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.6f;
                member.transform.rotation = Quaternion.Slerp(turn, nose, t);
            });

            // Along the spar into the seat; the controller is told of the
            // motion so that it animates the walk.
            float length = (seat.position - onSpar).magnitude;
            float done = 0f;
            while (done < length)
            {
                var was = member.transform.position;
                member.transform.position = Vector3.Lerp(onSpar, seat.position, done / length);
                if (member.controller != null)
                    member.controller.Led((member.transform.position - was) / Mathf.Max(Time.deltaTime, 1e-4f), 0f, false);
                yield return null;
                // The walk speed is 0.7 of the given speed; for example, 2.6 gives 1.82 units a
                // second. A zero length skips the walk.
                done += speed * 0.7f * Time.deltaTime;
            }
            // The loop stops short of the seat. This tween sets the exact seat position while
            // turning from the nose to the seat.
            yield return Tween(0.2f, t => member.transform.SetPositionAndRotation(seat.position, Quaternion.Slerp(nose, seat.rotation, t)));

            // Then parented to the seat and carried with the glider.
            member.transform.SetParent(seat, true);
            member.transform.localPosition = Vector3.zero;
            member.transform.localRotation = Quaternion.identity;
            if (member.legs != null) member.legs.carried = true;
            _riders.Add(member);
        }

        // Walks a member out to the glider's side lane, on the side it is on,
        // and then along the lane to a point on the glider's length.
        IEnumerator Beside(PartyMember member, float along, float speed)
        {
            var frame = glider.transform;
            var at = frame.InverseTransformPoint(member.transform.position);
            // Members within 0.3 of the centre line, or left of it, take the left lane.
            float side = at.x > 0.3f ? 1f : -1f;
            float lane = glider.sideLane;
            // The member first steps straight out to the lane at its own z, so it does not cut
            // across the glider. This step is skipped when it is already within 0.3 of the lane or
            // beyond it.
            if (Mathf.Abs(at.x) < lane - 0.3f)
                yield return party.Walk(member, frame.TransformPoint(new Vector3(side * lane, 0f, at.z)), speed);
            yield return party.Walk(member, frame.TransformPoint(new Vector3(side * lane, 0f, along)), speed);
        }

        // Slides the glider to a point, eased in and out.
        IEnumerator Slide(Vector3 to, float seconds)
        {
            var from = glider.transform.position;
            yield return Tween(seconds, t => glider.transform.position = Vector3.Lerp(from, to, t * t * (3f - 2f * t)));
        }

        // Flies the glider along the flight from one point index to another.
        // The nose turns toward the direction of travel, banks with the turn
        // and rocks; in the gust it also stops at the first touch of the wall
        // or the flower box.
        IEnumerator Fly(float from, float to, float seconds, bool gust)
        {
            var facing = glider.transform.rotation;
            var last = glider.transform.position;
            // The wind is the level direction from the segment's start to its end. It falls back
            // to world forward when the two points are the same or lie straight above one another.
            var wind = Vector3.ProjectOnPlane(Along(to) - Along(from), Vector3.up);
            wind = wind.sqrMagnitude > 1e-6f ? wind.normalized : Vector3.forward;
            if (gust) LearnShape();
            Vector3 stood = glider.transform.position;
            Quaternion stoodTurn = glider.transform.rotation;
            // The loop ends with t still below 1, so the glider stops within one frame's step of
            // Along(to) rather than exactly on it.
            for (float t = 0f; t < 1f; t += Time.deltaTime / seconds)
            {
                // Evenly through the gust; eased otherwise.
                float u = Mathf.Lerp(from, to, gust ? t : t * t * (3f - 2f * t) * 0.6f + t * 0.4f);
                var at = Along(u);
                var travel = at - last;
                // A frame with no travel leaves the pose, stood and the facing untouched.
                if (travel.sqrMagnitude > 1e-6f)
                {
                    var sideways = Vector3.ProjectOnPlane(travel, Vector3.up);
                    var heading = sideways.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(sideways.normalized, Vector3.up) : facing;
                    // The bank follows the turn, exaggerated, with a rocking
                    // that is stronger in the gust.
                    float turn = Mathf.Clamp(-Vector3.SignedAngle(facing * Vector3.forward, heading * Vector3.forward, Vector3.up) * 6f, -28f, 28f)
                        + (gust ? Mathf.Sin(t * 19f) * 9f : Mathf.Sin(t * 5f) * 3f);
                    // The pitch follows the slope of travel: descending gives a positive x angle
                    // (nose down), clamped to ±18°.
                    float dive = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(travel.normalized.y, -1f, 1f)) * Mathf.Rad2Deg, -18f, 18f);
                    // facing trails heading at a rate of 4 per second. That lag is what the bank
                    // above is measured from.
                    facing = Quaternion.Slerp(facing, heading, Mathf.Clamp01(Time.deltaTime * 4f));
                    var turned = facing * Quaternion.Euler(dive, 0f, turn);
                    // At a touch the glider is placed at the last pose that
                    // does not touch, found by halving between the two.
                    if (gust && Touches(at, turned))
                    {
                        float lo = 0f, hi = 1f;
                        for (int i = 0; i < 8; i++)
                        {
                            float mid = (lo + hi) * 0.5f;
                            if (Touches(Vector3.Lerp(stood, at, mid), Quaternion.Slerp(stoodTurn, turned, mid))) hi = mid; else lo = mid;
                        }
                        glider.transform.SetPositionAndRotation(Vector3.Lerp(stood, at, lo), Quaternion.Slerp(stoodTurn, turned, lo));
                        Chase();
                        Watch(wind);
                        break;
                    }
                    glider.transform.SetPositionAndRotation(at, turned);
                    // stood advances only on frames that moved and did not touch, so it always
                    // holds the last pose known to be clear.
                    stood = at;
                    stoodTurn = turned;
                }
                last = at;
                Chase();
                if (gust) { Blow(t, wind); Watch(wind); }
                yield return null;
            }
            if (gust && blowing != null) blowing.gameObject.SetActive(false);
        }

        // What shows the gust: lines of wind streaking along it and petals
        // tumbling through it, about the glider where it is now, thickest in
        // the middle of the gust.
        void Blow(float t, Vector3 wind)
        {
            if (blowing == null) return;
            if (!blowing.gameObject.activeSelf) blowing.gameObject.SetActive(true);
            var at = glider.transform.position;
            var windLook = Quaternion.LookRotation(wind, Vector3.up);
            // The effect ramps in over the first 12% of the gust and out over the last 10%; for
            // example, t = 0.06 gives 0.5.
            float thick = Mathf.Clamp01(t / 0.12f) * Mathf.Clamp01((1f - t) / 0.1f);
            for (int i = 0; i < windLines.Length; i++)
            {
                if (windLines[i] == null) continue;
                // Each line crosses from 11 upwind to 9 downwind in about 0.87 s, staggered by its
                // index.
                float u = Mathf.Repeat(Time.time * 1.15f + i * 0.383f, 1f);
                // Each line's offset comes only from its index, so it keeps the same lane from
                // frame to frame.
                var spot = new Vector3(Mathf.Sin(i * 2.4f) * 4.2f, Mathf.Cos(i * 1.7f) * 2.2f + 0.8f, Mathf.Sin(i * 0.9f) * 2f);
                windLines[i].SetPositionAndRotation(at + windLook * (spot + Vector3.forward * Mathf.Lerp(-11f, 9f, u)), windLook);
                // Thin at either end of its run, longer along the wind in the middle.
                float squeeze = Mathf.Sin(u * Mathf.PI) * thick;
                windLines[i].localScale = new Vector3(squeeze, squeeze, Mathf.Lerp(0.5f, 1.4f, squeeze));
            }
            for (int i = 0; i < windPetals.Length; i++)
            {
                if (windPetals[i] == null) continue;
                float u = Mathf.Repeat(Time.time * 0.8f + i * 0.29f, 1f);
                var adrift = new Vector3(Mathf.Sin(i * 1.9f + 1f) * 3.4f, Mathf.Cos(i * 2.3f) * 1.8f + 1f + Mathf.Sin(u * 9f + i) * 0.5f, 0f);
                windPetals[i].SetPositionAndRotation(at + windLook * (adrift + Vector3.forward * Mathf.Lerp(-10f, 10f, u)),
                    windLook * Quaternion.Euler(u * 720f + i * 40f, u * 300f, i * 30f));
                // Full size is reached once the sine passes 1/3, so the petal grows over about the
                // first 11% of its run and shrinks over the last 11%.
                windPetals[i].localScale = Vector3.one * (Mathf.Clamp01(Mathf.Sin(u * Mathf.PI) * 3f) * thick);  // growing in and shrinking away
            }
        }

        // The shape of the glider: every vertex of every active mesh under
        // it, brought into the glider's own frame.
        void LearnShape()
        {
            // The shape is learnt once, when the gust begins. Wing poses set later do not change
            // it.
            _shape.Clear();
            var frame = glider.transform;
            var meshes = glider.GetComponentsInChildren<MeshFilter>(false);
            for (int m = 0; m < meshes.Length; m++)
            {
                var mesh = meshes[m].sharedMesh;
                if (mesh == null) continue;
                if (mesh.isReadable)
                    foreach (var v in mesh.vertices)
                        _shape.Add(frame.InverseTransformPoint(meshes[m].transform.TransformPoint(v)));
                else
                {
                    // Not readable: the eight corners of its bounds stand in for it.
                    var b = mesh.bounds;
                    // Bits 0, 1 and 2 of i pick the sign for x, y and z, so i = 0..7 gives each
                    // corner of the box once.
                    for (int i = 0; i < 8; i++)
                        _shape.Add(frame.InverseTransformPoint(meshes[m].transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)))));
                }
            }
        }

        // Whether any point of the shape, at this pose, is past the wall's
        // face (x: the garden is at less) or inside the flower box.
        bool Touches(Vector3 at, Quaternion turn)
        {
            foreach (var p in _shape)
            {
                // Points are put back with position and rotation only, so the test matches the
                // drawn glider only while the glider's own scale is one.
                var q = at + turn * p;
                if (q.x > wallX || planter.Contains(q)) return true;
            }
            return false;
        }

        // The gust's watch: off to one side of the glider, above it and
        // upwind, looking at it a little ahead along the wind.
        void Watch(Vector3 wind)
        {
            if (gustView == null || !gustView.activeSelf) return;
            var watch = gustView.transform;
            // The watch sits 13 toward the garden side (world −x), 4.5 up and 5 upwind.
            var spot = glider.transform.position + Vector3.left * 13f + Vector3.up * WatchHigh - wind * 5f;
            // Eased after the glider, but set outright on the first frame.
            watch.position = _snapWatch ? spot : Vector3.Lerp(watch.position, spot, Mathf.Clamp01(Time.deltaTime * 3f));
            _snapWatch = false;
            // The aim is 2 ahead downwind and 0.6 above the glider.
            watch.rotation = Quaternion.LookRotation(glider.transform.position + wind * 2f + Vector3.up * 0.6f - watch.position, Vector3.up);
        }

        // Where along the flight t puts the glider: a Catmull-Rom spline
        // through the points, one unit of t per point.
        Vector3 Along(float t)
        {
            // With no points, every t gives the glider's own position, so Fly leaves it in place
            // for its whole length.
            if (flight.Length == 0) return glider.transform.position;
            // The first and last points are repeated as the outer control points, so the curve
            // passes through every point, including both ends; for example, t = 2.5 lies midway
            // between flight[2] and flight[3].
            int i = Mathf.Clamp(Mathf.FloorToInt(t), 0, flight.Length - 1);
            float f = t - i;
            var a = flight[Mathf.Max(0, i - 1)];
            var b = flight[i];
            var c = flight[Mathf.Min(flight.Length - 1, i + 1)];
            var d = flight[Mathf.Min(flight.Length - 1, i + 2)];
            return 0.5f * (2f * b + (-a + c) * f + (2f * a - 5f * b + 4f * c - d) * f * f + (-a + 3f * b - 3f * c + d) * f * f * f);
        }

        // The chase camera: behind the glider, above it and off to one side,
        // eased after it and looking at it.
        void Chase()
        {
            if (chaseView == null || !chaseView.activeSelf) return;
            var chase = chaseView.transform;
            var look = Vector3.ProjectOnPlane(-glider.transform.forward, Vector3.up).normalized;
            // The camera sits 9 behind, ChaseHigh up and 4 to the glider's left, since up crossed
            // with backward points left.
            var want = glider.transform.position + look * 9f + Vector3.up * ChaseHigh + Vector3.Cross(Vector3.up, look) * 4f;
            chase.position = Vector3.Lerp(chase.position, want, Mathf.Clamp01(Time.deltaTime * 3f));
            chase.rotation = Quaternion.LookRotation(glider.transform.position + Vector3.up * 1.2f - chase.position, Vector3.up);
        }

        // The catch: the silk line shows, the wings tear, the glider recoils
        // from where it hit and then drops, turning over, to where it lands,
        // the line stretched from the thorn to the bracket all the while.
        IEnumerator Catch()
        {
            var frame = glider.transform;
            var hit = frame.position;
            var turn = frame.rotation;
            var back = -(turn * Vector3.forward);
            if (line != null) line.gameObject.SetActive(true);
            glider.Tear();

            // One wing tears away quickly, the other flops over the rest of the fall.
            var torn = new Vector2(-18f, 82f);
            var spread = new Vector2(10f, 40f);
            StartCoroutine(Tween(0.35f, t =>
            {
                glider.Wing(1, Vector2.Lerp(glider.open, torn, t * t * (3f - 2f * t)));
            }));
            // Neither wing tween is awaited. The 2.4 s flop ends just before the recoil and fall
            // (0.22 + 2.3 s) are over.
            StartCoroutine(Tween(2.4f, t =>
            {
                glider.Wing(0, Vector2.Lerp(glider.open, spread, t * t * (3f - 2f * t)));
            }));

            // Thrown back from the hit, turned on its side with the nose dropping.
            var thrown = turn * Quaternion.Euler(-8f, 16f, -12f);
            var recoil = hit + back * 0.8f + Vector3.down * 0.3f;
            yield return Tween(0.22f, t =>
            {
                float a = Mathf.Sin(t * Mathf.PI * 0.5f);
                frame.SetPositionAndRotation(Vector3.Lerp(hit, recoil, a), Quaternion.Slerp(turn, thrown, a));
                Stretch();
            });
            yield return Tween(2.3f, t =>
            {
                // Down at once, across only after 30% of the fall, with a
                // shudder that dies out before it lands.
                float e = 1f - (1f - t) * (1f - t);
                // The height eases out (e = 0.75 at t = 0.5), while the sideways move waits until
                // t = 0.3 and then smoothsteps; for example, t = 0.65 gives u = 0.5.
                float u = Mathf.Clamp01((t - 0.3f) / 0.7f);
                u = u * u * (3f - 2f * u);
                // The shudder is 1.25 swings whose size falls to zero at t = 1, so the final frame
                // sets exactly landed and landedTurn.
                float shudder = Mathf.Sin(t * Mathf.PI * 2.5f) * (1f - t);
                Vector3 over = new Vector3(Mathf.Lerp(recoil.x, landed.x, u), Mathf.Lerp(recoil.y, landed.y, e), Mathf.Lerp(recoil.z, landed.z, u));
                over += Vector3.left * shudder * 1.2f;
                var overTurn = Quaternion.Slerp(thrown, landedTurn, t * t * (3f - 2f * t));
                frame.SetPositionAndRotation(over, overTurn * Quaternion.Euler(0f, 0f, shudder * 14f));
                Stretch();
            });
            if (line != null) line.gameObject.SetActive(false);

            glider.Wrecked();
            yield return Hold(0.5f);
        }

        // Stretches the silk line between the thorn and the bracket.
        void Stretch()
        {
            if (line == null || glider.thorn == null) return;
            var from = glider.thorn.transform.position;
            var to = bracket;
            line.position = (from + to) * 0.5f;
            var span = to - from;
            // When the thorn and bracket meet, the rotation and scale are left as they were
            // instead of building a look rotation from a zero vector.
            if (span.sqrMagnitude < 1e-6f) return;
            line.rotation = Quaternion.LookRotation(span.normalized, Vector3.up);
            // Scaled along its forward axis to the distance between the two ends.
            line.localScale = new Vector3(1f, 1f, span.magnitude);
        }

        // Snip looks to the ant's seat and works a moment; then everyone is
        // taken off the seats and climbs out over the nose, Roll first to
        // steady the others, then the ant, then Snip.
        IEnumerator Disembark(PartyMember[] members)
        {
            var ant = members[0];
            var roll = members[1];
            var snip = members[2];
            var snipBody = snip != null ? snip.GetComponent<Earwig>() : null;
            if (snipBody != null)
            {
                snipBody.LookAt(glider.antSeat.position, 0.9f);
                yield return Tween(0.8f, t => snipBody.Working = Mathf.Sin(t * Mathf.PI));
            }

            // Off the seats, where they are now.
            foreach (var member in _riders) { member.transform.SetParent(null, true); if (member.legs != null) member.legs.carried = false; }
            _riders.Clear();
            foreach (var member in members)
            {
                if (member == null) continue;
                var rollBody = member.GetComponent<Woodlouse>();
                if (rollBody != null) rollBody.Seated = false;
                var body = member.GetComponent<Earwig>();
                if (body != null) body.Seated = false;
            }

            // The tip of the nose, and the point on the ledge below and beyond it.
            var frame = glider.transform;
            Vector3 tip = frame.TransformPoint(new Vector3(0f, glider.antSeat.localPosition.y, glider.noseTip));
            // 1.6 beyond the nose tip, at the glider's own zero height.
            Vector3 down = frame.TransformPoint(new Vector3(0f, 0f, glider.noseTip + 1.6f));
            // Roll, where he steadies the others, faces the foot of the nose.
            var toFoot = Vector3.ProjectOnPlane(down - steady, Vector3.up);
            // The fallback, Roll's own ledge turn, is used when steady is within 0.01 of straight
            // above or below the foot of the nose.
            var faced = toFoot.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(toFoot.normalized, Vector3.up) : onLedgeTurn[1];
            // The count must be reset before the three climbers start.
            _outOfIt = 0;
            StartCoroutine(ClimbOut(roll, after: 0f, tip, down, steady, faced, steadies: true));
            StartCoroutine(ClimbOut(ant, after: 0.35f, tip, down, onLedge[0], onLedgeTurn[0], steadies: false));
            StartCoroutine(ClimbOut(snip, after: 0.7f, tip, down, onLedge[2], onLedgeTurn[2], steadies: false));
            while (_outOfIt < 3) yield return null;
        }

        IEnumerator ClimbOut(PartyMember member, float after, Vector3 tip, Vector3 down, Vector3 to, Quaternion facing, bool steadies)
        {
            yield return Hold(after);
            if (member != null)
            {
                var body = member.transform;
                var along = glider.transform.rotation;
                var from = body.position;
                // Along the nose to its tip, turning to the glider's heading.
                float length = (tip - from).magnitude;
                for (float done = 0f; done < length; done += 2.8f * Time.deltaTime)
                {
                    var was = body.position;
                    float u = done / length;
                    body.SetPositionAndRotation(
                        Vector3.Lerp(from, tip, u),
                        Quaternion.RotateTowards(body.rotation, along, 360f * Time.deltaTime));
                    if (member.controller != null)
                        member.controller.Led((body.position - was) / Mathf.Max(Time.deltaTime, 1e-4f), 0f, false);
                    yield return null;
                }
                // A hop down off the tip.
                yield return Tween(0.45f, t =>
                {
                    body.position = Vector3.Lerp(tip, down, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.5f;
                    body.rotation = along;
                });
                // A zero velocity stops the walk animation from the spar before party.Walk takes
                // over.
                if (member.controller != null) member.controller.Led(Vector3.zero, 0f, false);
                yield return party.Walk(member, to, 2.6f);
                yield return party.Turn(member, facing);
                // Only the steadying member strains, and the strain is not awaited: ClimbOut
                // counts Roll out while he is still straining.
                var rollBody = steadies ? member.GetComponent<Woodlouse>() : null;
                if (rollBody != null) StartCoroutine(Tween(1.8f, t => rollBody.Strained = Mathf.Sin(t * Mathf.PI) * 0.6f));
            }
            _outOfIt++;
        }

        IEnumerator Finish()
        {
            // Everyone is placed and handed back before the card shows. Playing stays true, and
            // FinishEnding waits, until the card is closed.
            CleanUp(handOver: true);
            if (card != null)
            {
                card.Show();
                while (card.Shown) yield return null;
            }
            Playing = false;
            flow.FinishEnding();
        }

        // Puts everything in its final state: riders off their seats, views
        // off, the glider wrecked on the ledge, the bird aside, the bodies
        // reset; on a hand-over the members are placed on the ledge and given
        // back to the game, and the camera blend and the rooms are restored.
        void CleanUp(bool handOver)
        {
            foreach (var member in _riders) if (member != null) { member.transform.SetParent(null, true); if (member.legs != null) member.legs.carried = false; }
            _riders.Clear();
            Show(null);
            if (line != null) line.gameObject.SetActive(false);
            if (blowing != null) blowing.gameObject.SetActive(false);
            glider.Flying = false;
            // Whether the scene ended, was skipped or was forgotten, the glider always ends
            // wrecked at its landed pose.
            glider.transform.SetPositionAndRotation(landed, landedTurn);
            glider.Wrecked();
            if (bird != null) bird.transform.SetPositionAndRotation(bird.aside, bird.asideTurn);
            var bodies = new[] { party.Ant, party.Member("roll"), party.Member("snip") };
            for (int i = 0; i < bodies.Length; i++)
            {
                var member = bodies[i];
                if (member == null) continue;
                var rollBody = member.GetComponent<Woodlouse>();
                if (rollBody != null) { rollBody.Seated = false; rollBody.Strained = 0f; }
                var body = member.GetComponent<Earwig>();
                if (body != null) { body.Seated = false; body.Working = 0f; }
                // Index i of bodies (ant, roll, snip) matches index i of onLedge and onLedgeTurn.
                if (handOver) party.Place(member, onLedge[i], onLedgeTurn[i]);
            }
            if (handOver)
            {
                foreach (var member in bodies) if (member != null) member.EndScene();
                party.Regroup();
                flow.view.Snap();
                // Clearing the previous state stops the follow camera from damping over from where
                // it was during the scene.
                flow.followCamera.PreviousStateIsValid = false;
            }
            if (_blend) { brain.DefaultBlend = _keptBlend; _blend = false; }
            if (_roomsAsked && rooms != null)
            {
                rooms.Both(false);
                _roomsAsked = false;
            }
            bubbles.Clear();
            // On a hand-over, Finish ends the playing after the chapter card.
            if (!handOver) Playing = false;
        }

        void Show(GameObject view)
        {
            foreach (var v in new[] { boardingView, crackView, chaseView, gustView, catchView, landingView, ledgeView })
                if (v != null) v.SetActive(v == view);
            // The gust's watch snaps to its spot on its first frame, and the
            // chase camera starts right behind the glider.
            if (view == gustView) _snapWatch = true;
            if (view == chaseView && chaseView != null)
            {
                var look = Vector3.ProjectOnPlane(-glider.transform.forward, Vector3.up).normalized;
                // The first placement leaves out the 4 to the left, so the camera eases sideways
                // over its first moments.
                chaseView.transform.position = glider.transform.position + look * 9f + Vector3.up * ChaseHigh;
                chaseView.transform.rotation = Quaternion.LookRotation(glider.transform.position - chaseView.transform.position, Vector3.up);
            }
        }

        void Update()
        {
            // Nothing is checked while the exterior is set, during the scene, before chapter 2, or
            // when no one is selected.
            if (flow != null && flow.exterior != null) return;
            if (Playing || story == null || story.Chapter != 2 || flow == null
                || !flow.IsPlaying || party == null || party.Selected == null) return;
            if (Time.time < _recovering) return;
            // The check fires at or below fallenBelow.
            if (party.Selected.transform.position.y > fallenBelow) return;
            // Fallen off the ledge: set everyone back on it, and wait two
            // seconds before checking again.
            _recovering = Time.time + 2f;
            StartCoroutine(BackOnTheLedge());
        }

        // Behind the curtain, the members who have joined are placed back on
        // the ledge and the camera is snapped to them.
        IEnumerator BackOnTheLedge()
        {
            var curtain = party.curtain;
            // The fades use unscaled time, so they run even when time is paused. Without a
            // curtain, everyone is placed on the first frame.
            for (float t = 0f; curtain != null && t < 1f; t += Time.unscaledDeltaTime / 0.25f) { curtain.alpha = t; yield return null; }
            if (curtain != null) curtain.alpha = 1f;
            var bodies = new[] { party.Ant, party.Member("roll"), party.Member("snip") };
            for (int i = 0; i < bodies.Length; i++)
            {
                var member = bodies[i];
                // Only members who have joined are put back.
                if (member != null && member.Joined) party.Place(member, onLedge[i], onLedgeTurn[i]);
            }
            party.Regroup();
            flow.view.Snap();
            flow.followCamera.PreviousStateIsValid = false;
            // One frame with the curtain fully up lets the camera settle before the fade-out.
            yield return null;
            for (float t = 0f; curtain != null && t < 1f; t += Time.unscaledDeltaTime / 0.35f) { curtain.alpha = 1f - t; yield return null; }
            if (curtain != null) curtain.alpha = 0f;
        }

        /// <summary>
        /// set always sees 0 first and exactly 1 last, and callers rely on that last call for exact
        /// end poses. The 0.01 floor makes a zero or negative length finish after one frame.
        /// </summary>
        static IEnumerator Tween(float seconds, System.Action<float> set)
        {
            float t = 0f;
            while (t < 1f)
            {
                set(t);
                yield return null;
                t += Time.deltaTime / Mathf.Max(seconds, 0.01f);
            }
            set(1f);
        }

        static IEnumerator Hold(float seconds)
        {
            // A zero or negative length returns without waiting a frame, so Roll's climb starts at
            // once.
            for (float t = 0f; t < seconds; t += Time.deltaTime) yield return null;
        }
    }
}
