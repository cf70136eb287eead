/*
 * Runs the cricket's part of the story: the stage he is in picks where he stands, what he does
 * when met and which story points he will take. Idle and Pose run each frame: Idle eases a set of
 * private weights (sing, shy, hop, bow, nod, listen, glad, look), and Pose turns those weights
 * into bone rotations and scales. The story scenes (Rehearse, GoToTheBox, Lesson, Hint) are
 * coroutines started through Act. Each scene moves the weights over time, changes Stage at its key
 * moment, and ends by hopping him to his next place. Settle restores his place and his line count
 * from a saved Stage, and Learn must run before anything reads the rest poses.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AntWorld
{
    // Chirp. He sits on his stage. When the ant comes near he turns shy and stops singing.
    // At the stool in front of the stage the party gathers and he sings for them, then goes
    // and waits on the shelf beside the music box. When Roll turns the crank he listens,
    // sings an answer, and goes back to his stage. Later he can sing beside the bird on the
    // window sill.
    public class Cricket : Creature
    {
        /// <summary>
        /// Public stages the story reads and sets. The private names below share their values: Box
        /// equals Rehearsed, Learned equals Invited, Glad equals Taught, so the two sets are used
        /// interchangeably.
        /// </summary>
        public const int Shy = 0, Rehearsed = 1, Invited = 2, Taught = 3, Sang = 4;
        private const int Stage_ = 0, Box = 1, Learned = 2, Glad = 3;
        /// <summary>
        /// Seconds in one round of his singing habit on the stage; he sings for the first 32% of
        /// each round.
        /// </summary>
        private const float Round = 7.5f;

        [Header("His parts")]
        public Transform body;
        [Tooltip("His wings, left and right: folded over his back, raised and trembling when he sings.")]
        public Transform[] wings = new Transform[0];
        [Tooltip("His big hind legs, left and right: they swing about their own x when he hops.")]
        public Transform[] hindLegs = new Transform[0];
        [Tooltip("His four other legs.")]
        public Transform[] legs = new Transform[0];
        public Transform[] antennae = new Transform[0];
        public Transform[] eyes = new Transform[0];
        public float bodyHeight = 0.5f;
        public Quaternion stageTurn = Quaternion.identity;
        public Quaternion perchTurn = Quaternion.identity;
        public Quaternion windowTurn = Quaternion.identity;

        [Header("His places")]
        public Vector3 stagePlace;
        [Tooltip("Where he waits on the shelf beside the music box, once he has been asked.")]
        public Vector3 perchPlace;
        [Tooltip("Where he sings with the bird, on the window sill.")]
        public Vector3 windowPlace;
        [Tooltip("Where he goes out of sight from his stage: the back of the doll's house.")]
        public Vector3 backstage;
        [Tooltip("Where the three of them stand to listen: the ant, Roll, Snip.")]
        public Vector3[] seats = new Vector3[3];

        [Header("His audience")]
        [Tooltip("The place beside the stool in front of his stage: the ant's.")]
        public StoryPoint audience;
        [Tooltip("The music box, its crank (Roll's work), and where Roll stands to turn it.")]
        public MusicBox musicBox;
        public StoryPoint crank;
        public Vector3 cranker;
        public Quaternion crankerTurn = Quaternion.identity;
        [Tooltip("What the ant thinks of when the box plays and Chirp is not there: the box playing, and him listening by it.")]
        public Bubble missing = new Bubble();

        [Header("His voice")]
        public AudioSource voice;
        public AudioClip song;
        public AudioClip answer;
        public float hopSpeed = 6f;

        /// <summary>
        /// Pose weights, each mostly kept between 0 and 1 (hop runs from -0.4 for a crouch to 1 for
        /// mid-air). _habit is the clock for the singing round and _look is head yaw in degrees.
        /// </summary>
        private float _sing, _shy, _hop, _bow, _nod, _listen, _glad, _habit, _look;
        private Vector3 _lookAt;
        private float _lookUntil = -1f;

        /// <summary>
        /// Content from Box onward, that is, once he has given his show.
        /// </summary>
        public override bool Content => Stage >= Box;

        protected override void Settle()
        {
            Learn();
            _sing = _shy = _hop = _bow = _nod = _listen = _glad = _habit = _look = 0;
            _lookUntil = -1;
            // A save taken after the show but before he reached the shelf resumes with him already
            // waiting there.
            if (Stage == Box) Stage = Learned;
            // The saved line count is only rewritten if he has spoken before. It becomes the Say
            // index Meet would use for this stage plus one: Shy gives 1, Learned 2, Taught 3 and
            // Sang 4.
            if (story != null && story[id + ".says"] > 0)
                story[id + ".says"] = (Stage == Shy ? 0 : Stage == Learned ? 1 : Stage == Glad ? 2 : 3) + 1;
            if (Stage == Learned) transform.SetPositionAndRotation(perchPlace, perchTurn);
            else if (Stage == Sang) transform.SetPositionAndRotation(windowPlace, windowTurn);
            else transform.SetPositionAndRotation(stagePlace, stageTurn);
        }

        private Quaternion[] _wingRest, _hindRest, _legRest, _antennaRest;
        private Quaternion _headRest;
        private Vector3[] _eyeRest;
        private bool _learned, _quiet;

        /// <summary>
        /// Records each part's rest pose once. Pose multiplies its offsets onto these, so Learn
        /// runs before every Pose; eye entries must not be null.
        /// </summary>
        private void Learn()
        {
            if (_learned) return;
            _learned = true;
            _wingRest = RestOf(wings);
            _hindRest = RestOf(hindLegs);
            _legRest = RestOf(legs);
            _antennaRest = RestOf(antennae);
            _headRest = head != null ? head.localRotation : Quaternion.identity;
            _eyeRest = new Vector3[eyes.Length];
            for (int i = 0; i < eyes.Length; i++) _eyeRest[i] = eyes[i].localScale;
        }

        protected override void Idle()
        {
            float dt = Time.deltaTime;
            float look = 0;
            // The look target is eased even while a scene is acting, so heads set inside scenes
            // still turn smoothly.
            if (Time.time < _lookUntil)
            {
                var at = transform.InverseTransformPoint(_lookAt);
                // Yaw of the target in his own space, clamped to ±70 degrees; for example a point
                // straight to his right gives 90, held at 70.
                look = Mathf.Clamp(Mathf.Atan2(at.x, at.z) * Mathf.Rad2Deg, -70, 70);
            }
            _look = Mathf.MoveTowards(_look, look, dt * 240);

            if (Acting) return;
            var ant = Lead;
            // Near means the lead is within 7 units, compared on squared distances.
            bool near = ant != null && (ant.Centre - transform.position).sqrMagnitude < 7f * 7f;

            if (Stage == Shy)
            {
                _shy = Mathf.MoveTowards(_shy, near ? 1 : 0, dt * 3);
                // While the ant is close he hushes once (_quiet stops repeated Stop calls), fades
                // his singing and skips the habit below, so the round clock pauses too.
                if (near) { if (!_quiet && voice != null && voice.isPlaying) voice.Stop(); _quiet = true; _sing = Mathf.MoveTowards(_sing, 0, dt * 6); return; }
                _quiet = false;
            }
            else _shy = Mathf.MoveTowards(_shy, 0, dt * 3);

            // On the shelf he neither sings nor advances the habit clock.
            if (Stage == Learned) return;                          // waiting on the shelf

            _habit += dt;
            // Example: with _habit at 9, phase is 1.5 / 7.5 = 0.2, under 0.32, so he is singing.
            // After Settle resets _habit, the first frame gives phase dt/Round, so the clip starts
            // at once.
            float phase = (_habit % Round) / Round;
            bool sings = phase < 0.32f;
            // This starts the clip as the round wraps back to zero, once: on the frame that takes
            // the round from its start (or from before it) past it. Only in the Shy stage; other
            // stages still move as if singing, with no sound.
            if (sings && phase > 0f && phase - dt / Round <= 0f && voice != null && song != null && Stage == Shy)
                voice.PlayOneShot(song, 0.55f);
            // Out of the sung part, the weight fades at 4 per second rather than dropping.
            _sing = sings ? Mathf.Min(1f, Arc(phase / 0.32f) * 2f) : Mathf.MoveTowards(_sing, 0, dt * 4);
        }

        public override bool PointOpen(StoryPoint point)
        {
            if (Acting) return false;
            // The stool is only offered before the show; the crank only while the box is silent.
            if (point == audience) return Stage == Shy;
            if (point == crank) return musicBox != null && !musicBox.Playing;
            return false;
        }

        public override string PointNeeds(StoryPoint point, Interactor who)
        {
            // An empty string means this interactor fits; otherwise it names who is needed.
            if (point == audience) return who.IsAnt ? "" : "ant";
            if (point == crank) return who.Who == "roll" ? "" : "roll";
            return "";
        }

        public override void AtPoint(StoryPoint point, Interactor who)
        {
            if (Acting) return;
            if (point == audience)
            {
                if (who.IsAnt) Act(Rehearse(who));
                else who.Do(who.Fail(audience.transform.position, "ant"));
            }
            else if (point == crank)
            {
                if (who.Who != "roll") who.Do(who.Fail(crank.transform.position, "roll"));
                else if (Stage == Learned) Act(Lesson(who));
                else Act(Hint(who));
            }
        }

        protected override void Meet(Interactor player, string offered)
        {
            switch (Stage)
            {
                case Shy:
                    Say(0);
                    _lookAt = audience != null ? audience.transform.position : transform.position;
                    _lookUntil = Time.time + 1.2f;
                    break;
                case Rehearsed:
                    // Offered anything after the show, he shakes his head (a negative nod) and
                    // speaks. With nothing offered he goes to the box.
                    if (offered.Length > 0) Act(NoThanks());
                    else Act(GoToTheBox());
                    break;
                case Learned:
                    Say(1);
                    break;
                case Taught:
                    Say(2);
                    break;
                // Covers Sang and any stage not listed: a bow, then his last line.
                default:
                    Act(Bow());
                    break;
            }
        }

        private IEnumerator NoThanks()
        {
            yield return Over(0.5f, t => _nod = -Arc(t) * 0.5f);
            Say(1);
        }

        private IEnumerator Bow()
        {
            yield return Over(0.8f, t => _bow = Arc(t));
            Say(3);
        }

        // The little show. Everybody gathers in front of the doll's house, he sings, and then
        // goes to wait by the music box.
        private IEnumerator Rehearse(Interactor who)
        {
            Hush();
            if (voice != null) voice.Stop();
            var party = who.Party;
            // The camera overview runs alongside the gathering rather than being waited on.
            if (party != null) StartCoroutine(party.Overview(24f, 1.7f, 0.8f));

            var gathered = new List<PartyMember>();
            if (party != null)
            {
                // Member i gets seats[i]. Members past the seat count are left out, as are those
                // not joined, busy with a job, scripted or inactive.
                for (int i = 0; i < party.members.Length && i < seats.Length; i++)
                {
                    var m = party.members[i];
                    if (m == null || !m.Joined || m.Job != null || m.Scripted || !m.gameObject.activeInHierarchy) continue;
                    m.BeginScene();
                    gathered.Add(m);
                }
                // Each of them walks to the place chosen for him at the same time,
                // and then each of them is turned to face the stage: the ant, Roll, Snip.
                var runs = new List<Coroutine>();
                foreach (var m in gathered)
                {
                    int seat = System.Array.IndexOf(party.members, m);
                    runs.Add(StartCoroutine(party.Walk(m, seats[seat], 3f, 0)));
                }
                // All walks run at once, and the scene waits for the last one; the turns that
                // follow go one member at a time.
                foreach (var run in runs) yield return run;
                foreach (var m in gathered) yield return party.Turn(m, Party.Facing(m.transform, transform.position), 260f);
            }
            _lookAt = who.Centre;
            _lookUntil = Time.time + 1.5f;

            // His shyness eases from full to half before he sings, and falls to zero during the
            // song.
            yield return Over(0.8f, t => { _shy = 1 - 0.5f * t; });
            who.Nod(22, 0.5f);
            yield return Wait(0.6f);

            if (voice != null && song != null) voice.PlayOneShot(song, 0.8f);
            yield return Over(2.6f, t => { _sing = Mathf.Min(1f, Arc(t) * 2.2f); _shy = 0.5f * (1 - t); });
            _sing = 0;
            // The stage moves to Box only after the song, so an interruption before this leaves
            // him Shy.
            Stage = Box;

            who.Nod(26, 0.45f);
            // Roll and Snip only react if they are in the party and were gathered for this scene.
            var roll = party != null && party.Member("roll") != null && gathered.Contains(party.Member("roll")) ? party.Member("roll").GetComponent<Woodlouse>() : null;
            var snip = party != null && party.Member("snip") != null && gathered.Contains(party.Member("snip")) ? party.Member("snip").GetComponent<Earwig>() : null;
            if (roll != null)
            {
                yield return roll.Clap(2, true);
                yield return Wait(0.25f);
                yield return roll.Clap(3, false);
            }
            if (snip != null) yield return snip.Nod();
            yield return Over(0.9f, t => { _bow = Arc(t); _glad = t; });
            Say(1);

            yield return Wait(0.6f);
            foreach (var m in gathered) m.EndScene();
            if (party != null) yield return party.OverviewDone(0.8f);
            yield return Wait(2.4f);
            // The show ends by walking him straight into the move to the shelf.
            yield return GoToTheBox();
        }

        // He nods and goes round the back of the doll's house to wait on the shelf.
        private IEnumerator GoToTheBox()
        {
            // t * 2 % 1 runs the nod curve from 0 to 1 twice within the 0.6 seconds.
            yield return Over(0.6f, t => _nod = Arc(t * 2 % 1));    // a little nod, and that is that
            // Stage is set before the hop, so a Settle during the hop puts him on the perch.
            Stage = Learned;
            _glad = 1;
            yield return Hop(backstage);
            // He hops only to the back of the doll's house and then appears on the shelf.
            transform.SetPositionAndRotation(perchPlace, perchTurn);
        }

        // The box itself: Roll winds it, and he listens from the shelf.
        private IEnumerator Lesson(Interactor who)
        {
            Hush();
            var member = who.member;
            // Assumes the crank was used by a party member with a party, and that a music box is
            // set (PointOpen only opens the crank when it is).
            var party = member.Party;
            var roll = who.Creature as Woodlouse;
            member.BeginScene();
            StartCoroutine(party.Overview(32f, 2f, 0.8f));
            yield return party.Walk(member, cranker, 3f);
            yield return party.Turn(member, crankerTurn, 260f);
            _lookAt = musicBox.transform.position;
            // Twelve seconds of looking at the box, enough to cover the winding and the tune.
            _lookUntil = Time.time + 12;

            // Wind reports its turns to Roll's cranking pose; -1 afterwards releases it.
            yield return musicBox.Wind(2.5f, 2f, turns => { if (roll != null) roll.Cranking = turns; });
            if (roll != null) roll.Cranking = -1;
            if (story != null) story["musicbox"] = 1;
            // The tune is started separately so his listening sway can run alongside it; the scene
            // then waits for the tune to finish.
            var playing = StartCoroutine(musicBox.Play());
            // sin(6πt) gives three full head tilts over 3 seconds, with the swing shrinking to 70%
            // by the end.
            yield return Over(3f, t => { _listen = Mathf.Sin(t * Mathf.PI * 6) * (1 - t * 0.3f); });
            yield return playing;
            _listen = 0;
            member.EndScene();
            StartCoroutine(party.OverviewDone(1.2f));

            // And he sings an answer.
            yield return Over(0.4f, t => _shy = 0.3f * t);
            if (voice != null && answer != null) voice.PlayOneShot(answer, 0.85f);
            yield return Over(1.6f, t => { _sing = Mathf.Min(1f, Arc(t) * 2f); _shy = 0.3f * (1 - t); });
            _sing = 0;
            Stage = Taught;
            Say(2);
            yield return Over(1f, t => { _glad = 1; _bow = Arc(t); });
            yield return Wait(1.6f);

            // A point 3 units behind the perch along its facing; he hops there, then appears back
            // on his stage.
            var spot = perchPlace + perchTurn * Vector3.back * 3;
            yield return Hop(spot);
            transform.SetPositionAndRotation(stagePlace, stageTurn);
        }

        // The box played while he is not waiting by it: the ant thinks of him.
        private IEnumerator Hint(Interactor who)
        {
            var member = who.member;
            var party = member.Party;
            var roll = who.Creature as Woodlouse;
            member.BeginScene();
            StartCoroutine(party.Overview(32f, 2f, 0.8f));
            yield return party.Walk(member, cranker, 3f);
            yield return party.Turn(member, crankerTurn, 260f);
            yield return musicBox.Wind(2.5f, 2f, turns => { if (roll != null) roll.Cranking = turns; });
            if (roll != null) roll.Cranking = -1;
            if (story != null) story["musicbox"] = 1;
            // The same winding as the lesson, but with nobody listening, and no song answers it.
            yield return musicBox.Play();
            member.EndScene();
            StartCoroutine(party.OverviewDone(1.2f));

            var leader = party.Ant;
            var hands = leader != null ? leader.hands : null;
            // Afterwards the leader, if the party has one with hands, thinks the missing bubble.
            if (hands != null) hands.Think(missing);
        }

        private IEnumerator Hop(Vector3 to)
        {
            Vector3 from = transform.position;
            var at = Vector3.ProjectOnPlane(to - from, Vector3.up);
            // Faces the way he is going on the level, skipping the turn when the move is almost
            // straight up or nothing.
            if (at.sqrMagnitude > 0.0001f) yield return TurnTo(Quaternion.LookRotation(at.normalized), 400f);

            float distance = (to - from).magnitude;
            // One hop per 4 units or part of one. Example: 10 units gives 3 hops of about 3.33,
            // each lasting max(0.25, 3.33 / 6) ≈ 0.56 s and rising max(0.8, 3.33 × 0.35) ≈ 1.17.
            int hops = Mathf.Max(1, Mathf.CeilToInt(distance / 4f));
            for (int i = 0; i < hops; i++)
            {
                Vector3 a = Vector3.Lerp(from, to, i / (float)hops), b = Vector3.Lerp(from, to, (i + 1) / (float)hops);
                // A short crouch (negative hop), the jump with hop falling from 1 to 0.6, then the
                // landing settling from 0.6 to 0.
                yield return Over(0.12f, t => _hop = -0.4f * t);
                yield return Over(Mathf.Max(0.25f, (b - a).magnitude / hopSpeed), t =>
                {
                    transform.position = Vector3.Lerp(a, b, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * Mathf.Max(0.8f, (b - a).magnitude * 0.35f);
                    _hop = 1 - 0.4f * t;
                });
                yield return Over(0.12f, t => _hop = Mathf.Lerp(0.6f, 0, t));
            }
            _hop = 0;
        }

        // He hops up onto the window sill where the bird is.
        public IEnumerator ComeToTheWindow(Vector3 from)
        {
            // Places him at the starting point first, so the hop begins from there wherever he
            // was.
            transform.position = from;
            yield return Hop(windowPlace);
            yield return TurnTo(windowTurn, 300f);
        }

        // Beside the bird, on the window sill: an answer, after a moment's doubt if he is unsure.
        public IEnumerator SingTheAnswer(bool unsure, Vector3 friends)
        {
            if (unsure)
            {
                yield return Over(0.6f, t => _shy = 0.7f * t);
                _lookAt = friends;
                _lookUntil = Time.time + 1f;
                yield return Wait(1.1f);
                yield return Over(0.3f, t => _shy = 0.7f * (1 - t));
            }
            if (voice != null && answer != null) voice.PlayOneShot(answer, 0.9f);
            yield return Over(1.6f, t => _sing = Mathf.Min(1f, Arc(t) * 2f));
            _sing = 0;
        }

        /// <summary>
        /// Starts the answer from this component without waiting on it and with no doubt first.
        /// </summary>
        public void Sing() => StartCoroutine(SingTheAnswer(false, Vector3.zero));
        public void Wave(float how) => _bow = Mathf.Clamp01(how);
        /// <summary>
        /// Sets the stage only, without moving him or changing what he says.
        /// </summary>
        public void Became(int stage) => Stage = stage;

        /// <summary>
        /// Sets a held pose for a named look and applies it at once. Any other name leaves every
        /// weight at zero. The habit clock is left alone.
        /// </summary>
        public void Strike(string look)
        {
            Learn();
            _sing = _shy = _hop = _bow = _nod = _listen = _glad = _look = 0;
            if (look == "sing") _sing = 1;
            else if (look == "shy") _shy = 1;
            else if (look == "glad") { _glad = 1; _bow = 0.4f; }
            else if (look == "listen") _listen = 0.6f;
            Pose();
        }

        public override void Pose()
        {
            Learn();
            float idle = Mathf.Sin(Clock * 2) * 0.012f;
            // Fast wing shiver, scaled by how much he is singing.
            float tremble = _sing * Mathf.Sin(Clock * 60);
            // Shy lowers him, only the upward part of hop lifts him, and singing raises him
            // slightly.
            body.localPosition = new Vector3(0, bodyHeight + idle - 0.08f * _shy + 0.1f * Mathf.Max(0, _hop) + 0.04f * _sing, 0);
            body.localRotation = Quaternion.Euler(
                -10 * _sing + 12 * _shy + 22 * _bow - 18 * Mathf.Max(0, _hop) + 8 * Mathf.Min(0, _hop) - 6 * _glad,
                0, 0);
            if (head != null)
                head.localRotation = _headRest * Quaternion.Euler(-14 * _sing + 18 * _shy + 20 * _nod, _look + 18 * _shy * Mathf.Sign(Mathf.Sin(Clock * 0.7f) + 0.001f), _listen * 14);
            for (int i = 0; i < wings.Length; i++)
            {
                // Wing 0 is the left one; every later wing mirrors as the right.
                float side = i == 0 ? -1 : 1;
                wings[i].localRotation = _wingRest[i] * Quaternion.Euler(-34 * _sing + tremble * 6 - 6 * _shy, side * 10 * _sing, side * (-14 * _sing + tremble * 4));
            }
            for (int i = 0; i < hindLegs.Length; i++) hindLegs[i].localRotation = _hindRest[i] * Quaternion.Euler(
                -40 * Mathf.Max(0, _hop) + 16 * Mathf.Max(0, -_hop) + 6 * _shy, 0, 0);
            for (int i = 0; i < legs.Length; i++)
            {
                // Even legs are left and odd ones right; only the first two count as front legs
                // for bowing and shyness.
                float side = i % 2 == 0 ? -1f : 1f, front = i < 2 ? 1f : 0f;
                legs[i].localRotation = _legRest[i] * Quaternion.Euler(
                    -30 * Mathf.Max(0, _hop) - 40 * _bow * front + 10 * _shy * front, side * 30 * _bow * front, 0);
            }
            for (int i = 0; i < antennae.Length; i++) antennae[i].localRotation = _antennaRest[i] * Quaternion.Euler(
                Mathf.Sin(Clock * 2.3f + i * 2) * 8 + 30 * _shy - 14 * _sing + tremble * 3, Mathf.Sin(Clock * 1.6f + i) * 10, 0);

            // Shyness narrows the blink opening to 60%, and gladness widens it by 15%.
            float open = Blink() * (1 - 0.4f * _shy) * (1 + 0.15f * _glad);
            for (int i = 0; i < eyes.Length; i++) eyes[i].localScale = Vector3.Scale(_eyeRest[i], new Vector3(1, open, 1));
        }
    }
}
