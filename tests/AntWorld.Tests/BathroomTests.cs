using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace AntWorld.Tests
{
    // The bathroom's jobs (chapter 0), each staged as its scene would hold it and driven as the player drives it.
    [Collection("Engine")]
    public class BathroomTests
    {
        static readonly Quaternion East = Quaternion.LookRotation(Vector3.right);

        [Fact]
        public void BathroomWaterSpotSoaksTheOfferedSwab()
        {
            using var s = new Bathroom(new Vector3(-6, 0, -2), Quaternion.identity);
            var spot = s.Part<WaterSpot>("Stream", new Vector3(-6, 0, 0));
            spot.inventory = s.Inventory;
            s.Begin();

            s.Offer("swab");
            s.UseOn(spot);
            s.RunWhile(() => s.Hands.Busy);
            Assert.Equal(Swab.Wet, Swab.State);
            s.Frames(1);
            Assert.Null(s.Hands.Target); // soaked, the spot is closed
            s.NoErrors();
        }

        [Fact]
        public void BathroomSourceGivesAPieceThatStaysGoneAndALoadMatchesThePiecesToWhatIsCarried()
        {
            using var s = new Bathroom(new Vector3(-6, 0, -2), Quaternion.identity);
            var source = s.Part<Source>("Cotton", new Vector3(-6, 0, 0));
            source.gives = "cotton";
            source.most = 3;
            source.story = s.Story;
            source.inventory = s.Inventory;
            source.places = new[] { new Vector3(-6, 0, 0), new Vector3(-4.5f, 0, 1), new Vector3(-7.5f, 0, 1) };
            source.pieces = Array.ConvertAll(source.places, at =>
            {
                var piece = new GameObject("Tuft");
                piece.transform.SetParent(source.transform, false);
                piece.transform.position = at;
                return piece;
            });
            s.Begin();

            s.UseOn(source);
            s.RunWhile(() => s.Hands.Busy);
            Assert.Equal(1, s.Inventory.Count("cotton"));
            Assert.Equal(new[] { false, true, true }, Array.ConvertAll(source.pieces, p => p.activeSelf));

            // A game is loaded (as GameFlow.Apply reads it in): the ant carries two, and the story has no piece gone.
            s.Inventory.Restore(new[] { "swab", "cotton", "cotton" }, "");
            s.Story.Restore(new string[0]);
            s.Frames(1);
            Assert.Equal(new[] { false, false, true }, Array.ConvertAll(source.pieces, p => p.activeSelf));
            Assert.Equal(1, s.Story["cotton.gone.1"]);
            s.NoErrors();
        }

        [Fact]
        public void BathroomRollTriesTheSealDrinksJoinsHoldsItUpAndTheCorkWedgesIt()
        {
            using var s = new Bathroom(new Vector3(0, 0, -2f), Quaternion.identity);
            var seal = s.AddSeal();
            var roll = s.Louse;
            s.Begin();

            // Asked, with nothing offered: he tries the seal, cannot lift it, says what he wants and naps at his rest.
            float lifted = 0f;
            s.UseOn(roll);
            s.RunWhile(() => { lifted = Mathf.Max(lifted, Flap(seal)); return roll.Scene != null; });
            Assert.Equal(Woodlouse.Asked, s.Story["roll"]);
            Assert.True(lifted > 50f, "the flap was tossed up to " + lifted);
            Assert.Equal(1, s.Story["roll.says"]);
            Near(roll.restPlace, roll.transform.position);
            Assert.True(roll.eyes[0].localScale.y < 0.35f, "his eyes are narrowed in his nap");

            // Offered the wet swab: he drinks and waits at the seal.
            Swab.State = Swab.Wet;
            s.Offer("swab");
            s.UseOn(roll);
            s.RunWhile(() => roll.Scene != null);
            Assert.Equal(Woodlouse.Ready, s.Story["roll"]);
            Assert.Equal(Swab.Dry, Swab.State);
            Near(roll.way[roll.way.Length - 1], roll.transform.position);

            // The ant comes with the cork: he joins the party.
            s.Inventory.Give("cork");
            s.Party.Place(s.Ant, new Vector3(2, 0, 10), East);
            s.UseOn(roll);
            s.RunWhile(() => roll.Scene != null);
            Assert.Equal(1, s.Story["party.roll"]);
            Assert.True(s.Roll.Joined);

            // As Roll, using the seal: he gets under it and holds it up.
            Assert.True(s.Party.Select(s.Roll, false));
            s.Party.Place(s.Roll, new Vector3(3.5f, 0, 10), East);
            s.UseOn(seal, s.Roll.hands);
            s.RunWhile(() => roll.Scene != null);
            Assert.Equal(Woodlouse.Holding, s.Story["roll"]);
            Assert.Same(roll, s.Roll.Job);
            Assert.Equal(seal.liftedAngle, Flap(seal), 1);

            // The ant, with the cork offered at the seal: it wedges it open.
            Assert.True(s.Party.Select(s.Ant, false));
            s.Party.Place(s.Ant, new Vector3(3.2f, 0, 8.6f), East);
            s.Offer("cork");
            s.UseOn(seal);
            s.RunWhile(() => roll.Scene != null);
            Assert.Equal(Woodlouse.WayOpen, s.Story["roll"]);
            Assert.True(seal.wedge.activeSelf);
            Assert.False(s.Inventory.Has("cork"));
            Assert.Equal(seal.proppedAngle, Flap(seal), 1);
            Assert.Null(s.Roll.Job);
            s.NoErrors();
        }

        [Theory]
        [InlineData("cotton", Caterpillar.OnCotton)]
        [InlineData("fringe", Caterpillar.OnFringe)]
        [InlineData("swab", Caterpillar.Awake_)]
        public void BathroomCaterpillarMakesAPillowOfCottonOrFringeAndGivesTheBristleElseTurnsAway(string offered, int stage)
        {
            using var s = new Bathroom(new Vector3(-6, 0, -2), Quaternion.identity);
            var caterpillar = s.Part<Caterpillar>("Caterpillar", new Vector3(-6, 0, 0));
            caterpillar.id = "caterpillar";
            caterpillar.story = s.Story;
            caterpillar.screen = s.Bubbles;
            caterpillar.ant = s.AntBody;
            caterpillar.bubbles = new[] { Words(), Words(), Words() };
            var body = caterpillar.transform;
            caterpillar.rings = new[] { Child("Ring", body, new Vector3(0, 0.3f, 0.4f)), Child("Ring", body, new Vector3(0, 0.3f, 0)),
                Child("Ring", body, new Vector3(0, 0.3f, -0.4f)) };
            caterpillar.head = caterpillar.rings[0];
            caterpillar.eyes = new[] { Child("Eye", caterpillar.rings[0], new Vector3(0, 0.1f, 0.2f)) };
            caterpillar.bristle = Child("Bristle", body, Vector3.zero);
            caterpillar.prick = Child("Prick", body, new Vector3(0, 0.2f, 0));
            caterpillar.pillows = new[] { Child("CottonPillow", body, new Vector3(0, 0.1f, 0.5f)), Child("FringePillow", body, new Vector3(0, 0.1f, 0.5f)) };
            s.Begin();

            s.Inventory.Give(offered);
            s.Offer(offered);
            s.UseOn(caterpillar);
            s.RunWhile(() => caterpillar.Scene != null);
            Assert.Equal(stage, s.Story["caterpillar"]);
            if (stage == Caterpillar.Awake_)
            {
                Assert.Equal(1, s.Story["caterpillar.says"]); // he turns away, and says what he says awake
                Assert.True(caterpillar.bristle.gameObject.activeSelf);
                Assert.False(s.Inventory.Has("bristle"));
                Assert.True(s.Inventory.Has(offered));
            }
            else
            {
                Assert.True(caterpillar.pillows[stage - 1].gameObject.activeSelf);
                Assert.False(caterpillar.pillows[2 - stage].gameObject.activeSelf);
                Assert.False(caterpillar.bristle.gameObject.activeSelf);
                Assert.True(s.Inventory.Has("bristle"));
                Assert.False(s.Inventory.Has(offered));
                Assert.Equal(3, s.Story["caterpillar.says"]);
                s.Frames(1);
                Assert.True(caterpillar.eyes[0].localScale.y < 0.1f, "asleep, his eyes are shut");
            }
            s.NoErrors();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BathroomEndingPlaysWhenTheLeaderDucksThroughThePropedSealAndSkipEndsItAtTheSamePlace(bool skip)
        {
            string save = Path.Combine(Path.GetTempPath(), "antworld-bathroom-" + Guid.NewGuid().ToString("N") + ".json");
            SaveGame.FileOverride = save;
            try
            {
                using var s = new Bathroom(new Vector3(3, 0, 10), East);
                var seal = s.AddSeal();
                var (flow, ending) = s.AddEnding(seal);
                s.Story["roll"] = Woodlouse.WayOpen;
                s.Story["party.roll"] = 1;
                s.Story["tutor.roll"] = 1;
                s.Story["intro"] = 1;
                s.Louse.transform.SetPositionAndRotation(s.Louse.aside, s.Louse.asideTurn);
                s.Begin(playing: false);
                s.RunWhile(() => !flow.IsMainMenu);
                flow.newGameButton.onClick.Invoke();
                Assert.True(flow.IsPlaying);

                InputHost.Press("<Keyboard>/ctrl");
                InputHost.Press("<Keyboard>/w");
                s.RunWhile(() => !ending.Playing, 5f);
                InputHost.Release("<Keyboard>/w");
                InputHost.Release("<Keyboard>/ctrl");
                Assert.False(flow.IsPlaying);
                if (skip)
                {
                    s.Frames(120);
                    InputHost.Press("<Keyboard>/escape");
                    s.Frames(1);
                    InputHost.Release("<Keyboard>/escape");
                }
                s.RunWhile(() => !flow.IsPlaying, 90f);

                Assert.False(ending.Playing);
                Assert.Equal(1, s.Story.Chapter);
                Assert.Equal(1, s.Story["out"]);
                Assert.Equal(1, s.Story["party.roll"]);
                Assert.Equal(1, s.Story["arrived"]);
                Near(ending.stop, s.Ant.transform.position);
                // Skipped, Roll stands where the scene puts him; played, he has since fallen in behind the ant.
                if (skip) Near(ending.stopRoll, s.Roll.transform.position);
                else Assert.True((s.Roll.transform.position - s.Ant.transform.position).magnitude < 4f);
                Assert.True(Quaternion.Angle(ending.Arrived, s.Ant.transform.rotation) < 0.5f);
                Near(seal.wedgeThrown + new Vector3(-0.3f, 0, 0), seal.wedge.transform.localPosition);
                // Play is handed back: the ant is the player's again, and the game is saved where it ended.
                Assert.Same(s.Ant, s.Party.Selected);
                Assert.True(s.AntBody.enabled && s.AntBody.inputEnabled);
                Assert.Equal("bedroom", SaveGame.Load().chapter);
                s.NoErrors();
            }
            finally
            {
                SaveGame.FileOverride = "";
                foreach (string file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(save) + "*")) File.Delete(file);
            }
        }

        static float Flap(DoorSeal seal) => seal.hinge.localRotation.eulerAngles.x;

        static void Near(Vector3 expected, Vector3 actual)
            => Assert.True((expected - actual).magnitude < 0.02f, "expected " + expected + ", was " + actual);

        static Sprite Picture() => Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f, 0,
            SpriteMeshType.FullRect, Vector4.zero);

        static Bubble Words() => new Bubble { pictures = new[] { Picture() } };

        static Transform Child(string name, Transform parent, Vector3 local)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = local;
            return child;
        }

        // The bathroom as its scene holds it: the story, the floor, the camera, the bubble screen, the ant with its
        // bag, Roll (the woodlouse) and Snip (of the bedroom, not yet met) in the party. Built inactive and woken
        // at once by Begin, as a scene loads.
        sealed class Bathroom : IDisposable
        {
            public readonly GameObject World;
            public readonly Story Story;
            public readonly Party Party;
            public readonly PartyMember Ant, Roll, Snip;
            public readonly AntController AntBody;
            public readonly Interactor Hands;
            public readonly Inventory Inventory;
            public readonly BubbleScreen Bubbles;
            public readonly Woodlouse Louse;
            public readonly Camera Camera;
            public readonly InputActionAsset Keys;
            readonly List<string> _errors = new List<string>();

            public Bathroom(Vector3 antAt, Quaternion antFacing)
            {
                Engine.Reset();
                Engine.Logged += Logged;
                World = new GameObject("World");
                World.SetActive(false);
                Keys = InputActionAsset.FromJson(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "AntWorld.inputactions")));
                Story = Part<Story>("Story");
                Part<BoxCollider>("Floor", new Vector3(0, -0.5f, 0)).size = new Vector3(200, 1, 200);
                Camera = Part<Camera>("Camera", new Vector3(0, 9, -9), Quaternion.LookRotation(new Vector3(3, -9, 15)));
                Bubbles = Screen();

                Ant = Member("Ant", "ant", "", 0, antAt, antFacing);
                AntBody = Ant.controller;
                AntBody.enabled = true;
                AntBody.moveAction = Key("Player/Move");
                AntBody.lookAction = Key("Player/Look");
                AntBody.sprintAction = Key("Player/Sprint");
                AntBody.jumpAction = Key("Player/Jump");
                AntBody.crouchAction = Key("Player/Crouch");
                Ant.legs = Ant.gameObject.AddComponent<AntLegs>();
                Hands = Ant.hands;
                Hands.enabled = true;
                Inventory = Ant.gameObject.AddComponent<Inventory>();
                Inventory.jaws = Child("Jaws", Ant.transform, new Vector3(0, 0.4f, 0.6f));
                Inventory.rightAntenna = Child("RightAntenna", Ant.transform, new Vector3(0.2f, 0.8f, 0.5f));
                Inventory.leftAntenna = Child("LeftAntenna", Ant.transform, new Vector3(-0.2f, 0.8f, 0.5f));
                Inventory.catalogue = Catalogue();
                Inventory.startingItems = new[] { "swab" };
                Hands.inventory = Inventory;

                Roll = Member("Roll", "roll", "party.roll", 0, Vector3.zero, Quaternion.identity);
                Louse = Roll.gameObject.AddComponent<Woodlouse>();
                Louse.id = "roll";
                Louse.story = Story;
                Louse.screen = Bubbles;
                Louse.ant = AntBody;
                Louse.bubbles = new[] { Words(), Words(), Words(), Words(), Words(), Words() };
                Louse.antsHome = Words();
                Louse.body = Child("Body", Roll.transform, new Vector3(0, 0.5f, 0));
                Louse.head = Roll.hands.head;
                Louse.head.localPosition = new Vector3(0, 0.5f, 0.6f);
                Louse.plates = new[] { Child("Plate", Louse.body, Vector3.zero), Child("Plate", Louse.body, new Vector3(0, 0, -0.4f)) };
                Louse.eyes = new[] { Child("Eye", Louse.head, new Vector3(0, 0.1f, 0.2f)) };
                Louse.restPlace = Vector3.zero;
                Louse.way = new[] { new Vector3(0, 0, 6), new Vector3(4, 0, 10) };
                Louse.sealTurn = East;
                Louse.underSeal = new Vector3(5, 0, 10);
                Louse.aside = new Vector3(4, 0, 12.5f);
                Louse.asideTurn = Quaternion.LookRotation(Vector3.left);
                var shell = Roll.gameObject.AddComponent<CapsuleCollider>();
                shell.center = new Vector3(0, 0.4f, 0);
                shell.radius = 0.4f;
                shell.height = 1.6f;
                shell.direction = 2;
                Roll.solid = new Collider[] { shell };

                Snip = Member("Snip", "snip", "party.snip", 1, new Vector3(30, 0, 30), Quaternion.identity);

                Party = Part<Party>("Party");
                Party.story = Story;
                Party.members = new[] { Ant, Roll, Snip };
            }

            void Logged(string line)
            {
                if (line.StartsWith("Error")) _errors.Add(line);
            }

            public InputActionReference Key(string name) => InputActionReference.Create(Keys.FindAction(name, true));

            public T Part<T>(string name, Vector3 at = default, Quaternion? facing = null) where T : Component
            {
                var go = new GameObject(name);
                go.transform.SetParent(World.transform, false);
                go.transform.SetPositionAndRotation(at, facing ?? Quaternion.identity);
                return go.AddComponent<T>();
            }

            // One of the party: its body, its hands, and the place the camera looks at. A companion's body and hands
            // are off while the player is not it.
            PartyMember Member(string name, string id, string mark, int home, Vector3 at, Quaternion facing)
            {
                var member = Part<PartyMember>(name, at, facing);
                member.id = id;
                member.joinedMark = mark;
                member.homeChapter = home;
                member.cameraTarget = Child("CameraTarget", member.transform, new Vector3(0, 0.8f, 0));
                member.controller = member.gameObject.AddComponent<AntController>();
                member.controller.enabled = false;
                member.hands = member.gameObject.AddComponent<Interactor>();
                member.hands.enabled = false;
                member.hands.controller = member.controller;
                member.hands.story = Story;
                member.hands.bubbles = Bubbles;
                member.hands.member = member;
                member.hands.head = Child("Head", member.transform, new Vector3(0, 0.6f, 0.5f));
                return member;
            }

            // The game's items of the bathroom, as prefabs (inactive, as prefabs are not in the scene).
            Item[] Catalogue()
            {
                var prefabs = new GameObject("Prefabs");
                prefabs.SetActive(false);
                Item Make<T>(string id, ItemPlace place, bool stacks = false) where T : Item
                {
                    var go = new GameObject(id);
                    go.transform.SetParent(prefabs.transform, false);
                    Child("Model", go.transform, Vector3.zero);
                    var item = go.AddComponent<T>();
                    item.id = id;
                    item.title = id;
                    item.icon = Picture();
                    item.place = place;
                    item.stacks = stacks;
                    return item;
                }
                return new[]
                {
                    Make<Swab>("swab", ItemPlace.RightAntenna), Make<Trinket>("cotton", ItemPlace.Jaws, true),
                    Make<Trinket>("cork", ItemPlace.Jaws), Make<Trinket>("fringe", ItemPlace.Jaws), Make<Trinket>("bristle", ItemPlace.Jaws),
                };
            }

            BubbleScreen Screen()
            {
                var canvas = new GameObject("Bubbles", typeof(RectTransform), typeof(Canvas));
                canvas.transform.SetParent(World.transform, false);
                canvas.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
                var frame = (RectTransform)canvas.transform;
                frame.sizeDelta = new Vector2(1920, 1080);
                var screen = canvas.AddComponent<BubbleScreen>();
                screen.frame = frame;
                var card = new GameObject("Card", typeof(RectTransform), typeof(CanvasGroup));
                card.transform.SetParent(frame, false);
                screen.bubble = (RectTransform)card.transform;
                screen.group = card.GetComponent<CanvasGroup>();
                Image Shown(string name) => Child(name, screen.bubble, Vector3.zero).gameObject.AddComponent<Image>();
                screen.pictures = new[] { Shown("Picture"), Shown("Picture"), Shown("Picture") };
                screen.joins = new[] { Shown("Join"), Shown("Join") };
                screen.tail = Shown("Tail").rectTransform;
                screen.puffs = new[] { Shown("Puff").rectTransform, Shown("Puff").rectTransform };
                screen.arrowSign = screen.plusSign = screen.equalsSign = Picture();
                return screen;
            }

            // The rubber flap over the way under the door, east of Roll's way to it, with the cork's place under it.
            public DoorSeal AddSeal()
            {
                var seal = Part<DoorSeal>("DoorSeal", new Vector3(6, 0, 10), Quaternion.LookRotation(Vector3.back));
                seal.story = Story;
                seal.ant = AntBody;
                seal.player = Hands;
                seal.roll = Louse;
                seal.hinge = Child("Hinge", seal.transform, new Vector3(0, 1.2f, 0));
                Child("Flap", seal.hinge, new Vector3(0, -0.6f, 0));
                seal.wedge = Child("Wedge", seal.transform, new Vector3(-0.3f, 0, 0)).gameObject;
                var headroom = Child("Headroom", seal.transform, new Vector3(0, 1.1f, -0.5f)).gameObject.AddComponent<BoxCollider>();
                headroom.size = new Vector3(3, 0.6f, 1);
                seal.headroom = headroom;
                seal.pushPoint = new Vector3(5.5f, 0.4f, 10);
                seal.mouth = new Vector3(6, 0, 10);
                seal.through = Vector3.right;
                seal.duck = Words();
                Louse.seal = seal;
                return seal;
            }

            // The closing scene and the game's flow, with what their Awake, Start, BeginEnding and FinishEnding reach:
            // the cameras, the menu and the title card, and the keys of the game's own input actions.
            public (GameFlow, Ending) AddEnding(DoorSeal seal)
            {
                var brain = Camera.gameObject.AddComponent<CinemachineBrain>();
                var follow = Part<CinemachineCamera>("FollowCamera");
                var orbit = follow.gameObject.AddComponent<CinemachineOrbitalFollow>();
                var view = Part<CameraFrame>("CameraFrame");
                view.ant = AntBody;
                view.target = Ant.cameraTarget;
                follow.Follow = view.transform;
                Party.view = view;
                Party.orbit = orbit;
                Party.followCamera = follow;

                var ending = Part<Ending>("Ending");
                seal.ending = ending;
                ending.story = Story;
                ending.party = Party;
                ending.roll = Louse;
                ending.seal = seal;
                ending.bubbles = Bubbles;
                ending.brain = brain;
                GameObject View(string name)
                {
                    var shot = Part<CinemachineCamera>(name).gameObject;
                    shot.SetActive(false);
                    return shot;
                }
                ending.roomView = View("RoomView");
                ending.farView = View("FarView");
                ending.flapView = View("FlapView");
                ending.wideView = View("WideView");
                ending.mouth = seal.mouth;
                ending.farSide = new Vector3(8, 0, 10);
                ending.stop = new Vector3(11, 0, 10);
                ending.stopRoll = new Vector3(10, 0, 11.5f);
                ending.home = Words();
                ending.garden = Words();
                ending.dart = new Vector3(12, 0, 8);
                ending.window = new Vector3(20, 4, 10);

                var flow = Part<GameFlow>("GameFlow");
                ending.flow = flow;
                flow.ant = AntBody;
                flow.legs = Ant.legs;
                flow.followCamera = follow;
                flow.view = view;
                flow.orbit = orbit;
                flow.cameraInput = follow.gameObject.AddComponent<CinemachineInputAxisController>();
                flow.doorCheckpoint = new Vector3(3, 0, 10);
                flow.doorFacing = East;
                flow.party = Party;
                flow.inventory = Inventory;
                flow.story = Story;
                flow.player = Hands;
                flow.bubbles = Bubbles;
                flow.ending = ending;
                flow.selectAnt = Key("Player/SelectAnt");
                flow.selectRoll = Key("Player/SelectRoll");
                flow.selectSnip = Key("Player/SelectSnip");
                flow.picturesAction = Key("Player/Portraits");
                flow.nextAction = Key("Player/NextFriend");
                flow.previousAction = Key("Player/PrevFriend");
                flow.inventoryAction = Key("Player/Inventory");
                flow.useAction = Key("Player/Use");
                flow.mapAction = Key("Player/Map");
                flow.menuAction = Key("UI/Menu");
                flow.backAction = Key("UI/Back");

                var menu = new GameObject("Menu", typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup));
                menu.transform.SetParent(World.transform, false);
                flow.menu = menu.GetComponent<CanvasGroup>();
                flow.menuButtons = new GameObject("Buttons", typeof(RectTransform));
                flow.menuButtons.transform.SetParent(menu.transform, false);
                Button MenuButton(string name)
                {
                    var button = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
                    button.transform.SetParent(flow.menuButtons.transform, false);
                    var label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
                    label.transform.SetParent(button.transform, false);
                    label.GetComponent<TMP_Text>().text = name;
                    return button.GetComponent<Button>();
                }
                flow.continueButton = MenuButton("Continue");
                flow.newGameButton = MenuButton("New game");
                flow.settingsButton = MenuButton("Settings");
                flow.exitButton = MenuButton("Exit");
                var settings = new GameObject("SettingsScreen", typeof(RectTransform));
                settings.transform.SetParent(menu.transform, false);
                settings.SetActive(false);
                flow.settings = settings.AddComponent<SettingsScreen>();
                var splash = new GameObject("Splash", typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup));
                splash.transform.SetParent(World.transform, false);
                flow.splash = splash.GetComponent<CanvasGroup>();
                var title = new GameObject("Title", typeof(RectTransform), typeof(TextMeshProUGUI));
                title.transform.SetParent(splash.transform, false);
                flow.splashTitle = title.GetComponent<TMP_Text>();
                return (flow, ending);
            }

            // The scene wakes; while playing, the player has the controls (as GameFlow gives them in play).
            public void Begin(bool playing = true)
            {
                World.SetActive(true);
                if (playing) Party.InputEnabled = true;
            }

            public void Frames(int count)
            {
                for (int i = 0; i < count; i++) Engine.RunFrame(1f / 60f);
            }

            public void RunWhile(Func<bool> going, float seconds = 60f)
            {
                for (int frame = 0; going(); frame++)
                {
                    Assert.True(frame < seconds * 60f, "still going after " + seconds + " s; " + string.Join(" | ", _errors));
                    Engine.RunFrame(1f / 60f);
                }
            }

            // The ant holds out an item from its bag.
            public void Offer(string id)
            {
                if (!Inventory.Has(id)) Inventory.Give(id);
                Inventory.Equip(Inventory.Kind(id));
                Assert.Equal(id, Inventory.OfferedId);
            }

            // The mouse button, on the thing nearest whoever the player is.
            public void UseOn(Interactable thing, Interactor hands = null)
            {
                hands = hands ?? Hands;
                Frames(1);
                Assert.Same(thing, hands.Target);
                Assert.True(hands.Use());
            }

            public void NoErrors() => Assert.Empty(_errors);

            public void Dispose()
            {
                Engine.Logged -= Logged;
                Engine.Reset();
            }
        }
    }
}
