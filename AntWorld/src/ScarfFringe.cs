using UnityEngine;

namespace AntWorld
{
    // The fringe and its loose strand. It takes two: Roll leans on the fringe as the
    // counterweight, and the ant takes the strand by its other end and pulls it free.
    // The ant alone only makes the strand drag.
    public class ScarfFringe : Interactable, IPartyJob
    {
        public Story story;
        public Quaternion rollTurn = Quaternion.identity;
        public Quaternion antTurn = Quaternion.identity;

        [Tooltip("The item the ant gets.")]
        public string gives = "bedroom.repair_strand";

        [Tooltip("The loose strand, as it lies on the floor.")]
        public GameObject strand;

        [Tooltip("The strand's free end, where the ant takes hold.")]
        public Vector3 strandEnd;

        [Tooltip("Where Roll stands to lean on the fringe, and where the ant stands to pull.")]
        public Vector3 rollStands;

        [Tooltip("Where Roll stands to lean on the fringe, and where the ant stands to pull.")]
        public Vector3 antStands;

        [Tooltip("The star that twinkles over the strand's free end now and then, until it is taken. "
               + "It faces whoever looks.")]
        public Transform glint;

        [Tooltip("What the ant thinks when it pulls by itself and the fringe only drags: Roll leaning "
               + "on the fringe + the ant pulling = the strand.")]
        public Bubble takesTwo = new Bubble();
        public float glintEvery = 3.4f;
        public float glintFor = 0.6f;

        private PartyMember _holder;
        private bool _busy;
        private float _glintClock;

        /// <summary>
        /// The taken state lives in the story under this key, so restores and saves carry it. Any
        /// non-zero value means taken.
        /// </summary>
        private string Mark => gives + ".gone.0";
        private bool Taken => story != null && story[Mark] != 0;

        public override Vector3 Point => strandEnd;

        // Two ends: whoever comes is offered the one closer to it.
        public override Vector3 PointNear(Vector3 ant)
            => (rollStands - ant).sqrMagnitude < (strandEnd - ant).sqrMagnitude
                ? rollStands : strandEnd;

        public override bool Open => !Taken && !_busy;

        // Roll first; once Roll is leaning on it, only the ant.
        public override string Needs(Interactor who)
        {
            // Roll needs nobody. Ants need Roll until someone holds the fringe. Others need Roll
            // first, then the ant.
            if (who.Who == "roll") return "";
            if (_holder != null) return who.IsAnt ? "" : "ant";
            return "roll";
        }

        private void Start()
        {
            if (story == null) return;
            // A restore must undo any job in flight, and OnDestroy unsubscribes again.
            story.Restored += Restored;
            Show();
        }

        private void OnDestroy() { if (story != null) story.Restored -= Restored; }

        // Back to the morning taken from, starting nothing that was in flight.
        private void Restored()
        {
            // This stops only coroutines started on this component.
            StopAllCoroutines();
            _holder = null;
            _busy = false;
            Show();
        }

        private void Show()
        {
            if (strand != null) strand.SetActive(!Taken);
        }

        // Only while the strand is still there and nobody is using the fringe.
        private void LateUpdate()
        {
            if (glint == null) return;
            bool show = !Taken && !_busy && _holder == null;
            _glintClock = show ? _glintClock + Time.deltaTime : 0f;
            // The cycle is kept at least 0.1 s longer than the twinkle, so there is always a gap.
            float every = Mathf.Max(glintEvery, glintFor + 0.1f);
            // With 3.4 and 0.6, phase runs 0 to 1 over the last 0.6 s of each 3.4 s cycle. The
            // first twinkle comes after 2.8 s.
            float phase = show ? (_glintClock % every - (every - glintFor)) / glintFor : -1f;
            bool twinkling = phase > 0f && phase < 1f;
            // SetActive is called only when the state flips, not every frame.
            if (glint.gameObject.activeSelf != twinkling) glint.gameObject.SetActive(twinkling);
            if (!twinkling) return;

            var camera = Camera.main;
            // The glint faces the camera and turns up to 50 degrees over one twinkle.
            if (camera != null) glint.rotation = camera.transform.rotation * Quaternion.Euler(0f, 0f, 50f * phase);
            glint.localScale = Vector3.one * Mathf.Sin(phase * Mathf.PI);
        }

        public override void Use(Interactor who)
        {
            if (_busy || Taken) return;
            if (who.Who == "roll")
            {
                // Roll's first use braces, and a second use lets go.
                if (_holder == null) { StartCoroutine(Brace(who)); return; }
                LetGo(who.member);
                return;
            }
            if (!who.IsAnt) { who.Do(who.Fail(strandEnd, _holder != null ? "ant" : "roll")); return; }
            if (_holder == null)
            {
                // This does not set _busy, so the fringe stays open while the ant tugs.
                who.Do(TugAlone(who));
                return;
            }
            StartCoroutine(Pull(who));
        }

        // Roll walks to its place and leans on the fringe, and holds it there.
        private System.Collections.IEnumerator Brace(Interactor who)
        {
            // Set before the walk, so any use during the approach is refused.
            _busy = true;
            var member = who.member;
            var party = member.Party;
            var roll = who.Creature as Woodlouse;
            member.BeginScene();
            yield return party.Walk(member, rollStands, 3.2f, 0f);
            yield return party.Turn(member, rollTurn, 260f);
            party.Take(member, this);
            _holder = member;
            // A holder that is not a Woodlouse still holds, just without the lean.
            if (roll != null) yield return Over(0.4f, t => roll.Braced = Smooth(t));
            member.EndScene();
            _busy = false;
        }

        public void LetGo(PartyMember who)
        {
            // Refused while a scene runs, including the ant's pull. Pull releases Roll itself at
            // its end.
            if (_holder == null || _busy) return;
            StartCoroutine(Release());
        }

        // Roll eases off the fringe and is let go from the job.
        private System.Collections.IEnumerator Release()
        {
            _busy = true;
            var member = _holder;
            var roll = member != null ? member.GetComponent<Woodlouse>() : null;
            if (roll != null) yield return Over(0.3f, t => { roll.Braced = 1f - Smooth(t); roll.Strained = 0f; });
            _holder = null;
            if (member != null && member.Party != null) member.Party.Drop(member);
            _busy = false;
        }

        public void SafePlace(PartyMember who, out Vector3 position, out Quaternion rotation)
        {
            position = rollStands;
            rotation = rollTurn;
        }

        // The ant on its own: the strand only jerks about, and the ant thinks it takes two.
        private System.Collections.IEnumerator TugAlone(Interactor ant)
        {
            Vector3 rest = strand != null ? strand.transform.position : Vector3.zero;
            if (strand != null)
                yield return Over(0.7f, t =>
                    strand.transform.position = rest + (ant.Centre - strandEnd).normalized
                        * 0.12f * Mathf.Sin(t * Mathf.PI * 3f));
            // The strand is put back where it lay before it jerked.
            if (strand != null) strand.transform.position = rest;
            ant.Think(takesTwo);
            yield return ant.Fail(strandEnd, "roll");
        }

        // Roll braced, the ant comes for the strand. Whatever the ant holds in its jaws is
        // put away first, since jaws are what take the strand.
        private System.Collections.IEnumerator Pull(Interactor who)
        {
            _busy = true;
            var member = who.member;
            var party = member.Party;
            var roll = _holder != null ? _holder.GetComponent<Woodlouse>() : null;
            if (who.inventory != null && who.inventory.Equipped != null
                    && who.inventory.EquippedKind.place == ItemPlace.Jaws)
                who.inventory.Unequip();
            member.BeginScene();
            yield return party.Walk(member, antStands, 2.6f, 0f);
            yield return party.Turn(member, antTurn, 260f);
            who.Nod(30f, 0.4f);
            // A 0.35 s pause after the nod.
            yield return Over(0.35f, t => { });

            Vector3 rest = strand != null ? strand.transform.position : Vector3.zero;
            // Straight behind the ant once it has turned to face the fringe.
            Vector3 back = antTurn * Vector3.back;
            // The ant steps back while the strand comes to it, so it does not walk over the strand.
            var walk = StartCoroutine(party.Walk(member, antStands + back * 0.9f, 0.9f, 0f, antTurn));
            yield return Over(1.0f, t =>
            {
                if (strand != null) strand.transform.position = rest + back * 0.5f * Smooth(t)
                    + Vector3.up * 0.04f * Mathf.Sin(t * 30f);
                if (roll != null) roll.Strained = 0.7f * Smooth(t);
            });
            yield return walk;

            // Marked before Show, so Show hides the strand.
            if (story != null) story[Mark] = 1;
            who.Get(gives);
            Show();
            // Put back while hidden, so a restore to before the pull finds it where it lay.
            if (strand != null) strand.transform.position = rest;
            // Then a little further back, still facing the fringe.
            yield return party.Walk(member, antStands + back * 1.4f, 4f, 0f, antTurn);
            member.EndScene();
            if (roll != null) roll.Strained = 0f;
            _busy = false;
            // Roll is let go once the strand is out.
            if (_holder != null) yield return Release();
        }

        private static System.Collections.IEnumerator Over(float seconds, System.Action<float> set)
        {
            float t = 0f;
            // This runs on scaled time, so it stops while the game is paused. The last call always
            // gets exactly 1.
            while (t < 1f) { set(t); yield return null; t += Time.deltaTime / Mathf.Max(seconds, 0.01f); }
            set(1f);
        }

        /// <summary>
        /// Smoothstep on a clamped t. For example, 0.25 becomes 0.156 and 0.5 stays 0.5.
        /// </summary>
        private static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }
    }
}
