using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// A place in some creature's story where the mouse button does something: Bram's marble, Chirp's
    /// stool and the music box's crank, the thread Flick is caught by. The place only marks where it is;
    /// whether it is open, what it needs and what happens there are the creature's to say
    /// (<see cref="Creature.PointOpen"/>, <see cref="Creature.PointNeeds"/> and
    /// <see cref="Creature.AtPoint"/>).
    /// </summary>
    public class StoryPoint : Interactable
    {
        [Tooltip("The creature whose story this place is in. Without one the place is never open.")]
        public Creature owner;

        public override bool Open => owner != null && owner.PointOpen(this);

        public override string Needs(Interactor who) => owner != null ? owner.PointNeeds(this, who) : "";

        public override void Use(Interactor who)
        {
            if (owner != null) owner.AtPoint(this, who);
        }
    }
}
