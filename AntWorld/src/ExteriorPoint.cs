/*
 * Puts something outside to work: a use either plays a short look or checks that Roll or Snip is
 * the one asking, then runs Push or Cut as a coroutine. Each goes the same way: it sets _busy,
 * starts the member's scene, holds the outside camera on the work, walks the member to the stand,
 * plays the creature's motions, sets off the crossing's change or the vine's cut, then lets the
 * camera go and ends the scene. While _busy is set, Open is false and the glint stays hidden, so
 * the work cannot be started twice.
 */
using UnityEngine;
using System.Collections;
using Unity.Cinemachine;

namespace AntWorld
{
    /// <summary>
    /// A place outside that is worked on: Roll (a woodlouse) shoves at it or Snip (an earwig)
    /// cuts it, to change a crossing or to cut the vine; or one that is only looked at. While its
    /// work waits, a star glints on it now and then.
    /// </summary>
    public class ExteriorPoint : Interactable
    {
        public enum Kind { Push, Cut, CutVine, Look }
        public Kind kind;
        public Exterior exterior;
        public Crossing crossing;
        public Vine vine;
        [Tooltip("What the one at it thinks (a thing to look at), or what Roll and Snip do at the wreck.")]
        public Bubble thought = new Bubble();
        [Tooltip("What the one who does it touches: the pot's side, the sash's lift, the knot.")]
        public Vector3 workAt;
        [Header("Where the one whose work it is stands to do it")]
        [Tooltip("Whether it steps to a place of its own first: where its feet are, and the way it faces (Roll faces the pot or the sash, Snip backs up to the knot).")]
        public bool hasStand;
        public Vector3 standAt;
        public Quaternion standTurn = Quaternion.identity;
        [Tooltip("Snip: how far she lifts her tail to bring her pincers to the knot (0 level behind her, 1 right over her back).")]
        public float curl = 0.1f;
        [Tooltip("Roll: how far he rears up as he shoves (0 flat, 1 as far as he goes): a little for the pot, more for the sash, which goes up.")]
        public float rear = 0.35f;
        [Header("How the work is seen")]
        [Tooltip("Whether the camera watches the work from a place of its own while it is done (from the yard: the one at work and the thing), from where, and at what (world).")]
        public bool hasView;
        public Vector3 viewFrom, viewAt;
        [Header("While it waits to be done")]
        [Tooltip("A star that twinkles on the thing now and then (the strand's star).")]
        public Transform glint;
        public float glintEvery = 2.6f, glintFor = 0.6f;

        float _glintClock;
        bool _busy;
        public override Vector3 Point => transform.position;
        /// <summary>
        /// Push and Cut are open only while the crossing has a change for their doer, and CutVine
        /// only while the vine's State is 0. Look is open whenever the outside is active and
        /// nothing is under way.
        /// </summary>
        public override bool Open => exterior != null && exterior.Active && !_busy &&
            (kind == Kind.Push || kind == Kind.Cut ? crossing != null && crossing.ActionChange(Doer) != null :
            kind == Kind.CutVine ? vine != null && vine.State == 0 : true);
        /// <summary>
        /// Look never waits, so its glint never shows.
        /// </summary>
        public bool Waiting => kind == Kind.Push || kind == Kind.Cut ? crossing != null && crossing.State == 0 && crossing.Shown == 0 :
            kind == Kind.CutVine ? vine != null && vine.State == 0 : false;

        /// <summary>
        /// Cut and CutVine both belong to Snip. Look has no doer, so anyone may use it.
        /// </summary>
        public string Doer => kind == Kind.Push ? "roll" : kind == Kind.Look ? "" : "snip";
        /// <summary>
        /// Names the doer only when someone else asks; it always gives an empty name for Look.
        /// </summary>
        public override string Needs(Interactor who) => kind != Kind.Look && who.Who != Doer ? Doer : "";
        public override void Use(Interactor who)
        {
            // Checked again here, so a use that comes while the work is under way does nothing.
            if (!Open) return;
            if (kind == Kind.Look) { who.Do(Look(who)); return; }
            if (who.Who != Doer) { who.Do(who.Fail(workAt, Doer)); return; }
            // Where the crossing reports Loaded for this member, the doer fails with no doer named
            // instead of working.
            if (crossing != null && crossing.Loaded(who.member)) { who.Do(who.Fail(workAt, "")); return; }
            who.Do(kind == Kind.Push ? Push(who) : Cut(who));
        }
        IEnumerator Look(Interactor who)
        {
            var one = who.member;
            var roll = one != null ? one.GetComponent<Woodlouse>() : null;
            var snip = one != null ? one.GetComponent<Earwig>() : null;
            if (roll != null)
            {
                roll.LookAt(workAt, 1.6f);
                // The absolute sine of 3πt gives three nods over 0.9 seconds, each peaking at 0.6.
                for (float t = 0f; t < 1f; t += Time.deltaTime / 0.9f) { roll.Braced = Mathf.Abs(Mathf.Sin(t * Mathf.PI * 3f)) * 0.6f; yield return null; }
                roll.Braced = 0f;
            }
            else if (snip != null)
            {
                snip.LookAt(workAt, 1.8f);
                // Working rises from 0 to 1 and falls back once over 1.2 seconds.
                for (float t = 0f; t < 1f; t += Time.deltaTime / 1.2f) { snip.Working = Mathf.Sin(t * Mathf.PI); yield return null; }
                snip.Working = 0f;
            }
            else who.Glance(workAt, 1.2f);
            who.Think(thought);
            yield return new WaitForSeconds(0.4f);
        }
        IEnumerator ToStand(PartyMember member, Party party, float speed)
        {
            if (!hasStand) yield break;
            // Turns to the way there on the spot, then walks it.
            var toStand = Vector3.ProjectOnPlane(standAt - member.transform.position, Vector3.up);
            if (toStand.magnitude > 0.05f)
            {
                // Where the stand lies behind the way it must face there, it backs up to it already facing that way.
                bool back = Vector3.Dot(toStand, standTurn * Vector3.forward) < 0f;
                var going = back ? standTurn : Quaternion.LookRotation(toStand.normalized, Vector3.up);
                yield return party.Turn(member, going, 260f);
                // It walks with the controller's crouch, or upright if there is no controller.
                yield return party.Walk(member, standAt, speed, member.controller != null ? member.controller.Crouch : 0f, going);
            }
            // This last turn runs even when it is already within 0.05 of the stand.
            yield return party.Turn(member, standTurn, 220f);
        }
        IEnumerator Push(Interactor who)
        {
            _busy = true;
            var member = who.member;
            var party = member.Party;
            member.BeginScene();
            Watch(true);
            var roll = who.Creature as Woodlouse;
            if (roll != null) roll.LookAt(workAt, 1.2f);
            yield return ToStand(member, party, 2.2f);
            // With no stand of its own, it turns on the spot to face workAt.
            if (!hasStand) yield return party.Turn(member, Party.Facing(member.transform, workAt), 220f);
            if (roll != null)
            {
                // Rears up, strains into it, and goes down again once the pot has given way.
                for (float t = 0f; t < 1f; t += Time.deltaTime / 0.4f) { roll.Braced = t; roll.Reared = rear * t; yield return null; }
                // Strain climbs from 0.5 to 0.95, with two small wobbles of up to 0.1 from
                // sin(4πt).
                for (float t = 0f; t < 1f; t += Time.deltaTime / 0.9f) { roll.Strained = 0.5f + 0.45f * t + 0.1f * Mathf.Sin(t * Mathf.PI * 4f); yield return null; }
            }
            // With no change it still plays a 0.6 second settle. The floor of 0.2 keeps a change
            // of 0.1 seconds from going faster than 0.2.
            var change = crossing != null ? crossing.ActionChange("roll") : null;
            if (crossing != null && change != null) crossing.Begin(change, true, member);
            float seconds = Mathf.Max(change != null ? change.seconds : 0.6f, 0.2f);
            for (float t = 0f; t < 1f; t += Time.deltaTime / seconds)
            {
                if (roll != null)
                {
                    roll.Reared = rear * (1f - t);
                    // Strain is gone by halfway: at t = 0.5 it is already 0.
                    roll.Strained = 0.95f * (1f - Mathf.Min(1f, t * 2f));
                    roll.Braced = 1f - 0.6f * t;
                }
                yield return null;
            }
            if (roll != null)
            {
                // Braced eases from 0.4 down to 0 over 0.3 seconds before he wipes his brow.
                for (float t = 0f; t < 1f; t += Time.deltaTime / 0.3f) { roll.Braced = 0.4f * (1f - t); roll.Strained = 0f; roll.Reared = 0f; yield return null; }
                yield return roll.WipeBrow();
            }
            Watch(false);
            member.EndScene();
            _busy = false;
        }
        IEnumerator Cut(Interactor who)
        {
            _busy = true;
            var member = who.member;
            var party = member.Party;
            member.BeginScene();
            Watch(true);
            var snip = who.Creature as Earwig;
            yield return ToStand(member, party, 1.8f);
            if (!hasStand) yield return party.Turn(member, Party.Facing(member.transform, workAt), 240f);
            // Tail up to the knot, then two pinches.
            float lift = hasStand ? curl : 1f;
            if (snip != null)
            {
                snip.LookAt(workAt, 2.4f);
                // t·t·(3 − 2t) is a smoothstep, so the tail eases in and out on its way up to
                // lift.
                for (float t = 0f; t < 1f; t += Time.deltaTime / 0.4f) { snip.Curled = lift * t * t * (3f - 2f * t); yield return null; }
                // Each pinch opens over 0.16 seconds and snaps shut in 0.08. Only the first pinch
                // is followed by a 0.12 second pause.
                for (int clip = 0; clip < 2; clip++)
                {
                    for (float t = 0f; t < 1f; t += Time.deltaTime / 0.16f) { snip.PincersOpen = t; yield return null; }
                    for (float t = 0f; t < 1f; t += Time.deltaTime / 0.08f) { snip.PincersOpen = 1f - t; yield return null; }
                    snip.PincersOpen = 0f;
                    if (clip == 0) yield return new WaitForSeconds(0.12f);
                }
            }
            // The vine or the crossing changes only after the pinches, so what it does comes after
            // her motions.
            if (kind == Kind.CutVine)
            {
                if (vine != null) vine.Cut(member);
            }
            else if (crossing != null)
            {
                var change = crossing.ActionChange("snip");
                if (change != null) crossing.Begin(change, true, member);
            }
            yield return new WaitForSeconds(0.3f);
            // The tail comes back down.
            if (snip != null)
            {
                // The same smoothstep run backwards brings the tail down from lift to 0 over 0.35
                // seconds.
                for (float t = 0f; t < 1f; t += Time.deltaTime / 0.35f) { snip.Curled = lift * (1f - t * t * (3f - 2f * t)); yield return null; }
                snip.Curled = 0f;
                snip.LookAt(workAt, 1.2f);
            }
            yield return new WaitForSeconds(0.4f);
            Watch(false);
            member.EndScene();
            _busy = false;
        }
        /// <summary>Has the outside camera hold its view of the work while it is done, where there is one, and let it go after.</summary>
        void Watch(bool on)
        {
            // Without a view of its own, the camera is left as it is.
            var view = exterior != null ? exterior.view : null;
            if (view == null || !hasView) return;
            // Hold brings the view in over 0.7 seconds. Let sets its goal back to 0, so the view
            // eases out over that same time.
            if (on) view.Hold(viewFrom, viewAt, 0.7f);
            else view.Let();
        }
        void LateUpdate()
        {
            if (glint == null) return;
            bool show = !_busy && exterior != null && exterior.Active && Waiting;
            // The clock starts again from zero each time the star is hidden, so it counts time
            // shown without a break.
            _glintClock = show ? _glintClock + Time.deltaTime : 0f;
            // The period is kept at least 0.1 seconds longer than the flash.
            float period = Mathf.Max(glintEvery, glintFor + 0.1f);
            // With glintEvery 2.6 and glintFor 0.6, a clock of 2.3 gives (2.3 − 2.0) / 0.6 = 0.5,
            // so the star shows. A clock of 1.0 gives a negative cycle, so it is hidden. The star
            // shows only in the last 0.6 seconds of each 2.6.
            float cycle = show ? (_glintClock % period - (period - glintFor)) / glintFor : -1f;
            bool visible = cycle > 0f && cycle < 1f && show;
            // The object is switched only when its shown state changes.
            if (glint.gameObject.activeSelf != visible) glint.gameObject.SetActive(visible);
            if (!visible) return;
            var camera = Camera.main;
            // The star faces the camera and spins by up to 50 degrees over one flash.
            if (camera != null) glint.rotation = camera.transform.rotation * Quaternion.Euler(0f, 0f, 50f * cycle);
            // Its scale follows sin(πt) from 0 to 1 and back to 0, reaching full size halfway
            // through.
            glint.localScale = Vector3.one * Mathf.Sin(cycle * Mathf.PI);
        }
    }
}
