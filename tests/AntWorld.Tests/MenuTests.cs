/*
 * Drives the menu end to end on the player's scene, the way a player would. Each test writes a
 * save or a settings file into its own folder, then calls Start, which resets the engine statics
 * and loads the scene up to its main menu. The test then presses keys, clicks buttons found only
 * by the words they show, and checks visible texts, files on disk and engine state. The
 * constructor and Dispose run around every test: they capture and then restore the window mode and
 * vsync, so that switches flipped in one test do not carry into the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static AntWorld.Tests.Stage;
using Object = UnityEngine.Object;

namespace AntWorld.Tests
{
    // The menu's jobs on the player's own "AntWorld" scene (stubs/Player), played as the player plays it: keys,
    // clicks on what the screen shows, and what it shows then. The save and settings.json are kept in a
    // folder of the test's own.
    public class MenuTests : IDisposable
    {
        /// <summary>
        /// The control path passed to Press before a letter key, for the Ctrl+S save shortcut and
        /// the Ctrl+O load shortcut.
        /// </summary>
        const string Ctrl = "<Keyboard>/leftCtrl";

        // A game at the start of the bathroom, its opening had.
        const string Saved = "{\"world\":2,\"saveRevision\":4,\"chapter\":\"bathroom\",\"position\":{\"x\":0,\"y\":0,\"z\":0}," +
                             "\"rotation\":{\"x\":0,\"y\":0,\"z\":0,\"w\":1},\"cameraZoom\":1,\"story\":[\"intro=1\"]}";

        /// <summary>
        /// Holds the save file, settings.json and the save-slots directory. Dispose deletes it
        /// recursively, with everything in it.
        /// </summary>
        readonly string _folder = TempPath("menus");
        /// <summary>
        /// Created in the constructor after the folder exists, and disposed first. Tests search its
        /// Lines for warnings the game logs, and clear them between runs when a warning must come
        /// from the second run.
        /// </summary>
        readonly Log _log;
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the window mode as
        /// it was before the constructor forces full screen, and Dispose can put it back. The vsync
        /// field below works the same way.
        /// </summary>
        readonly bool _fullScreen = Screen.fullScreen;
        readonly int _vSync = QualitySettings.vSyncCount;
        /// <summary>
        /// Reassigned by every Start call, so after a second Start it refers to the GameFlow of the
        /// freshly loaded scene.
        /// </summary>
        GameFlow _flow;

        /// <summary>
        /// Handed to SaveGame.FileOverride in Start. Tests write Saved here first when they need
        /// Continue to have a game to load.
        /// </summary>
        string SavePath => Path.Combine(_folder, "savegame.json");
        string SettingsPath => Path.Combine(_folder, "settings.json");
        /// <summary>
        /// Slot 1 gives save-slots/slot-01.json, the file the slot labelled 01 must produce.
        /// </summary>
        string SlotPath(int slot) => Path.Combine(_folder, "save-slots", "slot-0" + slot + ".json");

        /// <summary>
        /// xUnit builds a new instance for every test, so this setup runs before each one, and
        /// Dispose runs after it even when the test fails.
        /// </summary>
        public MenuTests()
        {
            Directory.CreateDirectory(_folder);
            _log = new Log();
            // A built game starts full screen.
            Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
        }

        /// <summary>
        /// Undoes the setup in order. The log is closed first. The engine is reset and the
        /// SubsystemRegistration hooks are rerun, so statics look as they do before a fresh run.
        /// dataPath is cleared. The screen and vsync are restored from the captured fields. The
        /// folder is deleted last, once nothing set here still points into it.
        /// </summary>
        public void Dispose()
        {
            _log.Dispose();
            Engine.Reset();
            BeforeTheFirstScene();
            Application.dataPath = null;
            Screen.SetResolution(1920, 1080, _fullScreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
            QualitySettings.vSyncCount = _vSync;
            Directory.Delete(_folder, true);
        }

        // ---- the jobs ----

        [Fact]
        public void CtrlSSavesTheGameWithItsPictureIntoASlotAndCtrlOLoadsItBack()
        {
            // With a save on disk, the menu's Continue button can be clicked.
            File.WriteAllText(SavePath, Saved);
            Start();
            Click("Continue");
            Assert.True(_flow.IsPlaying);
            Transform ant = _flow.ant.transform;
            // Kept so the test can check two things: that walking later moves the ant more than a
            // unit away, and that loading puts it back within 0.1 of this point.
            Vector3 savedAt = ant.position;

            Press(Ctrl, "<Keyboard>/s");
            Assert.Contains("Save your adventure", Texts());
            // All six slots are empty because the folder is new for every test. Opening the saving
            // screen also pauses the game, which shows as a time scale of 0.
            Assert.Equal(6, Texts().Count(t => t == "Empty slot"));
            Assert.Equal(0f, Time.timeScale);
            // Slots are picked by their two-digit label, so slot 1 is clicked as "01".
            Click("01");
            Click("Save here");
            Assert.True(_flow.IsPlaying);
            Assert.Equal(1f, Time.timeScale);
            Run(0.5f);
            Assert.Contains("Adventure saved in slot 1", Texts());
            Assert.True(File.Exists(SlotPath(1)));

            // Walking forward for 1.5 s must move the ant more than one unit. Otherwise the load
            // check at the end would pass with nothing to undo.
            Hold("<Keyboard>/w", 1.5f);
            Assert.True(Vector3.Distance(ant.position, savedAt) > 1f);

            Press(Ctrl, "<Keyboard>/o");
            Assert.Contains("Your adventures", Texts());
            Assert.Contains("Level 1: The bathroom", Texts());
            // One fewer empty slot now that slot 1 holds the game. That slot's chapter, bathroom,
            // is shown as the level title above.
            Assert.Equal(5, Texts().Count(t => t == "Empty slot"));
            // Finds slot 1's picture by its place in the hierarchy: a RawImage named Screenshot
            // whose grandparent is Slot1. Single fails unless there is exactly one such image.
            var picture = Object.FindObjectsByType<RawImage>(FindObjectsSortMode.None)
                .Single(r => r.name == "Screenshot" && r.transform.parent.parent.name == "Slot1");
            Assert.True(picture.isActiveAndEnabled);
            // A width of 640 shows that a real picture texture was loaded into the slot's image.
            Assert.Equal(640, picture.texture.width);

            Click("Load adventure");
            Assert.True(_flow.IsPlaying);
            Assert.Equal(1f, Time.timeScale);
            Assert.True(Vector3.Distance(ant.position, savedAt) < 0.1f, "the ant is back where it was saved: " + ant.position);
        }

        [Fact]
        public void SettingsSwitchAtOnceAndAreKeptInSettingsJson()
        {
            // No save file here, so the menu starts with settings as the game came.
            Start();
            // The player's scene has no sun: one is put up, as the shadows switch works on the sun.
            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.shadows = LightShadows.Soft;
            RenderSettings.sun = sun;

            Click("Settings");
            Assert.Contains("Shadows", Texts());
            Assert.DoesNotContain("New game", Texts());
            // Fullscreen starts On because the constructor put the window into FullScreenWindow.
            Assert.Equal(new[] { "Fullscreen", "On" }, TextsOf("Fullscreen"));
            Click("Fullscreen");
            Click("Vsync");
            Click("Shadows");
            Assert.Equal(new[] { "Fullscreen", "Off" }, TextsOf("Fullscreen"));
            Assert.False(Screen.fullScreen);
            // Turning full screen off leaves a window 1280 wide, and the test checks that visible
            // effect too.
            Assert.Equal(1280, Screen.width);
            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.Equal(LightShadows.None, sun.shadows);
            Click("Back");
            Assert.Contains("New game", Texts());
            Assert.DoesNotContain("Shadows", Texts());

            // Parsed into GameSettings, so these checks follow its field names. Sound was never
            // clicked, so it stays true in the file.
            var kept = JsonUtility.FromJson<GameSettings>(File.ReadAllText(SettingsPath));
            Assert.False(kept.vsync);
            Assert.False(kept.shadows);
            Assert.True(kept.sound);

            // The next run reads them: vsync from the file, fullscreen from the window it starts in.
            QualitySettings.vSyncCount = 1;
            Start();
            Assert.Equal(0, QualitySettings.vSyncCount);
            Click("Settings");
            Assert.Equal(new[] { "Vsync", "Off" }, TextsOf("Vsync"));
            // Still Off: the window was left windowed by the earlier switch, and Start does not
            // change that.
            Assert.Equal(new[] { "Fullscreen", "Off" }, TextsOf("Fullscreen"));
            Assert.Equal(new[] { "Sound", "On" }, TextsOf("Sound"));
        }

        [Fact]
        public void AKeyIsReboundFromTheMenuCrouchingBecomesAPressAndBothAreKept()
        {
            // The save lets Continue start a game later, so the test can check that the new key
            // works in play.
            File.WriteAllText(SavePath, Saved);
            Start();
            Click("Controls");
            Assert.Contains("How to play", Texts());
            Assert.Contains("Hold to crouch", Texts());
            // The Jump row's button is labelled with its current key. Clicking Space starts
            // listening for Jump's new key.
            Click("Space");
            Assert.Contains("Press the new key for Jump. Esc calls it off.", Texts());
            Press("<Keyboard>/j");
            Assert.Contains("Jump is now J.", Texts());
            // After the rebind the same button reads J, and Find looks it up by that label.
            Assert.NotNull(Find("J"));
            Click("Crouch by a press");
            Assert.Contains("Press to crouch", Texts());
            var kept = JsonUtility.FromJson<GameSettings>(File.ReadAllText(SettingsPath));
            // bindings is a single string, so Contains here is a substring check for the new key's
            // path.
            Assert.Contains("<Keyboard>/j", kept.bindings);
            Assert.True(kept.crouchToggle);
            // Only crouch was switched to a press, so the run toggle stays false in the file.
            Assert.False(kept.runToggle);

            Run(0.3f); // the guide does not close within 0.3 s of opening
            Click("Back to menu");
            Click("Continue");
            Assert.True(_flow.IsPlaying);
            int jumps = 0;
            // Hooked only after Continue, so the presses below are the only ones counted.
            _flow.ant.JumpStarted += () => jumps++;
            Press("<Keyboard>/space");
            Run(1f);
            // Once Jump is rebound, Space no longer makes the ant jump.
            Assert.Equal(0, jumps);
            Press("<Keyboard>/j");
            Run(1f);
            Assert.Equal(1, jumps);
            // One press crouches, and the ant stays down until the next.
            Press("<Keyboard>/ctrl");
            Run(0.5f);
            // Crouch reads 1 when the ant is fully down and 0 when it is up.
            Assert.Equal(1f, _flow.ant.Crouch);
            Press("<Keyboard>/ctrl");
            Run(0.5f);
            Assert.Equal(0f, _flow.ant.Crouch);

            // The next run has them, until everything is put back.
            Start();
            Click("Controls");
            Assert.NotNull(Find("J"));
            Assert.Contains("Press to crouch", Texts());
            // Resetting clears both the rebind and the crouch toggle, on screen and in
            // settings.json alike.
            Click("Put everything back");
            Assert.Contains("Everything is back as the game came.", Texts());
            Assert.NotNull(Find("Space"));
            Assert.Null(Find("J"));
            Assert.Contains("Hold to crouch", Texts());
            kept = JsonUtility.FromJson<GameSettings>(File.ReadAllText(SettingsPath));
            Assert.DoesNotContain("<Keyboard>/j", kept.bindings);
            Assert.False(kept.crouchToggle);
        }

        [Fact]
        public void TheMusicLoopsAndTheSoundAndMusicSettingsMuteIt()
        {
            Start();
            // The same source is checked throughout: first as its clip loops, then as the two
            // switches change it.
            var source = Object.FindAnyObjectByType<MusicPlayer>().source;
            Assert.True(source.isPlaying);
            Assert.Equal("Silence", source.clip.name);
            Assert.False(source.mute);
            Assert.Equal(1f, AudioListener.volume);

            // The piece runs its half minute, then after the gap it is played again.
            Until(() => !source.isPlaying, 31f);
            // Still silent one second after the piece ends, and playing again by two seconds, so
            // the gap between plays falls between one and two seconds.
            Run(1f);
            Assert.False(source.isPlaying);
            Run(1f);
            Assert.True(source.isPlaying);
            Assert.Equal("Silence", source.clip.name);

            Click("Settings");
            Click("Music");
            // Music mutes the source but leaves it playing. Sound instead sets the listener's
            // volume to 0.
            Assert.True(source.mute);
            Assert.True(source.isPlaying); // on, silently
            Click("Sound");
            Assert.Equal(0f, AudioListener.volume);
            var kept = JsonUtility.FromJson<GameSettings>(File.ReadAllText(SettingsPath));
            Assert.False(kept.music);
            Assert.False(kept.sound);
        }

        // ---- what they rest on ----

        [Fact]
        public void ReplacingAFilledSlotAsksFirstAndKeepingItLeavesItAsItWas()
        {
            File.WriteAllText(SavePath, Saved);
            Start();
            Click("Continue");
            Press(Ctrl, "<Keyboard>/s");
            Click("01");
            Click("Save here");
            // The first save's text, kept to prove that refusing the replace leaves the file
            // exactly as it was.
            string first = File.ReadAllText(SlotPath(1));
            Hold("<Keyboard>/w", 1.5f);
            // Where the ant stands for the second save. The slot is read back at the end and
            // compared with this point.
            Vector3 walkedTo = _flow.ant.transform.position;

            // Ctrl+O on the saving screen turns it to loading; Ctrl+S back to saving.
            Press(Ctrl, "<Keyboard>/o");
            Assert.Contains("Your adventures", Texts());
            Press(Ctrl, "<Keyboard>/s");
            Assert.Contains("Save your adventure", Texts());

            Click("01");
            Click("Save here");
            // Matched as one whole visible text, newline included.
            string question = "Replace the adventure in slot 1?\nYour new bookmark will take its place.";
            Assert.Contains(question, Texts());
            // While it asks, the shortcuts leave the screen as it is.
            Press(Ctrl, "<Keyboard>/o");
            Assert.Contains(question, Texts());
            Click("Keep this save");
            Assert.DoesNotContain(question, Texts());
            Assert.Contains("Save your adventure", Texts());
            Assert.Equal(first, File.ReadAllText(SlotPath(1)));

            // Slot 1 is still chosen after Keep, so Save here asks the question again straight
            // away.
            Click("Save here");
            Click("Replace save");
            Assert.True(_flow.IsPlaying);
            Assert.NotEqual(first, File.ReadAllText(SlotPath(1)));
            // Index 0 passed to SaveSlots.TryLoad reads the slot labelled 01: it is the only
            // filled slot, and its position matches the second save.
            Assert.True(SaveSlots.TryLoad(0, Vector3.zero, Quaternion.identity, out var game, out _));
            Assert.True(Vector3.Distance(walkedTo, game.position) < 0.1f);
        }

        [Fact]
        public void SlotsThatCannotBeLoadedAndSavingWithoutAGameAreRefused()
        {
            // The save-slots directory must exist before a file can be written into it, and no
            // Start has made it yet.
            Directory.CreateDirectory(Path.GetDirectoryName(SlotPath(2)));
            // Slot 2 holds text that cannot be parsed. It must still take its place, showing as
            // unreadable, which leaves five empty slots.
            File.WriteAllText(SlotPath(2), "{ not a slot");
            Start();

            // Without a game there is nothing to save.
            Press(Ctrl, "<Keyboard>/s");
            // No save file and no game played, so Ctrl+S opens nothing and the main menu stays up.
            Assert.DoesNotContain("Save your adventure", Texts());
            Assert.True(_flow.IsMainMenu);

            Press(Ctrl, "<Keyboard>/o");
            Assert.Contains("Your adventures", Texts());
            Assert.Contains("This bookmark could not be read", Texts());
            Assert.Contains("Save unavailable", Texts());
            Assert.Equal(5, Texts().Count(t => t == "Empty slot"));
            Click("02");
            // The unreadable slot leaves Load adventure disabled. Find still returns the button,
            // because it falls back to any active selectable carrying that label.
            Assert.False(Find("Load adventure").IsInteractable());

            // Ctrl+S there closes it, and opens nothing.
            Press(Ctrl, "<Keyboard>/s");
            Assert.True(_flow.IsMainMenu);
            Assert.DoesNotContain("Your adventures", Texts());

            // Esc goes back to the menu.
            Press(Ctrl, "<Keyboard>/o");
            Press("<Keyboard>/escape");
            Assert.True(_flow.IsMainMenu);
            Assert.Contains("New game", Texts());
        }

        [Fact]
        public void WithoutACameraForThePictureNoSlotIsWritten()
        {
            File.WriteAllText(SavePath, Saved);
            Start();
            Click("Continue");
            // With the scene's Main Camera turned off, there is nothing to take the slot's picture
            // with.
            GameObject.Find("Main Camera").SetActive(false);

            Press(Ctrl, "<Keyboard>/s");
            string error = "The picture could not be taken. Close this screen and try again.";
            Assert.Contains(error, Texts());
            // The failure also reaches the log that the constructor captured.
            Assert.Contains(_log.Lines, l => l.Contains("could not photograph a manual save"));
            Click("01");
            Click("Save here");
            Assert.Contains(error, Texts());
            // Save here, with the error showing, writes no slot file.
            Assert.False(File.Exists(SlotPath(1)));

            Press("<Keyboard>/escape");
            Assert.True(_flow.IsPlaying);
            // Escape leaves the saving screen and unpauses the game, bringing the time scale back
            // to 1.
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void WhatSettingsJsonCannotGiveIsLeftAsTheGameCame()
        {
            // A file that cannot be read: every setting as the game came, and a warning.
            File.WriteAllText(SettingsPath, "{ not settings");
            Start();
            // Reading the broken file logs a warning, and every switch keeps its default.
            Assert.Contains(_log.Lines, l => l.Contains("could not read the settings"));
            Click("Settings");
            // Every row reads On. Fullscreen does too, because the constructor left the window
            // full screen.
            foreach (string row in new[] { "Fullscreen", "Vsync", "Shadows", "Sound", "Music" })
                Assert.Equal(new[] { row, "On" }, TextsOf(row));
            Press("<Keyboard>/escape");
            Assert.Contains("New game", Texts());

            // Fields it leaves out stay as they came; fullscreen is the window's, not the file's; changed keys that
            // cannot be read leave the game's own.
            File.WriteAllText(SettingsPath, "{\"fullscreen\":false,\"sound\":false,\"runToggle\":true,\"bindings\":\"{ not bindings\"}");
            // Cleared so that the controls warning checked next can only come from this second
            // run.
            _log.Lines.Clear();
            Start();
            // Sound false from the file shows up at once as a listener volume of 0.
            Assert.Equal(0f, AudioListener.volume);
            // The window stays full screen, because the file's fullscreen false is ignored.
            Assert.True(Screen.fullScreen);
            Assert.Contains(_log.Lines, l => l.Contains("could not read the changed controls"));
            Click("Settings");
            Assert.Equal(new[] { "Fullscreen", "On" }, TextsOf("Fullscreen"));
            Assert.Equal(new[] { "Sound", "Off" }, TextsOf("Sound"));
            Assert.Equal(new[] { "Music", "On" }, TextsOf("Music"));

            // Read-only: a switch still works, and nothing is written.
            GameSettings.ReadOnly = true;
            // The file text before the switch, compared afterwards to prove nothing was written.
            string before = File.ReadAllText(SettingsPath);
            Click("Music");
            // Frames run before the comparison, so a write made after the click would still be
            // caught.
            Run(0.1f);
            Assert.True(Object.FindAnyObjectByType<MusicPlayer>().source.mute);
            Assert.Equal(before, File.ReadAllText(SettingsPath));
            Click("Back");
            Click("Controls");
            Assert.NotNull(Find("Space"));
            // The unreadable bindings left Jump on Space, while runToggle true from the same file
            // still shows as Press to run.
            Assert.Contains("Press to run", Texts());
        }

        [Fact]
        public void AKeyAlreadyTakenIsRefusedAndEscOrTheSameKeyCallsTheChangeOff()
        {
            Start();
            Click("Controls");
            Click("Space");
            // W already belongs to Move, so it is refused and the Jump button shows "?" while it
            // keeps listening.
            Press("<Keyboard>/w");
            Assert.Contains("W is already taken by Move. Press another, or Esc to call it off.", Texts());
            Assert.NotNull(Find("?"));
            // Esc calls the change off, and does not close the guide while it listens.
            Press("<Keyboard>/escape");
            Assert.Contains("Nothing changed.", Texts());
            Assert.Contains("How to play", Texts());
            Assert.NotNull(Find("Space"));
            // No change was made, so no settings file has been written yet.
            Assert.False(File.Exists(SettingsPath));

            Click("Space");
            // Clicking the listening button itself also calls the change off.
            Click("?");
            Assert.Contains("Nothing changed.", Texts());
            Assert.NotNull(Find("Space"));

            // Given back the game's own key, nothing is left changed.
            Click("Space");
            // Rebinds Jump to J, clicks J to listen again, then presses Space to bring back the
            // game's own key.
            Press("<Keyboard>/j");
            Click("J");
            Press("<Keyboard>/space");
            Assert.Contains("Jump is now Space.", Texts());
            // Once Jump is back on its default, bindings holds no keyboard path at all, so no
            // change is kept.
            Assert.DoesNotContain("<Keyboard>/", JsonUtility.FromJson<GameSettings>(File.ReadAllText(SettingsPath)).bindings);
        }

        [Fact]
        public void TheGuideAtANewGameShowsTheKeysWithoutChangingThem()
        {
            Start();
            Click("New game");
            Press("<Keyboard>/escape");
            // The guide is waited for for up to 5 s after New game and Escape.
            Until(() => Texts().Contains("Your first steps"), 5f);
            Assert.Contains("A little help before a big adventure.", Texts());
            Assert.Contains("Hold to run", Texts());
            Assert.DoesNotContain("Run by a press", Texts());
            // This guide offers neither the toggle buttons nor the reset that the menu's guide
            // has.
            Assert.Null(Find("Put everything back"));

            var jump = Find("Space");
            // The key buttons are not interactable here. A direct click through UIHost followed by
            // a J press leaves Space in place, and no "?" appears.
            Assert.False(jump.IsInteractable());
            UIHost.Click(jump.gameObject);
            Press("<Keyboard>/j");
            Assert.NotNull(Find("Space"));
            Assert.DoesNotContain("?", Texts());

            // The guide does not close within 0.3 s of opening, so this wait comes before the
            // click.
            Run(0.3f);
            Click("Let's explore!");
            Assert.True(_flow.IsPlaying);
        }

        [Fact]
        public void ThePiecesPlayInTheOrderOfTheirNamesAndAPauseHoldsThePiece()
        {
            // Start runs this after the scene is registered and before it loads, so the music
            // folder is replaced with two clips of 44100×2 samples at 44100 Hz: 2 s each, given as
            // b then A.
            Start(() => Resources.Folders[MusicPlayer.Folder] = new Object[]
            {
                AudioClip.Create("b", 44100 * 2, 1, 44100, false), AudioClip.Create("A", 44100 * 2, 1, 44100, false),
            });
            var music = Object.FindAnyObjectByType<MusicPlayer>();
            var source = music.source;
            // The pieces are sorted by name, so A comes before b: the reverse of the order they
            // were given in.
            Assert.Equal(new[] { "A", "b" }, music.Pieces.Select(p => p.name));
            // A lasts 2 s, so b takes over well within the 5 s wait.
            Until(() => source.clip.name == "b", 5f);
            AudioListener.pause = true;
            // The listener is paused for 5 s, longer than b's 2 s, and b must still be the current
            // clip. Once unpaused, b finishes and the player wraps back to A.
            Run(5f);
            Assert.Equal("b", source.clip.name);
            AudioListener.pause = false;
            Until(() => source.clip.name == "A", 5f);

            // With nothing in the folder, nothing plays.
            Start(() => Resources.Folders[MusicPlayer.Folder] = new Object[0]);
            Run(1f);
            Assert.False(Object.FindAnyObjectByType<MusicPlayer>().source.isPlaying);
        }

        // ---- playing ----

        // A run of the player: the game's statics cleared as before the first scene, the save and the settings in
        // the test's folder, then the "AntWorld" scene up to its menu.
        void Start(Action afterRegister = null)
        {
            // The reset and the registration hooks run before the overrides are set, so every
            // Start, including a second one in the same test, begins from the same statics pointed
            // at the same folder.
            Engine.Reset();
            BeforeTheFirstScene();
            SaveGame.FileOverride = SavePath;
            GameSettings.FileOverride = SettingsPath;
            // No installation around it, so no update service is started.
            Application.dataPath = Path.Combine(_folder, "AntWorld_Data");
            // The scene is registered before the test's callback runs, so the callback can change
            // what the scene will load before LoadScene builds it.
            AntWorld.Player.Scenes.Register();
            afterRegister?.Invoke();
            SceneManager.LoadScene("AntWorld");
            Frame();
            _flow = Object.FindAnyObjectByType<GameFlow>();
            // GameFlow is looked up after one frame. Until then fails the test if the main menu is
            // not reached within 5 s.
            Until(() => _flow.IsMainMenu, 5f);
        }

        /// <summary>
        /// Uses reflection to find every static method in the game's assembly, public or not, that
        /// is marked to run at SubsystemRegistration, and calls each one with no arguments.
        /// DeclaredOnly stops a method from being found a second time through a subclass.
        /// </summary>
        static void BeforeTheFirstScene()
        {
            foreach (var method in typeof(GameFlow).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)))
                if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == RuntimeInitializeLoadType.SubsystemRegistration)
                    method.Invoke(null, null);
        }

        static void Frame() => Engine.RunFrame(Dt);

        /// <summary>
        /// Turns RunUntil's false result into a test failure that says how many seconds were
        /// waited.
        /// </summary>
        static void Until(Func<bool> done, float seconds) => Assert.True(RunUntil(done, seconds), "waited " + seconds + " s");

        // A click as the player gives it: the mouse's button down, then up over the button.
        static void Click(string label)
        {
            var button = Find(label);
            // On a miss, the message lists every visible text, to show which screen was up
            // instead.
            Assert.True(button != null, "no button " + label + " on the screen: " + string.Join(" | ", Texts()));
            InputHost.Press("<Mouse>/leftButton");
            Frame();
            InputHost.Release("<Mouse>/leftButton");
            // A false result from UIHost.Click fails the test and names the label.
            Assert.True(UIHost.Click(button.gameObject), label + " could not be clicked");
            Frame();
        }

        // The button (or toggle) whose label reads so: one a click would work first, else any that shows.
        static Selectable Find(string label)
        {
            // Labels are compared after trimming. Clickable buttons are searched before merely
            // active ones, and null comes back when nothing matches, which the Assert.Null checks
            // rely on.
            bool Named(Selectable s) => s.GetComponentsInChildren<TMP_Text>().Any(t => t.text.Trim() == label);
            return UIHost.Clickables().FirstOrDefault(Named)
                ?? Object.FindObjectsByType<Selectable>(FindObjectsSortMode.None).FirstOrDefault(s => s.IsActive() && Named(s));
        }

        /// <summary>
        /// Trimmed visible texts. The counting checks, such as six "Empty slot", rely on each slot
        /// showing its own text.
        /// </summary>
        static string[] Texts() => UIHost.VisibleTexts().Select(t => t.text.Trim()).ToArray();

        // The labels shown on a button, or a row of the settings.
        static string[] TextsOf(string label)
            => Find(label).GetComponentsInChildren<TMP_Text>().Where(UIHost.IsVisible).Select(t => t.text.Trim()).ToArray();
    }
}
