/*
 * An earwig character who sits beside a torn seam until she is handed the repair strand, then sews
 * it up and joins the player's party. Her look is kept as a set of float channels, mostly zero to
 * one. Idle, React, the scene coroutines and the story-facing properties write these channels, and
 * Pose reads them to set every bone from the rest rotations that Learn records. Settle rebuilds
 * her state from the story's stage, so a load puts the seam, her flags and her place back in line
 * with Torn or Mended.
 */
using System.Collections;
using UnityEngine;
using Y = UnityEngine.Mathf;

namespace AntWorld
{
    public class Earwig : Creature
    {
        /// <summary>
        /// Stage values; Content and Settle compare against Mended with &gt;=.
        /// </summary>
        public const int Torn = 0, Mended = 1;
        /// <summary>
        /// Line indices passed to Say: Seam when she is asked or offered the wrong thing, Glad once
        /// she is mended.
        /// </summary>
        private const int Seam = 0, Glad = 1;
        /// <summary>
        /// Length in seconds of one round of her idle habit in Idle.
        /// </summary>
        private const float Round = 7f;

        [Header("Her parts")]
        public Transform body;
        [Tooltip("The segments of her abdomen, from the waist to the tip. They curl up one after the other.")]
        public Transform[] abdomen = new Transform[0];
        [Tooltip("Her pincers, left and right, at the tip of her abdomen. They open about their own y.")]
        public Transform[] pincers = new Transform[0];
        public Transform[] antennae = new Transform[0];
        public Transform[] eyes = new Transform[0];
        [Tooltip("Her six legs. The first pair hold her work.")]
        public Gait gait = new Gait();
        public float bodyHeight = 0.42f;
        [Tooltip("A bit of teal wool in her jaws while she sews. Hidden otherwise.")]
        public GameObject strandHeld;

        [Header("Her places")]
        public Vector3 home;
        public Quaternion homeTurn = Quaternion.identity;
        [Tooltip("The rabbit's seam: open, and sewn up. One of them shows.")]
        public Transform seamOpen, seamMended;
        /// <summary>
        /// The world point she looks at when asked about her trouble with nothing offered.
        /// </summary>
        public Vector3 seam;

        [Header("Coming along")]
        [Tooltip("A line at the foot of the screen when she has joined: how to be her. "
            + "{0} is her key, {1} the ant's.")]
        public string howToBeHer = "Press {0} to be Snip, {1} to be the ant";
        public string howToBeHerPad = "{0} and {1} change who you are";
        public string howToBeHerByPicture = "Hold {0} and click a picture to be Snip or the ant";
        /// <summary>
        /// Default speed for Go. The walk after mending uses 0.8 of it, 2.72 with the default.
        /// </summary>
        public float walkSpeed = 3.4f;

        // How she looks, in floats.
        private float _stride, _walking, _curl, _open, _work, _bob, _pat, _sigh,
            _search, _nod, _shake, _look, _low, _tuck, _lean, _habit, _amused;
        /// <summary>
        /// Deadlines in Time.time; -1 means nothing pending.
        /// </summary>
        private float _lookUntil = -1f, _noUntil = -1f, _nodUntil = -1f;
        private Vector3 _lookAt;
        /// <summary>
        /// Rest poses captured once by Learn, one entry for each part, so the part arrays must keep
        /// their lengths after the first Learn.
        /// </summary>
        private Quaternion[] _abdomenRest, _pincerRest, _antennaRest;
        private Quaternion _headRest;
        private Vector3[] _eyeRest;
        private bool _learned;
        public override bool Content => Stage >= Mended;
        /// <summary>
        /// While travelling she is reported at home rather than wherever her body stands.
        /// </summary>
        public override Vector3 MapPlace => Travels ? home : transform.position;

        protected override void Settle()
        {
            Learn();
            _stride = _walking = _curl = _open = _work = _bob = _pat = _sigh
                = _search = _nod = _shake = _look = _low = _tuck = _lean = _habit = _amused = 0;
            _lookUntil = _noUntil = _nodUntil = -1;
            if (strandHeld != null) strandHeld.SetActive(false);
            bool sewn = Stage >= Mended;
            if (seamOpen != null) seamOpen.gameObject.SetActive(!sewn);
            if (seamMended != null)
            {
                seamMended.gameObject.SetActive(sewn);
                // Repair hides the stitches and reveals them one by one, so they are all switched
                // back on here.
                foreach (Transform st in seamMended) st.gameObject.SetActive(true);
            }
            // Idle and Repair both shrink the open seam, so its size is put back.
            if (seamOpen != null) seamOpen.localScale = Vector3.one;
            // Keeps the party flag consistent with a mended stage.
            if (sewn && story != null && story["party.snip"] == 0) story["party.snip"] = 1;
            // A line she has already said is remembered as the one for her present stage.
            if (story != null && story[id + ".says"] > 0)
                story[id + ".says"] = (sewn ? Mended : Torn) + 1;
            // Only while torn is she pinned to her spot; once mended she may be elsewhere with the
            // party.
            if (!sewn) transform.SetPositionAndRotation(home, homeTurn);
        }

        void Learn()
        {
            // Repeated calls from Settle, Strike and Pose would otherwise record an already posed
            // body as the rest pose.
            if (_learned) return;
            _learned = true;
            _abdomenRest = RestOf(abdomen);
            _pincerRest = RestOf(pincers);
            _antennaRest = RestOf(antennae);
            _headRest = head != null ? head.localRotation : Quaternion.identity;
            _eyeRest = new Vector3[eyes.Length];
            for (int i = 0; i < eyes.Length; i++) _eyeRest[i] = eyes[i].localScale;
        }

        protected override void Idle()
        {
            float dt = Time.deltaTime;
            // Travelling with her party, she crouches and tucks up along with her party member.
            PartyMember me = Member;
            if (me != null && Travels && me.gameObject.activeInHierarchy && !Acting)
            {
                // Both rates are dt/0.12, so a full change from 0 to 1 takes 0.12 seconds.
                _low = Y.MoveTowards(_low, me.Crouch, dt / 0.12f);
                _tuck = Y.MoveTowards(_tuck, me.Airborne ? 1 : 0, dt / 0.12f);
            }

            // Facing a word near her, which is how an earwig looks at anything.
            float turn = 0;
            if (Time.time < _lookUntil)
            {
                // Atan2(x, z) of the local point gives the yaw to it, positive to her right. A
                // point at local (1, 0, 1) gives 45°, and anything wider is held at 65°.
                Vector3 d = transform.InverseTransformPoint(_lookAt);
                turn = Y.Clamp(Y.Atan2(d.x, d.z) * Mathf.Rad2Deg, -65, 65);
            }
            // Turns at 260° per second towards the target, then back to 0 once the look has run
            // out.
            _look = Y.MoveTowards(_look, turn, dt * 260);

            // The look is updated before this return, so a look still works while a scene is
            // playing.
            if (Acting) return;
            // The argument runs from 0 to 1 over the 0.6 seconds before _noUntil. Afterwards the
            // shake fades at 6 per second instead of stopping at once.
            _shake = Time.time < _noUntil ? Arc(1 - (_noUntil - Time.time) / 0.6f)
                : Y.MoveTowards(_shake, 0, dt * 6);
            // The nod has a 0.45 second window and drops straight to 0 when that ends.
            _nod = Time.time < _nodUntil ? Arc(1 - (_nodUntil - Time.time) / 0.45f) : 0;

            // Her day, when she is just there: work, glance about, sigh.
            if (Stage != Torn || Travels) return;
            _habit += dt;
            // Phase is the fraction of the 7 second round. At _habit = 10 the phase is 3/7 ≈ 0.43,
            // which is past work (ends at 0.36) and lean (ends at 0.4). Search is then sin(0.11 ·
            // 2π) ≈ 0.64.
            float period = Round, phase = (_habit % period) / period;
            _work = phase < 0.36f ? Arc(phase / 0.36f) : 0;
            _lean = phase < 0.4f ? Arc(phase / 0.4f) * 0.6f : 0;
            // Search is one full sine wave across phases 0.4–0.66, about 1.8 seconds, so the head
            // glances one way and then the other.
            _search = phase >= 0.4f && phase < 0.66f
                ? Y.Sin((phase - 0.4f) / 0.26f * 2f * Y.PI) : 0;
            // Phases 0.66–0.68 and 0.92–1 are left quiet between the beats.
            _sigh = phase >= 0.68f && phase < 0.92f ? Arc((phase - 0.68f) / 0.24f) : 0;
            // The open seam pulls in by a quarter of the work value, as if she were drawing it
            // together.
            if (seamOpen != null) seamOpen.localScale = Vector3.one * (1 - 0.25f * _work);
        }

        public override void React(string how, Vector3 at)
        {
            // Any other word is ignored.
            switch (how)
            {
                case "nod":
                    _nodUntil = Time.time + 0.45f;
                    break;
                case "look":
                    _lookAt = at;
                    _lookUntil = Time.time + 1.1f;
                    break;
                case "no":
                    _noUntil = Time.time + 0.6f;
                    break;
                case "strain":
                    // Only when she is not already acting, so a strain never cuts into a running
                    // scene.
                    if (!Acting) Act(Try());
                    break;
            }
        }

        protected override void Meet(Interactor player, string offered)
        {
            // Once mended she has nothing more to react to here.
            if (Stage != Torn) return;
            // Only the repair strand mends her. Any other non-empty offer gets the refusal, and an
            // empty offer means plain talk.
            if (offered == "bedroom.repair_strand") Act(Repair(player));
            else if (offered.Length > 0) Act(NotThat(player));
            else
            {
                Say(Seam);
                _lookAt = seam;
                _lookUntil = Time.time + 1f;
            }
        }

        /// <summary>Marks the tip as known and puts up the line that tells how to be her.</summary>
        public void TellHowToBeHer(Interactor player)
        {
            // The flag is set even when there is no player or HUD to show the tip.
            if (story != null) story["tutor.snip"] = 1;
            if (player == null || player.hud == null) return;
            // The three templates, the action name and the keyboard path go to Party.HowToBe, and
            // the text it returns goes to the HUD tip.
            player.hud.Tip(Party.HowToBe(howToBeHer, howToBeHerPad,
                howToBeHerByPicture, "SelectSnip", "<Keyboard>/3"), 9f);
        }

        IEnumerator NotThat(Interactor player)
        {
            // The habit channels are cleared so the idle cycle's pose does not show through the
            // scene.
            _work = _lean = _search = _sigh = 0;
            yield return TurnTo(player.Centre, 360);
            yield return Over(0.6f, t => _shake = Arc(t));
            Say(Seam);
            yield return Wait(0.4f);
            yield return TurnTo(homeTurn, 300);
        }

        IEnumerator Try()
        {
            // A 0.8 second strain: lean and work ramp up to 1 together, then back down.
            yield return Over(0.4f, t => { _lean = t; _work = t; });
            yield return Over(0.4f, t => { _lean = 1 - t; _work = 1 - t; });
        }

        IEnumerator Repair(Interactor player)
        {
            // Clears the habit channels, takes the strand and sets the stage before any yield, so
            // the result stands even if the animation stops early.
            Hush();
            _work = _lean = _search = _sigh = 0;
            if (player.inventory != null) player.inventory.Take("bedroom.repair_strand");
            Stage = Mended;   // The row is true from this line, whatever is left of the scene.
            player.Nod(24f, 0.4f);

            yield return TurnTo(player.Centre, 360);
            yield return Over(0.4f, t => _nod = Arc(t));
            if (strandHeld != null) strandHeld.SetActive(true);
            yield return TurnTo(homeTurn, 320);

            // Take the strand from the jaws and work it in: a little and faster than a day's work.
            yield return Over(0.5f, t =>
            {
                _work = Smooth(t);
                _lean = Smooth(t);
                if (seamOpen != null) seamOpen.localScale = Vector3.one * (1 - 0.4f * t);
            });
            // The needle passes along it, and the pieces are there one after another.
            if (seamMended != null)
            {
                seamMended.gameObject.SetActive(true);
                foreach (Transform st in seamMended) st.gameObject.SetActive(false);
                // One stitch appears every 0.42 seconds, each with a head bob, so five stitches
                // take 2.1 seconds.
                for (int i = 0; i < seamMended.childCount; i++)
                {
                    yield return Over(0.42f, t => _bob = Arc(t));
                    seamMended.GetChild(i).gameObject.SetActive(true);
                }
            }
            if (seamOpen != null) seamOpen.gameObject.SetActive(false);
            if (strandHeld != null) strandHeld.SetActive(false);
            yield return Snip(1, 1);
            yield return Over(0.3f, t => { _work = 1 - t; _lean = 1 - t; });

            // The patting.
            yield return Over(0.9f, t => _pat = Arc(t * 2 % 1));
            _pat = 0;

            // A negative lean tips her body and head back, which reads as rearing.
            yield return Over(0.5f, t => _lean = -0.6f * Arc(t));   // rearing up
            yield return Over(0.4f, t => _nod = Arc(t));

            // The player's centre is taken once here, so later turns and the standing spot use
            // where the ant was at that moment.
            Vector3 ant = player.Centre;
            yield return TurnTo(ant, 300);
            Say(Glad);
            yield return Wait(2.4f);

            // She joins the party, and the screen says how to be her.
            Member.BeginScene();
            if (story != null) story["party.snip"] = 1;
            Party party = Member.Party;
            PartyMember roll = party != null ? party.Member("roll") : null;
            // The default spot is 3.3 units from the ant, on the flat line from the ant towards
            // her.
            Vector3 watches = ant + Vector3.ProjectOnPlane(transform.position - ant, Vector3.up).normalized * 3.3f;

            if (roll != null && roll.Joined && roll.gameObject.activeInHierarchy)
            {
                // The squared distances mean the woodlouse must be between 6.4 and 9 units from
                // the ant. At 8 units she stands at the midpoint, 4 units from each.
                if ((roll.transform.position - ant).sqrMagnitude < 81 &&
                    (roll.transform.position - ant).sqrMagnitude > 6.4f * 6.4f)
                    watches = Vector3.Lerp(ant, roll.transform.position, 0.5f);
            }
            // Her own height is kept so the target stays on her level.
            watches.y = transform.position.y;
            // She only walks if the spot is more than 0.5 units away (0.25 squared).
            if (party != null && (watches - transform.position).sqrMagnitude > 0.25f)
                yield return party.Walk(Member, watches, walkSpeed * 0.8f);
            yield return TurnTo(ant, 300);
            TellHowToBeHer(player);
            yield return Snip(2, 1);

            // Showing the woodlouse what was done, and how. Only when he is with us: left down
            // somewhere she cannot reach, she says nothing to the empty space.
            Woodlouse rollBody = roll != null && roll.Joined && !roll.Scripted && roll.Job == null
                ? roll.GetComponent<Woodlouse>() : null;
            // The woodlouse's BeginScene and EndScene wrap only his own turn and tap. She then
            // watches him for 1.4 seconds while the amused channel plays for 1 second.
            if (rollBody != null)
            {
                roll.BeginScene();
                yield return rollBody.Face(transform.position);
                yield return rollBody.Imitate();          // the tap, which is the whole of his world
                roll.EndScene();
                _lookAt = roll.transform.position;
                _lookUntil = Time.time + 1.4f;
                yield return Over(1f, t => _amused = Arc(t));
                _amused = 0;
            }
        }

        /// <summary>
        /// Timing is 0.35 s to curl, 0.32 s for each snip and 0.35 s to uncurl, so Snip(2) lasts
        /// 1.34 seconds. The curl argument scales how far the tail comes round.
        /// </summary>
        public IEnumerator Snip(int times, float curl = 1)
        {
            yield return Over(0.35f, t => _curl = Smooth(t) * curl);
            for (int i = 0; i < times; i++)
            {
                yield return Over(0.14f, t => _open = Smooth(t));
                yield return Over(0.1f, t => _open = 1 - t);
                yield return Wait(0.08f);
            }
            yield return Over(0.35f, t => _curl = (1 - Smooth(t)) * curl);
        }

        // Walking — what the story's movements ask of her.
        public IEnumerator Go(Vector3 to, float speed = -1, bool backwards = false)
            => WalkTo(to, speed > 0 ? speed : walkSpeed, Stepped, backwards);
        /// <summary>
        /// Both turns use a rate of 300.
        /// </summary>
        public IEnumerator Face(Vector3 point) => TurnTo(point, 300);
        public IEnumerator Face(Quaternion way) => TurnTo(way, 300);

        // The story's hands.
        public float Curled { set => _curl = Y.Clamp01(value); get => _curl; }
        public float PincersOpen { set => _open = Y.Clamp01(value); get => _open; }
        public float Working { set => _work = Y.Clamp01(value); get => _work; }
        public float Leaning { set => _lean = Y.Clamp(value, -1, 1); get => _lean; }
        public void LookAt(Vector3 at, float seconds = 1.1f)
            { _lookAt = at; _lookUntil = Time.time + seconds; }
        public IEnumerator Nod() => Over(0.4f, t => _nod = Arc(t));
        public void Perform(IEnumerator scene) => Act(scene);
        /// <summary>
        /// When set, Pose carries her through gait.Carry at 0.5 instead of walking.
        /// </summary>
        public bool Seated { set; get; }

        void Stepped(float distance)
        {
            _stride += distance;
            _walking = 1;
        }

        public void Strike(string look)
        {
            // Usable outside play, since Learn and Pose both run here. The channels are zeroed, so
            // an unknown look name leaves her in the plain rest pose.
            Learn();
            _curl = _open = _work = _bob = _pat = _sigh = _search = _nod = _shake =
                _look = _low = _tuck = _lean = _amused = 0;
            switch (look)
            {
                case "work": _work = 1; _lean = 0.6f; break;
                case "sigh": _sigh = 1; break;
                case "snip": _curl = 1; _open = 0.8f; break;
                case "glad": _lean = -0.5f; break;
                case "walk": break;   // hers to do at its own pace
            }
            Pose();
        }

        public override void Pose()
        {
            Learn();
            // The breath is a 0.01 bob on the clock.
            float breath = Y.Sin(Clock * 2.2f) * 0.01f;
            // Gait step turned into radians, so that one step is one full sine cycle.
            float stride = gait.Step * Y.PI * 2;
            float going = gait.Going;
            // A full crouch keeps 60% of the height, so the default 0.42 becomes 0.252.
            float sink = 1 - 0.4f * _low;   // crouching with her party

            body.localPosition = new Vector3(0,
                bodyHeight * sink + breath + Y.Sin(stride * 2) * 0.01f * going - 0.04f * _sigh,
                0.08f * _lean);
            body.localRotation = Quaternion.Euler(
                10f * _lean + 5f * _sigh + 8f * _tuck,
                _shake * Y.Sin(Clock * 20) * 9,
                Y.Sin(stride) * 2 * going);

            if (head != null)
                head.localRotation = _headRest * Quaternion.Euler(
                    14f * _sigh + 10f * _lean + 20f * _nod + 9f * _bob,
                    _look + _search * 40,
                    _amused * 16 + _bob * 6);

            // The search turns the first antenna one way and the rest the other way, so they splay
            // apart while she looks about.
            for (int i = 0; i < antennae.Length; i++)
                antennae[i].localRotation = _antennaRest[i] * Quaternion.Euler(
                    Y.Sin(Clock * (2.2f + 6f * going) + i * 2.1f) * 9 + 26f * _sigh - 12f * _lean
                        + 20f * _tuck,
                    Y.Sin(Clock * 1.7f + i) * 8 + _search * 18 * (i == 0 ? -1 : 1),
                    0);

            // Her tail, ringed from the waist out to its tip, a thread more at each. Snipping is
            // the tail swinging right round under her until the pincers meet.
            for (int i = 0; i < abdomen.Length; i++)
            {
                // Reach grows from 1/n at the waist to 1 at the tip. With four segments at full
                // curl they bend 27.5°, 31°, 34.5° and 38°, which comes to 131° in all. Each
                // segment's sway lags the one before it by 0.6 radians.
                float reach = (i + 1f) / abdomen.Length;
                float curl = _curl * (24 + 14 * reach) - 3f * _sigh + 4f * _tuck;
                abdomen[i].localRotation = _abdomenRest[i] * Quaternion.Euler(curl,
                    Y.Sin(stride - i * 0.6f) * 4 * going + Y.Sin(Clock * 1.3f - i) * 2, 0);
            }
            for (int i = 0; i < pincers.Length; i++)
            {
                // The first pincer turns to negative yaw and the rest to positive, so they open
                // apart, up to 30° each.
                float s = i == 0 ? -1 : 1;
                pincers[i].localRotation = _pincerRest[i] * Quaternion.Euler(0,
                    s * (30 * _open + 4f * _amused * Y.Sin(Clock * 18)), 0);
            }

            // Outside play her feet are only planted. In play, being seated or tucked more than
            // 0.4 carries her, and otherwise the gait walks.
            if (!Application.isPlaying) gait.Stand(transform);
            else if (Seated) gait.Carry(transform, 0.5f);
            else if (_tuck > 0.4f) gait.Carry(transform, _tuck);
            else gait.Walk(transform, Time.deltaTime);

            float scale = transform.lossyScale.x;
            // Only the first two legs are taken over by work or patting. Their current foot tip is
            // blended towards a hand point held in front of her, so arms01 fades the arm pose in
            // and out smoothly.
            float arms01 = Y.Max(_work, _pat);
            if (arms01 > 0.001f && gait.uppers.Length >= 2)
                for (int i = 0; i < 2; i++)
                {
                    float s = i == 0 ? -1 : 1;
                    Vector3 hand = new Vector3(s * (0.16f - 0.06f * _work) + Y.Sin(Clock * 9 + i) * 0.03f,
                        0.55f + 0.05f * _bob, 1.05f + 0.1f * _lean);
                    // While patting, the right foreleg is sent to a point that rises 0.25 with the
                    // pat in place of the working hand.
                    if (_pat > 0.001f && i == 1) hand = new Vector3(0.2f, 0.45f + 0.25f * _pat, 1.1f);
                    Transform up = gait.uppers[i], low = gait.lowers[i];
                    // Where the gait has just left the foot: the lower bone's tip, scaled by her
                    // world scale and the bone's own z scale.
                    Vector3 now = low.position + low.forward * gait.lowerLength * scale * low.localScale.z;
                    Reach(up, low, gait.upperLength, gait.lowerLength,
                        Vector3.Lerp(now, transform.TransformPoint(hand), arms01),
                        transform.right * s * 0.6f + transform.up);
                }

            // Only the eye's y scale changes, so sighing narrows it by 35% and amusement by 30%,
            // on top of the blink.
            float eye = Blink() * (1 - 0.35f * _sigh) * (1 - 0.3f * _amused);
            for (int i = 0; i < eyes.Length; i++)
                eyes[i].localScale = Vector3.Scale(_eyeRest[i], new Vector3(1, eye, 1));
        }
    }
}
