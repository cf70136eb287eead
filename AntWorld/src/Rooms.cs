using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// While the game is in the bathroom there is only that: the bedroom and everything outside it
    /// are not there to be seen at all, and do not lie in wait.
    /// </summary>
    public class Rooms : MonoBehaviour
    {
        public Story story;

        /// <summary>
        /// Those who travel together. Who of them is there to be seen is theirs to say; they are told when
        /// a scene shows every place.
        /// </summary>
        [Tooltip("Those who travel together. Who of them is there to be seen is theirs to say; they are told when a scene shows every place.")]
        public Party party;

        /// <summary>
        /// What is there only while the game is in the bathroom: its things, and those who live in it.
        /// </summary>
        [Tooltip("What is there only while the game is in the bathroom: its things, and those who live in it.")]
        public GameObject[] bathroom = new GameObject[0];

        /// <summary>
        /// What is there only while the game is in the bedroom: its things, and those who live in it.
        /// </summary>
        [Tooltip("What is there only while the game is in the bedroom: its things, and those who live in it.")]
        public GameObject[] bedroom = new GameObject[0];

        /// <summary>
        /// What is outside the house: seen from the bedroom through its window, all round the ledge, and from the kitchen.
        /// </summary>
        [Tooltip("What is outside the house: seen from the bedroom through its window, all round the ledge, and from the kitchen.")]
        public GameObject[] outside = new GameObject[0];

        /// <summary>
        /// What of the bedroom is seen from outside as well: its window.
        /// </summary>
        [Tooltip("What of the bedroom is seen from outside as well: its window.")]
        public GameObject[] bedroomFromOutside = new GameObject[0];

        /// <summary>
        /// What is there only on the ledge: what is left of the glider.
        /// </summary>
        [Tooltip("What is there only on the ledge: what is left of the glider.")]
        public GameObject[] ledge = new GameObject[0];

        /// <summary>
        /// The kitchen: its room, its things, the cat, Pip and the machine.
        /// </summary>
        [Tooltip("The kitchen: its room, its things, the cat, Pip and the machine.")]
        public GameObject[] kitchen = new GameObject[0];

        /// <summary>
        /// Outside, from this checkpoint of the way on (Exterior: 3, the bins and the basket), the kitchen's side of the house is in view.
        /// </summary>
        [Tooltip("Outside, from this checkpoint of the way on (Exterior: 3, the bins and the basket), the kitchen's side of the house is in view.")]
        public int kitchenSeenFrom = 3;

        /// <summary>
        /// What of the outside throws the sun's shadow into the kitchen (the house's walls and roof, the yard): while the game is in the kitchen it throws none, or the whole kitchen would lie in the shade of its own roof.
        /// </summary>
        [Tooltip("What of the outside throws the sun's shadow into the kitchen (the house's walls and roof, the yard): while the game is in the kitchen it throws none, or the whole kitchen would lie in the shade of its own roof.")]
        public Renderer[] kitchenShade = new Renderer[0];

        /// <summary>
        /// While any scene wants it (each call with true is undone by one with false), every place is shown at once.
        /// </summary>
        public void Both(bool wanted)
        {
            // Each true counts up and each false down, never below 0, so an unmatched false cannot
            // cancel a later true.
            _both = Mathf.Max(0, _both + (wanted ? 1 : -1));
            Show();
        }

        int _both, _chapterShown;
        bool _kitchenShown;

        public bool InBedroom => Chapter == 1;
        /// <summary>
        /// No story counts as chapter 0, the bathroom.
        /// </summary>
        public int Chapter => story != null ? story.Chapter : 0;

        bool KitchenSeen()
        {
            // Always in chapter 3. In chapter 2, once the outside is done or the way reaches
            // kitchenSeenFrom. Never in any other chapter.
            if (Chapter == 3) return true;
            if (Chapter != 2 || story == null) return false;
            if (story["ext.done"] != 0) return true;
            // The furthest checkpoint any of the three has reached outside.
            int way = Mathf.Max(story["ext.cp.ant"], Mathf.Max(story["ext.cp.roll"], story["ext.cp.snip"]));
            // For example ant at 2, roll at 4 and snip at 0 give 4 ≥ 3, so the kitchen shows.
            return way >= kitchenSeenFrom;
        }

        public void Show()
        {
            int chapter = Chapter;
            bool both = _both > 0;
            // The bathroom only in chapter 0, the bedroom only in 1, the outside and the bedroom's
            // window from 1 on, the ledge only in 2.
            Set(bathroom, both || chapter == 0);
            Set(bedroom, both || chapter == 1);
            Set(outside, both || chapter >= 1);
            Set(bedroomFromOutside, both || chapter >= 1);
            Set(ledge, both || chapter == 2);
            // Kept so Update can tell when the way outside brings the kitchen in or out, or the
            // chapter changes.
            _chapterShown = chapter;
            _kitchenShown = both || KitchenSeen();
            Set(kitchen, _kitchenShown);
            // The outside stops throwing shadows only in chapter 3.
            Shade(chapter == 3);
            if (party != null) party.Show(both);
        }

        // The kitchen comes into view as the way outside reaches it; the shading follows the chapter.
        void Update()
        {
            // While a scene shows every place, the kitchen is shown anyway. Show sets the shading
            // too, hence the return.
            if (_both == 0 && (KitchenSeen() != _kitchenShown || Chapter != _chapterShown)) { Show(); return; }
            // The chapter can change without Show being called, so the shading follows it here.
            if (_shadeOff != (Chapter == 3)) Shade(Chapter == 3);
        }

        bool _shadeOff;
        UnityEngine.Rendering.ShadowCastingMode[] _shadeWas;

        void Shade(bool off)
        {
            // The renderers' own modes are kept before any is turned off, so turning back restores
            // them. A missing renderer is recorded as On. They are kept again only when the list's
            // length changes.
            if (_shadeWas == null || _shadeWas.Length != kitchenShade.Length)
            {
                _shadeWas = new UnityEngine.Rendering.ShadowCastingMode[kitchenShade.Length];
                for (int i = 0; i < kitchenShade.Length; i++)
                    _shadeWas[i] = kitchenShade[i] != null ? kitchenShade[i].shadowCastingMode : UnityEngine.Rendering.ShadowCastingMode.On;
            }
            _shadeOff = off;
            for (int i = 0; i < kitchenShade.Length; i++)
                if (kitchenShade[i] != null) kitchenShade[i].shadowCastingMode = off ? UnityEngine.Rendering.ShadowCastingMode.Off : _shadeWas[i];
        }

        static void Set(GameObject[] things, bool there)
        {
            foreach (var thing in things)
                if (thing != null && thing.activeSelf != there) thing.SetActive(there);
        }
    }
}
