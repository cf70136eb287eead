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
    // What the tests stage their scenes with and run them by: frames at 60 a second, keys, blank pictures and
    // bubbles, children, the party's members, the least of a Hud and of a GameFlow, and the game's menu.
    internal static class Stage
    {
        public const float Dt = 1f / 60;

        // ---- running ----

        public static void Run(float seconds)
        {
            for (int frame = 0; frame < Mathf.RoundToInt(seconds * 60f); frame++) Engine.RunFrame(Dt);
        }

        // Frames until done, for so long at the most: whether it was done.
        public static bool RunUntil(Func<bool> done, float seconds)
        {
            for (int frame = 0; frame < Mathf.RoundToInt(seconds * 60f); frame++)
            {
                if (done()) return true;
                Engine.RunFrame(Dt);
            }
            return done();
        }

        // Keys or buttons down for a frame, and up again.
        public static void Press(params string[] keys)
        {
            foreach (string key in keys) InputHost.Press(key);
            Engine.RunFrame(Dt);
            foreach (string key in keys) InputHost.Release(key);
            Engine.RunFrame(Dt);
        }

        public static void Hold(string key, float seconds)
        {
            InputHost.Press(key);
            Run(seconds);
            InputHost.Release(key);
            Engine.RunFrame(Dt);
        }

        // The mouse button, once a frame has shown what is nearest: it must be this thing.
        public static void UseOn(Interactable thing, Interactor hands)
        {
            Engine.RunFrame(Dt);
            Assert.Same(thing, hands.Target);
            Assert.True(hands.Use());
        }

        public static void Near(Vector3 expected, Vector3 actual, float within = 0.02f)
            => Assert.True((expected - actual).magnitude < within, "expected " + expected + ", was " + actual);

        // A folder or file of the test's own in the temporary folder.
        public static string TempPath(string what) => Path.Combine(Path.GetTempPath(), "antworld-" + what + "-" + Guid.NewGuid().ToString("N"));

        // ---- the game's input actions ----

        public static InputActionAsset Actions()
            => InputActionAsset.FromJson(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "AntWorld.inputactions")));

        public static InputActionReference Key(InputActionAsset actions, string name) => InputActionReference.Create(actions.FindAction(name, true));

        // The keys a body is moved by.
        public static void Steer(AntController controller, InputActionAsset actions)
        {
            controller.moveAction = Key(actions, "Move");
            controller.lookAction = Key(actions, "Look");
            controller.sprintAction = Key(actions, "Sprint");
            controller.jumpAction = Key(actions, "Jump");
            controller.crouchAction = Key(actions, "Crouch");
        }

        // The keys GameFlow reads in play, and the menu's.
        public static void Steer(GameFlow flow, InputActionAsset actions)
        {
            flow.selectAnt = Key(actions, "SelectAnt");
            flow.selectRoll = Key(actions, "SelectRoll");
            flow.selectSnip = Key(actions, "SelectSnip");
            flow.picturesAction = Key(actions, "Portraits");
            flow.nextAction = Key(actions, "NextFriend");
            flow.previousAction = Key(actions, "PrevFriend");
            flow.inventoryAction = Key(actions, "Inventory");
            flow.useAction = Key(actions, "Use");
            flow.mapAction = Key(actions, "Map");
            flow.menuAction = Key(actions, "Menu");
            flow.backAction = Key(actions, "Back");
        }

        // ---- things ----

        // A blank picture, named for what it shows.
        public static Sprite Picture(string name = "", int size = 8)
        {
            var picture = Sprite.Create(new Texture2D(size, size), new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, Vector4.zero);
            picture.name = name;
            return picture;
        }

        // A bubble of one blank picture.
        public static Bubble Words() => new Bubble { pictures = new[] { Picture() } };

        public static Transform Child(string name, Transform parent, Vector3 local)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = local;
            return child;
        }

        public static T Ui<T>(string name, Transform parent) where T : Component
        {
            var thing = new GameObject(name, typeof(RectTransform));
            thing.transform.SetParent(parent, false);
            return thing.GetComponent<T>() ?? thing.AddComponent<T>();
        }

        // A component on an object of its own, left switched off so that it can be wired before it wakes.
        public static T Off<T>(string name, Transform parent) where T : Component
        {
            var thing = parent != null ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            thing.SetActive(false);
            if (parent != null) thing.transform.SetParent(parent, false);
            return thing.AddComponent<T>();
        }

        public static BoxCollider Box(string name, Vector3 centre, Vector3 size)
        {
            var box = new GameObject(name).AddComponent<BoxCollider>();
            box.transform.position = centre;
            box.size = size;
            return box;
        }

        // A floor with its top at y = 0.
        public static BoxCollider Floor(float size = 200f) => Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(size, 1f, size));

        // ---- the party and the game ----

        // One of the party on its body: its name in the story, its controller (the body's own, if it has one) and its
        // hands, wired to each other and to the story, the bubbles and the use sign.
        public static PartyMember Member(GameObject body, string id, string mark, Story story, BubbleScreen bubbles, Hud hud)
        {
            var member = body.AddComponent<PartyMember>();
            member.id = id;
            member.joinedMark = mark;
            member.controller = body.GetComponent<AntController>() ?? body.AddComponent<AntController>();
            var hands = member.hands = body.AddComponent<Interactor>();
            hands.controller = member.controller;
            hands.story = story;
            hands.bubbles = bubbles;
            hands.hud = hud;
            hands.member = member;
            return member;
        }

        // What every creature is given by its scene: its name in the story, the game's parts it speaks through.
        public static T Wire<T>(T creature, string id, Story story, BubbleScreen screen, AntController ant) where T : Creature
        {
            creature.id = id;
            creature.story = story;
            creature.screen = screen;
            creature.ant = ant;
            return creature;
        }

        // The least of the Hud the use sign needs: the sign, the got card's group and the friend's face.
        public static Hud LeastHud(Transform parent)
        {
            var go = new GameObject("Hud", typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            var hud = go.AddComponent<Hud>();
            hud.sign = Ui<RectTransform>("Sign", hud.transform);
            hud.signGroup = hud.sign.gameObject.AddComponent<CanvasGroup>();
            hud.gotGroup = Ui<CanvasGroup>("Got", hud.transform);
            hud.signFriend = Ui<RectTransform>("Friend", hud.transform).gameObject;
            hud.signFriendFace = hud.signFriend.AddComponent<Image>();
            go.SetActive(true);
            return hud;
        }

        // The least of a GameFlow, kept inactive so that its own Awake, Start and Update do not run.
        public static GameFlow LeastFlow(string name)
        {
            var flow = Off<GameFlow>(name, null);
            flow.orbit = flow.gameObject.AddComponent<CinemachineOrbitalFollow>();
            flow.cameraInput = flow.gameObject.AddComponent<CinemachineInputAxisController>();
            return flow;
        }

        // The menu of the game's flow with its four buttons, the settings behind it (never opened here) and the
        // title card.
        public static void Menu(GameFlow flow, Transform parent)
        {
            flow.menu = Ui<CanvasGroup>("Menu", parent);
            flow.menuButtons = Ui<RectTransform>("Buttons", flow.menu.transform).gameObject;
            Button Labelled(string name)
            {
                var button = Ui<Image>(name, flow.menuButtons.transform).gameObject.AddComponent<Button>();
                button.targetGraphic = button.GetComponent<Image>();
                Ui<TextMeshProUGUI>("Label", button.transform).text = name;
                return button;
            }
            flow.continueButton = Labelled("Continue");
            flow.newGameButton = Labelled("New game");
            flow.settingsButton = Labelled("Settings");
            flow.exitButton = Labelled("Exit");
            flow.settings = Off<SettingsScreen>("Settings screen", parent);
            flow.splash = Ui<CanvasGroup>("Splash", parent);
            flow.splashTitle = Ui<TextMeshProUGUI>("Title", flow.splash.transform);
        }
    }

    // What the engine logs while it is listened to, and the errors among it.
    internal sealed class Log : IDisposable
    {
        public readonly List<string> Lines = new List<string>(), Errors = new List<string>();

        public Log() => Engine.Logged += Take;

        void Take(string line)
        {
            Lines.Add(line);
            if (line.StartsWith("Error")) Errors.Add(line);
        }

        public void Dispose() => Engine.Logged -= Take;
    }

    // The save (and the settings, if asked) in a folder of the test's own, or one given, written to; each put back
    // after, and the folder deleted if it is the test's own.
    internal sealed class SaveFolder : IDisposable
    {
        public readonly string Folder;
        readonly bool _own, _settings, _readOnly = SaveGame.ReadOnly;

        public SaveFolder(string what, bool settings = false, string folder = null)
        {
            _own = folder == null;
            _settings = settings;
            Folder = folder ?? Stage.TempPath(what);
            Directory.CreateDirectory(Folder);
            SaveGame.FileOverride = Path.Combine(Folder, "savegame.json");
            SaveGame.ReadOnly = false;
            if (settings) GameSettings.FileOverride = Path.Combine(Folder, "settings.json");
        }

        public void Dispose()
        {
            SaveGame.FileOverride = "";
            SaveGame.ReadOnly = _readOnly;
            if (_settings) GameSettings.FileOverride = "";
            if (_own && Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }

    // A room as its scene holds it, for its creatures' jobs: the story, the floor, the camera, a canvas with the
    // bubble screen, and (as each room gives them) the ant with its bag, Roll and Snip in the party. Built inactive
    // under World and woken at once by Begin, as a scene loads. What is logged meanwhile is kept.
    internal abstract class PartyRoom : IDisposable
    {
        public readonly GameObject World;
        public readonly Story Story;
        public readonly Camera Camera;
        public readonly RectTransform Canvas;
        public readonly BubbleScreen Bubbles;
        public PartyMember Ant { get; protected set; }
        public PartyMember Roll { get; protected set; }
        public PartyMember Snip { get; protected set; }
        public Woodlouse Louse { get; protected set; }
        public Inventory Inventory { get; private set; }
        public Party Party { get; private set; }
        public Interactor Hands => Ant.hands;
        readonly Log _log;

        protected PartyRoom(string canvas, Vector3 cameraAt, Quaternion cameraFacing)
        {
            Engine.Reset();
            _log = new Log();
            World = new GameObject("World");
            World.SetActive(false);
            Story = Part<Story>("Story");
            Part<BoxCollider>("Floor", new Vector3(0, -0.5f, 0)).size = new Vector3(200, 1, 200);
            Camera = Part<Camera>("Camera", cameraAt, cameraFacing);
            var frame = new GameObject(canvas, typeof(RectTransform), typeof(Canvas));
            frame.transform.SetParent(World.transform, false);
            frame.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            Canvas = (RectTransform)frame.transform;
            Canvas.sizeDelta = new Vector2(1920, 1080);
            Bubbles = Screen(Canvas);
        }

        public T Part<T>(string name, Vector3 at = default, Quaternion? facing = null) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(World.transform, false);
            go.transform.SetPositionAndRotation(at, facing ?? Quaternion.identity);
            return go.GetComponent<T>() ?? go.AddComponent<T>();
        }

        // What every creature is given by its scene: its name in the story, the game's parts, and its lines.
        public void Wire(Creature creature, string id, int lines)
        {
            Stage.Wire(creature, id, Story, Bubbles, Ant.controller);
            creature.bubbles = new Bubble[lines];
            for (int i = 0; i < lines; i++) creature.bubbles[i] = Stage.Words();
        }

        // One of the party: its body, its hands, its face (if given) and the place the camera looks at. A companion's
        // body and hands are off while the player is not it.
        protected PartyMember Member(string name, string id, string mark, int home, Vector3 at, Quaternion facing, Sprite face = null)
        {
            var member = Stage.Member(Part<Transform>(name, at, facing).gameObject, id, mark, Story, Bubbles, null);
            member.homeChapter = home;
            member.portrait = face;
            member.cameraTarget = Stage.Child("CameraTarget", member.transform, new Vector3(0, 0.8f, 0));
            member.controller.enabled = false;
            member.hands.enabled = false;
            member.hands.head = Stage.Child("Head", member.transform, new Vector3(0, 0.6f, 0.5f));
            return member;
        }

        // The ant's bag, with the places on the ant where what it carries is held.
        protected void Bag()
        {
            Inventory = Ant.gameObject.AddComponent<Inventory>();
            Inventory.jaws = Stage.Child("Jaws", Ant.transform, new Vector3(0, 0.4f, 0.6f));
            Inventory.rightAntenna = Stage.Child("RightAntenna", Ant.transform, new Vector3(0.2f, 0.8f, 0.5f));
            Inventory.leftAntenna = Stage.Child("LeftAntenna", Ant.transform, new Vector3(-0.2f, 0.8f, 0.5f));
            Hands.inventory = Inventory;
        }

        // One of the game's items, as a prefab under prefabs (inactive, as prefabs are not in the scene).
        protected static Item Prefab<T>(GameObject prefabs, string id, ItemPlace place, bool stacks = false) where T : Item
        {
            var go = new GameObject(id);
            go.transform.SetParent(prefabs.transform, false);
            Stage.Child("Model", go.transform, Vector3.zero);
            var item = go.AddComponent<T>();
            item.id = item.title = id;
            item.icon = Stage.Picture();
            item.place = place;
            item.stacks = stacks;
            return item;
        }

        // The party: the three, as the story has them.
        protected void Gather()
        {
            Party = Part<Party>("Party");
            Party.story = Story;
            Party.members = new[] { Ant, Roll, Snip };
        }

        BubbleScreen Screen(RectTransform frame)
        {
            var screen = frame.gameObject.AddComponent<BubbleScreen>();
            screen.frame = frame;
            var card = new GameObject("Card", typeof(RectTransform), typeof(CanvasGroup));
            card.transform.SetParent(frame, false);
            screen.bubble = (RectTransform)card.transform;
            screen.group = card.GetComponent<CanvasGroup>();
            Image Shown(string name) => Stage.Child(name, screen.bubble, Vector3.zero).gameObject.AddComponent<Image>();
            screen.pictures = new[] { Shown("Picture"), Shown("Picture"), Shown("Picture") };
            screen.joins = new[] { Shown("Join"), Shown("Join") };
            screen.tail = Shown("Tail").rectTransform;
            screen.puffs = new[] { Shown("Puff").rectTransform, Shown("Puff").rectTransform };
            screen.arrowSign = screen.plusSign = screen.equalsSign = Stage.Picture();
            return screen;
        }

        // The scene wakes; while playing, the player has the controls (as GameFlow gives them in play).
        public void Begin(bool playing = true)
        {
            World.SetActive(true);
            if (playing) Party.InputEnabled = true;
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.RunFrame(Stage.Dt);
        }

        public void RunWhile(Func<bool> going, float seconds = 60f)
        {
            for (int frame = 0; going(); frame++)
            {
                Assert.True(frame < seconds * 60f, "still going after " + seconds + " s; " + string.Join(" | ", _log.Errors));
                Engine.RunFrame(Stage.Dt);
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
        public void UseOn(Interactable thing, Interactor hands = null) => Stage.UseOn(thing, hands ?? Hands);

        public void NoErrors() => Assert.Empty(_log.Errors);

        public void Dispose()
        {
            _log.Dispose();
            Engine.Reset();
        }
    }
}
