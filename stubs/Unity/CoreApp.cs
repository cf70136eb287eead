// Stand-in for the Unity API (UnityEngine): Application, Debug, Screen, Cursor, QualitySettings, Display, Resources, scenes and attributes.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public static class Application
    {
        static string s_persistentDataPath;
        static string s_dataPath;

        /// <summary>Defaults to $ANTWORLD_DATA, else a per-user folder; the host may set it. Created on first read.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (s_persistentDataPath == null)
                {
                    string env = Environment.GetEnvironmentVariable("ANTWORLD_DATA");
                    s_persistentDataPath = !string.IsNullOrEmpty(env) ? env
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AntWorld");
                }
                Directory.CreateDirectory(s_persistentDataPath);
                return s_persistentDataPath;
            }
            set => s_persistentDataPath = value;
        }

        /// <summary>Defaults to AntWorld_Data beside the program; the host may set it.</summary>
        public static string dataPath
        {
            get => s_dataPath ??= Path.Combine(AppContext.BaseDirectory, "AntWorld_Data");
            set => s_dataPath = value;
        }

        /// <summary>
        /// A fixed "1.0" that the host may overwrite; Unity's Application.version is read-only and
        /// comes from the project's player settings.
        /// </summary>
        public static string version { get; set; } = "1.0";
        /// <summary>
        /// Defaults to true and can be set, whereas Unity's isPlaying is read-only and false in
        /// edit mode.
        /// </summary>
        public static bool isPlaying { get; set; } = true;
        public static bool isBatchMode { get; set; }
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;

        /// <summary>
        /// Only raises a flag that RunFrame acts on by sending OnApplicationQuit; the process keeps
        /// running, unlike a Unity player, which shuts down.
        /// </summary>
        public static void Quit() => Engine.RequestQuit();
    }

    public static class Debug
    {
        public static void Log(object message) => Engine.Log(message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Engine.Log("Warning: " + (message?.ToString() ?? "Null"));
        public static void LogError(object message) => Engine.Log("Error: " + (message?.ToString() ?? "Null"));
        public static void LogException(Exception exception) => Engine.Log("Error: " + exception);
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;

        /// <summary>
        /// Width, height and fullScreen change at once and no window is resized; Unity applies a
        /// resolution change only after the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreenMode != FullScreenMode.Windowed;
        }
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        /// <summary>
        /// Always 1920 by 1080 whatever monitor is attached; in Unity these give the display's
        /// native resolution.
        /// </summary>
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Only stored; it does not pace RunFrame as vSync paces Unity's frames.
        /// </summary>
        public static int vSyncCount { get; set; } = 1;
        /// <summary>
        /// Always Linear, unlike Unity, which reports the project's color space setting.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static class Resources
    {
        /// <summary>Not Unity: the host registers the objects of each Resources folder here, by path.</summary>
        public static readonly Dictionary<string, Object[]> Folders = new Dictionary<string, Object[]>();

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var found = new List<T>();
            // Nothing is read from disk: only objects registered under exactly the trimmed path
            // are found, so "Ants/" and "Ants" give the same result.
            if (Folders.TryGetValue(path.Trim('/'), out var objects))
                foreach (var o in objects) if (o is T t && t != null) found.Add(t);
            return found.ToArray();
        }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponentAttribute : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponentAttribute(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponentAttribute(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddComponentMenuAttribute : Attribute
    {
        /// <summary>
        /// These editor attributes drop their arguments, while Unity's keep them in fields, such as
        /// min and max on RangeAttribute.
        /// </summary>
        public AddComponentMenuAttribute(string menuName) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Not Unity: the host's scene builders by scene name. A load destroys every object not kept
        /// with DontDestroyOnLoad, then runs the builder; Awake/OnEnable of what it makes run after it returns.</summary>
        public static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>();

        static string s_pending;
        static AsyncOperation s_loading;
        static bool s_loadingSeen;

        public static void LoadScene(string sceneName)
        {
            if (!Builders.ContainsKey(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            s_pending = sceneName;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            if (!Builders.ContainsKey(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            s_pending = sceneName;
            s_loading = new AsyncOperation();
            s_loadingSeen = false;
            return s_loading;
        }

        // At the start of a frame: a scene asked for is loaded (an async one after a frame at 0.9, once allowed).
        internal static void RunPending()
        {
            // An async load does no real work in between: it finishes on the second RunFrame after
            // the request, or later while allowSceneActivation stays false.
            if (s_pending == null) return;
            var op = s_loading;
            if (op != null)
            {
                if (!s_loadingSeen) { s_loadingSeen = true; op.m_progress = 0.9f; return; }
                if (!op.allowSceneActivation) return;
            }
            string name = s_pending;
            s_pending = null;
            s_loading = null;
            Engine.DestroySceneObjects();
            if (Builders.TryGetValue(name, out var builder)) Engine.BuildScene(builder);
            if (op != null) { op.m_progress = 1f; op.m_done = true; }
        }

        internal static void ResetState()
        {
            s_pending = null;
            s_loading = null;
        }
    }
}
