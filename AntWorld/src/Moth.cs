using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AntWorld
{
    /// <summary>
    /// The moth, held inside the lid by a single thread from her wing to the bow on the
    /// suitcase. Snip, and only Snip, can cut it; when he does, her wings fan out and she
    /// flies to the suitcase by the kite. A moth is same-size, so the wings animate by their
    /// own axes about their own centres, and the body is swayed rather than turned.
    /// </summary>
    public class Moth : Creature
    {
        /// <summary>0 caught at the bow, 1 free on the suitcase by the kite, 2 at the site.</summary>
        public const int Caught = 0, Free = 1, AtTheSite = 2;

        /// <summary>
        /// Indexes of her lines as passed to Say.
        /// </summary>
        const int Held = 0, Design = 1, Glad = 2, Balanced = 3;

        [Tooltip("Her wings: fore left, fore right, hind left, hind right. They fold back about their "
            + "own y and beat about their own z.")]
        public Transform[] wings = new Transform[0];

        public Transform[] antennae = new Transform[0];
        public Transform[] legs = new Transform[0];
        [Header("Her parts")]
        public Transform body;

        /// <summary>Her red scarf, which streams out behind her when she flies.</summary>
        [Tooltip("The end of her red scarf, which streams out behind her.")]
        public Transform scarf;

        public Transform[] eyes = new Transform[0];
        public float bodyHeight = 0.6f;

        [Header("Her places")]
        /// <summary>Where she stands with the thread at her wing.</summary>
        public Vector3 caughtPlace;

        /// <summary>Where she lands once she is free: on the suitcase, by the kite.</summary>
        [Tooltip("Where she lands once she is free: on the suitcase, by the kite.")]
        public Vector3 freePlace;

        /// <summary>Where she stands to look the glider over, at the window, and how she comes there.</summary>
        [Tooltip("Where she stands to look the glider over, at the window, and how she comes there.")]
        public Vector3 sitePlace;

        public Quaternion caughtTurn = Quaternion.identity;
        public Quaternion freeTurn = Quaternion.identity;
        public Quaternion siteTurn = Quaternion.identity;

        [Header("The thread")]
        /// <summary>
        /// The thread from her wing to the bow on the suitcase. Cutting it puts away the whole
        /// of it, and leaves the little <see cref="offcut"/> at the bow.
        /// </summary>
        [Tooltip("The stray thread from the bow to her wing, and the little end of it that is left "
            + "at the bow once it is cut.")]
        public GameObject thread;

        /// <summary>That end of the thread, a short stub at the bow, which stays there once it is cut.</summary>
        [Header("The thread")]
        [Tooltip("The stray thread from the bow to her wing, and the little end of it that is left "
            + "at the bow once it is cut.")]
        public GameObject offcut;

        public StoryPoint threadPoint;
        [Tooltip("Where Snip stands to cut it.")]
        public Vector3 snipper;
        public Quaternion snipperTurn = Quaternion.identity;

        /// <summary>What the ant thinks when somebody other than Snip tries the thread: Snip cutting it, and Flick free.</summary>
        [Tooltip("What the ant thinks when somebody other than Snip tries the thread: Snip cutting it, "
            + "and Flick free.")]
        public Bubble snipNeeded = new Bubble();

        float _lookUntil = -1f;

        /// <summary>
        /// She counts as content once freed, and stays so at the site.
        /// </summary>
        public override bool Content => Stage >= Free;

        /// <summary>
        /// Mostly pose weights from 0 to 1 that Pose reads. _flap is a wing phase in radians, _look
        /// a head bearing in degrees, and _habit the seconds of her idle round.
        /// </summary>
        float _flap, _spread, _pose, _tug, _point, _nod, _glad, _fly, _look, _habit, _measure;
        Vector3 _lookAt;

        /// <summary>
        /// Rest poses are read once by Learn, so every pose is an offset from rest and never builds
        /// on the last frame. The part arrays must not change size after that.
        /// </summary>
        Quaternion[] _wingRest, _antennaRest, _legRest;
        Quaternion _headRest, _scarfRest;
        Vector3[] _eyeRest;
        bool _learned;

        protected override void Settle()
        {
            Learn();
            // Clear every weight so that no gesture left half done carries over into the settled
            // stage.
            _flap = _spread = _pose = _tug = _point = _nod = _glad = _fly = _look = _habit
                = _measure = 0f;
            _lookUntil = -1f;

            switch (Stage)
            {
                case Caught: transform.SetPositionAndRotation(caughtPlace, caughtTurn); break;
                case Free: transform.SetPositionAndRotation(freePlace, freeTurn); break;
                // Any stage past Free stands her at the site.
                default: transform.SetPositionAndRotation(sitePlace, siteTurn); break;
            }

            // The thread goes once she is free, and the little end of it stays at the bow.
            if (thread != null) thread.SetActive(Stage == Caught);
            if (offcut != null) offcut.SetActive(Stage != Caught);

            // Only rewritten once she has already spoken. It then becomes her stage plus one: 1
            // caught, 2 free, 3 at the site.
            if (story != null && story[id + ".says"] > 0)
                story[id + ".says"] = (Stage == Caught ? 0 : (Stage == Free ? 1 : 2)) + 1;
        }

        void Learn()
        {
            // Guarded so Settle, Strike and Pose can all call this, and rest is taken only from
            // the pose she started in.
            if (_learned) return;
            _learned = true;
            _wingRest = RestOf(wings);
            _antennaRest = RestOf(antennae);
            _legRest = RestOf(legs);
            _headRest = head != null ? head.localRotation : Quaternion.identity;
            _scarfRest = scarf != null ? scarf.localRotation : Quaternion.identity;
            _eyeRest = new Vector3[eyes.Length];
            for (int i = 0; i < eyes.Length; i++) _eyeRest[i] = eyes[i].localScale;
        }

        protected override void Idle()
        {
            float dt = Time.deltaTime;

            float look = 0f;
            // The head follows _lookAt only until _lookUntil. Its bearing in her own frame is
            // clamped to ±70°, and it eases at 240°/s, back to 0 once the time is up.
            if (Time.time < _lookUntil)
            {
                Vector3 a = transform.InverseTransformPoint(_lookAt);
                look = Mathf.Clamp(Mathf.Atan2(a.x, a.z) * Mathf.Rad2Deg, -70f, 70f);
            }
            _look = Mathf.MoveTowards(_look, look, dt * 240f);

            // The head turn above still runs during scenes, while the scenes own every other
            // weight.
            if (Acting) return;

            _habit += dt;
            // A 6.5 s round: t goes from 0 to 1 over it.
            float t = (_habit % 6.5f) / 6.5f;

            if (Stage == Caught)
            {
                // Her small, restless pulls at the thread.
                _tug = t >= 0.10f && t < 0.30f ? Arc((t - 0.10f) / 0.20f * 2f % 1f) : 0f;
                // She poses from 2.08 s to 4.03 s of each round.
                _pose = t >= 0.32f && t < 0.62f ? Arc((t - 0.32f) / 0.30f) : 0f;
            }
            else
            {
                // Once free, her wings half open (0.8 at most) during the first 1.95 s of each
                // round.
                _spread = t < 0.30f ? Arc(t / 0.30f) * 0.8f : 0f;
                // The caught-only gestures are zeroed so they cannot linger after she is freed.
                _tug = _pose = 0f;
            }
        }

        /// <summary>The thread, while she is still caught by it.</summary>
        public override bool PointOpen(StoryPoint point) => point == threadPoint && Stage == Caught && !Acting;

        public override string PointNeeds(StoryPoint point, Interactor who)
            => who.Who == "snip" ? "" : "snip";

        public override void AtPoint(StoryPoint point, Interactor who)
        {
            // Once freed, or mid-scene, the thread does nothing more.
            if (Acting || Stage != Caught) return;

            if (who.Who == "snip")
            {
                Act(Freed(who));
                return;
            }

            // Anyone else fails, and the fail names Snip as the one needed.
            who.Do(who.Fail(point.transform.position, "snip"));

            // The ant thinks it when she is in the party, otherwise the one who came does.
            Interactor seen = who.Party != null && who.Party.Ant != null
                ? who.Party.Ant.hands
                : who;
            if (seen != null) seen.Think(snipNeeded);

            // She only tugs, without speaking, since the thought bubble already says who is
            // needed.
            Act(ShowCaught(false, false));
        }

        protected override void Meet(Interactor player, string offered)
        {
            if (Stage == Caught) Act(ShowCaught(true));
            else if (Stage == Free) Act(ShowDesign(player));
            else Say(Glad);
        }

        IEnumerator ShowCaught(bool grand, bool say = true)
        {
            // The idle tug and pose are cleared so the ramps below start from zero.
            _tug = _pose = 0f;
            if (grand)
            {
                yield return Over(0.4f, t => _point = Smooth(t));
                yield return Wait(0.5f);
                yield return Over(0.5f, t => { _pose = Smooth(t); _point = 1f - Smooth(t); });
                yield return Wait(0.7f);
            }
            // Two tugs in 0.7 s while the pose fades out.
            yield return Over(0.7f, t => { _tug = Arc((t * 2f) % 1f); _pose = 1f - Smooth(t); });
            _tug = 0f;
            if (say) Say(Held);
        }

        IEnumerator Freed(Interactor who)
        {
            Hush();

            // Assumes the one who came has a party member. If its creature is not an Earwig, the
            // cut is not shown, but she is still freed.
            PartyMember member = who.member;
            Party party = member.Party;
            Earwig snip = who.Creature as Earwig;

            member.BeginScene();
            // Runs alongside and is not awaited. OverviewDone at the end closes it.
            StartCoroutine(party.Overview(26f, 1.9f, 0.8f));

            yield return party.Walk(member, snipper, 2.8f);
            yield return party.Turn(member, snipperTurn, 260f);

            if (snip != null)
            {
                snip.LookAt(threadPoint.transform.position, 1.2f);
                yield return Over(0.5f, t => snip.Leaning = Smooth(t));
                yield return Wait(0.5f);
                yield return snip.Snip(1);
            }

            // The thread is swapped and the stage set only after the cut, the same way Settle
            // shows the Free stage.
            if (thread != null) thread.SetActive(false);
            if (offcut != null) offcut.SetActive(true);
            Stage = Free;
            if (story != null) story["design"] = Free;

            if (snip != null)
            {
                yield return Over(0.6f, t => snip.Working = Arc(t));
                yield return Over(0.3f, t => snip.Leaning = 1f - t);
            }
            // Snip's scene ends here. Her flight still runs under Act.
            member.EndScene();

            // She fans her wings, and makes straight for the suitcase and the kite.
            yield return Over(0.4f, t => _spread = Smooth(t));
            // A straight line from here to freePlace, lifted by a sine arch that peaks 6 up
            // halfway (u = 0.5).
            Vector3 from = transform.position;
            Quaternion fromTurn = transform.rotation;
            yield return Over(2.2f, t =>
            {
                float u = Smooth(t);
                _fly = 1f;
                // The wing phase runs 14 times as fast as Clock.
                _flap = Clock * 14f;
                transform.position = Vector3.Lerp(from, freePlace, u)
                    + Vector3.up * Mathf.Sin(u * Mathf.PI) * 6f;
                transform.rotation = Quaternion.Slerp(fromTurn, freeTurn, Smooth(t * 1.5f));
            });
            _fly = 0f;
            yield return Over(0.4f, t => _spread = 1f - Smooth(t));

            yield return Over(0.8f, t => _glad = Smooth(t));

            // Only if Roll has joined. The 2.2 s look covers the 1.2 s sway and 0.6 s wait that
            // follow.
            PartyMember roll = party.Member("roll");
            if (roll != null && roll.Joined)
            {
                _lookAt = roll.transform.position;
                _lookUntil = Time.time + 2.2f;
                yield return Over(1.2f, t => _measure = Arc(t));
                yield return Wait(0.6f);
            }

            Say(Design);

            // And she points with her wing for a while.
            yield return Over(0.4f, t => _point = Smooth(t));
            yield return Wait(1.6f);
            yield return Over(0.4f, t => _point = 1f - Smooth(t));

            yield return party.OverviewDone();
        }

        IEnumerator ShowDesign(Interactor player)
        {
            yield return Over(0.4f, t => _point = Smooth(t));
            Say(Design);
            yield return Wait(1.2f);
            yield return Over(0.4f, t => _point = 1f - Smooth(t));
        }

        /// <summary>Flies from where she is to a point and a bearing, to stand there.</summary>
        public IEnumerator FlyTo(Vector3 to, Quaternion turn, float seconds)
        {
            Vector3 from = transform.position;
            Quaternion fromTurn = transform.rotation;
            // Her path's top is 8 above the higher end. From y 0 to y 4, for example, that is 12.
            float high = Mathf.Max(from.y, to.y) + 8f;

            yield return Over(0.3f, t => _spread = Smooth(t));
            yield return Over(seconds, t =>
            {
                float u = Smooth(t);
                _fly = 1f;
                _flap = Clock * 14f;

                Vector3 p = Vector3.Lerp(from, to, u);
                // She climbs toward the top over the first half of the flight and settles to the
                // target height over the second half.
                p.y = Mathf.Lerp(Mathf.Lerp(from.y, high, Smooth(t * 2f)), to.y, Smooth((t - 0.5f) * 2f));
                transform.position = p;

                // The heading is taken flat, so a climb or drop does not tip her nose.
                Vector3 ahead = Vector3.ProjectOnPlane(to - from, Vector3.up);
                // With ends nearly above one another there is no heading, so she keeps her
                // starting bearing rather than looking along a zero vector.
                Quaternion toward = ahead.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(ahead.normalized, Vector3.up) : fromTurn;
                // For the first 80% she faces the way she flies, then turns to the given bearing
                // to land.
                transform.rotation = t < 0.8f
                    ? Quaternion.Slerp(fromTurn, toward, Smooth(t * 4f))
                    : Quaternion.Slerp(toward, turn, Smooth((t - 0.8f) * 5f));
            });
            _fly = 0f;
            yield return Over(0.3f, t => _spread = 1f - Smooth(t));
        }

        /// <summary>Opens her wings and sways with them, then nods and says the balance is right.</summary>
        public IEnumerator ShowBalance()
        {
            yield return Over(0.4f, t => _spread = Smooth(t));
            // One full sway, first to one side and then the other, over 1.6 s.
            yield return Over(1.6f, t => _measure = Mathf.Sin(t * Mathf.PI * 2f));
            // Zeroed, since the last frame need not land exactly on the sine's end.
            _measure = 0f;
            yield return Over(0.4f, t => _nod = Arc(t));
            Say(Balanced);
            yield return Over(0.4f, t => _spread = 1f - Smooth(t));
        }

        /// <summary>How far the story has her raise her right fore wing to point, 0 to 1.</summary>
        public void Wave(float how) => _point = Mathf.Clamp01(how);

        /// <summary>Her place in the story, set without any of the scene behind it to replay it.</summary>
        public void Became(int stage) => Stage = stage;

        /// <summary>Sets where she looks for a while, which the head turns toward.</summary>
        public void LookAt(Vector3 at, float seconds = 1.1f)
        {
            _lookAt = at;
            _lookUntil = Time.time + seconds;
        }

        public void Strike(string look)
        {
            // May be called before Settle. An unknown look leaves every weight at zero, her
            // resting pose.
            Learn();
            _flap = _spread = _pose = _tug = _point = _nod = _glad = _fly = _look = _measure = 0f;
            switch (look)
            {
                case "caught": _tug = 1f; break;
                case "fly": _fly = 1f; _spread = 1f; _flap = 0.3f; break;
                case "glad": _glad = 1f; _spread = 0.6f; break;
                case "pose": _pose = 1f; break;
            }
            Pose();
        }

        public override void Pose()
        {
            Learn();
            // A constant bob of ±0.01.
            float bob = Mathf.Sin(Clock * 2f) * 0.010f;

            body.localPosition = new Vector3(
                0f,
                bodyHeight + bob + 0.05f * _glad + 0.12f * _fly,
                0f);
            body.localRotation = Quaternion.Euler(
                -12f * _pose - 8f * _glad + 4f * _tug + 6f * _fly,
                0f,
                8f * _measure + 3f * _tug);

            if (head != null)
            {
                head.localRotation = _headRest * Quaternion.Euler(
                    -18f * _pose - 10f * _glad + 20f * _nod - 6f * _measure,
                    _look + (_pose > 0.01f ? -25f * _pose : 0f),
                    0f);
            }

            // The wings beat only while she flies.
            float flap = _fly > 0.01f ? Mathf.Sin(_flap) : 0f;

            // Folded over her back when she is at rest, spread sideways when she flies.
            for (int i = 0; i < wings.Length; i++)
            {
                // Even indexes are left wings and odd ones right, and the first two are fore
                // wings, matching the order in the tooltip.
                float side = i % 2 == 0 ? -1f : 1f;
                bool fore = i < 2;
                // Folded back 62° fore and 70° hind at rest, and 8° and 22° fully spread. Flying
                // forces full spread. At _spread 0.5 a fore wing sits at 35°.
                float spread = Mathf.Lerp(fore ? 62f : 70f, fore ? 8f : 22f, Mathf.Clamp01(_spread + _fly));
                // A 52° beat in flight, a 12° lift when glad but not flying, and a sway that tilts
                // the two sides opposite ways.
                float shudder = flap * 52f * _fly + 12f * _glad * (1f - _fly)
                    - 10f * _measure * side;
                // Hind wings move 80% as far.
                if (!fore) shudder *= 0.8f;
                // The right fore wing is held further back while she is caught.
                if (i == 1 && Stage == Caught) spread += 18f;
                // Only the right fore wing points, up to 46°.
                float point = i == 1 ? 46f * _point : 0f;
                wings[i].localRotation = _wingRest[i]
                    * Quaternion.Euler(0f, side * spread, side * (shudder + point));
            }

            for (int i = 0; i < antennae.Length; i++)
                antennae[i].localRotation = _antennaRest[i]
                    * Quaternion.Euler(Mathf.Sin(Clock * 1.8f + i * 2f) * 6f - 12f * _pose - 20f * _fly
                        + 22f * _tug, Mathf.Sin(Clock * 1.3f + i) * 6f, 0f);

            for (int i = 0; i < legs.Length; i++)
                legs[i].localRotation = _legRest[i] * Quaternion.Euler(45f * _fly, 0f, 0f);

            if (scarf != null)
                scarf.localRotation = _scarfRest * Quaternion.Euler(
                    Mathf.Sin(Clock * 3f) * 6f - 30f * _fly,
                    Mathf.Sin(Clock * 2.1f) * 10f + flap * 8f,
                    0f);

            // Her eyes open 15% wider when fully glad.
            float blink = Blink() * (1f + 0.15f * _glad);
            for (int i = 0; i < eyes.Length; i++)
                eyes[i].localScale = Vector3.Scale(_eyeRest[i], new Vector3(1f, blink, 1f));
        }
    }
}
