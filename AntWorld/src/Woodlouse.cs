using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// Roll, the woodlouse.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The first time he is asked he walks to the seal, tries to lift it, cannot, says what he wants
    /// and goes back to rest.  Offered the swab or cotton before then, he tries it and coughs or
    /// shakes his head.
    /// </para>
    /// <para>
    /// Given a clean drink from the swab he goes to the seal and waits there.  When the ant comes with
    /// the cork he joins the party; he can then lift the seal and hold it, and once the cork is put
    /// under it the seal is wedged open and he stands aside and points the way.
    /// </para>
    /// </remarks>
    public class Woodlouse : Creature, IPartyJob
    {
        // ----- the state of the ask -----

        /// <summary>At his rest, not yet asked.</summary>
        public const int Resting = 0;
        /// <summary>Has been asked and has shown what he wants.</summary>
        public const int Asked = 1;
        /// <summary>Has had a clean drink and waits at the seal.</summary>
        public const int Ready = 2;
        /// <summary>At the door, holding the seal up.</summary>
        public const int Holding = 3;
        /// <summary>The seal is wedged open with the cork and he stands aside.</summary>
        public const int WayOpen = 4;

        // ----- his lines, by their index -----
        private const int Want = 0;
        private const int Plan = 1;
        private const int Drop = 2;
        private const int Duck = 3;
        private const int Come = 4;
        private const int Together = 5;

        [Header("His parts")]
        [Tooltip("Everything above his feet.")]
        public Transform body;

        [Tooltip("The plates of his armour, from the head end to the tail.")]
        public Transform[] plates = new Transform[0];

        public Transform[] antennae = new Transform[0];

        [Tooltip("His first pair of legs, which do what arms do: left, right.")]
        public Transform[] arms = new Transform[0];

        [Tooltip("The six pairs he walks on. Each foot stands while he passes over it and steps on when "
               + "its turn comes: he does not slide.")]
        public Gait gait = new Gait();

        [Tooltip("A puff of cotton fluff that he coughs out. Hidden until then.")]
        public Transform fluff;

        public Transform[] eyes = new Transform[0];

        [NonSerialized]
        private List<MeshFilter> _shell;

        public float bodyHeight = 0.5f;

        // Where he rests.
        [Header("His places")]
        public Vector3 restPlace;
        public Quaternion restTurn = Quaternion.identity;

        [Tooltip("The way from the slipper to the door, point by point; the last is where he stands in "
               + "front of the seal.")]
        public Vector3[] way = new Vector3[0];
        public Quaternion sealTurn = Quaternion.identity;

        [Tooltip("Under the loose corner, where he lifts.")]
        public Vector3 underSeal;

        [Tooltip("Beside the opening, where he stands once it is propped up.")]
        public Vector3 aside;
        public Quaternion asideTurn = Quaternion.identity;

        public DoorSeal seal;

        [Header("Coming along")]
        [Tooltip("What the ant thinks of at the door, and he sees it: its home.")]
        public Bubble antsHome = new Bubble();

        [Tooltip("A line at the foot of the screen when he has joined: how to be him. {0} is the "
               + "key, {1} the key for the ant.")]
        public string howToBeHim = "Press {0} to be Roll, {1} to be the ant";

        public string howToBeHimPad = "{0} and {1} change who you are";

        public string howToBeHimByPicture = "Hold {0} and click a picture to be Roll or the ant";

        public float walkSpeed = 4.6f;

        // How many times he has been asked again.
        private int _asked;

        private float _stride;
        private float _walking;
        private float _rear;
        private float _strain;
        private float _brow;
        private float _sip;
        private float _stretch;
        private float _wave;
        private float _nap;
        private float _cough;
        private float _shake;
        private float _toss;

        private float _flat;
        private float _tuck;
        private float _brace;
        private float _crank = -1f;
        private float _clap;
        private float _startle;
        private float _nod;
        private float _look;
        private UnityEngine.Vector3 _lookAt;
        private float _lookUntil = -1f;
        private float _noUntil = -1f;
        private float _nodUntil = -1f;
        private float _bum;
        private float _wobble;

        private Quaternion[] _plateRest;
        private Quaternion[] _antennaRest;
        private Quaternion[] _armRest;
        private Vector3[] _plateSize;
        private Quaternion _headRest;
        private Vector3[] _eyeRest;

        /// <summary>Done once the seal is wedged open.</summary>
        public override bool Content => Stage >= WayOpen;

        /// <summary>
        /// While he travels with the party, the map shows him at his rest.
        /// </summary>
        public override Vector3 MapPlace => Travels ? restPlace : transform.position;

        /// <summary>
        /// This is the last point of the way, or where he stands if no way is set.
        /// </summary>
        private Vector3 AtSeal => way.Length > 0 ? way[way.Length - 1] : transform.position;

        // Everything of his that his shell shows: the plates and the head.
        public System.Collections.Generic.IReadOnlyList<MeshFilter> Shell
        {
            get
            {
                // An empty list is never kept, so a shell with no meshes is gathered again on
                // every read.
                if (_shell != null && _shell.Count > 0) return _shell;
                _shell = new List<MeshFilter>();
                foreach (var part in plates) Gather(part);
                if (head != null) Gather(head);
                return _shell;
            }
        }

        private void Gather(Transform part)
        {
            if (part == null) return;
            foreach (Transform child in part)
            {
                // Only direct children of each plate and of the head are looked at. A mesh on the
                // part itself or deeper down is not part of the shell, and a filter with no mesh
                // is skipped.
                var f = child.GetComponent<MeshFilter>();
                if (f != null && f.sharedMesh != null) _shell.Add(f);
            }
        }

        protected override void Settle()
        {
            _stride = _walking = _rear = _strain = _brow = _sip = _stretch = _wave = _nap = _cough
                    = _shake = _toss = 0;
            _flat = _tuck = _brace = _clap = _startle = _nod = _look = _bum = _wobble = 0;
            _crank = _lookUntil = _noUntil = _nodUntil = -1f;
            _asked = 0;
            Seated = false;

            if (seal != null) seal.LieOn(null);
            if (fluff != null) fluff.gameObject.SetActive(false);

            // Holding is not kept: he is back in front of the seal.
            if (Stage == Holding) Stage = Ready;

            // With the party he is placed by the party, not here.
            if (story != null && story["party.roll"] != 0) return;

            if (Stage >= WayOpen)
            {
                transform.SetPositionAndRotation(aside, asideTurn);
                return;
            }
            if (Stage == Ready)
            {
                transform.SetPositionAndRotation(AtSeal, sealTurn);
                return;
            }
            transform.SetPositionAndRotation(restPlace, restTurn);
            // Only at his rest does he start curled in his nap.
            _nap = 1f;
        }

        protected override void Idle()
        {
            // This rate is shared by the walk fades below.
            const float catch_ = 5f;
            var dt = Time.deltaTime;

            // How far he walks is read from the party member doing the moving.
            var member = Member;
            if (member != null && member.gameObject.activeInHierarchy)
            {
                var speed = member.Velocity.magnitude;
                if (!Acting)
                {
                    _stride += speed * dt;
                    // The gait weight turns on above 0.3 units a second. At 5 per second it takes
                    // 0.2 s to go fully on or off.
                    _walking = Mathf.MoveTowards(_walking, speed > 0.3f ? 1f : 0f, dt * catch_);
                }
                else _walking = Mathf.MoveTowards(_walking, 0f, dt * catch_);

                if (Travels && !Acting)
                {
                    // The crouch and jump poses follow the member in 0.12 s. A nap fades in a
                    // third of a second once he travels.
                    _flat = Mathf.MoveTowards(_flat, member.Crouch, dt / 0.12f);
                    _tuck = Mathf.MoveTowards(_tuck, member.Airborne ? 1f : 0f, dt / 0.12f);
                    _nap = Mathf.MoveTowards(_nap, 0f, dt * 3f);
                }
            }
            else _walking = Mathf.MoveTowards(_walking, 0f, dt * catch_);

            var seen = 0f;
            if (Time.time < _lookUntil)
            {
                var local = transform.InverseTransformPoint(_lookAt);
                // This is a bearing in his own frame, clamped to 60 degrees either side. At 260
                // degrees a second the head takes about 0.23 s to swing from 0 to 60.
                seen = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -60f, 60f);
            }
            _look = Mathf.MoveTowards(_look, seen, dt * 260f);

            if (!Acting)
            {
                // The no and nod windows set in React run for 0.6 s and 0.45 s. These divisors
                // must match them, so progress runs 0 to 1 over the window. The shake then eases
                // out at 6 per second, while the nod stops at once.
                _shake = Time.time < _noUntil
                    ? Arc(1f - (_noUntil - Time.time) / 0.6f)
                    : Mathf.MoveTowards(_shake, 0f, dt * 6f);
                _nod = Time.time < _nodUntil ? Arc(1f - (_nodUntil - Time.time) / 0.45f) : 0f;
            }
        }

        /// <summary>Answers what the player does with him when he is not talking.</summary>
        public override void React(string how, Vector3 at)
        {
            switch (how)
            {
                case "no":
                    // 0.6 and 0.45 here must match the divisors in Idle.
                    _noUntil = Time.time + 0.6f;
                    break;
                case "nod":
                    _nodUntil = Time.time + 0.45f;
                    break;
                case "look":
                    _lookAt = at;
                    _lookUntil = Time.time + 1.1f;
                    break;
                case "strain":
                    if (!Acting) Act(StrainAt());
                    break;
            }
        }

        protected override void Meet(Interactor player, string offered)
        {
            switch (Stage)
            {
                case WayOpen:
                    Act(PointTheWay(player));
                    break;
                case Holding:
                    if (offered == "cork") Act(LetDown(player));
                    else Say(Plan, 1);
                    break;
                case Ready:
                    // The ant with the cork takes him along; anyone else hears the plan.
                    if (player.IsAnt && player.inventory != null && player.inventory.Has("cork"))
                        Act(ComeAlong(player)); else Act(SayThePlan());
                    break;
                default:
                    // Swab state 1 is the clean drink. State 2 counts as dirty for TryIt. The
                    // fringe and cotton always make him cough.
                    if (offered == "swab" && Swab.State == Swab.Wet)
                    {
                        Act(Drink(player));
                        break;
                    }
                    if (offered == "swab" || offered == "cotton" || offered == "fringe")
                    {
                        Act(TryIt(player, offered == "swab" && Swab.State == Swab.Dirty));
                        break;
                    }
                    // An empty string means nothing was offered. Offered must not be null here.
                    if (Stage == Resting) Act(ShowWhatHeWants(player)); else Act(SayAgain(player, offered.Length > 0));
                    break;
            }
        }

        public void Summon(Interactor player)
        {
            if (!Acting && Stage == Resting && story != null) Act(ShowWhatHeWants(player));
        }

        // Something done at him from over at the seal.
        public void AtTheSeal(Interactor who)
        {
            if (Acting || story == null) return;
            // True when the one acting is his own party member, that is, the player is being him.
            bool mine = who.member != null && who.member == Member;

            if (Stage == Holding)
            {
                if (mine) Act(LetGoOfIt());
                else if (who.Offered == "cork") Act(LetDown(who));
                else if (who.IsAnt && who.inventory != null && who.inventory.Has("cork"))
                {
                    who.inventory.Equip(who.inventory.Kind("cork"));
                    Act(LetDown(who));
                }
                else Say(Plan, 1);
                return;
            }

            if (Stage != Ready) return;
            if (mine) { Act(LiftAndHold()); return; }
            // When he is not with the party, acting at the seal counts as meeting him.
            if (!Travels) { Meet(who, who.Offered); return; }

            // Anyone else cannot lift the seal while he travels. They fail at the push point, and
            // he repeats the plan.
            who.Do(who.Fail(seal != null ? seal.pushPoint : transform.position, "roll"));
            Say(Plan, -1);
        }

        // While he holds the seal, the cork wedges it open.
        public void Wedge(Interactor player)
        {
            if (Acting || Stage != Holding) return;
            Act(LetDown(player));
        }

        public void WaveGoodbye(bool waving) => StartCoroutine(Over(0.35f,
            t => _wave = waving ? t : 1f - t));

        // Lets go of the seal when the party no longer needs him holding it.
        public void LetGo(PartyMember who)
        {
            if (!Acting && Stage == Holding) Act(LetGoOfIt());
        }

        // In front of the seal, facing it.
        public void SafePlace(PartyMember who, out Vector3 position, out Quaternion rotation)
        {
            position = AtSeal;
            rotation = sealTurn;
        }

        // Each step of a walk moves his legs on.
        private void Stepped(float distance)
        {
            _stride += distance;
            _walking = 1f;
        }

        public IEnumerator Go(Vector3 to, float speed = -1f, bool backwards = false)
        {
            // A speed of zero or less means his own walk speed.
            yield return WalkTo(to, speed > 0 ? speed : walkSpeed, Stepped, backwards);
        }

        public IEnumerator Face(Vector3 point) => TurnTo(point, 300f);
        public IEnumerator Face(Quaternion way) => TurnTo(way, 300f);

        public void SayTogether() => Say(Together, -1);

        // What he is doing while she walks him, whichever way it is going.
        public float Braced { get => _brace; set => _brace = Mathf.Clamp01(value); }
        public float Strained { get => _strain; set => _strain = Mathf.Clamp01(value); }
        public float Reared { get => _rear; set => _rear = Mathf.Clamp01(value); }
        public float Flat { get => _flat; set => _flat = Mathf.Clamp01(value); }
        /// <summary>
        /// Unlike the others this is not clamped. A negative value turns the crank pose off.
        /// </summary>
        public float Cranking { get => _crank; set => _crank = value; }
        public float Waving { get => _wave; set => _wave = Mathf.Clamp01(value); }

        public void LookAt(Vector3 at, float seconds = 1.1f)
        {
            _lookAt = at;
            _lookUntil = Time.time + seconds;
        }

        // True while he is being carried, so his feet are carried with him.
        public bool Seated { get; set; }

        /// <summary>
        /// Claps his front legs together, <paramref name="times"/> times. <paramref name="loud"/> makes
        /// each clap longer and fuller.
        /// </summary>
        public IEnumerator Clap(int times, bool loud)
        {
            // With times at zero or below, no clap is made. Loud claps last 0.26 s at full reach;
            // quiet ones last 0.2 s and reach 42%.
            for (int i = 0; i < times; i++)
                yield return Over(loud ? 0.26f : 0.2f, t => _clap = Arc(t) * (loud ? 1f : 0.42f));
            _clap = 0;
        }

        // One sharp jump.
        public IEnumerator Startle()
        {
            // The jump rises over the first 62.5% of the half second and then holds Arc(1). The
            // whole thing is damped to 60% by the end.
            yield return Over(0.5f, t => _startle = Arc(Mathf.Min(1f, t * 1.6f)) * (1f - t * 0.4f));
            _startle = 0;
        }

        // A slow stretch along his length.
        public IEnumerator Stretch()
        {
            yield return Over(0.8f, t => _stretch = 0f + Arc(t));
            _stretch = 0;
        }

        // A front leg passes over his face: his way of wiping his brow.
        public IEnumerator WipeBrow()
        {
            yield return Over(0.3f, t => _brow = t);
            yield return Wait(0.7f);
            yield return Over(0.3f, t => _brow = 1f - t);
        }

        public IEnumerator ShakeHead()
        {
            yield return Over(0.6f, t => _shake = Arc(t));
            _shake = 0;
        }

        // Raises his tail, wobbles, lowers it and nods.
        public IEnumerator Imitate()
        {
            yield return Over(0.5f, t => _bum = Smooth(t));
            yield return Over(1f, t => _wobble = Arc(t));
            _wobble = 0;
            yield return Over(0.4f, t => _bum = 1f - Smooth(t));
            yield return Over(0.6f, t => _nod = Arc(t) * 0.7f);
        }

        // Bracing and straining for a moment.
        IEnumerator StrainAt()
        {
            yield return Over(0.35f, t => { _brace = t; _strain = t; });
            yield return Wait(0.45f);
            yield return Over(0.3f, t => { _brace = 1f - t; _strain = 1f - t; });
        }

        // Plays a scene given from outside.
        public void Perform(IEnumerator scene) => Act(scene);

        // Put straight into a pose by name, without any motion.
        public void Strike(string look)
        {
            _stride = _walking = _rear = _strain = _brow = _sip = _stretch = _wave = _nap = _cough = 0;
            _shake = _toss = _flat = _tuck = _brace = _clap = _startle = _nod = _look = _bum = _wobble = 0;
            _crank = -1f;
            if (look == "rest") _nap = 1f;
            else if (look == "drink") _sip = 0.7f;
            else if (look == "lift") _rear = 1f;
            else if (look == "wave") _wave = 1f;
            else if (look == "brow") _brow = 1f;
            else if (look == "glad") _rear = 0.7f;
            else if (look == "push") { _brace = 1f; _strain = 0.5f; }
            else if (look == "march") _rear = 0.25f;
            Pose();
        }

        public override void Pose()
        {
            // The rest rotations and scales are read once, on the first Pose. Plates, antennae,
            // arms and eyes must not change length after that, or the cached arrays are indexed
            // out of range. The head must be set by then.
            if (_plateRest == null)
            {
                _plateRest = RestOf(plates);
                _antennaRest = RestOf(antennae);
                _armRest = RestOf(arms);
                _headRest = head.localRotation;
                _eyeRest = new Vector3[eyes.Length];
                for (var e = 0; e < eyes.Length; e++) _eyeRest[e] = eyes[e].localScale;

                _plateSize = new Vector3[plates.Length];
                for (var p = 0; p < plates.Length; p++) _plateSize[p] = plates[p].localScale;
            }

            // A tremble of about 6 per second while he strains, scaled by the strain.
            var tremble = _strain * Mathf.Sin(Clock * 38f);
            var breath = Mathf.Sin(Clock * 1.7f) * 0.012f;
            var step = gait.Step * Mathf.PI * 2f;
            var moving = gait.Going;

            // Fully flat, his body sits at 66% of its height. With bodyHeight 0.5, a full nap
            // alone gives 0.5 × 0.88 = 0.44.
            var rise = 1f - 0.34f * _flat;

            body.localPosition = new Vector3(0, bodyHeight * (1f - 0.12f * _nap) * rise
                                             + breath + Mathf.Sin(step * 2) * 0.012f * moving + 0.16f * _startle, 0);
            body.localRotation = Quaternion.Euler(
                  -_rear * 21f + tremble * 0.6f - 9f * _brace - 14f * _startle + 10f * _tuck + 13f * _bum,
                   _shake * Mathf.Sin(Clock * 21f) * 10f + Mathf.Cos(step) * 1.5f * moving
                   + _wobble * Mathf.Sin(Clock * 9f) * 8f,
                   tremble * 1.4f + Mathf.Sin(step) * 2.2f * moving
                   + _wobble * Mathf.Sin(Clock * 13f) * 15f);

            body.localScale = new Vector3(1f, 1f, 1f + 0.16f * _stretch);

            // The plates ripple as he walks, fan when he is tucked and lift at the tail end.
            for (var p = 0; p < plates.Length; p++)
            {
                // A tuck fans the plates about the middle. With 7 plates, at full tuck the first
                // tilts +21 degrees and the last −21. Raising his tail lifts plates from index 4
                // on: 11 degrees, then 22, and so on.
                var fan = (p - (plates.Length - 1) * 0.5f) * -7f * _tuck
                        - Mathf.Max(0, p - 3) * 11f * _bum;
                plates[p].localRotation = _plateRest[p] * Quaternion.Euler(
                    Mathf.Sin(_stride * 3.2f - p * 0.8f) * 5f * _walking + fan, 0, 0);
                plates[p].localScale = Vector3.Scale(_plateSize[p],
                                                     new Vector3(1f + 0.07f * _flat, 1f - 0.27f * _flat, 1f));
            }

            head.localRotation = _headRest * Quaternion.Euler(
                   _nap * 12f - _rear * 14f + _sip * 24f - _cough * 30f - _toss * 20f
                 + _nod * 22f - _startle * 16f + 12f * _flat, _look, 0);

            for (var a = 0; a < antennae.Length; a++)
            {
                antennae[a].localRotation = _antennaRest[a] * Quaternion.Euler(
                    Mathf.Sin(Clock * (2.6f + _walking * 7f) + a * 2f) * 11f
                    + _nap * 28f - _startle * 30f + _tuck * 24f, Mathf.Sin(Clock * 2.1f + a) * 9f, 0);
            }

            for (var l = 0; l < arms.Length; l++)
            {
                // Arm 0 is the left one. Every other index is treated as the right.
                var side = l == 0 ? -1f : 1f;
                // The two arms stroke half a turn apart while he walks.
                var stroke = Mathf.Sin(step + l * Mathf.PI) * 16f * moving;
                var wave = l == 0
                    ? Quaternion.Euler(stroke * (1f - _brow) - _brow * (108f + Mathf.Sin(Clock * 13f) * 13f)
                        - _wave * 112f, _wave * Mathf.Sin(Clock * 9f) * 30f, 0)
                    : Quaternion.Euler(stroke - _wave * 112f, _wave * Mathf.Sin(Clock * 9f + 2f) * 30f, 0);

                // Braced: both arms reach forward.
                wave = Quaternion.Slerp(wave, Quaternion.Euler(-94f, -side * 22f, 0), _brace);

                // A crank value below zero means no crank. At zero or above it replaces the braced
                // pose outright, one full turn per unit. The clap below is blended in after it, so
                // a clap shows over a crank.
                if (_crank >= 0f)
                {
                    // Both arms turn a crank, a little out of step with each other.
                    var spin = _crank * Mathf.PI * 2f + l * 0.5f;
                    wave = Quaternion.Euler(-82f + Mathf.Sin(spin) * 26f,
                                            -side * 26f + Mathf.Cos(spin) * 16f, 0);
                }

                // The clap: both arms over the chest, hitting.
                if (_clap > 0f)
                    wave = Quaternion.Slerp(wave, Quaternion.Euler(-96f, -side * (64f - 58f * _clap), 0),
                        Mathf.Clamp01(_clap * 6f));

                arms[l].localRotation = _armRest[l] * wave;
            }

            // His feet: standing in the editor, carried when seated or tucked, walking otherwise.
            if (!Application.isPlaying)
                gait.Stand(transform);
            else if (Seated)  gait.Carry(transform, 0.5f);
            else if (_tuck > 0.4f) gait.Carry(transform, _tuck);
            else gait.Walk(transform, Time.deltaTime);

            // His eyes: narrowed while he naps, blinking, wider when straining or startled.
            var open = Mathf.Lerp(1f, 0.32f, _nap) * Blink()
                     * (1f + 0.25f * _strain + 0.5f * _startle);
            // Fully napping, the eyes close to 32%. Strain and startle open them up to 1.75 times
            // their rest height.
            for (var e = 0; e < eyes.Length; e++)
                eyes[e].localScale = Vector3.Scale(_eyeRest[e], new Vector3(1f, open, 1f));
        }

        // ------------------------------------------------------------------ his life

        // Uncurls from his nap, if he was in one.
        IEnumerator Rouse()
        {
            var from = _nap;
            // The nap fades from wherever it was, so a half nap still takes the full 0.35 s.
            if (from > 0f) yield return Over(0.35f, t => _nap = from * (1f - t));
        }

        // Along the way to the seal, or back along it to his rest.
        IEnumerator WalkWay(bool home)
        {
            if (!home)
            {
                foreach (var point in way) yield return WalkTo(point, walkSpeed, Stepped, false);
                yield break;
            }
            // Homeward starts from the second-to-last point, because he already stands on the
            // last. With an empty way he walks straight to his rest.
            for (var i = way.Length - 2; i >= 0; i--) yield return WalkTo(way[i], walkSpeed, Stepped, false);
            yield return WalkTo(restPlace, walkSpeed, Stepped, false);
        }

        // Asked the first time: he goes to the seal, tries it and cannot lift it, says what he
        // wants and goes back to his rest.
        IEnumerator ShowWhatHeWants(Interactor player)
        {
            // The stage is set before he moves, so any later ask while still below Ready goes to
            // SayAgain.
            Stage = Asked;
            yield return Rouse();
            yield return WalkWay(false);
            yield return TurnTo(sealTurn, 300f);
            yield return TossTheLip();
            // He gets only 30% of the way under the seal, enough to show that it will not rise.
            var under = Vector3.Lerp(AtSeal, underSeal, 0.3f);
            yield return WalkTo(under, walkSpeed * 0.5f, Stepped, false);
            yield return Over(0.7f, t => { _rear = 0.4f * t; _strain = t; });
            yield return Wait(0.8f);
            if (seal != null) seal.LiftTo(seal.restAngle, 0.3f);
            yield return Over(0.3f, t => { _rear = 0.4f * (1f - t); _strain = 1f - t; });
            yield return WalkTo(AtSeal, walkSpeed * 0.5f, Stepped, true);
            // TossTheLip left the seal lying on him, so it is released once he has backed out.
            if (seal != null) seal.LieOn(null);
            yield return TurnTo(player.Centre, 300f);
            yield return Over(0.35f, t => _brow = t);
            yield return Wait(0.9f);
            yield return Over(0.3f, t => _brow = 1f - t);
            Say(Want, -1);
            yield return Wait(4.5f);
            yield return WalkWay(true);
            yield return TurnTo(restTurn, 300f);
            yield return Over(0.5f, t => _nap = t);
        }

        // Asked again: says what he wants once more, shaking his head if something was offered.
        IEnumerator SayAgain(Interactor player, bool shake)
        {
            yield return Rouse();
            if (shake)
            {
                yield return Over(0.5f, t => _shake = Arc(t));
                _shake = 0;
            }
            _asked++;
            // The first ask-again says the line the plain way. Every later one uses variant 1.
            Say(Want, _asked > 1 ? 1 : -1);
            yield return Wait(1.2f);
        }

        // Tries what he is offered: shakes his head at a dirty swab, coughs out fluff otherwise.
        IEnumerator TryIt(Interactor player, bool dirty)
        {
            yield return Rouse();
            yield return TurnTo(player.Centre, 300f);
            yield return Over(0.4f, t => _sip = Arc(t));
            _sip = 0;
            if (dirty)
            {
                yield return Over(0.6f, t => _shake = Arc(t));
                _shake = 0;
            }
            else
            {
                for (var i = 0; i < 2; i++)
                {
                    if (fluff != null)
                    {
                        fluff.gameObject.SetActive(true);
                        fluff.localScale = Vector3.one;
                    }
                    yield return Over(0.45f, t =>
                    {
                        _cough = Arc(t);
                        if (fluff == null) return;
                        fluff.localPosition = new Vector3(0, 0.25f + 0.5f * Arc(t), 0.5f + 1.4f * t);
                        // The puff starts at half size, peaks and shrinks to nothing by the end of
                        // each cough: 1 − t² is 0 at t = 1.
                        fluff.localScale = Vector3.one * Mathf.Lerp(0.5f, 1f, t) * (1f - t * t);
                    });
                }
                _cough = 0;
                if (fluff != null) fluff.gameObject.SetActive(false);
            }
            Say(Drop, -1);
            yield return Wait(1.5f);
            // He turns back to his rest pose only if he has not left it, within about 0.71 units,
            // and has not yet been given the drink.
            if (Stage < Ready && (transform.position - restPlace).sqrMagnitude < 0.5f)
                yield return TurnTo(restTurn, 300f);
        }

        // A clean drink from the swab: he sips, stretches and goes to wait at the seal.
        IEnumerator Drink(Interactor player)
        {
            yield return Rouse();
            yield return TurnTo(player.Centre, 300f);
            for (var i = 0; i < 3; i++) yield return Over(0.42f, t => _sip = Arc(t));
            _sip = 0;
            // The drink uses up the clean swab.
            Swab.State = Swab.Dry;
            yield return Over(0.9f, t => _stretch = Arc(t));
            _stretch = 0;
            // Within 1 unit of the seal he does not walk the way again.
            var there = (transform.position - AtSeal).sqrMagnitude < 1f;
            // Ready is set before the walk, so the seal already treats him as waiting while he
            // goes.
            Stage = Ready;
            if (!there) yield return WalkWay(false);
            yield return TurnTo(sealTurn, 300f);
            yield return Wait(0.3f);
            Say(Plan, -1);
        }

        IEnumerator SayThePlan()
        {
            yield return Over(0.35f, t => _wave = Arc(t));
            _wave = 0;
            Say(Plan, 1);
            yield return Wait(0.8f);
        }

        // The ant has the cork: he joins the party.
        IEnumerator ComeAlong(Interactor player)
        {
            yield return Rouse();
            yield return TurnTo(player.Centre, 300f);
            player.Think(antsHome);
            yield return Wait(2.2f);

            _lookAt = restPlace;
            _lookUntil = Time.time + 0.9f;
            yield return Wait(1f);
            yield return Over(0.5f, t => _stretch = Arc(t));
            _stretch = 0;
            Say(Come, -1);
            yield return Wait(2.6f);

            player.Nod(24f, 0.4f);
            yield return Wait(0.5f);

            // The flag is set before the member scene begins. Settle reads it to leave his
            // placement to the party.
            if (story != null) story["party.roll"] = 1;
            if (Member != null) Member.BeginScene();

            yield return Over(0.4f, t => _wave = Arc(t));
            _wave = 0;
            yield return TurnTo(sealTurn, 300f);
            TellHowToBeHim(player);
        }

        // Shows how to switch to him, at the foot of the screen.
        public void TellHowToBeHim(Interactor player)
        {
            // The tutorial flag is recorded even when there is no screen to show the tip on.
            if (story != null) story["tutor.roll"] = 1;
            if (player == null || player.hud == null) return;
            player.hud.Tip(Party.HowToBe(howToBeHim, howToBeHimPad, howToBeHimByPicture,
                "SelectRoll", "<Keyboard>/2"), 9f);
        }

        // He tosses his head back and flips the seal's lip, then it lies on him.
        IEnumerator TossTheLip()
        {
            if (seal == null) yield break;
            yield return Over(0.2f, t => _sip = Smooth(t)); // toss the lip back
            if (seal != null) seal.LiftTo(seal.tossedAngle, 0.26f);
            yield return Over(0.3f, t => { _sip = 1f - Smooth(t); _toss = Arc(t); });
            _sip = _toss = 0;
            // The seal lies on him from here until he backs out and it is released.
            if (seal != null) seal.LieOn(this);
        }

        // He gets under the seal and holds it up.
        IEnumerator LiftAndHold()
        {
            // The party takes control of him before the walk, so the player cannot move him while
            // he lifts.
            if (Member != null && Member.Party != null) Member.Party.Take(Member, this);
            yield return WalkTo(AtSeal, walkSpeed, Stepped, false);
            yield return TurnTo(sealTurn, 300f);
            yield return TossTheLip();
            yield return WalkTo(underSeal, walkSpeed * 0.45f, Stepped, false);

            // Holding is set before the seal rises, so AtTheSeal and Wedge already answer as
            // holding during the lift.
            Stage = Holding;
            // The seal's 0.9 s lift matches the rise of his body below.
            if (seal != null) seal.LiftTo(seal.liftedAngle, 0.9f);
            yield return Over(0.9f, t =>
            {
                _rear = Smooth(t);
                _strain = 0.45f * t;
            });
            yield return Wait(0.4f);
            Say(Plan, 1);
        }

        /// <summary>
        /// Crank, nap, cough, shake, look and the gait values are not cleared here.
        /// </summary>
        protected override void Rest() { _rear = _strain = _sip = _wave = _toss = _startle = _stretch = _brow = 0f; _flat = _tuck = _brace = _clap = _nod = _bum = _wobble = 0f; }

        // He lowers the seal and backs out from under it.
        IEnumerator LetGoOfIt()
        {
            Hush();
            // Ready is set at once, so the seal can be asked for again while he lowers it.
            Stage = Ready;

            // The fade starts from whatever rear and strain he has, in case he is let go mid-lift.
            var rear = _rear;
            var strain = _strain;
            yield return Over(0.6f, t =>
            {
                _rear = rear * (1f - Smooth(t));
                _strain = strain * (1f - t);
            });
            yield return WalkTo(AtSeal, walkSpeed * 0.4f, Stepped, true);
            if (seal != null) { seal.LieOn(null); seal.LiftTo(seal.restAngle, 0.3f); }
            // The party drops him only after the seal is back at rest.
            yield return Wait(0.3f);
            if (Member != null && Member.Party != null) Member.Party.Drop(Member);
        }

        // The cork goes under the seal; he lowers it onto the wedge, backs out and stands aside,
        // pointing the way.
        IEnumerator LetDown(Interactor player)
        {
            Hush();
            player.Nod(30f, 0.5f);
            yield return Wait(0.3f);
            // The cork leaves the inventory and the wedge is placed before WayOpen is set. After
            // that point Content is true.
            if (player.inventory != null) player.inventory.Take("cork");
            if (seal != null) seal.PutWedge(true);
            Stage = WayOpen;

            yield return Wait(0.5f);
            // The seal props over 1 s, the same second his body lowers.
            if (seal != null) seal.LiftTo(seal.proppedAngle, 1f);
            yield return Over(1f, t =>
            {
                _rear = 1f - Smooth(t);
                _strain = 0.45f * (1f - t);
            });

            yield return WalkTo(AtSeal, walkSpeed * 0.4f, Stepped, true);
            if (seal != null) seal.LieOn(null);
            yield return WalkTo(aside, walkSpeed, Stepped, false);

            yield return TurnTo(asideTurn, 300f);
            yield return Over(0.35f, t => _wave = t);
            Say(Duck, -1);

            yield return Wait(1.6f);
            yield return Over(0.35f, t => _wave = 1f - t);
            // He leaves the party only after he stands aside, so the party keeps him until the
            // scene is done.
            if (Member != null && Member.Party != null) Member.Party.Drop(Member);
        }

        // Asked once the way is open: points the way again.
        IEnumerator PointTheWay(Interactor player)
        {
            yield return Over(0.35f, t => _wave = t); // point the way
            Say(Duck, -1);
            yield return Wait(1.2f);
            yield return Over(0.35f, t => _wave = 1f - t);
        }
    }
}
