using System.Collections;
using UnityEngine;

namespace AntWorld
{
    // ============================================================
    // SOURCE - somewhere the ant helps herself to a thing
    // ============================================================
    //
    // Something that will keep giving the ant one thing until she has enough of it,
    // from whichever of several pieces is nearest her; a piece that has been taken
    // stays gone.
    //
    // Order is argued, not forced: "notBefore" holds the ant off until the story has
    // reached it (and the pieces are not there at all before); "notAfter" retires the
    // source once the story has answered what it was wanted for.
    public class Source : Interactable
    {
        [Tooltip("The id of the item the ant gets here.")]
        public string gives;
        [Tooltip("After a game is loaded, a piece that is gone but neither carried nor used " +
                 "up comes back where it lay. Only where every use of what it gives is listed " +
                 "in usedUp (the glider's parts): it puts right a game in which the piece was " +
                 "lost (Roll took the spar, before only the ant could, and it went nowhere).")]
        public bool giveBackLost;
        // The ant takes none while it already has this many.
        [Tooltip("The ant takes none while it already has this many.")]
        public int most = 1;
        // Once the story has this mark there is no more to be had here (the creature
        // that wanted it has been helped). Empty: always.
        [Tooltip("A mark of the story. Once it is set there is no more to be had here " +
                 "(the creature that wanted it has been helped). Empty: always.")]
        public string notAfter = "";
        // Until the story has this mark there is nothing here, and the pieces are not
        // to be seen. Empty: from the start.
        [Tooltip("A mark of the story. Until it is set there is nothing here, and the " +
                 "pieces are not to be seen (Bram has not yet laid the spar down). " +
                 "Empty: from the start.")]
        public string notBefore = "";
        public Story story;
        public Inventory inventory;
        // The pieces that lie here to be taken, and where each one is, in world space.
        [Tooltip("The pieces that lie here to be taken, and where each one is, in world space.")]
        public GameObject[] pieces = new GameObject[0];
        public Vector3[] places = new Vector3[0];
        // What says that a piece taken here has been used up: a mark of the story with its
        // value ("button=1"), or an item made of one that the ant has ("has:swab"). With what
        // the ant still carries this says how many pieces must be gone, which puts a saved
        // game right.
        [Tooltip("What says that a piece taken here has been used up: a mark of the story " +
                 "with its value (\"button=1\"), or an item made of one that the ant has " +
                 "(\"has:swab\"). With what the ant still carries this says how many pieces " +
                 "must be gone, which puts a saved game right that does not say it itself.")]
        public string[] usedUp = new string[0];
        [Tooltip("Whether the map marks this with red dots at all. (The bedroom's map has none.)")]
        public bool onMap = true;
        [Tooltip("Where the map marks this with a red dot, once the ant has been near, for as long as there is something to take. Empty: a dot at each piece. Something with a great many pieces has a few places of its own instead (the bath mat's fringe: the middle of each of its two rows); each stands for the pieces nearest to it.")]
        public Vector3[] dots = new Vector3[0];

        // Where each piece is marked in the story, built on first use and kept;
        // and which dot stands for each piece.
        string[] _marks;
        int[] _dotOf;

        /// <summary>
        /// Story ids follow piece order: gives "spar" with three pieces makes "spar.gone.0" to
        /// "spar.gone.2". Reordering pieces makes saved marks name other pieces. The list is
        /// rebuilt only when the number of pieces changes.
        /// </summary>
        string Mark(int piece)
        {
            if (_marks == null || _marks.Length != pieces.Length)
            {
                _marks = new string[pieces.Length];
                for (int p = 0; p < _marks.Length; p++) _marks[p] = gives + ".gone." + p;
            }
            return _marks[piece];
        }
        /// <summary>
        /// With no story, nothing is ever gone.
        /// </summary>
        bool Gone(int piece) => story != null && story[Mark(piece)] != 0;
        int Left { get { int n = 0; for (int p = 0; p < pieces.Length; p++) if (!Gone(p)) n++; return n; } }
        /// <summary>
        /// With notBefore set but no story, the source never begins.
        /// </summary>
        bool Begun => notBefore.Length == 0 || (story != null && story[notBefore] != 0);
        /// <summary>
        /// This needs an inventory. With no story, notAfter is not checked.
        /// </summary>
        public override bool Open => inventory != null && inventory.Count(gives) < most && Left > 0 &&
            Begun && (notAfter.Length == 0 || story == null || story[notAfter] == 0);

        // The piece the ant stands beside (nothing, if there is none left to stand beside).
        int Nearest(Vector3 from)
        {
            int best = -1;
            float away = float.MaxValue;
            // The search goes only as far as the shorter of pieces and places. It returns -1 when
            // every piece is gone; a tie keeps the earlier piece.
            for (int p = 0; p < pieces.Length && p < places.Length; p++)
                if (!Gone(p))
                {
                    float d = (places[p] - from).sqrMagnitude;
                    if (d < away) { away = d; best = p; }
                }
            return best;
        }

        /// <summary>
        /// Without dots, there is one spot per piece that has a place.
        /// </summary>
        public override int Spots => onMap ? (dots.Length == 0 ? Mathf.Min(pieces.Length, places.Length) : dots.Length) : 0;
        public override Vector3 Spot(int index) => dots.Length == 0 ? places[index] : dots[index];
        /// <summary>
        /// A dot stays open while the source is open. Without dots, each piece's spot closes once
        /// that piece is gone.
        /// </summary>
        public override bool SpotOpen(int index) => Open && (dots.Length != 0 || !Gone(index));
        public override float SpotAway(int index, Vector3 from)
        {
            if (dots.Length == 0) return base.SpotAway(index, from);
            // This finds each place's nearest dot, ties going to the lower index. With dots at x=0
            // and x=10, a place at x=4 belongs to dot 0 and one at x=6 to dot 1. It is rebuilt
            // only when the number of places changes.
            if (_dotOf == null || _dotOf.Length != places.Length)
            {
                _dotOf = new int[places.Length];
                for (int p = 0; p < places.Length; p++)
                    for (int d = 1; d < dots.Length; d++)
                        if ((dots[d] - places[p]).sqrMagnitude < (dots[_dotOf[p]] - places[p]).sqrMagnitude) _dotOf[p] = d;
            }
            float away = (dots[index] - from).sqrMagnitude;
            // A dot counts as near as the nearest of itself and its pieces, gone ones included.
            // Distances are compared squared, with one root at the end.
            for (int p = 0; p < places.Length; p++)
                if (_dotOf[p] == index) away = Mathf.Min(away, (places[p] - from).sqrMagnitude);
            return Mathf.Sqrt(away);
        }
        // The point to go to is the piece nearest the ant.
        public override Vector3 PointNear(Vector3 ant)
        {
            int piece = Nearest(ant);
            if (piece < 0) return Point;
            return places[piece];
        }

        // The pieces follow the story whenever it changes; at the start, and after a
        // load, its marks are put right first.
        void Start()
        {
            if (story != null) { story.Changed += Show; story.Restored += Loaded; }
            _loaded = true; // the first sight of the world counts, whatever its shape
            Show();
        }
        void OnDestroy()
        {
            if (story == null) return;
            story.Changed -= Show;
            story.Restored -= Loaded;
        }

        // When the story has just been read in from a save: its marks are put right on
        // the next update.
        bool _loaded;
        void Loaded() { _loaded = true; }
        void Update()
        {
            if (!_loaded) return;
            _loaded = false;
            if (story == null) return;

            // The pieces and the ant's stuff are put right until they agree again: as many
            // pieces should be gone as the ant is carrying plus those used up. Missing marks
            // are set from the front.
            int gone = pieces.Length - Left;
            int used = (inventory != null ? inventory.Count(gives) : 0) + UsedUp();
            // For example, with four pieces, one gone, the ant carrying one and two used up, used
            // is 3. So the first two pieces not yet gone are marked.
            for (int p = 0; p < pieces.Length && gone < used; p++)
                if (!Gone(p)) { story[Mark(p)] = 1; gone++; }
            // A piece gone beyond that is put back where it lay, from the back, where giveBackLost allows.
            for (int p = pieces.Length - 1; giveBackLost && p >= 0 && gone > used; p--)
                if (Gone(p)) { story[Mark(p)] = 0; gone--; }
            Show();
        }

        // How many of the pieces the ant has carried have been used up — a mark of the story
        // with its value, or an item made of one that the ant has.
        int UsedUp()
        {
            // Each entry counts at most once. "has:swab" counts if the ant has swab; "button=1"
            // counts if that mark is exactly 1. An entry with nothing before "=" or no whole
            // number after it never counts. This is reached only after Update's story check, so
            // story is not null.
            var used = 0;
            foreach (string mark in usedUp)
                if (mark.StartsWith("has:"))
                {
                    if (inventory != null && inventory.Has(mark.Substring(4))) used++;
                }
                else
                {
                    int at = mark.IndexOf('=');
                    if (at > 0 && int.TryParse(mark.Substring(at + 1), out int value) && story[mark.Substring(0, at)] == value) used++;
                }
            return used;
        }
        void Show()
        {
            bool begun = Begun;
            for (int p = 0; p < pieces.Length; p++)
                if (pieces[p] != null && pieces[p].activeSelf != (begun && !Gone(p)))
                    pieces[p].SetActive(begun && !Gone(p));
        }

        /// <summary>
        /// Only the ant may take; anyone else is told it needs the ant.
        /// </summary>
        public override string Needs(Interactor who) => who.IsAnt ? "" : "ant";

        public override void Use(Interactor ant)
        {
            // Open is checked first, then the nearest piece is found. A non-ant fails at that
            // piece rather than at Point.
            if (!Open) return;

            int piece = Nearest(ant.Centre); // whichever piece is nearest her
            if (piece < 0) return;

            if (!ant.IsAnt) { ant.Do(ant.Fail(places[piece], "ant")); return; }
            ant.Do(Pull(ant, piece));
        }

        IEnumerator Pull(Interactor ant, int piece)
        {
            if (ant.motion != null) ant.motion.Nod(30f, 0.45f);
            yield return new WaitForSeconds(0.3f);

            // The piece is marked gone 0.3 s in, before the item is given. WaitForSeconds runs on
            // scaled time.
            if (story != null) story[Mark(piece)] = 1;
            ant.Get(gives);
            yield return new WaitForSeconds(0.25f);
        }
    }
}
