using System;
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using static AntWorld.Tests.Stage;

namespace AntWorld.Tests
{
    // Chapter three, the kitchen, staged as its scene would hold it: a floor; the cat across the door; Pip at home on
    // the bar, his hole down to the floor, his teaser and his copies of the sachet and the toy; the machine with a piece
    // for each place, the sachet and the toy, and the pages of Pip's sketch; the three places (the flap, the spoon, the
    // knot) with a stand for the one whose work it is; the ant, Roll and Snip; the bubbles, the Hud's sign, and a
    // GameFlow with its "to be continued" card. A game is written to the save first and Begin plays it as the player
    // does: Continue from the menu. Changing who the player is and Use are what GameFlow.Update calls for the keys:
    // Party.Select and Interactor.Use.
    public class KitchenTests : IDisposable
    {
        static readonly Vector3[] Window = { new Vector3(0f, 0f, 0f), new Vector3(2f, 0f, 0f), new Vector3(-2f, 0f, 0f) };
        static readonly Vector3[] NearTheDoor = { new Vector3(0f, 0f, 15f), new Vector3(2f, 0f, 15f), new Vector3(-2f, 0f, 15f) };
        static readonly Vector3[] AtTheDoor = { new Vector3(0f, 0f, 22f), new Vector3(2.5f, 0f, 22f), new Vector3(-2.5f, 0f, 22f) };
        static readonly Vector3 CatAtTheDoor = new Vector3(0f, 0f, 20f), CatWithTheToy = new Vector3(12f, 0f, 18f);
        static readonly Vector3 PipAtHome = new Vector3(6f, 1.2f, 2f), PipAtTheMachine = new Vector3(8f, 0f, 12f);
        static readonly Vector3 ViewFrom = new Vector3(4f, 3f, 4f);

        readonly SaveFolder _saves;
        readonly Log _log;

        InputActionAsset _actions;
        Story _story;
        BubbleScreen _bubbles;
        CameraFrame _view;
        Party _party;
        PartyMember _ant, _roll, _snip;
        Inventory _bag;
        GameFlow _flow;
        ChapterCard _card;
        KitchenChapter _kitchen;
        Cat _cat;
        Collider _underTheCat;
        HouseMouse _pip;
        readonly Dictionary<string, GameObject> _carried = new Dictionary<string, GameObject>();
        Machine _machine;
        Strand _string;
        Rooms _rooms;
        Material[] _pages;
        KitchenPoint _tape, _spoon, _knot;

        public KitchenTests()
        {
            Engine.Reset();
            _saves = new SaveFolder("kitchen", settings: true);
            _log = new Log();
        }

        public void Dispose()
        {
            _log.Dispose();
            Engine.Reset();
            _saves.Dispose();
            Assert.DoesNotContain(_log.Lines, line => line.StartsWith("Error"));
        }

        [Fact]
        public void TheKitchenBeginsOnceThePartyIsInAfterTheOutsidesFinale()
        {
            Saved(Window, "chapter=2", "ext.done=1");
            Begin();

            Assert.Equal(3, _story.Chapter);
            Assert.Equal(1, _story["kit.intro"]);
            Assert.True(_pip.Busy);                     // he has seen them, and beckons
            Assert.False(_party.Waiting);               // no work yet: the others follow
            Assert.True(_underTheCat.enabled);
            Near(CatAtTheDoor, _cat.transform.position);
            Near(PipAtHome, _pip.transform.position);
            foreach (var place in new[] { _tape, _spoon, _knot }) Assert.False(place.Open);
            Assert.True(RunUntil(() => !_pip.Busy, 3f));
            Assert.True(_pip.Open);
            Assert.False(_rooms.ledge[0].activeSelf);                                   // the ledge is behind them now

            // The machine's string, taut over three anchors; one is taken away, and it runs straight on past it.
            Assert.Equal(3 * _string.sides, _string.GetComponent<MeshFilter>().sharedMesh.vertices.Length);
            UnityEngine.Object.Destroy(_string.anchors[1].gameObject);
            Run(0.1f);
            Assert.Equal(2 * _string.sides, _string.GetComponent<MeshFilter>().sharedMesh.vertices.Length);
        }

        [Fact]
        public void PipShowsTheTroubleAndHisPlanThenAnswersWhatIsNextAndWillHaveNothingOffered()
        {
            Saved(Window, "chapter=3", "kit.intro=1");
            Begin();
            _party.Place(_ant, new Vector3(4f, 0f, 2f), Quaternion.Euler(0f, 90f, 0f));
            Run(0.1f);
            Assert.Same(_pip, _ant.hands.Target);

            // The cat across the door, the teaser before his nose (the camera with Pip), and the sketch.
            Assert.True(_ant.hands.Use());
            Assert.Same(_kitchen.trouble, _bubbles.Showing);
            Assert.True(_ant.hands.Busy);
            Assert.True(RunUntil(() => _pip.Down, 6f));
            Assert.Same(_pip.cameraPoint, _view.Watched);
            Assert.True(RunUntil(() => _carried["Teaser"].activeSelf, 6f));
            Assert.True(RunUntil(() => _cat.Busy, 2f));
            Assert.True(RunUntil(() => !_ant.hands.Busy, 20f));
            Assert.Equal(1, _story["kit.plan"]);
            Assert.False(_pip.Down);
            Assert.Null(_view.Watched);
            Assert.False(_carried["Teaser"].activeSelf);
            Assert.Same(_pages[0], _machine.sketch.sharedMaterial);
            Assert.True(_tape.Open);
            Assert.True(_kitchen.PointWaits(_tape));
            Assert.False(_spoon.Open || _knot.Open || _kitchen.PointWaits(_spoon));
            Assert.True(_party.Waiting);

            // Asked again: the place to be done next.
            Run(0.1f);
            Assert.True(_ant.hands.Use());
            Assert.True(RunUntil(() => _bubbles.Showing == _kitchen.toDo[0], 3f));
            Assert.True(RunUntil(() => !_ant.hands.Busy, 5f));

            // Offered the thimble: he shakes his head, and nothing is said or done.
            _bag.Equip(_bag.Kind("thimble"));
            Run(0.1f);
            Assert.Equal("thimble", _ant.hands.Offered);
            var said = _bubbles.Showing;
            Assert.True(_ant.hands.Use());
            Assert.True(_pip.Busy);
            Assert.True(RunUntil(() => !_ant.hands.Busy, 3f));
            Assert.Same(said, _bubbles.Showing);
            Assert.Equal(0, _story["kit.tape"]);
        }

        [Fact]
        public void EachPlaceOpensInItsTurnRefusesTheWrongOneAndIsDoneByItsOwn()
        {
            Saved(Window, "chapter=3", "kit.intro=1", "kit.plan=1");
            Begin();
            Assert.True(_party.Waiting);
            Assert.True(_tape.Open);
            Assert.False(_spoon.Open || _knot.Open);

            // Roll at the flap: it needs the ant, and he only tries.
            Refused(_roll, _tape, new Vector3(-4f, 0f, 5f), "ant");

            // The ant at the flap: to its stand, the flap gives, the cat hears it, Pip draws it, and the spoon is next.
            Worked(_ant, _tape, new Vector3(-4f, 0f, 4.5f));
            Assert.True(_cat.Busy);
            Assert.True(RunUntil(() => _spoon.Open, 5f));
            Assert.Same(_pages[1], _machine.sketch.sharedMaterial);
            Assert.False(_tape.Open || _knot.Open);
            Near(new Vector3(-4f, 0f, 5.5f), _ant.transform.position);   // left standing where it worked

            Refused(_snip, _spoon, new Vector3(0f, 0f, 7f), "roll");
            Worked(_roll, _spoon, new Vector3(0f, 0f, 6.5f));
            Assert.True(RunUntil(() => _knot.Open, 5f));
            Assert.Same(_pages[2], _machine.sketch.sharedMaterial);

            // Snip at the knot, which has a view of its own while the work is done.
            Refused(_ant, _knot, new Vector3(4f, 0f, 7f), "snip");
            Be(_snip);
            _party.Place(_snip, new Vector3(4f, 0f, 6.5f), Quaternion.identity);
            Run(0.1f);
            Assert.True(_snip.hands.Use());
            Assert.True(RunUntil(() => _kitchen.workView.activeSelf, 1f));
            Near(ViewFrom, _kitchen.workView.transform.position);
            Assert.True(RunUntil(() => _story["kit.knot"] == 1, 6f));
            Assert.True(RunUntil(() => !_snip.hands.Busy, 3f));
            Assert.False(_kitchen.workView.activeSelf);

            // All three done: once Pip has drawn the last, the machine runs.
            Assert.True(RunUntil(() => _kitchen.Playing, 6f));
            Assert.False(_flow.IsPlaying);
        }

        [Fact]
        public void TheMachineGetsThePartyPastTheCatAndTheEndBringsTheCard()
        {
            Saved(NearTheDoor, "chapter=3", "kit.intro=1", "kit.plan=1", "kit.tape=1", "kit.spoon=1", "kit.knot=1");
            Begin();
            Assert.True(_kitchen.Playing);
            Assert.False(_flow.IsPlaying);
            Assert.Same(_pages[3], _machine.sketch.sharedMaterial);

            // Pip brings the sachet and the toy, and the machine runs.
            Assert.True(RunUntil(() => _carried["Sachet"].activeSelf, 2f));
            Assert.True(RunUntil(() => _machine.StateOf("Sachet") == 1, 10f));
            Assert.True(RunUntil(() => _carried["Toy"].activeSelf, 10f));
            Assert.True(RunUntil(() => _machine.StateOf("Toy") == 1, 10f));
            Assert.True(RunUntil(() => _machine.Moving("Toy"), 12f));
            foreach (var piece in new[] { "Sachet", "tape", "spoon", "knot" }) Assert.Equal(2, _machine.StateOf(piece));
            Assert.Equal(0, _story["kit.run"]);

            // The cat after the toy, and down with it away from the door: his trouble is over.
            Assert.True(RunUntil(() => !_underTheCat.enabled, 4f));
            Assert.True(RunUntil(() => _story["kit.run"] == 1, 12f));
            Assert.True(_cat.Content);
            Assert.Equal(2, _machine.StateOf("Toy"));
            Near(CatWithTheToy, _cat.transform.position);
            Assert.True(_underTheCat.enabled);
            Assert.False(_party.Waiting);

            // The three to the door, and the end: the chapter's, and the game's card.
            Assert.True(RunUntil(() => _story["kit.done"] == 1, 15f));
            for (int i = 0; i < 3; i++) Near(AtTheDoor[i], new[] { _ant, _roll, _snip }[i].transform.position);
            Assert.False(_kitchen.Playing);
            Assert.True(_pip.Content);
            Assert.True(_flow.AtTheEnd);
            Assert.True(_card.Shown);
            Assert.False(_flow.IsPlaying);
            Assert.Contains("kit.done=1", SaveGame.Load().story);
        }

        [Fact]
        public void TheRunSkippedOrSavedMidwayIsPutWhereItEnds()
        {
            Saved(NearTheDoor, "chapter=3", "kit.intro=1", "kit.plan=1", "kit.tape=1", "kit.spoon=1", "kit.knot=1");
            Begin();
            Assert.True(RunUntil(() => _carried["Sachet"].activeSelf, 2f));

            // Saved now, the game picks up where the run ends.
            var game = new SaveGame { story = _story.Marks(), party = _party.Capture() };
            _kitchen.Adjust(game);
            Assert.Contains("kit.run=1", game.story);
            Assert.Contains("kit.done=1", game.story);
            Near(AtTheDoor[0], game.position);
            Assert.Equal(2, game.party.companions.Length);
            foreach (var companion in game.party.companions)
                Near(AtTheDoor[companion.id == "roll" ? 1 : 2], companion.position);

            // Esc: the run is at its end at once.
            Press("<Keyboard>/escape");
            Assert.False(_kitchen.Playing);
            AtTheEnd();
            Assert.True(_flow.AtTheEnd);
            Assert.True(_card.Shown);

            // That save, loaded: the kitchen as the end left it, and the card instead of the game.
            game.world = SaveGame.CurrentWorld;
            game.saveRevision = SaveGame.CurrentRevision;
            game.chapter = "kitchen";
            Assert.True(game.Write());
            Engine.Reset();
            Build();
            Run(0.1f);
            _flow.ContinueGame();
            Run(0.1f);
            AtTheEnd(1f);                               // the others as they follow the ant again
            Assert.True(_card.Shown);
            Assert.False(_kitchen.Playing);
        }

        [Fact]
        public void ALoadPutsTheKitchenBackAsTheStorySays()
        {
            Saved(Window, "chapter=3", "kit.intro=1", "kit.plan=1", "kit.tape=1");
            Begin();
            Assert.Equal(1, _machine.StateOf("tape"));
            Assert.Equal(0, _machine.StateOf("spoon"));
            Assert.False(_machine.Pivot("Toy").gameObject.activeSelf);
            Assert.Same(_pages[1], _machine.sketch.sharedMaterial);
            Assert.True(_spoon.Open);
            var earlier = new SaveGame { story = _story.Marks(), party = _party.Capture() };

            // Roll does the spoon; then the earlier game is loaded.
            Worked(_roll, _spoon, new Vector3(0f, 0f, 6.5f));
            Assert.True(RunUntil(() => _knot.Open, 5f));
            Assert.Same(_pages[2], _machine.sketch.sharedMaterial);
            _kitchen.Adjust(earlier);                   // no scene plays: nothing to change
            Assert.DoesNotContain("kit.run=1", earlier.story);

            // Loaded as GameFlow.Apply does: the story, the party, then the kitchen.
            _story.Restore(earlier.story);
            _party.Restore(earlier.party);
            _kitchen.Restored();
            Assert.Equal(0, _story["kit.spoon"]);
            Assert.Equal(0, _machine.StateOf("spoon"));
            Assert.Equal(1, _machine.StateOf("tape"));
            Assert.Same(_pages[1], _machine.sketch.sharedMaterial);
            Assert.True(_spoon.Open);
            Assert.False(_knot.Open);
            Near(CatAtTheDoor, _cat.transform.position);
            Near(PipAtHome, _pip.transform.position);
            Assert.False(_pip.Busy);
            Assert.True(_party.Waiting);
        }

        // ---- what is seen ----

        // Where the run ends: the machine run, the cat with the toy, Pip at the machine, the three at the door.
        void AtTheEnd(float companionsWithin = 0.05f)
        {
            Assert.Equal(1, _story["kit.run"]);
            Assert.Equal(1, _story["kit.done"]);
            foreach (var piece in new[] { "Sachet", "Toy", "tape", "spoon", "knot" }) Assert.Equal(2, _machine.StateOf(piece));
            Near(CatWithTheToy, _cat.transform.position);
            Near(PipAtTheMachine, _pip.transform.position);
            Near(AtTheDoor[0], _ant.transform.position);
            Near(AtTheDoor[1], _roll.transform.position, companionsWithin);
            Near(AtTheDoor[2], _snip.transform.position, companionsWithin);
        }

        // The wrong one at a place: the sign asks for the right one, it tries and gives way, and nothing is done.
        void Refused(PartyMember member, KitchenPoint place, Vector3 at, string needs)
        {
            Be(member);
            _party.Place(member, at, Quaternion.identity);
            Run(0.1f);
            Assert.Same(place, member.hands.Target);
            Assert.Equal(needs, place.Needs(member.hands));
            Assert.True(member.hands.Use());
            Assert.True(member.hands.Busy);
            Assert.True(RunUntil(() => !member.hands.Busy, 3f));
            Assert.Equal(0, _story["kit." + place.id]);
            Assert.Equal(0, _machine.StateOf(place.id));
        }

        // Its own one at a place: to its stand, and its piece of the machine gives.
        void Worked(PartyMember member, KitchenPoint place, Vector3 at)
        {
            Be(member);
            _party.Place(member, at, Quaternion.identity);
            Run(0.1f);
            Assert.Equal("", place.Needs(member.hands));
            Assert.True(member.hands.Use());
            Assert.False(place.Open);
            Assert.True(RunUntil(() => _story["kit." + place.id] == 1, 6f));
            Assert.Equal(1, _machine.StateOf(place.id));
            place.StandOf(member.id, out var stand, out _);
            Near(stand, member.transform.position);
            Assert.True(RunUntil(() => !member.hands.Busy, 3f));
        }

        // ---- staging ----

        // The game in the save: the three where given, these marks set, a thimble in the bag.
        void Saved(Vector3[] at, params string[] marks)
        {
            var story = new List<string> { "intro=1", "party.roll=1", "party.snip=1", "ext.done=1" };
            story.AddRange(marks);
            var game = new SaveGame
            {
                world = SaveGame.CurrentWorld,
                saveRevision = SaveGame.CurrentRevision,
                chapter = "kitchen",
                position = at[0],
                items = new[] { "thimble" },
                story = story.ToArray(),
                party = new SaveGame.PartyPlaces
                {
                    companions = new[]
                    {
                        new SaveGame.Companion { id = "roll", position = at[1] },
                        new SaveGame.Companion { id = "snip", position = at[2] },
                    },
                },
            };
            Assert.True(game.Write());
        }

        // The game started and Continue chosen from the menu.
        void Begin()
        {
            Build();
            Run(0.1f);
            _flow.ContinueGame();
            Engine.RunFrame(Dt);
            Assert.True(_flow.IsPlaying || _kitchen.Playing, string.Join("\n", _log.Lines));
        }

        void Be(PartyMember member)
        {
            if (_party.Selected != member) Assert.True(_party.Select(member, false));
        }

        void Build()
        {
            _actions = Actions();
            Floor();
            _story = new GameObject("Story").AddComponent<Story>();
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;

            var hud = LeastHud(canvas);
            _bubbles = Off<BubbleScreen>("Bubbles", canvas);
            _bubbles.frame = (RectTransform)_bubbles.transform;
            _bubbles.bubble = Ui<RectTransform>("Card", _bubbles.transform);
            _bubbles.group = _bubbles.bubble.gameObject.AddComponent<CanvasGroup>();
            _bubbles.pictures = new[] { Ui<Image>("Picture", _bubbles.bubble) };
            _bubbles.joins = new Image[0];
            _bubbles.tail = Ui<RectTransform>("Tail", _bubbles.bubble);
            _bubbles.gameObject.SetActive(true);

            _ant = Member("ant", "", hud);
            _roll = Member("roll", "party.roll", hud);
            _snip = Member("snip", "party.snip", hud);
            var legs = _ant.gameObject.AddComponent<AntLegs>();
            _bag = Off<Inventory>("Bag", null);
            var thimble = new GameObject("Thimble");
            thimble.SetActive(false);
            var kind = thimble.AddComponent<Trinket>();
            kind.id = "thimble";
            _bag.catalogue = new Item[] { kind };
            _bag.rightAntenna = _ant.transform;
            _bag.gameObject.SetActive(true);
            _ant.hands.inventory = _bag;

            _view = new GameObject("View").AddComponent<CameraFrame>();
            _view.ant = _ant.controller;
            _view.target = _ant.transform;
            var follow = new GameObject("Follow camera").AddComponent<CinemachineCamera>();
            var orbit = follow.gameObject.AddComponent<CinemachineOrbitalFollow>();
            _party = Off<Party>("Party", null);
            _party.members = new[] { _ant, _roll, _snip };
            _party.story = _story;
            _party.view = _view;
            _party.orbit = orbit;
            _party.followCamera = follow;
            _party.moveAction = Key(_actions, "Move");
            _party.gameObject.SetActive(true);

            Kitchen();

            _card = new GameObject("To be continued").AddComponent<ChapterCard>();
            _flow = Off<GameFlow>("Game", null);
            _flow.ant = _ant.controller;
            _flow.legs = legs;
            _flow.followCamera = follow;
            _flow.view = _view;
            _flow.orbit = orbit;
            _flow.cameraInput = follow.gameObject.AddComponent<CinemachineInputAxisController>();
            _flow.party = _party;
            _flow.story = _story;
            _flow.player = _ant.hands;
            _flow.bubbles = _bubbles;
            _flow.inventory = _bag;
            _flow.kitchen = _kitchen;
            _flow.toBeContinued = _card;
            _rooms = new GameObject("Rooms").AddComponent<Rooms>();
            _rooms.story = _story;
            _rooms.ledge = new[] { new GameObject("What is left of the glider") };
            _flow.rooms = _rooms;
            Menu(_flow, canvas);
            _flow.titleFadeIn = _flow.titleHold = _flow.titleFadeOut = 0f;
            _kitchen.flow = _flow;
            _flow.gameObject.SetActive(true);
        }

        void Kitchen()
        {
            _kitchen = Off<KitchenChapter>("Kitchen", null);

            // The cat, and what is under him as he lies.
            _cat = Off<Cat>("Cat", null);
            _cat.spine = new[] { Child("Chest", _cat.transform, Vector3.up) };
            _cat.head = Child("Head", _cat.spine[0], new Vector3(0f, 1f, 3f));
            _underTheCat = Child("Under him", _cat.transform, new Vector3(0f, 0.5f, 0f)).gameObject.AddComponent<BoxCollider>();
            ((BoxCollider)_underTheCat).size = new Vector3(3f, 1f, 6f);
            _cat.lying = new[] { _underTheCat };
            _cat.story = _story;
            _cat.screen = _bubbles;
            _cat.ant = _ant.controller;
            _cat.kitchen = _kitchen;

            // Pip, his teaser and what he carries, his home on the bar and his hole down to the floor.
            _pip = Off<HouseMouse>("Pip", null);
            _pip.reach = 8f;
            _pip.body = Child("Body", _pip.transform, Vector3.zero);
            _pip.head = Child("Head", _pip.body, new Vector3(0f, 0.6f, 1f));
            _pip.cameraPoint = Child("Camera point", _pip.transform, new Vector3(0f, 1.5f, 0f));
            _pip.hands = Child("Hands", _pip.transform, new Vector3(0f, 1f, 1f));
            _carried.Clear();
            foreach (var name in new[] { "Teaser", "Sachet", "Toy" })
            {
                var thing = Child(name, _pip.hands, Vector3.zero).gameObject;
                thing.SetActive(false);
                _carried[name] = thing;
            }
            _pip.carried = new[] { _carried["Teaser"], _carried["Sachet"], _carried["Toy"] };
            _pip.teaser = _carried["Teaser"].transform;
            _pip.butterfly = Child("Butterfly", _pip.teaser, new Vector3(0f, -0.5f, 2f));
            _pip.homeUp = PipAtHome;
            _pip.homeUpTurn = Quaternion.Euler(0f, -90f, 0f);
            _pip.holeUp = new Vector3(7f, 1.2f, 2f);
            _pip.holeDown = new Vector3(7f, 0f, 3f);
            _pip.holeUpIn = _pip.holeDownIn = Vector3.right;
            _pip.levelBetween = 0.6f;
            Wire(_pip, "pip", _story, _bubbles, _ant.controller);
            _pip.kitchen = _kitchen;

            // The machine: a piece for each place, the sachet and the toy; and the sketch's pages.
            _machine = Off<Machine>("Machine", null);
            _machine.transform.position = new Vector3(10f, 0f, 12f);
            var parts = new List<Machine.Part>();
            foreach (var name in new[] { "tape", "spoon", "knot" })
                parts.Add(Piece(name, true, Vector3.zero, new Vector3(0f, 1f, 0f), new Vector3(0f, 2f, 0f)));
            parts.Add(Piece("Sachet", false, Vector3.zero, new Vector3(1f, 2f, 0f), new Vector3(1f, 0f, 0f)));
            parts.Add(Piece("Toy", false, Vector3.zero, new Vector3(0f, 0f, 1f), new Vector3(1f, 0f, 7f)));
            _machine.parts = parts.ToArray();
            _machine.sketch = Child("Sketch", _machine.transform, Vector3.up).gameObject.AddComponent<MeshRenderer>();
            _pages = new Material[4];
            for (int i = 0; i < _pages.Length; i++) _pages[i] = new Material((Shader)null) { name = "Page " + i };
            _machine.sketchPages = _pages;
            _machine.toyWheels = new[] { Child("Wheel", _machine.Pivot("Toy"), Vector3.zero) };
            _string = Child("String", _machine.transform, Vector3.zero).gameObject.AddComponent<Strand>();
            _string.anchors = new[] { Child("Hook", _machine.transform, Vector3.zero), Child("Peg", _machine.transform, new Vector3(0f, 3f, 0f)),
                Child("Nail", _machine.transform, new Vector3(2f, 3f, 0f)) };
            _machine.strands = new[] { _string };

            // The places, each with the stand of the one whose work it is.
            _tape = Place("tape", 0, new Vector3(-4f, 0f, 6f));
            _spoon = Place("spoon", 1, new Vector3(0f, 0f, 8f));
            _knot = Place("knot", 2, new Vector3(4f, 0f, 8f));
            _knot.hasView = true;
            _knot.viewFrom = ViewFrom;
            _knot.viewAt = _knot.workAt;

            _kitchen.story = _story;
            _kitchen.party = _party;
            _kitchen.bubbles = _bubbles;
            _kitchen.cat = _cat;
            _kitchen.pip = _pip;
            _kitchen.machine = _machine;
            _kitchen.tape = _tape;
            _kitchen.spoon = _spoon;
            _kitchen.knot = _knot;
            _kitchen.workView = new GameObject("Work view");
            _kitchen.workView.SetActive(false);
            _kitchen.runView = new GameObject("Run view");
            _kitchen.runView.SetActive(false);
            _kitchen.catAtTheDoor = CatAtTheDoor;
            _kitchen.catAtTheDoorTurn = Quaternion.Euler(0f, 90f, 0f);
            _kitchen.catWithTheToy = CatWithTheToy;
            _kitchen.pipAtTheCat = new Vector3(1.5f, 0f, 16f);
            _kitchen.pipAtTheMachine = PipAtTheMachine;
            _kitchen.pipAtTheMachineTurn = Quaternion.Euler(0f, 90f, 0f);
            _kitchen.atTheDoor = AtTheDoor;
            _kitchen.trouble = Said("The cat", "The door");
            _kitchen.plan = Said("The machine", "The toy", "The cat gone");
            _kitchen.toDo = new[] { Said("The flap", "The ant"), Said("The spoon", "Roll"), Said("The knot", "Snip") };
            foreach (var thing in new Component[] { _cat, _pip, _machine, _kitchen }) thing.gameObject.SetActive(true);
        }

        static Bubble Said(params string[] pictures)
        {
            var bubble = new Bubble { pictures = new Sprite[pictures.Length] };
            for (int i = 0; i < pictures.Length; i++)
            {
                bubble.pictures[i] = Picture(pictures[i], 1);
            }
            return bubble;
        }

        Machine.Part Piece(string name, bool alwaysShown, params Vector3[] at)
        {
            var poses = new Machine.Pose[at.Length];
            for (int i = 0; i < at.Length; i++) poses[i] = new Machine.Pose { position = at[i], shown = alwaysShown || i > 0 };
            return new Machine.Part { name = name, pivot = Child(name, _machine.transform, at[0]), poses = poses };
        }

        KitchenPoint Place(string id, int doer, Vector3 at)
        {
            var place = new GameObject(id).AddComponent<KitchenPoint>();
            place.transform.position = at + new Vector3(0f, 0.5f, 0f);
            place.id = id;
            place.kitchen = _kitchen;
            place.workAt = at + new Vector3(0f, 0.4f, 0.6f);
            place.hasStand[doer] = true;
            place.stands[doer] = at - new Vector3(0f, 0f, 0.5f);
            return place;
        }

        PartyMember Member(string id, string joined, Hud hud)
        {
            var body = new GameObject(id);
            body.SetActive(false);
            var member = Stage.Member(body, id, joined, _story, _bubbles, hud);
            member.portrait = Picture(size: 1);
            member.cameraTarget = Child("Camera target", body.transform, new Vector3(0f, 0.8f, 0f));
            Steer(member.controller, _actions);
            body.SetActive(true);
            return member;
        }

        static void Near(Vector3 expected, Vector3 actual, float within = 0.05f) => Stage.Near(expected, actual, within);
    }
}
