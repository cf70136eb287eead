// Stand-in for Unity's player: starts the game as a built game starts, runs its frames at a steady simulated rate,
// and takes its keys and clicks as lines of text, printing after each what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace AntWorld.Player
{
    public static class Program
    {
        /// <summary>The length of a frame, in seconds.</summary>
        public const float Step = 1f / 60f;

        /// <summary>How long a pressed key or the mouse's button is held down, and how long the screen is then given to answer.</summary>
        const float Tap = 0.1f, Settle = 0.25f;

        /// <summary>Without lines to read (or with -batchmode), the game runs on its own this long at most.</summary>
        const float Alone = 300f;

        public static int Main(string[] args)
        {
            // As a built game's: the folder beside the program, whose parent is the installation.
            Application.dataPath = Path.Combine(AppContext.BaseDirectory, "AntWorld_Data");
            // A built game's version is baked in when it is built; the stand-in has none of its own, so it takes the
            // version installed with it (sq.version in its folder, which an update rewrites), when there is one.
            string shipped = Path.Combine(AppContext.BaseDirectory, "sq.version");
            if (File.Exists(shipped)) Application.version = File.ReadAllText(shipped).Trim();
            return Run(args, Console.In, Console.Out);
        }

        /// <summary>
        /// The player's run: the logo scene, then lines of input until the game quits or the input ends. The game
        /// reads its own options from the process's command line; args are the player's (-batchmode).
        /// </summary>
        public static int Run(string[] args, TextReader input, TextWriter output)
        {
            var console = Console.Out;
            var logged = new List<string>();
            Action<string> log = line => { lock (logged) logged.Add(line); };
            // Log lines are printed with the screen, not as they come.
            Console.SetOut(TextWriter.Null);
            Engine.Logged += log;
            try
            {
                Engine.Reset();
                Application.isBatchMode = Array.IndexOf(args ?? new string[0], "-batchmode") >= 0;
                Scenes.Register();
                KeepScreen(true);
                Start();
                Show(output, logged);
                bool any = false;
                for (string line; !Application.isBatchMode && !Engine.QuitRequested && (line = input.ReadLine()) != null;)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    any = true;
                    output.WriteLine("> " + line);
                    string said = Do(line);
                    if (said != null) output.WriteLine(said);
                    Show(output, logged);
                }
                // Nobody at the keys: the game goes on by itself (a snapshot run quits when it is done).
                if (!any) Frames(Alone);
                // At the end of the input the game is closed, as a window is: OnApplicationQuit follows.
                if (!Engine.QuitRequested)
                {
                    Application.Quit();
                    Engine.RunFrame(Step);
                }
                KeepScreen(false);
                Show(output, logged, screen: false);
                output.WriteLine("quit");
                return 0;
            }
            finally
            {
                Engine.Logged -= log;
                Console.SetOut(console);
            }
        }

        // The game's [RuntimeInitializeOnLoadMethod]s by the load type they ask for; then the first scene, with
        // AfterSceneLoad between its Awake and its Start, as Unity calls them.
        static void Start()
        {
            var methods = typeof(GameFlow).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(m => m.attribute != null).ToList();
            void Call(RuntimeInitializeLoadType type)
            {
                foreach (var (method, attribute) in methods)
                    if (attribute.loadType == type)
                        try { method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                        catch (Exception e) { Debug.LogException(e); }
            }
            foreach (var type in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                Call(type);
            SceneManager.LoadScene(Scenes.First);
            Action loaded = null;
            loaded = () => { Engine.FrameStarting -= loaded; Call(RuntimeInitializeLoadType.AfterSceneLoad); };
            Engine.FrameStarting += loaded;
            Engine.RunFrame(Step);
        }

        // Unity's player keeps the window mode between runs itself, and the game only reads it from the screen: this one
        // keeps it in a small file of its own in the game's data folder ("Windowed 1280 720"). The first run is full screen.
        static void KeepScreen(bool starting)
        {
            string file = Path.Combine(Application.persistentDataPath, "player-screen.txt");
            if (!starting)
            {
                try { File.WriteAllText(file, (Screen.fullScreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed) + " " + Screen.width + " " + Screen.height); }
                catch (IOException e) { Debug.LogWarning("The window mode could not be kept. " + e.Message); }
                return;
            }
            string[] kept = File.Exists(file) ? File.ReadAllText(file).Split(' ', StringSplitOptions.RemoveEmptyEntries) : new string[0];
            if (kept.Length == 3 && Enum.TryParse(kept[0], out FullScreenMode mode) && int.TryParse(kept[1], out int width) && int.TryParse(kept[2], out int height))
                Screen.SetResolution(width, height, mode);
            else Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.FullScreenWindow);
        }

        // Runs frames for so many seconds, or until the game quits.
        static void Frames(float seconds)
        {
            for (int n = Mathf.Max(1, Mathf.RoundToInt(seconds / Step)); n > 0 && !Engine.QuitRequested; n--) Engine.RunFrame(Step);
        }

        // One line of input: press KEY, hold KEY SECONDS, down KEY, up KEY, move CONTROL X Y SECONDS, click LABEL,
        // wait SECONDS. Keys may be joined with '+'.
        static string Do(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb.ToLowerInvariant())
            {
                case "wait":
                    if (!Seconds(rest, out float wait)) return "(wait how many seconds?)";
                    Frames(wait);
                    return null;
                case "press":
                case "hold":
                    float held = 0f;
                    if (verb.ToLowerInvariant() == "hold")
                    {
                        int last = rest.LastIndexOf(' ');
                        if (last < 0 || !Seconds(rest.Substring(last + 1), out held)) return "(hold which key, for how many seconds?)";
                        rest = rest.Substring(0, last).Trim();
                    }
                    var paths = new List<string>();
                    string pressed = Keys(rest, paths, InputHost.Press);
                    if (pressed != null) return pressed;
                    Frames(held > 0f ? held : Tap);
                    for (int i = paths.Count - 1; i >= 0; i--) InputHost.Release(paths[i]);
                    Frames(Settle);
                    return null;
                case "down":
                case "up":
                    string put = Keys(rest, new List<string>(), verb.ToLowerInvariant() == "down" ? InputHost.Press : InputHost.Release);
                    if (put != null) return put;
                    Frames(Settle);
                    return null;
                case "move":
                    string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 4 || !Number(parts[1], out float x) || !Number(parts[2], out float y) || !Seconds(parts[3], out float moved))
                        return "(move which control, to what x and y, for how many seconds?)";
                    string control = Control(parts[0]) ?? parts[0];
                    try { InputHost.SetVector(control, new Vector2(x, y)); }
                    catch (ArgumentException e) { return "(" + e.Message + ")"; }
                    // A stick stays where it is put; the mouse's delta counts for the next frame only, so it is given
                    // again before each.
                    bool delta = control.EndsWith("/delta", StringComparison.OrdinalIgnoreCase);
                    for (int n = Mathf.Max(1, Mathf.RoundToInt(moved / Step)); n > 0 && !Engine.QuitRequested; n--)
                    {
                        Engine.RunFrame(Step);
                        if (delta && n > 1) InputHost.SetVector(control, new Vector2(x, y));
                    }
                    if (!delta) InputHost.SetVector(control, new Vector2(0f, 0f));
                    Frames(Settle);
                    return null;
                case "click":
                    var button = Find(rest);
                    if (button == null) return "(no button " + rest + " on the screen)";
                    // A click is the mouse's button going down, then up over the button.
                    InputHost.Press("<Mouse>/leftButton");
                    Frames(Tap);
                    InputHost.Release("<Mouse>/leftButton");
                    bool reached = UIHost.Click(button.gameObject);
                    Frames(Settle);
                    return reached ? null : "(" + rest + " could not be clicked)";
                default:
                    return "(say: press KEY, hold KEY SECONDS, down KEY, up KEY, move CONTROL X Y SECONDS, click LABEL, wait SECONDS)";
            }
        }

        // Puts the keys joined with '+' down (or up), into paths; a key that can't be is said, and the keys put down
        // before it are let go.
        static string Keys(string keys, List<string> paths, Action<string> put)
        {
            foreach (string key in keys.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string path = Control(key);
                if (path == null) return "(no key called " + key + ")";
                try { put(path); }
                catch (ArgumentException e)
                {
                    foreach (string done in paths) InputHost.Release(done);
                    return "(" + e.Message + ")";
                }
                paths.Add(path);
            }
            return paths.Count == 0 ? "(which key?)" : null;
        }

        static bool Seconds(string text, out float seconds) => Number(text, out seconds) && seconds >= 0f;

        static bool Number(string text, out float value) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        // A key by its Input System name ("escape", "w", "leftShift", "ctrl", "1") or shown name ("Esc"); a mouse
        // button ("leftButton"); or a whole control path ("<Gamepad>/buttonSouth").
        static string Control(string key)
        {
            if (key.StartsWith("<")) return key;
            var keyboard = Keyboard.current;
            foreach (var control in keyboard.allKeys)
                if (string.Equals(control.name, key, StringComparison.OrdinalIgnoreCase) || string.Equals(control.displayName, key, StringComparison.OrdinalIgnoreCase))
                    return "<Keyboard>/" + control.name;
            foreach (string joined in new[] { "shift", "ctrl", "alt" })
                if (string.Equals(joined, key, StringComparison.OrdinalIgnoreCase)) return "<Keyboard>/" + joined;
            foreach (string button in new[] { "leftButton", "rightButton", "middleButton", "backButton", "forwardButton" })
                if (string.Equals(button, key, StringComparison.OrdinalIgnoreCase)) return "<Mouse>/" + button;
            return null;
        }

        // The button (or toggle) whose label reads so: one a click would work first, else any that shows.
        static Selectable Find(string label)
        {
            bool Named(Selectable s) => s.GetComponentsInChildren<TMP_Text>()
                .Any(t => string.Equals(t.text.Trim(), label, StringComparison.OrdinalIgnoreCase));
            return UIHost.Clickables().FirstOrDefault(Named)
                ?? Object.FindObjectsByType<Selectable>(FindObjectsSortMode.None).FirstOrDefault(s => s.IsActive() && Named(s));
        }

        // What the screen shows: its labels in reading order (a faint one marked dimmed), the pictures of a bubble
        // that is up, and the log lines since the last time.
        static void Show(TextWriter output, List<string> logged, bool screen = true)
        {
            if (screen)
            {
                var texts = UIHost.VisibleTexts().Select(t => t.text.Trim().Replace("\n", " / ") + (Seen(t) < 0.6f ? " (dimmed)" : "")).ToList();
                output.WriteLine("screen: " + (texts.Count > 0 ? string.Join(" | ", texts) : "(nothing)"));
                foreach (var bubble in Object.FindObjectsByType<BubbleScreen>(FindObjectsSortMode.InstanceID))
                {
                    if (bubble.Showing == null || bubble.group.alpha <= 0.01f) continue;
                    var words = new List<string>();
                    for (int i = 0; i < bubble.pictures.Length; i++)
                    {
                        if (!bubble.pictures[i].gameObject.activeSelf) continue;
                        if (words.Count > 0)
                        {
                            string signs = bubble.Showing.signs ?? "";
                            char sign = i - 1 < signs.Length ? signs[i - 1] : '>';
                            words.Add(sign == '=' || sign == '+' ? sign.ToString() : ">");
                        }
                        words.Add(bubble.pictures[i].sprite != null ? bubble.pictures[i].sprite.name : "?");
                    }
                    output.WriteLine("bubble (" + (bubble.Showing.thought ? "thought" : "said") + "): " + string.Join(" ", words));
                }
            }
            lock (logged)
            {
                foreach (string line in logged) output.WriteLine("log: " + line);
                logged.Clear();
            }
        }

        // How strongly a label shows: its own alpha under its canvas groups'.
        static float Seen(TMP_Text text)
        {
            float alpha = text.color.a;
            for (Transform t = text.transform; t != null; t = t.parent)
                foreach (var group in t.GetComponents<CanvasGroup>())
                    if (group.enabled) alpha *= group.alpha;
            return alpha;
        }
    }
}
