using System.Collections;
using UnityEngine;

namespace AntWorld
{
    /// A caterpillar dozing on his bristle. Awake, he rises and falls over it
    /// in a slow round, is startled and pricked, grumbles and turns round.
    /// Offered cotton or fringe he makes himself a pillow of it, goes to sleep
    /// on it and gives up the bristle.
    public class Caterpillar : Creature
    {
        public const int Awake_ = 0, OnCotton = 1, OnFringe = 2; // `Stage`'s numbers
        const int Tired = 0, Fluff = 1, Asleep = 2;

        const float Round = 7.6f; // one round of his dozing, in seconds

        [Tooltip("The bristle he lies on. It goes to the ant.")]
        public Transform bristle;

        [Tooltip("A little burst at the place where the bristle pricks him. It " +
                 "pops up at the moment it does, facing whoever looks, and is gone " +
                 "again. Hidden otherwise.")]
        public Transform prick;

        [Header("His parts")]
        [Tooltip("The rings of his body, his head first. Each stands by itself, " +
                 "they are not hung one from the other.")]
        public Transform[] rings = new Transform[0];
        public Transform[] eyes = new Transform[0];


        [Tooltip("His pillow: of cotton, and of the mat's fibres. Hidden until he has one.")]
        public Transform[] pillows = new Transform[0];

        // What the body is showing: propped on his bristle, startled, grumbling,
        // turning round, kneading at his pillow, asleep, and where he is in his round.
        float _settle, _startle, _grumble, _turn, _knead, _sleep, _habit;
        float _pop; // the burst where he pricks himself
        int _asked; // how many times he has been spoken to, for what he says

        Vector3[] _ringRest, _ringSize, _eyeRest;
        Quaternion[] _ringTurn;
        Vector3 _bristleRest, _pillowRest;
        public override bool Content { get { return Stage != Awake_; } }

        /// The bristle at rest again, the pillow of his stage shown, none asked;
        /// asleep if he has his pillow.
        protected override void Settle()
        {
            // Learn comes first, so the rest positions are read before this sets them.
            Learn();
            _startle = _pop = _grumble = _turn = _knead = _habit = 0f;
            _asked = 0;
            bool on = Stage != Awake_;
            _settle = _sleep = on ? 1f : 0f;
            bristle.gameObject.SetActive(!on);
            bristle.localPosition = _bristleRest;
            for (int i = 0; i < pillows.Length; i++)
            {
                // pillows[0] shows for OnCotton and pillows[1] for OnFringe. All of them share
                // pillows[0]'s rest position.
                pillows[i].gameObject.SetActive(Stage == i + 1);
                pillows[i].localPosition = _pillowRest;
                pillows[i].localScale = Vector3.one;
            }
        }

        /// While awake and not busy he goes through his round on the bristle:
        /// settles on it, is startled and pricked, grumbles, turns round, and
        /// settles again.

        protected override void Idle()
        {
            if (Acting || Stage != Awake_) return;

            _habit += Time.deltaTime;

            float u = _habit % Round / Round;

            // Over the round he settles during the first 28% (about 2.1 s) and comes off at 0.28.
            // He stays off until 0.68, settles again until 0.90, then comes off.
            _settle = u < 0.28f ? Smooth(u / 0.28f)
                    : u < 0.36f ? 1f - Smooth((u - 0.28f) / 0.04f)
                    : u < 0.68f ? 0f
                    : u < 0.90f ? Smooth((u - 0.68f) / 0.22f)
                    : 1f - Smooth((u - 0.9f) / 0.04f);

            // Two windows in the round where he is startled and the bristle
            // pricks him; then the grumble, then the turn.
            float f = (u >= 0.28f && u < 0.36f) ? (u - 0.28f) / 0.08f : (u >= 0.9f ? (u - 0.9f) / 0.1f : -1f);

            _startle = f >= 0f ? Arc(f) : 0f;
            // f × 7 makes the burst rise within the first seventh of the window, and the second
            // factor fades it from 0.35 on.
            _pop = f >= 0f ? Ease.OutBack(f * 7f, 1.4f) * (1f - Smooth((f - 0.35f) / 0.5f)) : 0f;
            // The grumble runs over 0.36–0.52 and a full turn over 0.52–0.68, about 1.2 s each.
            _grumble = u >= 0.36f && u < 0.52f ? Arc((u - 0.36f) / 0.16f) : 0f;
            _turn = u >= 0.52f && u < 0.68f ? 360f * Smooth((u - 0.52f) / 0.16f) : 0f;
        }

        /// Spoken to. Once he has his pillow he only stirs. Given cotton or
        /// fringe he makes his bed of it; given anything else he turns away;
        /// given nothing he answers, differently after the first time.

        protected override void Meet(Interactor player, string offered)
        {
            if (Stage != Awake_) { Act(Stir()); return; }

            if (offered == "cotton") { Act(MakeBed(player, OnCotton)); return; }
            if (offered == "fringe") { Act(MakeBed(player, OnFringe)); return; }

            if (offered.Length > 0) { Act(TurnAway()); return; }

            _asked++;
            Say(_asked > 1 ? Fluff : Tired, -1);
        }

        /// He takes the offered stuff and gives the bristle: his pillow appears,
        /// he kneads it (and with the fringe turns round a few times too), it
        /// slides into place, he settles on it and falls asleep, and the bristle
        /// slides out from under him and goes to the player.

        IEnumerator MakeBed(Interactor player, int stage)
        {
            // Without an inventory nothing is swapped, but he still makes his bed.
            if (player.inventory != null) { player.inventory.Take(stage == OnCotton ? "cotton" : "fringe"); player.inventory.Give("bristle"); }
            // Stage changes at once, so Idle stops his round and any further Meet only stirs him.
            Stage = stage;
            // The scene blends from wherever his round had him.
            float settle = _settle, turn = _turn;
            var pillow = pillows[stage - 1];
            pillow.gameObject.SetActive(true);
            // The pillow starts 0.1 up and 0.75 forward, and slides into place later.
            pillow.localPosition = _pillowRest + new Vector3(0f, 0.1f, 0.75f);
            // LerpAngle brings the turn back to 0 the short way, so 300 degrees carries on round
            // through 360.
            yield return Over(0.3f, t => { _settle = settle * (1f - t); _turn = Mathf.LerpAngle(turn, 0f, t); _startle = _pop = _grumble = 0f; pillow.localScale = Vector3.one * Ease.OutBack(t, 1.4f); });

            if (stage == OnCotton)
                yield return Over(1.7f, t => { _knead = Arc(t); pillow.localScale = new Vector3(1f + 0.12f * Mathf.Sin(Clock * 11f), 1f - 0.12f * Mathf.Sin(Clock * 11f), 1f); });
            else // the heavier fringe: he grumbles and turns round as he kneads it
            {
                // The turn starts 0.19 of the way into the kneading and is complete by 0.81, that
                // is from about 0.5 s to 2.3 s.
                yield return Over(2.8f, t => { _knead = Arc(t); _grumble = 0.7f * Arc(t); _turn = 360f * Smooth(Mathf.Clamp01(t * 1.6f - 0.3f));
                    pillow.localScale = new Vector3(1f + 0.3f * Mathf.Sin(Clock * 7f) * (1f - t), 1f + 0.5f * Mathf.Abs(Mathf.Sin(Clock * 5f)) * (1f - t), 1f + 0.3f * Mathf.Cos(Clock * 6f) * (1f - t)); });
                // 360 and 0 look the same, and 0 is the rest value.
                _turn = 0f;
            }
            _knead = _grumble = 0f;
            pillow.localScale = Vector3.one;

            var from = pillow.localPosition;
            yield return Over(0.5f, t => pillow.localPosition = Vector3.Lerp(from, _pillowRest, Smooth(t)));

            yield return Over(0.9f, t => _settle = Smooth(t));
            yield return Over(0.8f, t => _sleep = t);

            yield return Over(0.6f, t => bristle.localPosition = _bristleRest + new Vector3(0f, 0f, 1.1f * Smooth(t)));
            bristle.gameObject.SetActive(false);
            player.Show("bristle");
            Say(Asleep, -1);

        }

        /// He won't have what he was offered: he comes up off the bristle,
        /// grumbles and turns round, answers, and goes back to dozing.

        IEnumerator TurnAway()
        {
            float settle = _settle, startle = _startle;
            _pop = 0f;
            yield return Over(0.3f, t => { _settle = settle * (1f - t); _startle = startle * (1f - t); });
            yield return Over(0.8f, t => { _grumble = Arc(t); _turn = 360f * Smooth(t); }); // turns his whole body round
            _turn = _grumble = 0f;
            Say(Tired, -1);
            yield return Wait(0.6f);
            // 5.168 = 0.68 × 7.6 s, which is the start of the second settling in his round.
            _habit = 5.168f; // back into his round, settling on his bristle
        }

        /// Woken: half wakes, says something, and goes back to sleep.
        IEnumerator Stir()
        {
            yield return Over(0.4f, t => _sleep = 1f - 0.6f * t);
            Say(Asleep, -1);
            yield return Wait(1.1f);
            yield return Over(0.6f, t => _sleep = 0.4f + 0.6f * t);
        }

        /// Sets the pose from a named look: poked, down or asleep.
        public void Strike(string look)
        {
            Learn();
            _settle = _startle = _pop = _grumble = _turn = _knead = _sleep = 0f;
            if (look == "poked") _startle = 1f;
            else if (look == "down") _settle = 1f;
            else if (look == "asleep") _settle = _sleep = 1f;
            Pose();
        }

        /// Reads where the rings, eyes, bristle and pillow are, once, before
        /// anything moves them.
        void Learn()
        {
            if (_ringRest != null) return;
            _ringRest = new Vector3[rings.Length];
            _ringSize = new Vector3[rings.Length];
            _ringTurn = RestOf(rings);

            for (int i = 0; i < rings.Length; i++)
            {
                _ringRest[i] = rings[i].localPosition;
                _ringSize[i] = rings[i].localScale;
            }
            _eyeRest = new Vector3[eyes.Length];
            for (int i = 0; i < eyes.Length; i++) _eyeRest[i] = eyes[i].localScale;
            _bristleRest = bristle.localPosition;
            _pillowRest = pillows.Length > 0 ? pillows[0].localPosition : Vector3.zero;
        }

        /// Writes the body: the rings, the bristle and its prick, the eyes.
        public override void Pose()
        {
            Learn();

            for (int i = 0; i < rings.Length; i++)
            {
                // Rings 0 to 3 get 1, 0.69, 0.38 and 0.06; from ring 4 on they get 0.
                float along = Mathf.Clamp01(1f - i / 3.2f); // most at the head, none from the fourth ring on
                float breath = (1f - _settle) * 0.34f * along + _startle * 0.3f * along + _knead * Mathf.Abs(Mathf.Sin(Clock * 11f + i)) * 0.16f * along;
                // Asleep, the swell is slower (1.2 rather than 1.9 rad/s) and bigger (4.2% rather
                // than 1.2%). The ring offset sends it down his body as a wave.
                float nap = Mathf.Sin(Clock * (1.9f - 0.7f * _sleep) - i * 0.5f) * (0.012f + 0.030f * _sleep);
                rings[i].localPosition = _ringRest[i] + new Vector3(0f, breath + nap * 0.5f, 0f);
                rings[i].localScale = _ringSize[i] * (1f + nap);

                // Each ring runs 22 degrees behind the one before. The turn is stretched by the last
                // ring's lag, so at `_turn` 360 even the last ring has come full round; with six
                // rings, `_turn` 100 gives 131, 109, 87, 65, 43 and 21. The clamp at 360 lets them
                // all finish level.
                float turns = Mathf.Clamp(_turn * (1f + (rings.Length - 1) * 22f / 360f) - i * 22f, 0f, 360f); // the turn, each ring a little behind the one before
                rings[i].localRotation = _ringTurn[i] * Quaternion.Euler(
                    i == 0 ? -30f * (1f - _settle) - 28f * _startle + _knead * Mathf.Sin(Clock * 11f) * 12f : 0f,
                    i == 0 ? _grumble * Mathf.Sin(Clock * 17f) * 15f : 0f,
                    turns);
            }

            // The bristle swells as it pricks him, and the burst shows while it does.
            bool show = Application.isPlaying && _pop > 0.01f && bristle.gameObject.activeSelf;
            bristle.localScale = new Vector3(1f + 0.45f * _pop, 1f + 0.45f * _pop, 1f);
            if (prick != null)
            {
                // SetActive is called only when the state changes.
                if (prick.gameObject.activeSelf != show) prick.gameObject.SetActive(show);
                if (show)
                {
                    prick.localScale = Vector3.one * _pop;
                    if (Camera.main != null) prick.rotation = Camera.main.transform.rotation; // facing the camera
                }
            }
            // Settled, the eyes narrow to 0.376, and asleep they shut. A startle opens them 0.35
            // wider even then, and the clamp keeps them within 0.06–1.25.
            float open = Mathf.Lerp(1f, 0.22f, _settle * 0.8f) * (1f - _sleep) * Blink() + 0.35f * _startle;
            for (int i = 0; i < eyes.Length; i++)
                eyes[i].localScale = Vector3.Scale(_eyeRest[i], new Vector3(1f, Mathf.Clamp(open, 0.06f, 1.25f), 1f));
        }
    }
}
