using UnityEngine;

namespace AntWorld
{
    // One soak in the stream: an offered swab that is not yet sodden is dipped,
    // scrubbed first if it was soaked, and comes out sodden
    public class WaterSpot : Interactable
    {
        public Inventory inventory;

        /// <summary>
        /// Only an offered swab counts, and once State is 1 the spot closes, so a second use does
        /// nothing.
        /// </summary>
        public override bool Open => inventory != null
            && inventory.OfferedId == "swab"
            && Swab.State != Swab.Wet;

        public override void Use(Interactor ant)
        {
            if (Open) ant.Do(Soak(ant));
        }

        System.Collections.IEnumerator Soak(Interactor ant)
        {
            if (ant.motion != null) ant.motion.Dip(1, 34f);
            yield return new WaitForSeconds(0.4f);
            if (Swab.State == Swab.Dirty && ant.motion != null)
            {
                ant.motion.Scrub(1, 0.7f);
                yield return new WaitForSeconds(0.7f);
            }

            // The state changes while the swab is still lowered, before it lifts back to depth 0.
            Swab.State = Swab.Wet;
            yield return new WaitForSeconds(0.35f);
            if (ant.motion != null) ant.motion.Dip(1, 0f);
            yield return new WaitForSeconds(0.2f);
        }
    }
}
