using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// Chapter three, in the kitchen. The cat lies across the door the party has to go out by, and Pip,
    /// the mouse behind the bread bin, knows it: asked, he dangles his teaser before the cat's nose to
    /// show how little that does, and draws the machine that will take the cat away. Its three places are
    /// worked on in turn, each by the one it needs (the flap of tape by the ant, the spoon's stop by Roll,
    /// the knot of wet string by Snip), and Pip draws each one solid on his sketch as it is done. With the
    /// last of them done the machine runs: Pip brings the tea sachet and the toy and winds it, the sachet
    /// drops, the pieces go in turn, and the toy runs off past the cat's nose. The cat gets up, goes after
    /// it, bats it and lies down with it there ("kit.run"), and the party walks to the door ("kit.done"):
    /// the last chapter there is is over.
    ///
    /// The machine's pieces are named as the places are (each place's id): 0 as found, 1 once its work is
    /// done, 2 once the machine has run. Beside them the machine has the "Sachet" and the "Toy", named as
    /// Pip's carried copies of them are: 0 not yet in it, 1 set in it, 2 as the run leaves them.
    ///
    /// The marks in the story: "kit.intro" (Pip has seen them come in), "kit.plan" (he has shown the
    /// machine), "kit." and a place's id (its work is done), "kit.run" and "kit.done".
    /// </summary>
    public class KitchenChapter : MonoBehaviour
    {
        [Tooltip("The game's flow: the run is a scene of it, and the end of it brings its card.")]
        public GameFlow flow;
        [Tooltip("How far the story has got.")]
        public Story story;
        [Tooltip("Those who travel together.")]
        public Party party;
        [Tooltip("Where what is thought and said is shown: cleared as the run begins.")]
        public BubbleScreen bubbles;

        [Header("Who is here")]
        [Tooltip("The cat, lying across the door.")]
        public Cat cat;
        [Tooltip("Pip, the mouse who lives behind the bread bin.")]
        public HouseMouse pip;
        [Tooltip("Pip's machine, and his sketch of it.")]
        public Machine machine;

        [Header("The places worked on, in their order")]
        [Tooltip("The flap of tape the lid is held down with: the ant's.")]
        public KitchenPoint tape;
        [Tooltip("Where the little spoon stopped pushing shut: Roll's.")]
        public KitchenPoint spoon;
        [Tooltip("The twist of wet string that keeps being tied: Snip's.")]
        public KitchenPoint knot;

        [Header("The views")]
        [Tooltip("Put at a place's viewFrom, looking at its viewAt, and on while the work is done there (where the place hasView).")]
        public GameObject workView;
        [Tooltip("On while the machine runs and the cat goes after the toy.")]
        public GameObject runView;

        [Header("The places, in world space")]
        [Tooltip("Where the cat lies, across the door.")]
        public Vector3 catAtTheDoor;
        [Tooltip("Which way he lies there.")]
        public Quaternion catAtTheDoorTurn = Quaternion.identity;
        [Tooltip("Where he lies down with the toy once he has caught it.")]
        public Vector3 catWithTheToy;
        [Tooltip("Which way he lies there.")]
        public Quaternion catWithTheToyTurn = Quaternion.identity;
        [Tooltip("Where Pip sits to dangle his teaser before the cat's nose.")]
        public Vector3 pipAtTheCat;
        [Tooltip("Which way he sits there: to the cat.")]
        public Quaternion pipAtTheCatTurn = Quaternion.identity;
        [Tooltip("Where Pip sits at the machine, to set the sachet and the toy in it and wind the toy; and where he stays once it has run.")]
        public Vector3 pipAtTheMachine;
        [Tooltip("Which way he sits there: to the machine.")]
        public Quaternion pipAtTheMachineTurn = Quaternion.identity;
        [Tooltip("Where the three stand at the end, at the door the cat lay across: the ant, Roll, Snip.")]
        public Vector3[] atTheDoor = new Vector3[3];
        [Tooltip("Which way each of them faces there.")]
        public Quaternion[] atTheDoorTurn = new Quaternion[] { Quaternion.identity, Quaternion.identity, Quaternion.identity };

        [Header("What Pip says")]
        [Tooltip("The cat across the door: no way out.")]
        public Bubble trouble = new Bubble();
        [Tooltip("His sketch: the machine, the toy running, the cat gone after it.")]
        public Bubble plan = new Bubble();
        [Tooltip("What he says of each place while its work is next: the flap, the spoon, the knot.")]
        public Bubble[] toDo = new Bubble[3];

        /// <summary>What Pip carries: his teaser for the cat, and what he sets in the machine.</summary>
        const string Teaser = "Teaser", Sachet = "Sachet", Toy = "Toy";
        /// <summary>How fast the toy runs, units a second.</summary>
        const float ToyPace = 2.5f;
        /// <summary>Who works at each place, in the places' order.</summary>
        static readonly string[] Doers = { "ant", "roll", "snip" };

        /// <summary>The run is playing: the machine, the cat and the way to the door.</summary>
        public bool Playing { get; private set; }

        /// <summary>The place being worked on just now, or null.</summary>
        KitchenPoint _work;

        KitchenPoint[] Places => new[] { tape, spoon, knot };

        bool InKitchen => story != null && story.Chapter == 3;

        bool Done(KitchenPoint place) => story != null && place != null && story["kit." + place.id] != 0;

        /// <summary>How many of the places are done.</summary>
        int DoneCount
        {
            get
            {
                int done = 0;
                foreach (var place in Places) if (Done(place)) done++;
                return done;
            }
        }

        /// <summary>The place whose work comes next: the first not done, or null once all are.</summary>
        KitchenPoint Next
        {
            get
            {
                foreach (var place in Places) if (place != null && !Done(place)) return place;
                return null;
            }
        }

        /// <summary>From Pip's plan until the cat is gone from the door: work waits at the places.</summary>
        bool Working => InKitchen && story["kit.plan"] != 0 && story["kit.run"] == 0;

        bool PipBusy => pip != null && pip.Busy;

        void Start() { PutMachine(); }

        void Update()
        {
            if (story == null) return;
            bool playing = flow == null || flow.IsPlaying;
            // Inside after the outside's finale: the kitchen's chapter begins.
            if (story.Chapter == 2 && story["ext.done"] != 0 && playing) story.Chapter = 3;
            if (!InKitchen) return;
            // In the kitchen the others wait where they are left while there is work at the places.
            if (party != null) party.Waiting = Working;
            if (!playing || Playing) return;
            if (story["kit.intro"] == 0 && pip != null)
            {
                story["kit.intro"] = 1;
                pip.Perform(Welcome());
                if (cat != null && !cat.Busy) cat.Perform(cat.Twitch());
                return;
            }
            // The last place done and Pip through with it: the machine runs.
            if (story["kit.plan"] != 0 && Next == null && story["kit.run"] == 0 && _work == null && !PipBusy)
                StartCoroutine(Run());
        }

        // ---- The cat and Pip ---------------------------------------------------

        /// <summary>
        /// Puts the cat where the story has him: across the door, asleep, until the machine has run; then
        /// where he lay down with the toy, his head up.
        /// </summary>
        public void PlaceCat()
        {
            if (cat == null) return;
            if (story != null && story["kit.run"] != 0) cat.Put(catWithTheToy, catWithTheToyTurn, true);
            else cat.Put(catAtTheDoor, catAtTheDoorTurn, false);
        }

        /// <summary>Whether Pip can be spoken to just now: in the kitchen, until the last place is done.</summary>
        public bool PipOpen => InKitchen && !Playing && _work == null && story["kit.intro"] != 0
            && story["kit.run"] == 0 && Next != null;

        /// <summary>
        /// Puts Pip where the story has him: at home behind the bread bin, and at the machine once it has
        /// run.
        /// </summary>
        public void PlacePip()
        {
            if (pip == null) return;
            if (story != null && story["kit.run"] != 0) pip.Put(pipAtTheMachine, pipAtTheMachineTurn);
            else pip.Put(pip.homeUp, pip.homeUpTurn);
        }

        /// <summary>
        /// Someone has spoken to Pip, offering something or nothing (""): he will have nothing offered;
        /// the first time he shows the trouble and his plan, and after that the place to be done next.
        /// The one who asked waits on him until he is through.
        /// </summary>
        public void AskPip(Interactor who, string offered)
        {
            if (pip == null || !PipOpen) return;
            IEnumerator scene = !string.IsNullOrEmpty(offered) ? NotThat(who)
                : story["kit.plan"] == 0 ? Trouble(who) : Answer(who);
            var act = pip.Perform(scene);
            if (who != null) who.Do(Until(pip, act));
        }

        /// <summary>
        /// The camera goes with Pip, at his cameraPoint and cameraRadius, while the player waits on him; or
        /// back to the one the player is.
        /// </summary>
        public void WatchPip(bool watching)
        {
            if (party == null || pip == null) return;
            party.Watch(watching ? (pip.cameraPoint != null ? pip.cameraPoint : pip.transform) : null, pip.cameraRadius);
        }

        /// <summary>The party has come in: Pip sees them, and beckons them over.</summary>
        IEnumerator Welcome()
        {
            var lead = party != null ? party.Selected : null;
            if (lead != null) pip.LookAt(lead.transform.position, 2.4f);
            yield return Hold(0.6f);
            yield return pip.Beckon(2);
        }

        /// <summary>Offered something: not that.</summary>
        IEnumerator NotThat(Interactor who)
        {
            if (who != null) yield return pip.Face(who.transform.position);
            yield return pip.Shake();
        }

        /// <summary>
        /// The cat across the door; the teaser dangled before his nose, which he watches and yawns at; and
        /// the sketch of the machine, with its first place pointed out.
        /// </summary>
        IEnumerator Trouble(Interactor who)
        {
            if (who != null) yield return pip.Face(who.transform.position);
            pip.Show(trouble);
            if (cat != null) yield return pip.PointAt(cat.Point, 1.6f);

            // Down through his hole to the cat, the camera with him.
            WatchPip(true);
            yield return pip.GoTo(pipAtTheCat, pipAtTheCatTurn);
            pip.Holding(Teaser);
            yield return pip.Dangle(true);
            if (cat != null)
            {
                var butterfly = pip.butterfly != null ? pip.butterfly : pip.transform;
                yield return Until(cat, cat.Perform(Unmoved(butterfly)));
            }
            yield return pip.Dangle(false);
            pip.Holding(null);
            yield return pip.Shrug();
            yield return pip.GoTo(pip.homeUp, pip.homeUpTurn);
            WatchPip(false);

            // The machine, on his sketch.
            yield return pip.Tinker(1f);
            story["kit.plan"] = 1;
            pip.Show(plan);
            yield return Hold(1.2f);
            var next = Next;
            if (next != null) yield return pip.PointAt(next.workAt, 1.4f);
        }

        /// <summary>The teaser before his nose: he watches it a while, puts his head down, and yawns.</summary>
        IEnumerator Unmoved(Transform butterfly)
        {
            yield return cat.Watch(butterfly, 2f);
            yield return cat.Yawn();
        }

        /// <summary>Asked again: his sketch, and the place to be done next.</summary>
        IEnumerator Answer(Interactor who)
        {
            if (who != null) yield return pip.Face(who.transform.position);
            yield return pip.Tinker(0.6f);
            var next = Next;
            int index = System.Array.IndexOf(Places, next);
            if (index >= 0 && index < toDo.Length) pip.Show(toDo[index]);
            yield return pip.PointAt(next.workAt, 1.4f);
            yield return pip.Nod();
        }

        /// <summary>A place is done: Pip is glad, draws it solid on his sketch, and points at the next.</summary>
        IEnumerator Drawn(KitchenPoint place)
        {
            pip.LookAt(place.workAt, 1.5f);
            yield return pip.Glad();
            yield return pip.Tinker(0.8f);
            if (machine != null) machine.SetSketch(DoneCount);
            var next = Next;
            if (next != null) yield return pip.PointAt(next.workAt, 1.2f);
        }

        // ---- The places ----------------------------------------------------------

        /// <summary>Whether a place can be worked on just now: the next one, once Pip has shown his plan.</summary>
        public bool PointOpen(KitchenPoint point)
        {
            return point != null && Working && !Playing && _work == null && !PipBusy && point == Next;
        }

        /// <summary>Who a place needs ("ant", "roll" or "snip"), or "" where the one at it will do.</summary>
        public string PointNeeds(KitchenPoint point, Interactor who)
        {
            int index = System.Array.IndexOf(Places, point);
            if (index < 0 || who == null) return "";
            return who.Who != Doers[index] ? Doers[index] : "";
        }

        /// <summary>
        /// Someone works on a place: the wrong one fails there, naming who is needed; the right one goes
        /// to its stand and does the work.
        /// </summary>
        public void PointUse(KitchenPoint point, Interactor who)
        {
            if (who == null || !PointOpen(point)) return;
            string needs = PointNeeds(point, who);
            if (needs.Length > 0) { who.Do(who.Fail(point.workAt, needs)); return; }
            _work = point;
            who.Do(Work(point, who));
        }

        /// <summary>Whether there is work waiting at a place: its glint shows.</summary>
        public bool PointWaits(KitchenPoint point) => PointOpen(point);

        /// <summary>
        /// The work at a place: at its stand, the ant tugs the flap, Roll shoves at the spoon, Snip cuts the
        /// knot; its piece of the machine gives, the cat hears it, and Pip draws it.
        /// </summary>
        IEnumerator Work(KitchenPoint point, Interactor who)
        {
            var member = who.member;
            if (member != null) member.BeginScene();
            View(point, true);
            if (member != null && party != null)
            {
                if (point.StandOf(who.Who, out var stand, out var turn))
                {
                    yield return party.Walk(member, stand, 2.2f);
                    yield return party.Turn(member, turn, 220f);
                }
                else yield return party.Turn(member, Party.Facing(member.transform, point.workAt), 220f);
            }

            var roll = who.Creature as Woodlouse;
            var snip = who.Creature as Earwig;
            if (roll != null)
            {
                roll.LookAt(point.workAt, 1.2f);
                yield return Tween(0.4f, t => { roll.Braced = t; roll.Reared = 0.35f * t; });
                yield return Tween(0.9f, t => roll.Strained = 0.5f + 0.45f * t);
            }
            else if (snip != null)
            {
                snip.LookAt(point.workAt, 2.4f);
                yield return Tween(0.4f, t => snip.Curled = 0.1f * t);
                for (int clip = 0; clip < 2; clip++)
                {
                    yield return Tween(0.16f, t => snip.PincersOpen = t);
                    yield return Tween(0.08f, t => snip.PincersOpen = 1f - t);
                }
            }
            else
            {
                // The ant tugs at the flap's edge.
                who.Strain(point.workAt);
                yield return Hold(0.9f);
            }

            // The piece gives: the flap springs off, the spoon tips, the knot drops.
            int index = System.Array.IndexOf(Places, point);
            if (machine != null)
            {
                machine.Tween(point.id, 1, 0.8f, index == 0 ? Machine.Spring : index == 1 ? (System.Func<float, float>)Machine.Tip : Machine.Drop);
                while (machine.Moving(point.id)) yield return null;
            }
            story["kit." + point.id] = 1;

            if (roll != null)
            {
                yield return Tween(0.3f, t => { roll.Braced = 1f - t; roll.Reared = 0.35f * (1f - t); roll.Strained = 0.95f * (1f - t); });
                yield return roll.WipeBrow();
            }
            else if (snip != null) yield return Tween(0.35f, t => snip.Curled = 0.1f * (1f - t));
            View(point, false);
            if (member != null) member.EndScene();
            _work = null;

            // Heard by the cat (Roll's spoon loudest), and seen by Pip.
            if (cat != null && !cat.Busy) cat.Perform(index == 1 ? cat.Notice(point.workAt, 1.6f) : cat.Twitch());
            if (pip != null) pip.Perform(Drawn(point));
        }

        /// <summary>The set view of a place's work, where it has one.</summary>
        void View(KitchenPoint point, bool on)
        {
            if (workView == null || point == null || !point.hasView) return;
            if (on)
            {
                var look = point.viewAt - point.viewFrom;
                workView.transform.SetPositionAndRotation(point.viewFrom,
                    look.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(look.normalized, Vector3.up) : workView.transform.rotation);
            }
            workView.SetActive(on);
        }

        // ---- The run ---------------------------------------------------------------

        /// <summary>
        /// Pip brings the sachet and the toy, and winds it; the sachet drops, the pieces go in turn, and the
        /// toy runs off past the cat's nose. The cat wakes, gets up, goes after it, bats it and lies down with
        /// it ("kit.run"); the three walk to the door ("kit.done").
        /// </summary>
        IEnumerator Run()
        {
            if (flow != null) flow.BeginEnding();
            Playing = true;
            if (bubbles != null) bubbles.Clear();
            var members = Members();
            if (party != null && party.Selected != party.Ant) party.Select(party.Ant, false);
            foreach (var member in members)
            {
                if (member.Job != null) party.Drop(member);
                var body = member.GetComponent<Creature>();
                if (body != null) body.Interrupt();
                member.BeginScene();
            }

            // Pip brings in what the machine runs with, the camera with him.
            if (pip != null)
            {
                WatchPip(true);
                yield return Until(pip, pip.Perform(Bring()));
                WatchPip(false);
            }

            // The machine runs.
            if (runView != null) runView.SetActive(true);
            if (machine != null)
            {
                machine.Tween(Sachet, 2, 0.5f, Machine.Drop);
                while (machine.Moving(Sachet)) yield return null;
                foreach (var place in Places)
                {
                    if (place == null) continue;
                    machine.Tween(place.id, 2, 0.6f, Machine.Tip);
                    while (machine.Moving(place.id)) yield return null;
                }
            }

            // The toy runs past his nose, and he goes after it.
            Vector3 toy = catWithTheToy;
            if (machine != null)
            {
                machine.PoseInWorld(Toy, 1, out var from, out _);
                machine.PoseInWorld(Toy, 2, out toy, out _);
                StartCoroutine(ToyRuns((toy - from).magnitude / ToyPace));
            }
            if (cat != null)
            {
                var chase = cat.Perform(Chase(toy));
                yield return Hold(0.9f);
                if (pip != null) pip.Perform(pip.Startle());
                yield return Until(cat, chase);
            }
            story["kit.run"] = 1;
            if (party != null) party.Waiting = Working;

            // The way is free: the three go to the door.
            if (pip != null) pip.Perform(pip.Glad());
            int walking = 0;
            for (int i = 0; i < members.Count; i++)
            {
                int slot = Slot(members[i]);
                if (slot < 0) continue;
                walking++;
                StartCoroutine(ToTheDoor(members[i], slot, () => walking--));
            }
            while (walking > 0) yield return null;
            yield return Hold(1f);
            Finish();
        }

        /// <summary>Pip brings the sachet and sets it in the machine, then the toy, and winds it.</summary>
        IEnumerator Bring()
        {
            foreach (var thing in new[] { Sachet, Toy })
            {
                if (thing == Toy) yield return pip.GoTo(pip.homeUp, pip.homeUpTurn);
                pip.Holding(thing);
                yield return pip.Carry(true);
                yield return pip.GoTo(pipAtTheMachine, pipAtTheMachineTurn);
                pip.Holding(null);
                if (machine != null) machine.Set(thing, 1);
                yield return pip.Carry(false);
            }
            yield return pip.Wind(3f, 1.5f);
        }

        /// <summary>The toy running to where the run leaves it, its wheels and tail going.</summary>
        IEnumerator ToyRuns(float seconds)
        {
            machine.Tween(Toy, 2, seconds, t => t);
            while (machine.Moving(Toy))
            {
                machine.ToyRuns(ToyPace, Time.deltaTime);
                yield return null;
            }
        }

        /// <summary>The cat after the toy: woken, up, after it, a few bats at it, and down with it.</summary>
        IEnumerator Chase(Vector3 toy)
        {
            yield return cat.Wake(toy);
            yield return cat.Rise();
            yield return cat.Go(catWithTheToy);
            yield return cat.Face(toy);
            yield return cat.Bat(toy, 3);
            yield return cat.LieDown(false);
        }

        IEnumerator ToTheDoor(PartyMember member, int slot, System.Action arrived)
        {
            if (slot < atTheDoor.Length) yield return party.Walk(member, atTheDoor[slot], 2.6f);
            if (slot < atTheDoorTurn.Length) yield return party.Turn(member, atTheDoorTurn[slot]);
            arrived();
        }

        /// <summary>Ends the run at once, everything where it ends.</summary>
        public void Skip()
        {
            if (!Playing) return;
            StopAllCoroutines();
            Finish();
        }

        /// <summary>
        /// The end of the run, played out or skipped: the cat with the toy, Pip at the machine, the machine
        /// run, the three at the door; and the flow handed back, which shows its card.
        /// </summary>
        void Finish()
        {
            story["kit.run"] = 1;
            story["kit.done"] = 1;
            if (bubbles != null) bubbles.Clear();
            if (runView != null) runView.SetActive(false);
            WatchPip(false);
            PutMachine();
            if (cat != null) { cat.Interrupt(); PlaceCat(); }
            if (pip != null) { pip.Interrupt(); PlacePip(); }
            if (party != null)
            {
                foreach (var member in Members())
                {
                    int slot = Slot(member);
                    if (slot >= 0 && slot < atTheDoor.Length)
                        party.Place(member, atTheDoor[slot], slot < atTheDoorTurn.Length ? atTheDoorTurn[slot] : Quaternion.identity);
                    member.EndScene();
                }
                party.Waiting = Working;
                party.Regroup();
            }
            if (flow != null && flow.view != null) flow.view.Snap();
            if (flow != null && flow.followCamera != null) flow.followCamera.PreviousStateIsValid = false;
            Playing = false;
            if (flow != null) flow.FinishEnding();
        }

        // ---- Saving and loading -------------------------------------------------

        /// <summary>
        /// A game saved while the run plays picks up where it ends: the marks it sets, and the three at the
        /// door.
        /// </summary>
        public void Adjust(SaveGame game)
        {
            if (!Playing || game == null) return;
            var marks = SaveMigration.Read(game.story);
            marks["kit.run"] = 1;
            marks["kit.done"] = 1;
            game.story = SaveMigration.Write(marks);
            var companions = new List<SaveGame.Companion>();
            foreach (var member in Members())
            {
                int slot = Slot(member);
                if (slot < 0 || slot >= atTheDoor.Length) continue;
                var turn = slot < atTheDoorTurn.Length ? atTheDoorTurn[slot] : Quaternion.identity;
                if (member.IsAnt) { game.position = atTheDoor[slot]; game.rotation = turn; }
                else companions.Add(new SaveGame.Companion { id = member.id, position = atTheDoor[slot], rotation = turn });
            }
            game.party = new SaveGame.PartyPlaces { selected = "ant", companions = companions.ToArray() };
        }

        /// <summary>
        /// After a load: nothing still running, and the machine, its sketch, the cat and Pip as the story
        /// says.
        /// </summary>
        public void Restored()
        {
            StopAllCoroutines();
            Playing = false;
            _work = null;
            if (workView != null) workView.SetActive(false);
            if (runView != null) runView.SetActive(false);
            WatchPip(false);
            PutMachine();
            if (cat != null) { cat.Interrupt(); PlaceCat(); }
            if (pip != null) { pip.Interrupt(); PlacePip(); }
            if (party != null && InKitchen) party.Waiting = Working;
        }

        /// <summary>Every piece of the machine as the story has it, and the sketch's page.</summary>
        void PutMachine()
        {
            if (machine == null) return;
            machine.SetAll(PieceState);
            machine.SetSketch(DoneCount);
        }

        int PieceState(string piece)
        {
            bool ran = story != null && story["kit.run"] != 0;
            foreach (var place in Places)
                if (place != null && place.id == piece) return ran ? 2 : Done(place) ? 1 : 0;
            // The sachet and the toy: not in it until the run, and where the run left them after.
            return ran ? 2 : 0;
        }

        // ---- Plumbing ----------------------------------------------------------------

        /// <summary>The party's members who have joined it.</summary>
        List<PartyMember> Members()
        {
            var members = new List<PartyMember>();
            if (party == null) return members;
            foreach (var member in party.members)
                if (member != null && party.Joined(member)) members.Add(member);
            return members;
        }

        /// <summary>A member's place in the ant, Roll, Snip order, or -1.</summary>
        static int Slot(PartyMember member) => member == null ? -1 : System.Array.IndexOf(Doers, member.id);

        /// <summary>Until a creature's act is over, or another has taken its place.</summary>
        static IEnumerator Until(Creature creature, Coroutine act)
        {
            while (act != null && creature != null && creature.Scene == act) yield return null;
        }

        static IEnumerator Tween(float seconds, System.Action<float> set)
        {
            for (float t = 0f; t < 1f; t += Time.deltaTime / Mathf.Max(seconds, 0.01f))
            {
                set(t);
                yield return null;
            }
            set(1f);
        }

        static IEnumerator Hold(float seconds)
        {
            for (float t = 0f; t < seconds; t += Time.deltaTime) yield return null;
        }
    }
}
