using System;
using System.Collections.Generic;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// The map of the rooms the ant has been in. What the ant goes near (a thing from the world, or part
    /// of the floor and the walls) is recorded, and the floor is worn away where it walks. There is more
    /// than one room: MapMemory holds one of these Plans for each, and only the one for the room the
    /// story is in is looked at.
    /// </summary>
    public class MapMemory : MonoBehaviour
    {
        /// <summary>One room's drawing, and which of the things in it the ant has been near.</summary>
        [Serializable]
        public class Plan
        {
            [Tooltip("What a saved game calls the room. Do not change it once games have been saved.")]
            public string name = "Bathroom";
            [Tooltip("What is written on the map's sheet while the ant is in this room.")]
            public string title = "The bathroom";
            [Tooltip("The story's mark that says the ant has got to this room. Empty for the room a game begins in.")]
            public string since = "";

            [Tooltip("The room. Each of its children is one thing on the map; the map knows them by their order "
                     + "(the first is number 1).")]
            public Transform room;
            [Tooltip("The number of the room itself (its floor and walls) among those children.")]
            public int roomNumber = 1;

            [Tooltip("What the plan covers, in world units: x and z of its lower left corner, its width and its depth.")]
            public Rect area;
            [Tooltip("The room's own floor, between its walls, in world units. What stands on it belongs on this plan.")]
            public Rect floor;

            [Tooltip("The pencil lines (how dark), and for each point the number of the thing its line belongs to.")]
            public Texture2D lines;
            [Tooltip("The pencil lines (how dark), and for each point the number of the thing its line belongs to.")]
            public Texture2D owners;

            [Tooltip("The walked part of the plan is kept in a grid of squares: so many across the plan and up it.")]
            public int wide = 128;
            [Tooltip("The walked part of the plan is kept in a grid of squares: so many across the plan and up it.")]
            public int high = 88;

            [Tooltip("How large the drawing is on the sheet, in the screen's own units.")]
            public Vector2 onSheet = new Vector2(1300f, 894f);

            // Read from the scene when the map first looks around.
            [NonSerialized] public string[] names;
            [NonSerialized] public bool[] seen;
            [NonSerialized] public byte[] walked;
            [NonSerialized] public List<(int, Bounds)> untouchable;

            /// <summary>How many things on the map there are.</summary>
            public int Count => seen == null ? 0 : seen.Length - 1;
            /// <summary>Whether the ant has been near the thing with this number (1 first).</summary>
            public bool HasSeen(int number) => seen != null && number > 0 && number < seen.Length && seen[number];
            /// <summary>Whether a place lies within this room's own floor, between its walls, whatever the
            /// height of the place.</summary>
            public bool Holds(Vector3 place) => floor.Contains(new Vector2(place.x, place.z));
        }

        [Tooltip("The rooms, in the order the ant comes to them.")]
        public Plan[] plans = new Plan[0];

        public AntController ant;
        [Tooltip("The ant has been to a thing when it comes this close to it, in world units.")]
        public float thingReach = 7.5f;
        [Tooltip("How far round itself the ant takes in the floor and the walls, in world units.")]
        public float floorReach = 12f;
        [Tooltip("The ant has been near a place with something to do when it comes this close to it, in world "
                 + "units (the real distance, as for the things). It is as far as the floor is drawn in round "
                 + "the ant, about three quarters of the reach above: a dot never stands on blank paper.")]
        public float spotReach = 9f;
        [Tooltip("Seconds between two looks around.")]
        public float lookEvery = 0.15f;

        [Tooltip("The story. It says which room the ant has got to, and keeps which places with something to do "
                 + "the ant has been near (the marks \"seen.NAME.N\").")]
        public Story story;

        /// <summary>Goes up whenever what the map shows has changed.</summary>
        public int Changes { get; private set; }

        readonly Collider[] _near = new Collider[256];
        readonly List<(Interactable, int, string)> _spots = new List<(Interactable, int, string)>();
        int _spotsListedFor = -1;

        /// <summary>Raised once a saved game has been restored into the map.</summary>
        public event Action Restored;

        /// <summary>The room the story is in: the last of the plans whose mark the story has reached, or the
        /// first plan.</summary>
        public Plan Now
        {
            get
            {
                Plan now = null;
                // The first plan is always taken. A later one replaces it when its mark is empty
                // or set in the story, so the last such plan wins. With no plans this gives null.
                foreach (var plan in plans)
                    if (now == null || string.IsNullOrEmpty(plan.since) || (story != null && story[plan.since] != 0))
                        now = plan;
                return now;
            }
        }

        void Awake() => Learn();

        void Learn()
        {
            // Learn runs once. The public methods call it too, so they work even when they come
            // before Awake.
            if (_learnt)
                return;
            _learnt = true;
            foreach (var plan in plans)
            {
                // Slot 0 of names and seen is never used, because numbers start at 1.
                int count = plan.room != null ? plan.room.childCount : 0;  // 0 while nothing is wired up
                plan.names = new string[count + 1];
                plan.seen = new bool[count + 1];
                // At least one byte, so the array exists even with a zero-sized grid. A saved grid
                // of another length is ignored on restore.
                plan.walked = new byte[Mathf.Max(1, plan.wide * plan.high)];
                plan.untouchable = new List<(int, Bounds)>();
                var occurrence = new Dictionary<string, int>();
                for (int number = 1; number <= count; number++)
                {
                    var thing = plan.room.GetChild(number - 1);
                    occurrence.TryGetValue(thing.name, out int used);
                    occurrence[thing.name] = used + 1;
                    // Children with the same name become "Cup", "Cup 2", "Cup 3", counted in child
                    // order. Saved games find things by these names, so renaming or reordering the
                    // children changes what a save restores.
                    plan.names[number] = used == 0 ? thing.name : $"{thing.name} {used + 1}";

                    // A thing made of nothing the ant can bump into gets one box over all its meshes.
                    if (thing.GetComponentInChildren<Collider>(true) == null)
                    {
                        var meshes = thing.GetComponentsInChildren<Renderer>(true);
                        if (meshes.Length > 0)
                        {
                            // The box starts from the first mesh rather than from an empty Bounds,
                            // which would pull the world origin in.
                            var shape = meshes[0].bounds;
                            foreach (var mesh in meshes)
                                shape.Encapsulate(mesh.bounds);
                            plan.untouchable.Add((number, shape));
                        }
                    }
                }
            }
        }
        bool _learnt;

        AntController Body => Party.Now != null && Party.Now.Leader != null ? Party.Now.Leader : ant;

        void Update()
        {
            if (ant == null || Time.time < _nextLook)
                return;
            // The next look is timed from now, so a slow frame pushes later looks back instead of
            // bunching them up.
            _nextLook = Time.time + lookEvery;
            Look();
        }
        float _nextLook;

        /// <summary>Looks around once: what comes near a thing on the map is recorded, and the floor and the
        /// walls of the room the ant is in are worn away under its feet.</summary>
        public void Look()
        {
            Learn();
            var plan = Now;
            if (plan == null || plan.room == null)
                return;

            Vector3 place = Body.Centre;
            // Only the first 256 colliders are looked at. All layers count, and triggers are
            // ignored.
            int near = Physics.OverlapSphereNonAlloc(place, thingReach, _near, ~0,
                                                     QueryTriggerInteraction.Ignore);
            for (int i = 0; i < near; i++)
            {
                var up = _near[i].transform;
                // This climbs to the direct child of the room. A collider outside the room ends at
                // null and is ignored.
                while (up != null && up.parent != plan.room)
                    up = up.parent;
                if (up != null)
                    See(plan, up.GetSiblingIndex() + 1);
            }
            // The things on the map that are not built out of anything the ant can bump into.
            foreach (var (number, shape) in plan.untouchable)
                if (shape.SqrDistance(place) < thingReach * thingReach)
                    See(plan, number);

            Walk(plan, place);
            SeeSpots(place);
        }

        void See(Plan plan, int number)
        {
            // Numbers outside the plan and things already seen are skipped, so Changes only rises
            // for a new thing.
            if (number <= 0 || number >= plan.seen.Length || plan.seen[number])
                return;
            plan.seen[number] = true;
            Changes++;
        }

        void Walk(Plan plan, Vector3 place)
        {
            var area = plan.area;
            if (area.width <= 0f || area.height <= 0f)
                return;
            // One square size is used for both axes, taken from the width. With a width of 128 and
            // wide 128, each square is 1 unit. Rows past high are dropped by the clamp below.
            float square = area.width / plan.wide;
            float x = (place.x - area.x) / square;
            float z = (place.z - area.y) / square;
            float reach = floorReach / square;
            bool any = false;
            // The loops are clamped to the grid, so a place off the plan touches no square and
            // leaves any false.
            for (int row = Mathf.Max(0, Mathf.FloorToInt(z - reach));
                 row <= Mathf.Min(plan.high - 1, Mathf.CeilToInt(z + reach)); row++)
                for (int column = Mathf.Max(0, Mathf.FloorToInt(x - reach));
                     column <= Mathf.Min(plan.wide - 1, Mathf.CeilToInt(x + reach)); column++)
                {
                    float far = Mathf.Sqrt((column + 0.5f - x) * (column + 0.5f - x)
                                           + (row + 0.5f - z) * (row + 0.5f - z));
                    // Full darkness reaches out to (1 - 1/2.2) of the reach, then fades to nothing
                    // at the reach. With floorReach 12 the floor is fully worn up to about 6.5
                    // units away; at 9 units it is 0.25 × 2.2 × 255 ≈ 140.
                    int grown = Mathf.RoundToInt(Mathf.Clamp01((1f - far / reach) * 2.2f) * 255f);
                    // The grid is row by row along x, and its length is wide × high, as the save
                    // checks.
                    int cell = row * plan.wide + column;
                    // A square only ever gets darker, so walking past again at a distance never
                    // fades what was worn before.
                    if (grown > plan.walked[cell]) { plan.walked[cell] = (byte)grown; any = true; }
                }
            if (any)
                Changes++;
        }

        /// <summary>Marks every thing in the room the story is in as seen and all its floor as walked, and
        /// every place with something to do as been near.</summary>
        public void SeeAll()
        {
            Learn();
            var plan = Now;
            if (plan == null)
                return;
            for (int number = 1; number < plan.seen.Length; number++)
                plan.seen[number] = true;
            for (int i = 0; i < plan.walked.Length; i++)
                plan.walked[i] = 255;
            // Every listed spot of every interactable is marked, not only those in this plan's
            // room.
            if (story != null)
            {
                ListSpots();
                for (int i = 0; i < _spots.Count; i++)
                    story[_spots[i].Item3] = 1;
            }
            Changes++;
        }

        void ListSpots()
        {
            // The list is rebuilt only when the number of interactables differs from the last
            // build. The starting value of -1 forces the first build, even for zero.
            if (_spotsListedFor == Interactable.All.Count)
                return;
            _spotsListedFor = Interactable.All.Count;
            _spots.Clear();
            foreach (var thing in Interactable.All)
                for (int number = 0; number < thing.Spots; number++)
                    _spots.Add((thing, number, $"seen.{thing.name}.{number}"));
        }

        /// <summary>Marks in the story, for every place with something to do the ant comes close to, that it
        /// has been there, measured to where the work is actually done (Interactable.SpotAway).</summary>
        void SeeSpots(Vector3 place)
        {
            if (story == null)
                return;
            ListSpots();
            bool any = false;
            for (int i = 0; i < _spots.Count; i++)
            {
                var (thing, number, key) = _spots[i];
                // This skips interactables that have been destroyed and spots already marked.
                if (thing == null || story[key] != 0)
                    continue;
                if (thing.SpotAway(number, place) > spotReach)
                    continue;
                story[key] = 1;
                any = true;
            }
            if (any)
                Changes++;
        }

        /// <summary>Collects the place of every thing to do the ant has been near and that still has its
        /// spot open (Interactable.SpotOpen).</summary>
        public void ThingsToDo(List<Vector3> into)
        {
            if (story == null)
                return;
            ListSpots();
            for (int i = 0; i < _spots.Count; i++)
            {
                var (thing, number, key) = _spots[i];
                if (thing != null && story[key] != 0 && thing.SpotOpen(number))
                    into.Add(thing.Spot(number));
            }
        }

        /// <summary>The names of what has been seen in the first room, as a save game keeps them.</summary>
        public string[] SeenNames()
        {
            Learn();
            // The first room is saved in its own fields. The other rooms are matched by plan name
            // in OtherRooms.
            return plans.Length > 0 ? Names(plans[0]) : new string[0];
        }

        /// <summary>The walked part of the first room's plan, as a save game keeps it.</summary>
        public string WalkedText()
        {
            Learn();
            return plans.Length > 0 ? Convert.ToBase64String(plans[0].walked) : "";
        }

        /// <summary>The own drawings of every room after the first one, as a save game keeps them: what the
        /// ant has seen and worn away. The first room's own is <see cref="WalkedText"/> above. The rooms are
        /// filled in the order of the plans.</summary>
        public SaveGame.RoomMap[] OtherRooms()
        {
            Learn();
            var kept = new List<SaveGame.RoomMap>();
            for (int i = 1; i < plans.Length; i++)
                kept.Add(new SaveGame.RoomMap { room = plans[i].name, found = Names(plans[i]),
                                                walked = Convert.ToBase64String(plans[i].walked) });
            return kept.ToArray();
        }

        static string[] Names(Plan plan)
        {
            var names = new List<string>();
            for (int number = 1; number < plan.seen.Length; number++)
                if (plan.seen[number])
                    names.Add(plan.names[number]);
            return names.ToArray();
        }

        /// <summary>Restores a map out of what a save game kept: what has been seen and where the ant has
        /// walked in the first room, and the other rooms' own drawings.</summary>
        public void Restore(string[] names, string walked, SaveGame.RoomMap[] others = null)
        {
            Learn();
            for (int p = 0; p < plans.Length; p++)
            {
                var plan = plans[p];
                var shown = names;
                var steps = walked;
                if (p > 0)
                {
                    // A room with no match in the save has its seen and walked cleared.
                    var mine = others != null
                        ? Array.Find(others, room => room != null && room.room == plan.name)
                        : null;
                    shown = mine?.found;
                    steps = mine?.walked;
                }
                // Clearing first means nothing from the game being played is left over after the
                // restore.
                Array.Clear(plan.seen, 0, plan.seen.Length);
                Array.Clear(plan.walked, 0, plan.walked.Length);
                if (shown != null)
                    foreach (string thing in shown)
                    {
                        // Names that are not in the room are ignored. Slot 0 holds no name, so a
                        // match there is not possible.
                        int number = Array.IndexOf(plan.names, thing);
                        if (number > 0)
                            plan.seen[number] = true;
                    }
                if (!string.IsNullOrEmpty(steps))
                    try
                    {
                        var decoded = Convert.FromBase64String(steps);
                        // A grid of another size is left cleared rather than copied in part.
                        if (decoded.Length == plan.walked.Length)
                            Array.Copy(decoded, plan.walked, decoded.Length);
                    }
                    catch (FormatException)
                    {
                        Debug.LogWarning("AntWorld: could not read the walked part of the map from the saved game.");
                    }
            }
            // Looking at once marks what the ant stands near right after loading.
            if (ant != null)
                Look();
            // Changes is raised even when nothing was restored, so views redraw after every load.
            Changes++;
            Restored?.Invoke();
        }
    }
}
