/*
 * Tests how the party of the ant, Roll and Snip is switched, how the others follow, and how it is
 * saved, on a scene built by hand. Game creates every object and wires its fields in Make, as a
 * scene load would. Start then skips the title and begins or continues a game. Story keys set in
 * the callback to Start decide who has joined before the first frame runs. Tests drive keys, mouse
 * movement and frames, then check positions, the selected member and the strip's cards. Each Game
 * owns a save folder and a log, and puts back engine statics, settings and bindings when disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static AntWorld.Tests.Stage;

namespace AntWorld.Tests
{
    /// <summary>
    /// Each test makes its Game in a using, so the folder, the log and the statics are put back
    /// even when an assertion fails.
    /// </summary>
    public class PartyTests
    {
        [Fact]
        public void KeysChangeWhoThePlayerIsTheOthersFollowAndAJobIsLetGoByWalking()
        {
            using var game = new Game();
            ScarfFringe fringe = null;
            // Runs at the end of Make, before the first frame: party.roll set to 1 has Roll joined
            // from the start, and the fringe is placed 50 units back.
            game.Start(g =>
            {
                g.Story["party.roll"] = 1;
                fringe = g.Fringe(new Vector3(0, 0, -50));
            });
            var party = game.Party;
            // Snip's starting point, compared exactly later to show that he never moves.
            var snipStood = game.Snip.transform.position;
            Assert.Equal(new[] { "1", "2", "3" }, game.Strip.places.Select(p => p.keyLabel.text));
            // Only the cards of members who have joined are active, so Snip's, the third, is
            // hidden.
            Assert.Equal(new[] { true, true, false }, game.Strip.places.Select(p => p.card.gameObject.activeSelf));

            // Snip has not joined: 3 is refused. Roll has: 2 makes the player Roll, and the camera goes to him.
            game.Press("<Keyboard>/3");
            Assert.Same(game.Ant, party.Selected);
            game.Press("<Keyboard>/2");
            Assert.Same(game.Roll, party.Selected);
            Assert.True(game.Strip.places[1].pointer.gameObject.activeSelf);
            // After 0.7 s the camera must sit within 0.01 of Roll's camera target.
            game.Frames(0.7f);
            Assert.True((game.View.transform.position - game.Roll.cameraTarget.position).magnitude < 0.01f);

            // Roll walks, turns right and walks on; the ant comes after him the way he went, round the corner,
            // not straight across to him. Snip stays where he is.
            InputHost.Press("<Keyboard>/w");
            game.Frames(2f);
            var corner = game.Roll.transform.position;
            var way = game.Roll.transform.forward;
            // Ten frames of 90-unit mouse deltas turn Roll by about a right angle, checked later
            // as 85° to 95° from the way he first went.
            for (int i = 0; i < 10; i++)
            {
                InputHost.SetVector("<Mouse>/delta", new Vector2(90, 0));
                Engine.RunFrame(1f / 60);
            }
            // Over 120 frames of 1/60 s, two seconds in all, records the ant's closest approach to
            // the corner and how far past the corner Roll was at that moment.
            float nearest = float.MaxValue, rollPast = 0f;
            for (int i = 0; i < 120; i++)
            {
                Engine.RunFrame(1f / 60);
                float there = (game.Ant.transform.position - corner).magnitude;
                if (there < nearest) (nearest, rollPast) = (there, (game.Roll.transform.position - corner).magnitude);
            }
            InputHost.Release("<Keyboard>/w");
            game.Frames(1f);
            Assert.InRange(Vector3.Angle(way, game.Roll.transform.forward), 85f, 95f);
            // The ant passed within 0.5 of the corner while Roll was already more than 3 beyond
            // it, which shows the ant followed his path rather than cutting straight across.
            Assert.True(nearest < 0.5f && rollPast > 3f);
            // Once both stop, the ant is between 2 and 5 units from Roll.
            Assert.InRange((game.Ant.transform.position - game.Roll.transform.position).magnitude, 2f, 5f);
            Assert.Equal(snipStood, game.Snip.transform.position);

            // Roll takes the fringe, as its job; walking lets it go.
            fringe.strandEnd = game.Roll.transform.position + game.Roll.transform.forward * 1.5f;
            fringe.rollStands = fringe.strandEnd;
            game.Press("<Mouse>/leftButton");
            game.Frames(2f);
            Assert.Same(fringe, game.Roll.Job);
            Assert.True(game.Strip.places[1].holding.activeSelf);
            var held = game.Roll.transform.position;
            Assert.True((held - fringe.rollStands).magnitude < 0.01f);
            // Holding W for one second lets the job go: Job becomes null, his controller is
            // enabled, he walks more than 1 from where he held, and the strip's holding mark goes
            // off.
            game.Hold("<Keyboard>/w", 1f);
            Assert.Null(game.Roll.Job);
            Assert.True(game.Roll.controller.enabled);
            Assert.True((game.Roll.transform.position - held).magnitude > 1f);
            Assert.False(game.Strip.places[1].holding.activeSelf);

            // The shoulder buttons go round those who have joined, past Snip.
            game.Press("<Gamepad>/rightShoulder");
            Assert.Same(game.Ant, party.Selected);
            // The left shoulder goes back round the same way, again skipping Snip.
            game.Press("<Gamepad>/leftShoulder");
            Assert.Same(game.Roll, party.Selected);

            // Saved with Escape, and continued in a new run: each one is where it was, and the player is Roll.
            game.Frames(2f);
            // Read just before Escape, which saves the game and returns to the menu.
            var places = (ant: game.Ant.transform.position, roll: game.Roll.transform.position);
            game.Press("<Keyboard>/escape");
            Assert.True(game.Flow.IsMainMenu);
            // A second Game on the same folder. Its constructor resets the engine, and the
            // positions are already restored after Build alone, before Play clicks Continue.
            using var again = new Game(game.Folder);
            again.Build();
            Assert.True((again.Ant.transform.position - places.ant).magnitude < 0.05f);
            Assert.True((again.Roll.transform.position - places.roll).magnitude < 0.05f);
            again.Play();
            // The save also restores who was selected, so the player is Roll again.
            Assert.Same(again.Roll, again.Party.Selected);
            Assert.Empty(game.Errors);
        }

        [Fact]
        public void NobodyElseIsTakenUpWhileTheLeaderIsInTheAirOrInAScene()
        {
            using var game = new Game();
            game.Start(g => g.Story["party.roll"] = 1);

            game.Press("<Keyboard>/space");
            game.Frames(0.1f);
            Assert.True(game.Ant.controller.IsAirborne);
            // Select returns false while the ant, as the leader, is in the air, 0.1 s into its
            // jump.
            Assert.False(game.Party.Select(game.Roll));
            game.Frames(1f);
            game.Ant.BeginScene();
            // BeginScene and EndScene bracket a scene. Select is refused inside it and accepted
            // once it ends, which also shows the ant landed during the second of frames.
            Assert.False(game.Party.Select(game.Roll));
            game.Ant.EndScene();
            Assert.True(game.Party.Select(game.Roll));
            Assert.Empty(game.Errors);
        }

        [Fact]
        public void AJobIsSavedAtItsSafePlaceAndWhatASaveLacksFallsBackToTheAntAndALineBehindIt()
        {
            using var game = new Game();
            ScarfFringe fringe = null;
            game.Start(g =>
            {
                g.Story["party.roll"] = 1;
                fringe = g.Fringe(new Vector3(6, 0, 6));
                // Roll's turn at the fringe is a 90° yaw, so Capture has a rotation to report that
                // differs from the identity.
                fringe.rollTurn = Quaternion.Euler(0, 90, 0);
            });
            var party = game.Party;
            // Take puts Roll on the fringe directly, with no click.
            party.Take(game.Roll, fringe);

            var places = party.Capture();
            var kept = Assert.Single(places.companions);
            // Capture lists only the companions, not the ant. Roll's entry carries the fringe's
            // rollStands and rollTurn.
            Assert.Equal(("roll", fringe.rollStands, fringe.rollTurn), (kept.id, kept.position, kept.rotation));

            // A save that names Snip, who has not joined, and has no place for Roll.
            party.Restore(new SaveGame.PartyPlaces { selected = "snip", companions = new SaveGame.Companion[0] });
            var ant = game.Ant.transform;
            Assert.Same(game.Ant, party.Selected);
            Assert.Null(game.Roll.Job);
            // Roll, given no place in the save, drops his job and goes 4 units behind the ant
            // along its facing: for an ant at the origin facing +z, that is (0, 0, -4). Snip has
            // not joined, so the selection falls back to the ant.
            Assert.True((game.Roll.transform.position - (ant.position - ant.forward * 4f)).magnitude < 0.01f);

            party.Restore(places);
            // Restoring the captured places puts Roll exactly on the fringe's standing point.
            Assert.Equal(fringe.rollStands, game.Roll.transform.position);
            Assert.Empty(game.Errors);
        }
    }

    /// <summary>
    /// The AntWorld scene as far as the party, the bag, the map and the use sign reach it, built as a scene load
    /// builds one (every field wired before any Awake), with its saves and settings in a folder of its own. What a
    /// test adds is built with it. Start plays it as the player does: the title skipped, then New game, or Continue
    /// where a game was saved.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        /// <summary>
        /// A second Game can be made on this folder to continue the first one's save.
        /// </summary>
        public string Folder => _saves.Folder;
        public List<string> Errors => _log.Errors;
        public List<string> Lines => _log.Lines;
        /// <summary>
        /// Built in Make and shared by Controls, by every member's controller and by the flow.
        /// </summary>
        public InputActionAsset Actions;
        public GameFlow Flow;
        public Story Story;
        public Party Party;
        public PartyStrip Strip;
        public CameraFrame View;
        public PartyMember Ant, Roll, Snip;
        public Inventory Bag;
        public InventoryScreen BagScreen;
        public MapMemory Memory;
        public MapScreen Map;
        public Hud Hud;
        /// <summary>
        /// Bubbles shows over the world, and MapBubbles sits inside the map's sheet.
        /// </summary>
        public BubbleScreen Bubbles, MapBubbles;
        public RectTransform Canvas;
        /// <summary>
        /// Play clicks Continue when it is interactable, otherwise New game.
        /// </summary>
        public Button NewGame, Continue;
        readonly SaveFolder _saves;
        readonly Log _log;

        /// <summary>
        /// Resets the engine before making the folder, so a Game built on an earlier one's folder
        /// starts from clean statics. ReadOnly keeps settings.json from being written during play.
        /// </summary>
        public Game(string folder = null)
        {
            Engine.Reset();
            _saves = new SaveFolder("play", settings: true, folder);
            GameSettings.ReadOnly = true;
            _log = new Log();
        }

        /// <summary>
        /// Puts back each static that the constructor or play changed — the engine, ReadOnly and
        /// Bindings — then removes the folder last.
        /// </summary>
        public void Dispose()
        {
            _log.Dispose();
            Engine.Reset();
            GameSettings.ReadOnly = false;
            Bindings.Reset();
            _saves.Dispose();
        }

        /// <summary>The scarf's fringe: its strand's end here, where Roll stands to lean on it too.</summary>
        public ScarfFringe Fringe(Vector3 strandEnd)
        {
            // Roll's standing point starts exactly on the strand's end, and tests move both as
            // needed. takesTwo has three pictures and two signs, one sign for each join between
            // them.
            var fringe = new GameObject("Fringe").AddComponent<ScarfFringe>();
            fringe.story = Story;
            fringe.strandEnd = fringe.rollStands = strandEnd;
            fringe.takesTwo = new Bubble { pictures = new[] { Stage.Picture("roll"), Stage.Picture("ant"), Stage.Picture("strand") }, signs = "+=", thought = true };
            return fringe;
        }

        /// <summary>A caterpillar dozing on its bristle, with two things to say.</summary>
        public Caterpillar Caterpillar(string id, Vector3 at)
        {
            // Reads Story, Bubbles and Ant, which are only set in Make, so it can be called from a
            // build callback or any time after.
            var caterpillar = new GameObject(id).AddComponent<Caterpillar>();
            caterpillar.transform.position = at;
            Wire(caterpillar, id, Story, Bubbles, Ant.controller);
            caterpillar.bristle = Child("Bristle", caterpillar.transform, Vector3.zero);
            caterpillar.bubbles = new[]
            {
                new Bubble { pictures = new[] { Stage.Picture("bristle"), Stage.Picture("ouch") } },
                new Bubble { pictures = new[] { Stage.Picture("sleep") } },
            };
            return caterpillar;
        }

        /// <summary>
        /// The anchors stretch to the parent's corners with a zero size delta, so the rect covers
        /// the whole parent.
        /// </summary>
        static RectTransform Screenful(string name, Transform parent)
        {
            var rect = Ui<RectTransform>(name, parent);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            return rect;
        }

        /// <summary>
        /// raycastTarget off, so the image never catches clicks meant for the buttons it overlaps.
        /// </summary>
        static Image Picture(string name, Transform parent, Vector2 size)
        {
            var image = Ui<Image>(name, parent);
            image.raycastTarget = false;
            image.rectTransform.sizeDelta = size;
            return image;
        }

        /// <summary>
        /// A fixed 400 by 60 box that, like Picture, takes no clicks.
        /// </summary>
        static TMP_Text Words(string name, Transform parent, string text = "")
        {
            var words = Ui<TextMeshProUGUI>(name, parent);
            words.raycastTarget = false;
            words.text = text;
            words.rectTransform.sizeDelta = new Vector2(400, 60);
            return words;
        }

        /// <summary>
        /// The image is both the button's look and its click area, 120 by 120 at the given anchored
        /// position. A null label leaves it with no text, so such buttons are reached through their
        /// objects, as the strip cards are.
        /// </summary>
        public static Button Pushed(string name, Transform parent, string label, Vector2 at)
        {
            var image = Ui<Image>(name, parent);
            image.rectTransform.sizeDelta = new Vector2(120, 120);
            image.rectTransform.anchoredPosition = at;
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            if (label != null) Words("Label", image.transform, label);
            return button;
        }

        /// <summary>
        /// Each member gets its own controller steered by the shared actions. Its head and its
        /// camera target are one child, 0.8 above the body. mark is the story key passed for
        /// joining, and is empty for the ant.
        /// </summary>
        PartyMember Member(string id, string mark, Vector3 at)
        {
            var body = new GameObject(id);
            body.transform.position = at;
            Steer(body.AddComponent<AntController>(), Actions);
            var member = Stage.Member(body, id, mark, Story, Bubbles, Hud);
            member.portrait = Stage.Picture(id + " face");
            member.hands.head = member.cameraTarget = Child("Camera target", body.transform, new Vector3(0, 0.8f, 0));
            return member;
        }

        /// <summary>Builds the scene, with what <paramref name="more"/> adds, and runs its first frame.</summary>
        public void Build(Action<Game> more = null)
        {
            // The builder is stored under the scene's name so that LoadScene runs Make. One frame
            // at 1/60 s then runs before the method returns.
            SceneManager.Builders["AntWorld"] = () => Make(more);
            SceneManager.LoadScene("AntWorld");
            Engine.RunFrame(1f / 60);
        }

        /// <summary>
        /// The order matters. Actions, Story, Hud and Bubbles must exist before Member uses them.
        /// The ant must exist before the bag, the view and the party. The test's callback runs
        /// last, so it sees every field set.
        /// </summary>
        void Make(Action<Game> more)
        {
            Actions = Stage.Actions();
            new GameObject("Controls").AddComponent<Controls>().actions = Actions;
            Story = new GameObject("Story").AddComponent<Story>();

            Floor();

            var eye = new GameObject("Main Camera");
            // Set 25 up and 25 back, pitched down 45°, so the camera looks straight at the origin.
            eye.transform.SetPositionAndRotation(new Vector3(0, 25, -25), Quaternion.Euler(45, 0, 0));
            eye.AddComponent<Camera>();
            new GameObject("EventSystem").AddComponent<EventSystem>();

            var canvas = new GameObject("Canvas", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            canvas.AddComponent<GraphicRaycaster>();
            Canvas = (RectTransform)canvas.transform;

            // The sign, the bubbles and the tip, under everything that takes clicks.
            Hud = Screenful("Hud", Canvas).gameObject.AddComponent<Hud>();
            Hud.frame = (RectTransform)Hud.transform;
            Hud.sign = Ui<RectTransform>("Sign", Hud.transform);
            Hud.signGroup = Hud.sign.gameObject.AddComponent<CanvasGroup>();
            Hud.signPicture = Picture("Mouse", Hud.sign, new Vector2(60, 60));
            Hud.signMouse = Stage.Picture("mouse");
            Hud.signPad = Stage.Picture("pad");
            Hud.signKey = Picture("Key", Hud.sign, new Vector2(60, 60)).gameObject;
            Hud.signKeyLabel = Words("Key label", Hud.signKey.transform);
            Hud.signItem = Picture("Item", Hud.sign, new Vector2(60, 60));
            Hud.signFriend = Picture("Friend", Hud.sign, new Vector2(60, 60)).gameObject;
            Hud.signFriendFace = Picture("Face", Hud.signFriend.transform, new Vector2(50, 50));
            Hud.gotCard = Ui<RectTransform>("Got", Hud.transform);
            Hud.gotPicture = Picture("Got picture", Hud.gotCard, new Vector2(80, 80));
            Hud.gotGroup = Hud.gotCard.gameObject.AddComponent<CanvasGroup>();
            Hud.heldCard = Ui<RectTransform>("Held", Hud.transform);
            Hud.heldPicture = Picture("Held picture", Hud.heldCard, new Vector2(80, 80));
            Hud.heldGroup = Hud.heldCard.gameObject.AddComponent<CanvasGroup>();
            var tip = Ui<RectTransform>("Tip", Hud.transform);
            tip.sizeDelta = new Vector2(400, 60);
            Hud.tipGroup = tip.gameObject.AddComponent<CanvasGroup>();
            Hud.tip = Words("Tip words", tip);
            // Made before the members, which take it.
            Bubbles = Bubbling("Bubbles", Canvas);

            Ant = Member("ant", "", Vector3.zero);
            // Roll starts at (4, 0, -3) and Snip at (-5, 0, -3). Both are marked by the story keys
            // that say they have joined.
            Roll = Member("roll", "party.roll", new Vector3(4, 0, -3));
            Snip = Member("snip", "party.snip", new Vector3(-5, 0, -3));
            // Only the ant gets legs, and the flow is given the same legs.
            var legs = Ant.gameObject.AddComponent<AntLegs>();
            Ant.legs = legs;

            Bag = Ant.gameObject.AddComponent<Inventory>();
            Bag.rightAntenna = Child("Right antenna", Ant.transform, Vector3.zero);
            Ant.hands.inventory = Bag;
            Hud.inventory = Bag;

            var view = new GameObject("View");
            View = view.AddComponent<CameraFrame>();
            View.ant = Ant.controller;
            View.target = Ant.cameraTarget;
            var follow = new GameObject("Follow camera");
            var followCamera = follow.AddComponent<CinemachineCamera>();
            // The Cinemachine camera follows the View object, not any member. Party is given the
            // view, and the first test checks that the camera reaches Roll's camera target after
            // switching.
            followCamera.Follow = view.transform;
            var orbit = follow.AddComponent<CinemachineOrbitalFollow>();
            var turning = follow.AddComponent<CinemachineInputAxisController>();

            Party = new GameObject("World").AddComponent<Party>();
            Party.members = new[] { Ant, Roll, Snip };
            Party.story = Story;
            Party.view = View;
            Party.orbit = orbit;
            Party.followCamera = followCamera;
            Party.moveAction = Key(Actions, "Move");

            Strip = Ui<PartyStrip>("Strip", Canvas);
            Strip.party = Party;
            Strip.group = Strip.gameObject.AddComponent<CanvasGroup>();
            var places = new List<PartyStrip.Place>();
            // Cards are made in member order. places.Count is read before each Add, so the usual
            // keys come out as <Keyboard>/1, 2 and 3, the labels the first test expects.
            foreach (var (member, key) in new[] { (Ant, "SelectAnt"), (Roll, "SelectRoll"), (Snip, "SelectSnip") })
            {
                var card = Pushed("Card " + member.id, Strip.transform, null, Vector2.zero);
                places.Add(new PartyStrip.Place
                {
                    card = (RectTransform)card.transform, button = card, frame = (Image)card.targetGraphic,
                    face = Picture("Face", card.transform, new Vector2(100, 100)),
                    pointer = Ui<RectTransform>("Pointer", card.transform),
                    key = Ui<RectTransform>("Key", card.transform).gameObject,
                    holding = Ui<RectTransform>("Holding", card.transform).gameObject,
                    action = key, usual = "<Keyboard>/" + (places.Count + 1),
                });
                // The key label is added after the place is stored, reaching the new place through
                // its index.
                places[places.Count - 1].keyLabel = Words("Key label", places[places.Count - 1].key.transform);
            }
            Strip.places = places.ToArray();

            // The bag: four pockets on a panel.
            var bagRoot = Screenful("Bag", Canvas);
            BagScreen = bagRoot.gameObject.AddComponent<InventoryScreen>();
            BagScreen.inventory = Bag;
            BagScreen.story = Story;
            BagScreen.group = bagRoot.gameObject.AddComponent<CanvasGroup>();
            BagScreen.panel = Ui<RectTransform>("Panel", bagRoot);
            BagScreen.panel.sizeDelta = new Vector2(900, 300);
            BagScreen.hint = Words("Hint", BagScreen.panel);
            BagScreen.slots = new InventorySlot[4];
            // The four pockets sit 200 apart, at x = -300, -100, 100 and 300.
            for (int i = 0; i < 4; i++)
            {
                var button = Pushed("Pocket " + (i + 1), BagScreen.panel, null, new Vector2(-300 + 200 * i, 0));
                var slot = button.gameObject.AddComponent<InventorySlot>();
                slot.button = button;
                slot.icon = Picture("Icon", button.transform, new Vector2(100, 100));
                slot.title = Words("Title", button.transform);
                slot.equippedMark = Picture("On", button.transform, new Vector2(20, 20)).gameObject;
                slot.count = Words("Count", button.transform);
                BagScreen.slots[i] = slot;
            }

            // The map: a sheet with the drawing, the mark, the title and its own bubble.
            Memory = new GameObject("Map memory").AddComponent<MapMemory>();
            Memory.ant = Ant.controller;
            Memory.story = Story;
            var mapRoot = Screenful("Map", Canvas);
            Map = mapRoot.gameObject.AddComponent<MapScreen>();
            Map.memory = Memory;
            Map.ant = Ant.controller;
            Map.group = mapRoot.gameObject.AddComponent<CanvasGroup>();
            Map.veil = Picture("Veil", mapRoot, Vector2.zero);
            Map.sheet = Ui<RectTransform>("Sheet", mapRoot);
            Map.sheet.sizeDelta = new Vector2(1400, 950);
            Map.drawing = Ui<RawImage>("Drawing", Map.sheet);
            Map.drawing.raycastTarget = false;
            Map.mark = Ui<RectTransform>("Mark", Map.drawing.transform);
            Map.title = Words("Title", Map.sheet);
            Map.hint = Words("Hint", Map.sheet);
            MapBubbles = Bubbling("Map bubbles", Map.sheet);
            Map.bubbles = MapBubbles;

            // The menu and the title card over the game, and the settings behind the menu's button.
            var menu = Screenful("Menu", Canvas);
            var buttons = Ui<RectTransform>("Buttons", menu);
            Continue = Pushed("Continue", buttons, "Continue", new Vector2(0, 200));
            NewGame = Pushed("New game", buttons, "New game", new Vector2(0, 50));
            var settingsButton = Pushed("Settings", buttons, "Settings", new Vector2(0, -100));
            var exit = Pushed("Exit", buttons, "Exit", new Vector2(0, -250));
            var settingsRoot = Screenful("Settings screen", Canvas);
            var settings = settingsRoot.gameObject.AddComponent<SettingsScreen>();
            settings.group = settingsRoot.gameObject.AddComponent<CanvasGroup>();
            // Each switch row's button graphic is also its track, with the knob and the state
            // label as children.
            SwitchRow Row(string name)
            {
                var button = Pushed(name, settingsRoot, name, Vector2.zero);
                var row = button.gameObject.AddComponent<SwitchRow>();
                row.button = button;
                row.track = (Image)button.targetGraphic;
                row.knob = Ui<RectTransform>("Knob", button.transform);
                row.stateLabel = Words("State", button.transform);
                return row;
            }
            settings.fullscreen = Row("Fullscreen");
            settings.vsync = Row("Vsync");
            settings.shadows = Row("Shadows");
            settings.sound = Row("Sound");
            settings.music = Row("Music");
            settings.backButton = Pushed("Back", settingsRoot, "Back", Vector2.zero);
            var splash = Screenful("Splash", Canvas);

            // The flow is wired after every part it refers to exists.
            Flow = new GameObject("Game").AddComponent<GameFlow>();
            Flow.ant = Ant.controller;
            Flow.legs = legs;
            Flow.followCamera = followCamera;
            Flow.view = View;
            Flow.orbit = orbit;
            Flow.cameraInput = turning;
            Flow.party = Party;
            Flow.strip = Strip;
            Steer(Flow, Actions);
            Flow.inventory = Bag;
            Flow.inventoryScreen = BagScreen;
            Flow.story = Story;
            Flow.player = Ant.hands;
            Flow.bubbles = Bubbles;
            Flow.mapMemory = Memory;
            Flow.mapScreen = Map;
            Flow.splash = splash.gameObject.AddComponent<CanvasGroup>();
            Flow.splashTitle = Words("Title", splash, "Ant World");
            Flow.menu = menu.gameObject.AddComponent<CanvasGroup>();
            Flow.menuButtons = buttons.gameObject;
            Flow.continueButton = Continue;
            Flow.newGameButton = NewGame;
            Flow.settingsButton = settingsButton;
            Flow.exitButton = exit;
            Flow.settings = settings;

            more?.Invoke(this);
        }

        /// <summary>
        /// Four pictures with three joins between them, and sign sprites for those joins. A
        /// bottom-centre pivot means the card grows upward from where it is placed.
        /// </summary>
        static BubbleScreen Bubbling(string name, Transform parent)
        {
            var frame = Screenful(name, parent);
            var bubbles = frame.gameObject.AddComponent<BubbleScreen>();
            bubbles.frame = frame;
            bubbles.bubble = Ui<RectTransform>("Card", frame);
            bubbles.bubble.pivot = new Vector2(0.5f, 0f);
            bubbles.group = bubbles.bubble.gameObject.AddComponent<CanvasGroup>();
            bubbles.pictures = new Image[4];
            for (int i = 0; i < 4; i++) bubbles.pictures[i] = Picture("Picture " + (i + 1), bubbles.bubble, Vector2.zero);
            bubbles.joins = new Image[3];
            for (int i = 0; i < 3; i++) bubbles.joins[i] = Picture("Join " + (i + 1), bubbles.bubble, Vector2.zero);
            bubbles.arrowSign = Stage.Picture(">");
            bubbles.plusSign = Stage.Picture("+");
            bubbles.equalsSign = Stage.Picture("=");
            bubbles.tail = Ui<RectTransform>("Tail", bubbles.bubble);
            bubbles.puffs = new[] { Ui<RectTransform>("Puff", bubbles.bubble) };
            return bubbles;
        }

        /// <summary>Builds the scene and plays it: the title skipped, then New game (or Continue, for a saved game).</summary>
        public void Start(Action<Game> more = null)
        {
            Build(more);
            Play();
        }

        /// <summary>
        /// Space skips the title, and 0.6 s of frames lets the menu come up. Then Continue is
        /// clicked if a save made it interactable, otherwise New game. The method fails unless the
        /// game is playing 0.1 s later.
        /// </summary>
        public void Play()
        {
            Press("<Keyboard>/space");
            Frames(0.6f);
            Click(Continue.interactable ? Continue.gameObject : NewGame.gameObject);
            Frames(0.1f);
            Assert.True(Flow.IsPlaying);
        }

        public void Frames(float seconds) => Run(seconds);

        /// <summary>A key or button down for a frame, and up again.</summary>
        public void Press(string path) => Stage.Press(path);

        public void Hold(string path, float seconds) => Stage.Hold(path, seconds);

        /// <summary>
        /// One frame at 1/60 s runs after the click, so its effect is visible to the next check.
        /// </summary>
        public void Click(GameObject target)
        {
            Assert.True(UIHost.Click(target), target.name + " could not be clicked");
            Engine.RunFrame(1f / 60);
        }
    }
}
