using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// Chapter three, in the kitchen: the cat, Pip and the places worked on. (A stand-in until the
    /// kitchen's own issue fills it: just what the other scripts ask of it.)
    /// </summary>
    public class KitchenChapter : MonoBehaviour
    {
        /// <summary>Whether one of its scenes is playing.</summary>
        public bool Playing => false;

        /// <summary>Skips the scene that is playing.</summary>
        public void Skip() { }

        /// <summary>Sets where a game saved in the kitchen picks up.</summary>
        public void Adjust(SaveGame game) { }

        /// <summary>Puts the kitchen as a restored game left it.</summary>
        public void Restored() { }

        /// <summary>Puts the cat where the story has him.</summary>
        public void PlaceCat() { }

        /// <summary>Whether Pip can be spoken to just now.</summary>
        public bool PipOpen => false;

        /// <summary>Puts Pip where the story has him.</summary>
        public void PlacePip() { }

        /// <summary>Someone has spoken to Pip, offering something or nothing ("").</summary>
        public void AskPip(Interactor who, string offered) { }

        /// <summary>Whether a place can be worked on just now.</summary>
        public bool PointOpen(KitchenPoint point) => false;

        /// <summary>Who a place needs, or "" for anyone.</summary>
        public string PointNeeds(KitchenPoint point, Interactor who) => "";

        /// <summary>Someone works on a place.</summary>
        public void PointUse(KitchenPoint point, Interactor who) { }

        /// <summary>Whether there is work waiting at a place.</summary>
        public bool PointWaits(KitchenPoint point) => false;
    }
}
