using System.Collections;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// The bird on the bedroom's window sill. It sits by the crack the glider must leave through,
    /// and it is nobody's friend until it hears its own kind of song: met before Chirp has learnt
    /// the tune from the music box, it will have none of them. Once he has (Cricket.Taught), the
    /// party brings him along: he hops up onto the sill from where they stand, sings the answer he
    /// learnt, the bird answers, and from then on it is a friend. At the departure it steps aside
    /// from the crack, and answers Chirp's song once more as the glider opens its wings.
    /// </summary>
    public class Bird : Creature
    {
        /// <summary>Its stage: a stranger, or the party's friend.</summary>
        public const int Stranger = 0, Friend = 1;

        /// <summary>Indexes of its lines as passed to Say: not a friend, and a friend.</summary>
        const int NotYet = 0, Friends = 1;

        /// <summary>Length of its idle habit in seconds.</summary>
        const float Round = 5.2f;

        [Header("Its parts")]
        [Tooltip("Everything above its feet.")]
        public Transform body;
        [Tooltip("Its wings, left and right: folded at its sides; they lift about their own z.")]
        public Transform[] wings = new Transform[0];
        [Tooltip("Its tail, which bobs about its own x.")]
        public Transform tail;
        [Tooltip("The lower half of its beak: it opens about its own x when it sings.")]
        public Transform beak;
        public Transform[] eyes = new Transform[0];
        public float bodyHeight = 0.8f;

        [Header("Its places")]
        [Tooltip("Where it sits on the sill, by the crack the glider must leave through, and the way it faces there.")]
        public Vector3 sill;
        public Quaternion sillTurn = Quaternion.identity;
        [Tooltip("Where it stands once it has stepped aside for the glider, and the way it faces there.")]
        public Vector3 aside;
        public Quaternion asideTurn = Quaternion.identity;
        [Tooltip("How fast it hops aside, in units a second.")]
        public float hopSpeed = 3f;

        [Header("Chirp")]
        [Tooltip("The cricket: once he has learnt the tune (Cricket.Taught), his answer makes the bird a friend.")]
        public Cricket chirp;

        [Header("Its voice")]
        public AudioSource voice;
        [Tooltip("Its song, which answers Chirp's.")]
        public AudioClip song;

        /// <summary>Whether it has become the party's friend. It is kept in the story, so it outlives a save and a load.</summary>
        public bool Friendly => Stage >= Friend;

        /// <summary>There is nothing left for it to do once it is a friend.</summary>
        public override bool Content => Friendly;

        /// <summary>Whether Chirp has learnt the answer from the music box, by his mark in the story.</summary>
        bool Taught => chirp != null && story != null && story[chirp.id] >= Cricket.Taught;

        /// <summary>
        /// Pose weights from 0 to 1 that Pose reads; _cock swings -1 to 1, _look is a head bearing in
        /// degrees, _stride the distance hopped and _habit the seconds of its idle round.
        /// </summary>
        float _sing, _puff, _peck, _cock, _hop, _walking, _stride, _look, _habit;
        Vector3 _lookAt;
        float _lookUntil = -1f;

        Quaternion[] _wingRest;
        Quaternion _headRest, _beakRest, _tailRest;
        Vector3[] _eyeRest;
        bool _learned;

        /// <summary>
        /// Every weight cleared; on the sill by the crack, or aside once the glider has left through it.
        /// </summary>
        protected override void Settle()
        {
            Learn();
            _sing = _puff = _peck = _cock = _hop = _walking = _stride = _look = _habit = 0f;
            _lookUntil = -1f;
            // Once the glider has gone, the bird stands where it stepped aside for it (see Departure).
            if (story != null && story["landed"] != 0) transform.SetPositionAndRotation(aside, asideTurn);
            else transform.SetPositionAndRotation(sill, sillTurn);
            // A line it has already said is remembered as the one for its present stage.
            if (story != null && story[id + ".says"] > 0)
                story[id + ".says"] = (Friendly ? Friends : NotYet) + 1;
        }

        /// <summary>
        /// The rest poses are read once, before any Pose call, so that every pose is an offset from rest.
        /// </summary>
        void Learn()
        {
            if (_learned) return;
            _learned = true;
            _wingRest = RestOf(wings);
            _headRest = head != null ? head.localRotation : Quaternion.identity;
            _beakRest = beak != null ? beak.localRotation : Quaternion.identity;
            _tailRest = tail != null ? tail.localRotation : Quaternion.identity;
            _eyeRest = new Vector3[eyes.Length];
            for (int i = 0; i < eyes.Length; i++) _eyeRest[i] = eyes[i].localScale;
        }

        protected override void Idle()
        {
            float dt = Time.deltaTime;
            float look = 0f;
            // The head follows _lookAt until _lookUntil, within 80 degrees either way.
            if (Time.time < _lookUntil)
            {
                Vector3 at = transform.InverseTransformPoint(_lookAt);
                look = Mathf.Clamp(Mathf.Atan2(at.x, at.z) * Mathf.Rad2Deg, -80f, 80f);
            }
            _look = Mathf.MoveTowards(_look, look, dt * 300f);

            if (Acting) return;
            _habit += dt;
            // It pecks at the sill twice over the first 20% of its round, and cocks its head one
            // way and the other from 45% to 75%.
            float c = (_habit % Round) / Round;
            _peck = c < 0.2f ? Arc(c / 0.2f * 2f % 1f) : 0f;
            _cock = c >= 0.45f && c < 0.75f ? Mathf.Sin((c - 0.45f) / 0.3f * Mathf.PI * 2f) : 0f;
        }

        protected override void Meet(Interactor player, string offered)
        {
            if (Friendly) Act(Greet());
            // Chirp has not learnt the tune yet: it will have none of them.
            else if (!Taught) Act(Wary());
            else Act(Befriended(player));
        }

        /// <summary>It puffs itself up and looks away: not a friend.</summary>
        IEnumerator Wary()
        {
            yield return Over(0.4f, t => _puff = Smooth(t));
            Say(NotYet);
            yield return Wait(1.2f);
            yield return Over(0.4f, t => _puff = 1f - Smooth(t));
        }

        /// <summary>A friend already: a hop, and its line.</summary>
        IEnumerator Greet()
        {
            yield return Over(0.4f, t => _hop = Arc(t));
            Say(Friends);
        }

        /// <summary>
        /// Chirp, brought along by the party, hops up beside it from where they stand and sings the
        /// answer he learnt, after a moment's doubt; the bird answers, and it is a friend. Chirp stays
        /// at the window (Sang).
        /// </summary>
        IEnumerator Befriended(Interactor player)
        {
            Hush();
            PartyMember member = player.member;
            if (member != null) member.BeginScene();
            _lookAt = player.Centre;
            _lookUntil = Time.time + 1.5f;
            yield return Over(0.4f, t => _puff = Smooth(t));

            yield return chirp.Play(chirp.ComeToTheWindow(player.transform.position));
            _lookAt = chirp.transform.position;
            _lookUntil = Time.time + 8f;
            yield return chirp.Play(chirp.SingTheAnswer(true, player.Centre));

            yield return Over(0.3f, t => _puff = 1f - Smooth(t));
            yield return Song();
            Stage = Friend;
            chirp.Became(Cricket.Sang);
            yield return Over(0.8f, t => chirp.Wave(Arc(t)));
            Say(Friends);
            if (member != null) member.EndScene();
        }

        /// <summary>Its song: the beak opens and shuts, the head up.</summary>
        IEnumerator Song()
        {
            if (voice != null && song != null) voice.PlayOneShot(song, 0.9f);
            yield return Over(1.4f, t => _sing = Mathf.Min(1f, Arc(t) * 2f));
            _sing = 0f;
        }

        /// <summary>Hops off the crack to <see cref="aside"/>, and turns to <see cref="asideTurn"/>.</summary>
        public IEnumerator StepAside()
        {
            Hush();
            _walking = 1f;
            yield return WalkTo(aside, hopSpeed, step => _stride += step);
            _walking = 0f;
            yield return TurnTo(asideTurn, 300f);
        }

        /// <summary>Calls back after the cricket has sung.</summary>
        public void Answer() => StartCoroutine(Song());

        protected override void Rest() => _sing = _puff = _peck = _cock = _hop = _walking = 0f;

        public override void Pose()
        {
            Learn();
            // A hop every 0.6 units while it goes, up to 0.18 high.
            float hop = Mathf.Max(_hop, _walking * Mathf.Abs(Mathf.Sin(_stride / 0.6f * Mathf.PI)));
            body.localPosition = new Vector3(0f, bodyHeight + Mathf.Sin(Clock * 2.2f) * 0.01f + 0.18f * hop, 0f);
            body.localRotation = Quaternion.Euler(28f * _peck - 12f * _sing, 0f, 0f);
            body.localScale = Vector3.one * (1f + 0.12f * _puff);
            if (head != null)
                head.localRotation = _headRest * Quaternion.Euler(-22f * _sing + 12f * _peck, _look + 35f * _puff, 20f * _cock);
            if (beak != null)
                beak.localRotation = _beakRest * Quaternion.Euler(24f * _sing * (0.5f + 0.5f * Mathf.Abs(Mathf.Sin(Clock * 18f))), 0f, 0f);
            if (tail != null)
                tail.localRotation = _tailRest * Quaternion.Euler(-16f * _peck + 12f * _puff + 8f * _sing + 20f * hop, 0f, 0f);
            for (int i = 0; i < wings.Length; i++)
            {
                // Wing 0 is the left one; every other wing counts as the right.
                float side = i == 0 ? -1f : 1f;
                wings[i].localRotation = _wingRest[i] * Quaternion.Euler(0f, 0f, side * (14f * _puff + 18f * _sing + 40f * hop));
            }
            // Its eyes open 15% wider while it sings.
            float open = Blink() * (1f + 0.15f * _sing);
            for (int i = 0; i < eyes.Length; i++) eyes[i].localScale = Vector3.Scale(_eyeRest[i], new Vector3(1f, open, 1f));
        }
    }
}
