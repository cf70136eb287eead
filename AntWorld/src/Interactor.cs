using System.Collections;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// One of the party doing things to what it is near: the ant with its
    /// hands, a creature by what it feels like and what is carried but not
    /// worn, and either of them with its head.
    /// </summary>
    public class Interactor : MonoBehaviour
    {
        public AntController controller;

        [Tooltip("The ant's small movements. A companion has none: its own script moves it.")]
        public AntSecondaryMotion motion;

        [Tooltip("The bag. It is the ant's: a companion has none.")]
        public Inventory inventory;
        public Story story;
        public Hud hud;
        public BubbleScreen bubbles;

        [Tooltip("Where its own thought bubbles hang: its head.")]
        public Transform head;

        [Tooltip("How far above its head its thoughts hang, in world units.")]
        public float thoughtLift = 0.9f;

        [Tooltip("Which of the party this is. Empty in a scene from before the ant had companions: the ant.")]
        public PartyMember member;

        /// <summary>
        /// The thing currently within reach, or null for none.
        /// </summary>
        public Interactable Target { get; private set; }

        /// <summary>
        /// This counts the acts under way. It is raised and lowered by Run.
        /// </summary>
        int _acts;

        /// <summary>
        /// Whether an act is under way or a script is moving this member,
        /// so that the player cannot start another one.
        /// </summary>
        public bool Busy => _acts > 0 || member != null && member.Scripted;

        /// <summary>The item the ant would do with next, or "".</summary>
        public string Offered => inventory != null ? inventory.OfferedId : "";

        /// <summary>
        /// The controller must be set, as this and Update read it without a check.
        /// </summary>
        public Vector3 Centre => controller.Centre;

        /// <summary>The member's id, or "ant" in a scene without them.</summary>
        public string Who => member != null ? member.id : "ant";

        /// <summary>Whether this one is the ant, for the sentences that only mean it.</summary>
        public bool IsAnt => member == null || member.IsAnt;

        /// <summary>The company this one is of, or null in a scene without one.</summary>
        public Party Party => member != null ? member.Party : null;

        /// <summary>The creature this is, or null for the ant.</summary>
        public Creature Creature => member != null ? member.GetComponent<Creature>() : null;

        /// <summary>
        /// A disabled one then holds no stale target.
        /// </summary>
        void OnDisable() => Target = null;

        void Update()
        {
            // While an act is under way, or the player has no control,
            // there is no target.
            Target = Busy || !controller.inputEnabled ? null : Nearest();

            // The sign gives way to a bubble the target itself is speaking,
            // and to any bubble covering where the sign would be.
            bool speaking = Target != null && bubbles != null && bubbles.Showing != null
                && bubbles.Speaker != null
                && bubbles.Speaker.IsChildOf(Target.transform);
            // This checks within 60 of where the sign would float.
            bool crowded = Target != null && !speaking && bubbles != null
                && bubbles.Covers(Target.PointNear(Centre) + Vector3.up * Target.signHeight, 60f);
            // It is called with null too, so the sign fades out and the held item is kept up to
            // date.
            if (hud != null) hud.PointAt(speaking || crowded ? null : Target, this);
        }

        Interactable Nearest()
        {
            Vector3 at = Centre;
            Vector3 fwd = transform.forward;
            Interactable best = null;
            float bestScore = float.MaxValue;
            foreach (Interactable thing in Interactable.All)
            {
                // What will not be had just now, and this one itself.
                if (!thing.Open || thing.transform == transform) continue;
                Vector3 to = thing.PointNear(at) - at;
                float away = to.magnitude;
                // Reach is measured from the middle of the ant to the thing's point near it.
                if (away > thing.reach) continue;
                // Of the things in reach, the nearer, the one the ant is
                // facing, and the one of higher priority wins.
                float score = away / thing.reach - 0.35f
                    * (away > 0.01f ? Vector3.Dot(fwd, to / away) : 1f)
                    - thing.priority;
                // Distance gives 0 to 1, and facing takes off up to 0.35 ahead or adds up to 0.35
                // behind. So a priority more than 1.7 above another always wins. At 1 of a reach
                // of 3 dead ahead the score is about -0.02; at 2.5 behind, about 1.18. Within 0.01
                // the thing counts as faced. On a tie the first in the list keeps it.
                if (score < bestScore)
                {
                    bestScore = score;
                    best = thing;
                }
            }
            return best;
        }

        /// <summary>
        /// Press the mouse button: do what it does to the thing in reach.
        /// Returns whether the ant is committed to something, so that the
        /// caller stops looking for another press.
        /// </summary>
        public bool Use()
        {
            // While busy the press is taken, so nothing else answers it.
            if (Busy) return true;
            if (Target == null) return false;
            Target.Use(this);
            return true;
        }

        /// <summary>
        /// Run a thing this does over time; this one is busy until it is
        /// finished.
        /// </summary>
        public void Do(IEnumerator act)
        {
            // This one is busy from now until the act ends or is cancelled.
            StartCoroutine(Run(act));
        }

        /// <summary>
        /// Stop every act under way, so that this one is no longer busy.
        /// </summary>
        public void Cancel()
        {
            // A stopped coroutine never reaches the finally in Run, so the count is cleared by
            // hand. This stops every coroutine on this component, not just acts.
            StopAllCoroutines();
            _acts = 0;
        }

        IEnumerator Run(IEnumerator act)
        {
            _acts++;
            try
            {
                yield return act;
            }
            finally
            {
                // This runs when the act ends or throws.
                _acts--;
            }
        }

        /// <summary>
        /// Put an item in the bag and say so.
        /// </summary>
        public void Get(string id)
        {
            // A companion with no bag of its own fills the ant's, found through the party. With no
            // bag, nothing is given and nothing is shown.
            Inventory bag = Bag;
            if (bag == null) return;
            bag.Give(id);
            Show(id);
        }

        /// <summary>The bag: this one's own, or else the ant's.</summary>
        Inventory Bag => inventory != null ? inventory
            : member != null && member.Party != null && member.Party.Ant != null && member.Party.Ant.hands != null
                ? member.Party.Ant.hands.inventory
                : null;

        /// <summary>
        /// Say what has been got, as the picture hanging over the ant's
        /// head.
        /// </summary>
        public void Show(string id)
        {
            // An id the bag does not know shows nothing.
            Item thing = Bag != null ? Bag.Kind(id) : null;
            if (hud != null && thing != null)
                hud.Got(thing.Picture, head != null ? head : transform);
        }

        /// <summary>
        /// Say what this is thinking, in its own bubble over its head.
        /// </summary>
        public void Think(Bubble thought)
        {
            if (bubbles != null && thought != null)
                bubbles.Say(head != null ? head : transform, thought, thoughtLift);
        }

        /// <summary>
        /// Nod along to something that is going on near this: what the
        /// ant's head does inside its own rig, everything else its
        /// creature's pose-to-pose.
        /// </summary>
        public void Nod(float degrees = 26f, float seconds = 0.4f)
        {
            // The ant moves itself, and a companion has its creature react. With neither, nothing
            // happens.
            if (motion != null) motion.Nod(degrees, seconds);
            else if (Creature != null) Creature.React("nod", transform.position + transform.forward);
        }

        /// <summary>Turn the head to look at something now and then; see <see cref="Nod"/>.</summary>
        public void Glance(Vector3 at, float seconds = 1.1f)
        {
            if (motion != null) motion.Glance(at, seconds);
            else if (Creature != null) Creature.React("look", at);
        }

        /// <summary>
        /// Show effort before admitting defeat.
        /// </summary>
        public void Strain(Vector3 at)
        {
            // This is a deeper, longer nod than the default.
            if (motion != null) motion.Nod(32f, 0.9f);
            else if (Creature != null) Creature.React("strain", at);
        }

        public void GiveUp(Vector3 at)
        {
            if (motion != null) motion.Shake(0.7f);
            else if (Creature != null) Creature.React("no", at);
        }

        /// <summary>
        /// The failed-read sequence: strain, and then either turn to
        /// <paramref name="whose"/> when that one has joined the party, or
        /// give up. Shared by every thing that can fail.
        /// </summary>
        public IEnumerator Fail(Vector3 at, string whose)
        {
            Strain(at);
            // With the waits below, the whole takes 1.7 seconds when turning to another, or 1.5
            // when giving up.
            yield return new WaitForSeconds(0.9f);
            PartyMember who = Party != null ? Party.Member(whose) : null;
            // This is only a joined member other than this one. Anyone else gets the shake.
            if (who != null && who.Joined && who != member)
            {
                // Turn to the one whose work it is.
                Glance(who.cameraTarget != null ? who.cameraTarget.position
                    : who.transform.position);
                yield return new WaitForSeconds(0.8f);
            }
            else
            {
                // Not yet in the party: a bare failure, which the shake
                // gives.
                GiveUp(at);
                yield return new WaitForSeconds(0.6f);
            }
        }
    }
}
