// Stand-in for Unity's player: the game's two scenes, the logo film and "AntWorld", built in code as their scene files
// would hold them, with blank placeholders for art, film and music.
using System;
using System.IO;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using Object = UnityEngine.Object;

namespace AntWorld.Player
{
    public static class Scenes
    {
        public const string First = "Logo";

        // The game's input actions: one asset, shared by both scenes as an asset is.
        static InputActionAsset s_actions;

        static readonly Color Ink = new Color(0.1f, 0.12f, 0.08f), Leaf = new Color(0.24f, 0.4f, 0.2f), Paper = new Color(0.93f, 0.9f, 0.8f);

        public static void Register()
        {
            s_actions = InputActionAsset.FromJson(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "AntWorld.inputactions")));
            // Unity's SceneManager has no Builders table. It loads a scene from a scene file built
            // into the player. Here, each scene is a method that makes its objects in code under
            // the scene's name.
            SceneManager.Builders[First] = Logo;
            SceneManager.Builders["AntWorld"] = Game;
            // The music folder holds one silent piece, half a minute long.
            Resources.Folders[MusicPlayer.Folder] = new Object[] { AudioClip.Create("Silence", 44100 * 30, 1, 44100, false) };
        }

        // ---- the logo film ----

        static void Logo()
        {
            Thing("Main Camera").AddComponent<Camera>();
            var screen = Canvas("LogoFilm", 200);
            var ground = Fill("Ground", screen).gameObject.AddComponent<RawImage>();
            var picture = Fill("Picture", screen).gameObject.AddComponent<RawImage>();
            ground.color = picture.color = Color.black;
            var dark = Picture(screen, "Dark", Vector2.zero, Vector2.zero, Color.black);
            Stretch(dark.rectTransform);
            var film = screen.gameObject.AddComponent<LogoFilm>();
            film.player = film.GetComponent<VideoPlayer>();
            // Unity's VideoClip has no public constructor like this one, and a clip comes only
            // from an imported video file. Here, the logo film is a made-up clip with its length
            // and size given as numbers.
            film.player.clip = new VideoClip("AntWorld logo", 3.5, 1920, 1080);
            film.picture = picture;
            film.ground = ground;
            film.dark = Group(dark, 0f);
            film.screen = Group(screen, 1f);
            film.menuAction = Reference("UI/Menu");
            film.backAction = Reference("UI/Back");
        }

        // ---- the game ----

        static void Game()
        {
            var floor = Thing("Floor").AddComponent<BoxCollider>();
            floor.center = new Vector3(0f, -0.5f, 0f);
            floor.size = new Vector3(400f, 1f, 400f);
            Thing("Controls").AddComponent<Controls>().actions = s_actions;
            var story = Thing("Story").AddComponent<Story>();
            var bathroom = Thing("Bathroom");
            var bedroom = Thing("Bedroom");
            Thing("EventSystem").AddComponent<EventSystem>();
            var camera = Thing("Main Camera", null, new Vector3(0f, 2f, -5f));
            camera.AddComponent<Camera>();
            camera.AddComponent<AudioListener>();
            var brain = camera.AddComponent<CinemachineBrain>();
            var music = Thing("Music").AddComponent<MusicPlayer>();
            music.source = music.gameObject.AddComponent<AudioSource>();

            var ui = Canvas("Canvas", 0);
            var hud = Fill("Hud", ui).gameObject.AddComponent<Hud>();
            var bubbles = Bubbles(ui);
            var inventory = Pockets(Thing("Ant", null, Vector3.zero));
            var ant = Member(inventory.gameObject, "ant", "", 0, story, hud, bubbles);
            ant.legs = ant.gameObject.AddComponent<AntLegs>();
            ant.hands.inventory = inventory;
            var roll = Member(Thing("Roll", null, new Vector3(2.5f, 0f, -2f)), "roll", "party.roll", 0, story, hud, bubbles);
            var snip = Member(Thing("Snip", null, new Vector3(-2.5f, 0f, -2f)), "snip", "party.snip", 1, story, hud, bubbles);
            Heads(hud, inventory);

            var view = Thing("CameraFrame").AddComponent<CameraFrame>();
            view.ant = ant.controller;
            view.target = ant.cameraTarget;
            var follow = Thing("FollowCamera").AddComponent<CinemachineCamera>();
            follow.Follow = view.transform;
            var orbit = follow.gameObject.AddComponent<CinemachineOrbitalFollow>();
            orbit.Radius = ant.cameraRadius;
            var cameraInput = follow.gameObject.AddComponent<CinemachineInputAxisController>();
            // Cinemachine's own CinemachineInputAxisController has no single Look field; it reads
            // each axis through its own entry in a list of controllers. Here, one action is set
            // for the whole component.
            cameraInput.Look = Reference("Look");

            var party = Thing("Party").AddComponent<Party>();
            party.members = new[] { ant, roll, snip };
            party.story = story;
            party.view = view;
            party.orbit = orbit;
            party.followCamera = follow;
            party.moveAction = Reference("Move");
            var blink = Picture(ui, "Blink", Vector2.zero, Vector2.zero, Color.black);
            Stretch(blink.rectTransform);
            party.curtain = Group(blink, 0f);

            var memory = Thing("MapMemory").AddComponent<MapMemory>();
            memory.ant = ant.controller;
            memory.story = story;
            memory.plans = new[] { Plan("Bathroom", "The bathroom", "", bathroom), Plan("Bedroom", "The bedroom", "out", bedroom) };
            var rooms = Thing("Rooms").AddComponent<Rooms>();
            rooms.story = story;
            rooms.party = party;
            rooms.bathroom = new[] { bathroom };
            rooms.bedroom = new[] { bedroom };

            var flow = Thing("Game").AddComponent<GameFlow>();
            flow.ant = ant.controller;
            flow.legs = ant.legs;
            flow.followCamera = follow;
            flow.view = view;
            flow.orbit = orbit;
            flow.cameraInput = cameraInput;
            flow.party = party;
            flow.strip = Strip(ui, party);
            flow.selectAnt = Reference("SelectAnt");
            flow.selectRoll = Reference("SelectRoll");
            flow.selectSnip = Reference("SelectSnip");
            flow.picturesAction = Reference("Portraits");
            flow.nextAction = Reference("NextFriend");
            flow.previousAction = Reference("PrevFriend");
            flow.inventory = inventory;
            flow.inventoryScreen = Bag(ui, inventory, story);
            flow.inventoryAction = Reference("Inventory");
            flow.useAction = Reference("Use");
            flow.story = story;
            flow.player = ant.hands;
            flow.bubbles = bubbles;
            flow.openingThought = new Bubble { pictures = new[] { Blank("Home"), Blank("Gap under the door") }, thought = true };
            flow.rooms = rooms;
            flow.mapMemory = memory;
            flow.mapScreen = Map(ui, memory, ant.controller);
            flow.mapAction = Reference("Map");
            flow.menuAction = Reference("UI/Menu");
            flow.backAction = Reference("UI/Back");
            flow.toBeContinued = Card(ui);
            Sign(ui);
            Menu(ui, flow);
            flow.settings = Settings(ui);
            flow.confirmNewGame = Confirm(ui);
            flow.controlsGuide = Guide(ui);
            flow.opening = Opening(flow, brain);
            var splash = Picture(ui, "Splash", Vector2.zero, Vector2.zero, Ink, raycast: true);
            Stretch(splash.rectTransform);
            flow.splash = Group(splash, 1f);
            flow.splashTitle = Text(splash.transform, "Title", "Ant World", Vector2.zero, new Vector2(1400f, 220f), 140f);
        }

        static PartyMember Member(GameObject body, string id, string joined, int home, Story story, Hud hud, BubbleScreen bubbles)
        {
            var member = body.AddComponent<PartyMember>();
            member.id = id;
            member.joinedMark = joined;
            member.homeChapter = home;
            member.portrait = Blank(body.name);
            member.cameraTarget = Thing("CameraTarget", body.transform, new Vector3(0f, 0.8f, 0f)).transform;
            var controller = member.controller = body.AddComponent<AntController>();
            controller.moveAction = Reference("Move");
            controller.lookAction = Reference("Look");
            controller.sprintAction = Reference("Sprint");
            controller.jumpAction = Reference("Jump");
            controller.crouchAction = Reference("Crouch");
            var hands = member.hands = body.AddComponent<Interactor>();
            hands.controller = controller;
            hands.story = story;
            hands.hud = hud;
            hands.bubbles = bubbles;
            hands.member = member;
            hands.head = Thing("Head", body.transform, new Vector3(0f, 0.9f, 0.6f)).transform;
            return member;
        }

        // The ant's bag, and every item the game knows, kept as prefabs are: out of the scene's play.
        static Inventory Pockets(GameObject ant)
        {
            var bag = ant.AddComponent<Inventory>();
            bag.rightAntenna = Thing("RightAntenna", ant.transform, new Vector3(0.15f, 1f, 0.7f)).transform;
            bag.leftAntenna = Thing("LeftAntenna", ant.transform, new Vector3(-0.15f, 1f, 0.7f)).transform;
            bag.jaws = Thing("Jaws", ant.transform, new Vector3(0f, 0.6f, 0.8f)).transform;
            var shelf = Thing("Item prefabs");
            shelf.SetActive(false);
            Item Make<T>(string id, string title, string hint, ItemPlace place, bool stacks = false) where T : Item
            {
                var item = Thing(title, shelf.transform).AddComponent<T>();
                item.id = id;
                item.title = title;
                item.hint = hint;
                item.icon = Blank(title);
                item.place = place;
                item.stacks = stacks;
                return item;
            }
            bag.catalogue = new[]
            {
                Make<Swab>("swab", "Swab", "A cotton swab, longer than the ant. Wet, it holds a drink.", ItemPlace.RightAntenna),
                Make<HookLine>("hook", "Hook", "A thorn on a line of silk: it reaches what the ant cannot.", ItemPlace.LeftAntenna),
                Make<Trinket>("cork", "Cork", "A cork, just the size of a gap.", ItemPlace.Jaws),
                Make<Trinket>("cotton", "Cotton", "A tuft of cotton, soft as a bed.", ItemPlace.Jaws, stacks: true),
                Make<Trinket>("fringe", "Fringe", "A few threads of the scarf's fringe.", ItemPlace.Jaws),
                Make<Trinket>("bristle", "Bristle", "A bristle, stiff and straight.", ItemPlace.Jaws),
                Make<Trinket>("bedroom.repair_strand", "Strand", "A strand of the scarf, strong enough to mend with.", ItemPlace.Jaws),
                Make<Trinket>("bedroom.spar", "Spar", "A light, straight spar: a frame could be made of it.", ItemPlace.Jaws),
                Make<Trinket>("bedroom.leaf", "Leaf", "A broad dry leaf, light as a wing.", ItemPlace.Jaws, stacks: true),
            };
            return bag;
        }

        static MapMemory.Plan Plan(string name, string title, string since, GameObject room) => new MapMemory.Plan
        {
            name = name, title = title, since = since, room = room.transform,
            area = new Rect(-64f, -44f, 128f, 88f), floor = new Rect(-64f, -44f, 128f, 88f),
            lines = new Texture2D(1, 1), owners = new Texture2D(1, 1),
        };

        // ---- the screens ----

        static void Heads(Hud hud, Inventory inventory)
        {
            var frame = hud.frame = (RectTransform)hud.transform;
            Stretch(frame);
            var sign = hud.sign = Rect("UseSign", frame, Vector2.zero, new Vector2(90f, 90f));
            hud.signGroup = Group(sign, 0f);
            hud.signPicture = Picture(sign, "Picture", Vector2.zero, new Vector2(80f, 80f), Color.white);
            hud.signMouse = hud.signPicture.sprite = Blank("Mouse");
            hud.signPad = Blank("Pad");
            var key = Picture(sign, "Key", Vector2.zero, new Vector2(80f, 60f), Paper);
            hud.signKey = key.gameObject;
            hud.signKeyLabel = Text(key.transform, "Label", "", Vector2.zero, new Vector2(80f, 60f), 30f, Ink);
            hud.signItem = Picture(sign, "Item", new Vector2(70f, 0f), new Vector2(60f, 60f), Color.white);
            hud.gotCard = Rect("Got", frame, Vector2.zero, new Vector2(120f, 120f));
            hud.gotGroup = Group(hud.gotCard, 0f);
            hud.gotPicture = Picture(hud.gotCard, "Picture", Vector2.zero, new Vector2(110f, 110f), Color.white);
            hud.inventory = inventory;
            hud.heldCard = Rect("Held", frame, new Vector2(-860f, -440f), new Vector2(130f, 130f));
            hud.heldGroup = Group(hud.heldCard, 0f);
            hud.heldPicture = Picture(hud.heldCard, "Picture", Vector2.zero, new Vector2(110f, 110f), Color.white);
            var tip = Picture(frame, "Tip", new Vector2(0f, -430f), new Vector2(700f, 80f), Ink);
            hud.tipGroup = Group(tip, 0f);
            hud.tip = Text(tip.transform, "Words", "", Vector2.zero, new Vector2(660f, 70f), 34f);
            var curtain = Picture(frame, "Curtain", Vector2.zero, Vector2.zero, Color.black);
            Stretch(curtain.rectTransform);
            hud.curtain = Group(curtain, 0f);
        }

        static BubbleScreen Bubbles(RectTransform ui)
        {
            var frame = Fill("Bubbles", ui);
            var screen = frame.gameObject.AddComponent<BubbleScreen>();
            screen.frame = frame;
            screen.group = Group(frame, 0f);
            var card = Picture(frame, "Card", Vector2.zero, new Vector2(600f, 212f), Color.white);
            screen.bubble = card.rectTransform;
            screen.bubble.pivot = new Vector2(0.5f, 0f);
            screen.pictures = new Image[3];
            for (int i = 0; i < 3; i++) screen.pictures[i] = Picture(card.transform, "Picture " + (i + 1), Vector2.zero, new Vector2(168f, 168f), Color.white);
            screen.joins = new Image[2];
            for (int i = 0; i < 2; i++) screen.joins[i] = Picture(card.transform, "Join " + (i + 1), Vector2.zero, new Vector2(40f, 40f), Ink);
            screen.puffs = new[] { Rect("Puff 1", card.transform, Vector2.zero, new Vector2(30f, 30f)), Rect("Puff 2", card.transform, Vector2.zero, new Vector2(18f, 18f)) };
            screen.tail = Rect("Tail", card.transform, Vector2.zero, new Vector2(40f, 30f));
            screen.arrowSign = Blank("Arrow");
            screen.plusSign = Blank("Plus");
            screen.equalsSign = Blank("Equals");
            return screen;
        }

        static PartyStrip Strip(RectTransform ui, Party party)
        {
            var strip = Rect("PartyStrip", ui, Vector2.zero, new Vector2(120f, 400f)).gameObject.AddComponent<PartyStrip>();
            strip.party = party;
            strip.group = Group(strip, 0f);
            var keys = new[] { ("SelectAnt", "<Keyboard>/1"), ("SelectRoll", "<Keyboard>/2"), ("SelectSnip", "<Keyboard>/3") };
            strip.places = new PartyStrip.Place[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                var card = Picture(strip.transform, party.members[i].name, Vector2.zero, new Vector2(110f, 110f), Leaf, raycast: true);
                var key = Picture(card.transform, "Key", Vector2.zero, new Vector2(38f, 38f), Paper);
                strip.places[i] = new PartyStrip.Place
                {
                    card = card.rectTransform, button = Clickable(card), frame = card,
                    face = Picture(card.transform, "Face", Vector2.zero, new Vector2(96f, 96f), Color.white),
                    pointer = Rect("Pointer", card.transform, Vector2.zero, new Vector2(20f, 20f)),
                    holding = Rect("Holding", card.transform, Vector2.zero, new Vector2(30f, 30f)).gameObject,
                    key = key.gameObject, keyLabel = Text(key.transform, "Label", "", Vector2.zero, new Vector2(38f, 38f), 26f, Ink),
                    action = keys[i].Item1, usual = keys[i].Item2,
                };
            }
            return strip;
        }

        static InventoryScreen Bag(RectTransform ui, Inventory inventory, Story story)
        {
            var root = Fill("Bag", ui);
            var screen = root.gameObject.AddComponent<InventoryScreen>();
            screen.inventory = inventory;
            screen.story = story;
            screen.group = Group(root, 0f);
            var panel = Picture(root, "Pockets", new Vector2(0f, -300f), new Vector2(1300f, 320f), Paper);
            screen.panel = panel.rectTransform;
            screen.hint = Text(panel.transform, "Hint", "", new Vector2(0f, -120f), new Vector2(1250f, 60f), 28f, Ink);
            screen.slots = new InventorySlot[8];
            for (int i = 0; i < screen.slots.Length; i++)
            {
                var pocket = Picture(panel.transform, "Pocket " + (i + 1), new Vector2(-560f + i * 160f, 30f), new Vector2(140f, 170f), Leaf, raycast: true);
                var slot = screen.slots[i] = pocket.gameObject.AddComponent<InventorySlot>();
                slot.button = Clickable(pocket);
                slot.icon = Picture(pocket.transform, "Icon", new Vector2(0f, 15f), new Vector2(100f, 100f), Color.white);
                slot.title = Text(pocket.transform, "Title", "", new Vector2(0f, -60f), new Vector2(140f, 36f), 24f);
                slot.equippedMark = Picture(pocket.transform, "On", new Vector2(55f, 70f), new Vector2(24f, 24f), Paper).gameObject;
                slot.count = Text(pocket.transform, "Count", "", new Vector2(45f, -20f), new Vector2(50f, 30f), 24f);
                slot.material = Picture(pocket.transform, "Material", new Vector2(-55f, 70f), new Vector2(24f, 24f), Paper).gameObject;
            }
            return screen;
        }

        static MapScreen Map(RectTransform ui, MapMemory memory, AntController ant)
        {
            var root = Fill("Map", ui);
            var map = root.gameObject.AddComponent<MapScreen>();
            map.memory = memory;
            map.ant = ant;
            map.group = Group(root, 0f);
            var veil = Picture(root, "Veil", Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0f));
            Stretch(veil.rectTransform);
            map.veil = veil;
            var sheet = Picture(root, "Sheet", Vector2.zero, new Vector2(1400f, 1000f), Paper);
            map.sheet = sheet.rectTransform;
            map.drawing = Rect("Drawing", sheet.transform, new Vector2(0f, -20f), new Vector2(1300f, 894f)).gameObject.AddComponent<RawImage>();
            map.drawing.raycastTarget = false;
            map.mark = Picture(map.drawing.transform, "Ant", Vector2.zero, new Vector2(40f, 40f), Ink).rectTransform;
            map.title = Text(sheet.transform, "Title", "", new Vector2(0f, 455f), new Vector2(1000f, 70f), 48f, Ink);
            map.hint = Text(sheet.transform, "Hint", "", new Vector2(0f, -475f), new Vector2(1000f, 40f), 26f, Ink);
            return map;
        }

        static ChapterCard Card(RectTransform ui)
        {
            var back = Picture(ui, "ToBeContinued", Vector2.zero, Vector2.zero, Color.black);
            Stretch(back.rectTransform);
            Text(back.transform, "Words", "To be continued", Vector2.zero, new Vector2(1400f, 160f), 90f);
            var card = back.gameObject.AddComponent<ChapterCard>();
            card.group = Group(back, 0f);
            return card;
        }

        static void Sign(RectTransform ui)
        {
            var card = Picture(ui, "SavedSign", new Vector2(760f, 420f), new Vector2(320f, 110f), Ink);
            var sign = card.gameObject.AddComponent<SavedSign>();
            sign.group = Group(card, 0f);
            sign.medal = Rect("Medal", card.transform, new Vector2(-100f, 0f), new Vector2(90f, 90f));
            sign.ring = Picture(sign.medal, "Ring", Vector2.zero, new Vector2(90f, 90f), Color.white);
            sign.face = Picture(sign.medal, "Face", Vector2.zero, new Vector2(76f, 76f), Color.white);
            sign.tick = Picture(sign.medal, "Tick", new Vector2(32f, -32f), new Vector2(30f, 30f), Leaf).rectTransform;
            sign.words = Text(card.transform, "Words", "Saved", new Vector2(50f, 0f), new Vector2(180f, 70f), 40f);
        }

        static void Menu(RectTransform ui, GameFlow flow)
        {
            var menu = Picture(ui, "Menu", Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0.5f), raycast: true);
            Stretch(menu.rectTransform);
            flow.menu = Group(menu, 0f);
            var buttons = Rect("Buttons", menu.transform, Vector2.zero, new Vector2(1400f, 1000f));
            flow.menuButtons = buttons.gameObject;
            Text(buttons, "Title", "Ant World", new Vector2(0f, 330f), new Vector2(1200f, 160f), 110f);
            flow.continueButton = Button(buttons, "Continue", new Vector2(0f, 150f));
            flow.newGameButton = Button(buttons, "New game", new Vector2(0f, 50f));
            flow.settingsButton = Button(buttons, "Settings", new Vector2(0f, -50f));
            flow.controlsButton = Button(buttons, "Controls", new Vector2(0f, -150f));
            flow.exitButton = Button(buttons, "Exit", new Vector2(0f, -250f));
            flow.notice = Text(buttons, "Notice", "", new Vector2(0f, -360f), new Vector2(1300f, 60f), 30f);
            flow.openingButton = Button(menu.transform, "Watch the opening", new Vector2(-700f, -460f), new Vector2(420f, 70f));
        }

        static SettingsScreen Settings(RectTransform ui)
        {
            var root = Fill("Settings", ui);
            var screen = root.gameObject.AddComponent<SettingsScreen>();
            screen.group = Group(root, 0f);
            Text(root, "Title", "Settings", new Vector2(0f, 380f), new Vector2(800f, 110f), 80f);
            SwitchRow Row(string name, float y)
            {
                var row = Picture(root, name, new Vector2(0f, y), new Vector2(760f, 80f), Leaf, raycast: true);
                Text(row.transform, "Label", name, new Vector2(-170f, 0f), new Vector2(380f, 70f));
                var track = Picture(row.transform, "Track", new Vector2(200f, 0f), new Vector2(110f, 50f), Paper);
                var switchRow = row.gameObject.AddComponent<SwitchRow>();
                switchRow.button = Clickable(row);
                switchRow.track = track;
                switchRow.knob = Picture(track.transform, "Knob", Vector2.zero, new Vector2(44f, 44f), Color.white).rectTransform;
                switchRow.stateLabel = Text(row.transform, "State", "On", new Vector2(310f, 0f), new Vector2(90f, 60f));
                return switchRow;
            }
            screen.fullscreen = Row("Fullscreen", 230f);
            screen.vsync = Row("Vsync", 130f);
            screen.shadows = Row("Shadows", 30f);
            screen.sound = Row("Sound", -70f);
            screen.music = Row("Music", -170f);
            screen.backButton = Button(root, "Back", new Vector2(0f, -320f));
            return screen;
        }

        static ConfirmScreen Confirm(RectTransform ui)
        {
            var root = Picture(ui, "ConfirmNewGame", Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0.6f), raycast: true);
            Stretch(root.rectTransform);
            var screen = root.gameObject.AddComponent<ConfirmScreen>();
            screen.group = Group(root, 0f);
            var box = Picture(root.transform, "Box", Vector2.zero, new Vector2(900f, 420f), Leaf);
            screen.box = box.rectTransform;
            Text(box.transform, "Question", "Start a new game?", new Vector2(0f, 120f), new Vector2(860f, 80f), 56f);
            Text(box.transform, "Warning", "The adventure you have saved will be lost.", new Vector2(0f, 30f), new Vector2(860f, 60f), 32f);
            screen.yesButton = Button(box.transform, "Yes", new Vector2(-180f, -110f), new Vector2(300f, 80f));
            screen.noButton = Button(box.transform, "No", new Vector2(180f, -110f), new Vector2(300f, 80f));
            return screen;
        }

        static ControlsScreen Guide(RectTransform ui)
        {
            var root = Picture(ui, "ControlsGuide", Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0.6f), raycast: true);
            Stretch(root.rectTransform);
            var guide = root.gameObject.AddComponent<ControlsScreen>();
            guide.group = Group(root, 0f);
            var box = Picture(root.transform, "Box", Vector2.zero, new Vector2(1600f, 960f), Leaf);
            guide.box = box.rectTransform;
            guide.title = Text(box.transform, "Title", "", new Vector2(0f, 420f), new Vector2(1200f, 90f), 70f);
            guide.words = Text(box.transform, "Words", "", new Vector2(0f, 350f), new Vector2(1400f, 50f), 32f);
            guide.hint = Text(box.transform, "Hint", "", new Vector2(0f, -430f), new Vector2(1200f, 40f), 26f);
            guide.beginButton = Button(box.transform, "", new Vector2(400f, -350f), new Vector2(420f, 80f));
            guide.beginLabel = guide.beginButton.GetComponentInChildren<TMP_Text>();
            guide.resetButton = Button(box.transform, "Put everything back", new Vector2(-400f, -350f), new Vector2(420f, 80f));
            var keys = Rect("Keyboard", box.transform, Vector2.zero, new Vector2(1500f, 600f));
            var pad = Rect("Controller", box.transform, Vector2.zero, new Vector2(1500f, 600f));
            guide.keyboardPage = keys.gameObject;
            guide.controllerPage = pad.gameObject;
            var caps = new System.Collections.Generic.List<ControlsScreen.Cap>();
            void Cap(RectTransform page, string does, string action, string path, Vector2 at, bool caption = true)
            {
                var button = Button(page, "", at, new Vector2(110f, 64f));
                caps.Add(new ControlsScreen.Cap { does = does, action = action, path = path, pad = page == pad, button = button, label = button.GetComponentInChildren<TMP_Text>() });
                if (caption) Text(page, does, does, at + new Vector2(190f, 0f), new Vector2(260f, 60f), 30f);
            }
            Cap(keys, "Forwards", "Move", "<Keyboard>/w", new Vector2(-550f, 240f), false);
            Cap(keys, "Sideways left", "Move", "<Keyboard>/a", new Vector2(-670f, 160f), false);
            Cap(keys, "Backwards", "Move", "<Keyboard>/s", new Vector2(-550f, 160f), false);
            Cap(keys, "Sideways right", "Move", "<Keyboard>/d", new Vector2(-430f, 160f), false);
            guide.directions = Text(keys, "Directions", "", new Vector2(-100f, 200f), new Vector2(420f, 150f), 28f);
            var keyboard = new[]
            {
                ("Run", "Sprint", "<Keyboard>/shift"), ("Jump", "Jump", "<Keyboard>/space"), ("Crouch", "Crouch", "<Keyboard>/ctrl"),
                ("Use", "Use", "<Mouse>/leftButton"), ("Bag", "Inventory", "<Keyboard>/tab"), ("Map", "Map", "<Keyboard>/m"),
                ("Be the ant", "SelectAnt", "<Keyboard>/1"), ("Be Roll", "SelectRoll", "<Keyboard>/2"), ("Be Snip", "SelectSnip", "<Keyboard>/3"),
                ("Pictures", "Portraits", "<Keyboard>/alt"),
            };
            for (int i = 0; i < keyboard.Length; i++)
                Cap(keys, keyboard[i].Item1, keyboard[i].Item2, keyboard[i].Item3, new Vector2(i < 5 ? -600f : 0f, 60f - (i % 5) * 80f));
            var gamepad = new[]
            {
                ("Jump", "Jump", "<Gamepad>/buttonSouth"), ("Crouch", "Crouch", "<Gamepad>/buttonEast"), ("Use", "Use", "<Gamepad>/buttonWest"),
                ("Bag", "Inventory", "<Gamepad>/buttonNorth"), ("Map", "Map", "<Gamepad>/select"), ("Run", "Sprint", "<Gamepad>/leftTrigger"),
                ("Next friend", "NextFriend", "<Gamepad>/rightShoulder"), ("Friend before", "PrevFriend", "<Gamepad>/leftShoulder"),
            };
            for (int i = 0; i < gamepad.Length; i++)
                Cap(pad, gamepad[i].Item1, gamepad[i].Item2, gamepad[i].Item3, new Vector2(i < 4 ? -600f : 0f, 220f - (i % 4) * 80f));
            guide.caps = caps.ToArray();
            var menuKey = Picture(box.transform, "MenuKey", new Vector2(450f, 250f), new Vector2(110f, 64f), Paper);
            guide.menuKey = Text(menuKey.transform, "Label", "", Vector2.zero, new Vector2(110f, 64f), 30f, Ink);
            Text(box.transform, "Menu", "Menu", new Vector2(640f, 250f), new Vector2(260f, 60f), 30f);
            ControlsScreen.Way Way(bool crouch, float y)
            {
                var tick = Picture(box.transform, crouch ? "Crouch tick" : "Run tick", new Vector2(500f, y - 50f), new Vector2(380f, 50f), Paper, raycast: true);
                Text(tick.transform, "Label", crouch ? "Crouch by a press" : "Run by a press", Vector2.zero, new Vector2(380f, 50f), 28f, Ink);
                var toggle = tick.gameObject.AddComponent<Toggle>();
                toggle.targetGraphic = tick;
                return new ControlsScreen.Way
                {
                    crouch = crouch, tick = toggle, withTick = new Vector2(500f, y), alone = new Vector2(500f, y - 25f),
                    words = Text(box.transform, crouch ? "Crouch words" : "Run words", "", new Vector2(500f, y), new Vector2(380f, 50f), 30f),
                };
            }
            guide.ways = new[] { Way(false, 120f), Way(true, -40f) };
            return guide;
        }

        // The opening's set, away from the floor the party stands on: the towel with the crumb and the film's ant on it,
        // and the film's two views, off until it plays.
        static Opening Opening(GameFlow flow, CinemachineBrain brain)
        {
            var set = Thing("Opening", null, new Vector3(60f, 0f, 0f));
            var towel = Thing("Towel", set.transform).AddComponent<OpeningTowel>();
            towel.cloth = towel.gameObject.AddComponent<MeshFilter>();
            towel.gameObject.AddComponent<MeshRenderer>();
            var ground = towel.gameObject.AddComponent<BoxCollider>();
            ground.center = new Vector3(0f, towel.thickness * 0.5f, 0f);
            ground.size = new Vector3(towel.width, towel.thickness, towel.length);
            towel.ground = ground;
            towel.crumbAt = new Vector2(3f, 6f);
            towel.crumb = Thing("Crumb", towel.transform, new Vector3(3f, towel.thickness, towel.length * 0.5f - 6f)).transform;
            var opening = set.AddComponent<Opening>();
            opening.flow = flow;
            opening.towel = towel;
            opening.ant = Thing("Film ant", set.transform, new Vector3(0f, towel.thickness, 2f)).transform;
            opening.brain = brain;
            GameObject View(string name, Vector3 at)
            {
                var view = Thing(name, set.transform, at);
                view.transform.LookAt(set.transform.position);
                view.AddComponent<CinemachineCamera>().Priority = 20;
                view.SetActive(false);
                return view;
            }
            opening.closeView = View("Close view", new Vector3(3f, 1.5f, -4f));
            opening.wideView = View("Wide view", new Vector3(20f, 14f, -30f));
            return opening;
        }

        // ---- builders ----

        static GameObject Thing(string name, Transform parent = null, Vector3 at = default)
        {
            var thing = new GameObject(name);
            if (parent != null) thing.transform.SetParent(parent, false);
            thing.transform.localPosition = at;
            return thing;
        }

        static RectTransform Canvas(string name, int order)
        {
            var root = new GameObject(name, typeof(RectTransform));
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            root.AddComponent<GraphicRaycaster>();
            return (RectTransform)root.transform;
        }

        // A rect whose middle sits at a point from its parent's middle.
        static RectTransform Rect(string name, Transform parent, Vector2 at, Vector2 size)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.sizeDelta = size;
            rect.anchoredPosition = at;
            return rect;
        }

        static RectTransform Fill(string name, Transform parent)
        {
            var rect = Rect(name, parent, Vector2.zero, Vector2.zero);
            Stretch(rect);
            return rect;
        }

        static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            rect.anchoredPosition = Vector2.zero;
        }

        static CanvasGroup Group(Component on, float alpha)
        {
            var group = on.gameObject.AddComponent<CanvasGroup>();
            group.alpha = alpha;
            return group;
        }

        static Image Picture(Transform parent, string name, Vector2 at, Vector2 size, Color color, bool raycast = false)
        {
            var image = Rect(name, parent, at, size).gameObject.AddComponent<Image>();
            image.sprite = Blank(name);
            image.color = color;
            image.raycastTarget = raycast;
            return image;
        }

        static TMP_Text Text(Transform parent, string name, string text, Vector2 at, Vector2 size, float fontSize = 40f, Color? color = null)
        {
            var label = Rect(name, parent, at, size).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = fontSize;
            label.alignment = TextAlignmentOptions.Center;
            label.color = color ?? Paper;
            label.raycastTarget = false;
            return label;
        }

        static Button Clickable(Image image)
        {
            image.raycastTarget = true;
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            return button;
        }

        static Button Button(Transform parent, string label, Vector2 at, Vector2? size = null)
        {
            var button = Clickable(Picture(parent, label.Length > 0 ? label : "Button", at, size ?? new Vector2(440f, 80f), Leaf));
            Text(button.transform, "Label", label, Vector2.zero, size ?? new Vector2(440f, 80f));
            return button;
        }

        // A blank picture: missing art is a placeholder of one white pixel, known by its name.
        static Sprite Blank(string name)
        {
            var sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, Vector4.zero);
            sprite.name = name;
            return sprite;
        }

        static InputActionReference Reference(string action) => InputActionReference.Create(s_actions.FindAction(action, true));
    }
}
