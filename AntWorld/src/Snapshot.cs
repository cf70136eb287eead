using System;
using System.Collections;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AntWorld
{
    // ============================================================
    // SNAPSHOT — glances at the game for a report, then closes
    // ============================================================
    //
    // This is never a part of a played game. Launch the game with
    //     -snapshot <picture file>
    // and, after a moment, what the camera sees is written there as a PNG: with -inventory
    // the journal instead, with -map the map screen (-mapall with every room seen, -dots
    // with the finding dots shown), with -newgame the menu as the start of a game shows it,
    // with -controls the controls guide after that start, with -keys the keys screen, with
    // -opening <seconds> the opening held at that time, with -logofilm <seconds> the logo
    // film, and with -bedroom the ant and Roll placed where the ending leaves them.
    // -view <seven numbers> places the camera by hand; -frames <file> writes the opening's
    // frame times instead of a picture.
    //
    // The save and the settings are only read, so a report leaves no trace on them.
    public class Snapshot : MonoBehaviour
    {
        const string Option = "-snapshot";
        // Where the glance looks from and aims: position, aim point (both in the
        // room's own coordinates) and the field of view.
        const string ViewOption = "-view";
        const string InventoryOption = "-inventory";
        const string MapOption = "-map";
        // The whole map opened to every room.
        const string WholeMapOption = "-mapall";
        // The finding dots shown on the map.
        const string DotsOption = "-dots";
        // The title screen as a new game shows it.
        const string NewGameOption = "-newgame";
        // The controls guide, as a new game opens it.
        const string ControlsOption = "-controls";
        // The guide to the keys, from the menu. (-opening holds the bedroom's own
        // opening over the menu at the time that follows.)
        const string KeysOption = "-keys";
        const string OpeningOption = "-opening";
        // The opening's frame times, written to the file that follows instead of a picture.
        const string FramesOption = "-frames";
        // The logo film: held still at the time that follows; "play" runs it for real.
        const string LogoFilmOption = "-logofilm";
        const string BedroomOption = "-bedroom";
        string _path, _frames;
        float[] _view;
        bool _inventory, _map, _wholeMap, _dots, _newGame, _controls, _keys, _bedroom;
        float _opening = -1f;

        /// <summary>
        /// True only when -snapshot is followed by something. This is the same test Check makes
        /// before it builds the glancer.
        /// </summary>
        public static bool Running => After(Option) != null;
        /// <summary>
        /// This is -1 when this is not a snapshot run, or when what follows -logofilm is not a
        /// number, "play" included. A number below zero is held at 0. So "-logofilm -2" gives 0,
        /// and "-logofilm play" gives -1, which Start treats as no held film.
        /// </summary>
        public static float FilmAt =>
            Running && float.TryParse(After(LogoFilmOption),
                NumberStyles.Float, CultureInfo.InvariantCulture, out float at)
                ? Mathf.Max(0f, at) : -1f;
        // Run the film, rather than hold it.
        public static bool FilmPlays => Running && After(LogoFilmOption) == "play";

        /// <summary>
        /// This reads the argument after the first mention of an option. It is null when the option
        /// is absent or is the last argument.
        /// </summary>
        static string After(string option)
        {
            string[] arguments = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(arguments, option);
            return at < 0 || at + 1 >= arguments.Length ? null : arguments[at + 1];
        }

        /// <summary>
        /// This runs once, after the first scene has loaded, whether or not the option is given.
        /// Without a file after -snapshot it makes nothing.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Check()
        {
            string[] arguments = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(arguments, Option);
            if (at < 0 || at + 1 >= arguments.Length) return;

            var glancer = new GameObject("Snapshot").AddComponent<Snapshot>();
            DontDestroyOnLoad(glancer.gameObject);
            glancer._path = arguments[at + 1];
            glancer._inventory = Array.IndexOf(arguments, InventoryOption) >= 0;
            glancer._wholeMap = Array.IndexOf(arguments, WholeMapOption) >= 0;
            glancer._dots = Array.IndexOf(arguments, DotsOption) >= 0;
            // -mapall implies -map.
            glancer._map = glancer._wholeMap || Array.IndexOf(arguments, MapOption) >= 0;
            glancer._newGame = Array.IndexOf(arguments, NewGameOption) >= 0;
            glancer._controls = Array.IndexOf(arguments, ControlsOption) >= 0;
            glancer._keys = Array.IndexOf(arguments, KeysOption) >= 0;
            glancer._bedroom = Array.IndexOf(arguments, BedroomOption) >= 0;
            // Both read-only flags are set before the -view reading below, whose early returns
            // would otherwise leave them off.
            SaveGame.ReadOnly = true; // read the save only, never write it

            // GameSettings.ReadOnly: likewise, a report must not overwrite what a player has set.
            GameSettings.ReadOnly = true;
            // If -frames is the last argument it is ignored, and a picture is taken instead.
            int frames = Array.IndexOf(arguments, FramesOption);
            if (frames >= 0 && frames + 1 < arguments.Length) glancer._frames = arguments[frames + 1];
            int opening = Array.IndexOf(arguments, OpeningOption);
            // A value that is not a number leaves _opening at -1, which means no opening. A value
            // below zero is held at 0.
            if (opening >= 0 && opening + 1 < arguments.Length &&
                float.TryParse(arguments[opening + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                glancer._opening = Mathf.Max(0f, seconds);
            int view = Array.IndexOf(arguments, ViewOption);
            // From here on only _view is left to set, so these returns skip nothing else.
            if (view < 0 || view + 1 >= arguments.Length) return;
            string[] numbers = arguments[view + 1].Split(',');
            // There must be exactly seven numbers: position x, y, z, aim point x, y, z, then the
            // field of view. Any other count leaves _view null with no warning, and the camera
            // stays where the game put it.
            if (numbers.Length != 7) return;
            try
            {
                // ConvertAll throws at the first bad number, so _view is either all seven numbers
                // or null, never partly filled.
                glancer._view = Array.ConvertAll(numbers,
                    number => float.Parse(number.Trim(), CultureInfo.InvariantCulture));
            }
            catch (FormatException)
            {
                Debug.LogWarning("AntWorld: could not read the numbers after -view; taking the picture from behind the ant.");
            }
        }

        // -frames FILE: the opening's frames as Unity timed them here, second by second.
        IEnumerator TimeOpening(RenderTexture target)
        {
            // One line is written per whole second of Elapsed. A missing GameFlow or opening still
            // writes a file, holding that single line.
            var flow = FindAnyObjectByType<GameFlow>();
            var lines = new System.Text.StringBuilder();
            if (flow == null || flow.opening == null) lines.AppendLine("no opening film");
            else
            {
                flow.WatchOpening();
                // One frame passes after WatchOpening before Playing is first tested.
                yield return null;
                // Rendering with ReadPixels stalls on the GPU, and a second's frames
                // pooling at the film's first seconds measured the stall, not the frame.
                // The film is timed as Update runs it; each frame is then
                // rendered here to be taken back, one frame closed before the next is
                // shown — so what is read is what the camera made, and nothing else.
                var one = new Texture2D(1, 1, TextureFormat.RGB24, false);
                int second = 0, frames = 0;
                float sum = 0f, worst = 0f;
                // Timing stops half a second before the film's end, or as soon as it stops
                // playing.
                while (flow.opening.Playing && flow.opening.Elapsed < flow.opening.duration - 0.5f)
                {
                    var camera = Camera.main;
                    camera.targetTexture = target;
                    camera.Render();
                    RenderTexture.active = target;
                    one.ReadPixels(new Rect(0, 0, 1, 1), 0, 0); // closes the frame
                    RenderTexture.active = null;
                    camera.targetTexture = null;
                    yield return null; // the opening resumes, having waited for the read
                    frames++;
                    sum += Time.unscaledDeltaTime;
                    worst = Mathf.Max(worst, Time.unscaledDeltaTime);
                    // The frame that carries Elapsed over a whole second is counted in the second
                    // it leaves. The frames after the last whole second get no line.
                    if ((int)flow.opening.Elapsed != second)
                    {
                        // frames is at least 1 here. For example, 60 frames adding up to 1.0 s
                        // give 16.7 ms each.
                        lines.AppendLine(string.Format(CultureInfo.InvariantCulture,
                            "second {0:00}: {1} frames, {2:0.0} ms each, the longest {3:0.0} ms",
                            second, frames, sum / frames * 1000f, worst * 1000f));
                        // A jump of more than a second skips the seconds in between; they get no
                        // line.
                        second = (int)flow.opening.Elapsed;
                        frames = 0; worst = sum = 0f;
                    }
                }
            }
            try
            {
                // GetFullPath comes first because for a bare name such as "times.txt"
                // GetDirectoryName gives an empty string, which CreateDirectory refuses.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_frames)));
                File.WriteAllText(_frames, lines.ToString());
                Debug.Log("AntWorld: frame times written to " + _frames);
            }
            catch (Exception e) { Debug.LogError("AntWorld: could not write the frame times. " + e); }
        }

        /// <summary>
        /// This waits, sets up what was asked, takes one picture (or times the opening), then calls
        /// Application.Quit, which does nothing in the editor.
        /// </summary>
        IEnumerator Start()
        {
            // A run of the logo film comes first: wait until it is held (or give up on it).
            LogoFilm film = FilmAt >= 0f ? FindAnyObjectByType<LogoFilm>() : null;
            // The wait for the film is capped at 15 s of unscaled time, so a paused time scale
            // does not stretch it. Without a film there is no cap: this waits until a GameFlow
            // exists.
            if (film != null)
                for (float waited = 0f; !film.Held && waited < 15f; waited += Time.unscaledDeltaTime)
                    yield return null;
            else while (FindAnyObjectByType<GameFlow>() == null) yield return null;
            // ...then a moment over the scene, so the painting beneath the screens is there to be taken.
            if (film == null) yield return new WaitForSecondsRealtime(5f);
            // The bedroom with Roll beside her, the way the ending leaves it.
            if (_bedroom && film == null)
            {
                var flow = FindAnyObjectByType<GameFlow>();
                if (flow != null && flow.story != null && flow.ending != null)
                {
                    // These are written straight into the story for this run only, since the save
                    // was made read-only in Check.
                    flow.story["out"] = 1;
                    flow.story["party.roll"] = 1;
                    flow.story.Chapter = 1;
                    if (flow.rooms != null) flow.rooms.Show();
                    if (flow.party != null)
                    {
                        flow.party.Select(flow.party.Ant, false);
                        flow.party.Place(flow.party.Ant, flow.ending.stop, flow.ending.Arrived);
                        flow.party.Place(flow.party.Member("roll"), flow.ending.stopRoll, flow.ending.Arrived);
                        flow.party.Regroup();
                    }
                    else flow.ant.Teleport(flow.ending.stop, flow.ending.Arrived);
                    flow.view.Snap();
                    // In Cinemachine, an invalid previous state makes the camera cut to its new
                    // place rather than blend from where it was.
                    flow.followCamera.PreviousStateIsValid = false;
                    if (flow.mapMemory != null) flow.mapMemory.Look();
                    yield return new WaitForSecondsRealtime(1.5f); // the doors open, then settle
                }
            }
            // The target is a fixed 1920x1080 with a 24-bit depth buffer, whatever the window's
            // size. The frame timing renders into it too.
            var target = new RenderTexture(1920, 1080, 24, RenderTextureFormat.ARGB32);
            if (_frames != null) // instead of the picture below, which it shares the render with
            {
                yield return TimeOpening(target);
                Application.Quit();
                yield break;
            }

            // The screen to print first; its waiting depends on whether films are wanted to show on it.
            Canvas screen = null;
            bool settled = false; // the menu screens: whether they wait on their own fades
            // Only the first branch that applies is taken: a held film, then -opening, then
            // -newgame or -controls, then -keys, -inventory, -map.
            if (film != null)
            {
                screen = film.GetComponentInParent<Canvas>();
                settled = true;
                Debug.Log("AntWorld: logo film " + (film.Held
                    ? "held at " + film.player.time.ToString("0.00", CultureInfo.InvariantCulture)
                    : "did not come"));
            }
            else if (_opening >= 0f)
            {
                // The bedroom's opening, over the menu, held at the time asked for.
                var flow = FindAnyObjectByType<GameFlow>();
                if (flow != null && flow.opening != null)
                {
                    flow.WatchOpening();
                    flow.opening.HoldAt(_opening);
                    screen = flow.menu.GetComponentInParent<Canvas>();
                    settled = true;
                    Debug.Log("AntWorld: opening held at " + flow.opening.Elapsed);
                }
            }
            else if (_newGame || _controls)
            {
                // A fresh game's start, over the menu.
                var flow = FindAnyObjectByType<GameFlow>();
                if (flow != null)
                {
                    flow.StartNewGame();
                    if (_controls)
                    {
                        // ConfirmNewGame: answer its asking at once, and skip the opening,
                        // so the guide is what the picture takes.
                        if (flow.confirmNewGame != null && flow.confirmNewGame.IsOpen) flow.confirmNewGame.Confirm();
                        if (flow.opening != null && flow.opening.Playing)
                        {
                            flow.opening.Skip();
                            yield return new WaitForSecondsRealtime(0.8f); // clear of the opening, into the guide
                        }
                        Debug.Log("AntWorld: controls guide open = " +
                            (flow.controlsGuide != null && flow.controlsGuide.IsOpen));
                    }
                    screen = flow.menu.GetComponentInParent<Canvas>();
                    settled = true;
                }
            }
            else if (_keys)
            {
                var flow = FindAnyObjectByType<GameFlow>();
                if (flow != null)
                {
                    flow.OpenControls();
                    screen = flow.menu.GetComponentInParent<Canvas>();
                    settled = true;
                }
            }
            else if (_inventory)
            {
                var pack = FindAnyObjectByType<Inventory>();
                var journal = FindAnyObjectByType<InventoryScreen>(FindObjectsInactive.Include);
                if (pack != null && journal != null)
                {
                    // The first item is equipped and used before the journal opens. With an empty
                    // pack the journal opens as it is.
                    if (pack.Items.Count > 0) { pack.Equip(pack.Items[0]); pack.Use(); }
                    journal.Open();
                    screen = journal.GetComponentInParent<Canvas>();
                }
            }
            else if (_map)
            {
                var map = FindAnyObjectByType<MapScreen>(FindObjectsInactive.Include);
                if (map != null)
                {
                    if (_wholeMap && map.memory != null) map.memory.SeeAll();
                    if (_dots) map.dotsShown = true;
                    map.Open();
                    screen = map.GetComponentInParent<Canvas>();
                }
            }
            // There is no screen when no option asked for one or its object was not found. Then
            // the bare camera view is taken at once.
            if (screen != null)
            {
                var flow = FindAnyObjectByType<GameFlow>();
                // Only the journal and the map leave settled false. The menu screens and the film
                // keep the menu showing.
                if (flow != null && !settled) flow.menu.alpha = 0; // the menu hidden behind the other screens

                Camera.main.targetTexture = target;
                // camera.Render does not draw a Screen Space Overlay canvas. So the screen is
                // moved onto the camera, 0.5 in front of it, to land in the render texture.
                screen.renderMode = RenderMode.ScreenSpaceCamera;
                screen.worldCamera = Camera.main;
                screen.planeDistance = 0.5f;
                // The wait is 0.5 s for a held film, 0.75 s for a held opening, and 4.5 s for any
                // other screen.
                yield return new WaitForSecondsRealtime(
                    film != null ? 0.5f : _opening >= 0f ? 0.75f : 4.5f); // until the fade settles
            }

            try
            {
                Camera camera = Camera.main;
                if (_view != null)
                {
                    // The numbers are in the room's own coordinates; the field of
                    // view is the glance's too.
                    Transform room = GameObject.Find(_bedroom ? "Bedroom" : "Bathroom").transform;
                    camera.transform.position =
                        room.TransformPoint(new Vector3(_view[0], _view[1], _view[2]));
                    camera.transform.LookAt(
                        room.TransformPoint(new Vector3(_view[3], _view[4], _view[5])));
                    camera.fieldOfView = _view[6];

                    // A placed glance gets the sun's soft shadows.
                    if (RenderSettings.sun != null) RenderSettings.sun.shadows = LightShadows.Soft;
                }

                camera.targetTexture = target;
                camera.Render();

                // ReadPixels reads from whichever RenderTexture is active, so this must come
                // before it.
                RenderTexture.active = target;
                // RGB24 drops alpha, so the PNG is opaque.
                var picture = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
                picture.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
                picture.Apply();
                RenderTexture.active = null;
                // The target is cleared so the camera draws to the screen again.
                camera.targetTexture = null;

                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
                File.WriteAllBytes(_path, picture.EncodeToPNG());
                Debug.Log("AntWorld: snapshot saved to " + _path);
            }
            catch (Exception e) { Debug.LogError("AntWorld: snapshot failed. " + e); }

            Application.Quit();
        }
    }
}
