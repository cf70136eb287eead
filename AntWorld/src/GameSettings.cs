/*
 * Holds the player's options as one serializable object that is read from and written to a JSON
 * file with Unity's JsonUtility, then handed to the engine and to other game classes. Current
 * loads one shared instance the first time it is read. Load starts from the field defaults,
 * overlays what the file holds, then takes fullscreen from the live screen. Save writes the object
 * back unless ReadOnly is set. Apply and ApplyControls push the values out to audio, quality,
 * lighting, the screen and input.
 */
using System;
using System.IO;
using UnityEngine;

namespace AntWorld
{
        [Serializable]
        public class GameSettings
        {
                
                [Tooltip("Running, or crouching, is switched on by one press of its key and off by the next, instead of being held.")]
                public bool runToggle;
                /// <summary>
                /// Handed to Controls.CrouchSwitches by ApplyControls, like runToggle to
                /// Controls.RunSwitches.
                /// </summary>
                public bool crouchToggle;

                /// <summary>
                /// These defaults survive wherever the file lacks a field, because
                /// FromJsonOverwrite leaves absent fields untouched; fullscreen is replaced by the
                /// live screen state in Load regardless.
                /// </summary>
                public bool fullscreen = true;
                public bool vsync = true;
                public bool shadows = true;
                public bool sound = true;
                public bool music = true;

                
                [Tooltip("The keys and buttons the player has changed, as the Input System writes them down. Empty: none.")]
                public string bindings = "";

                /// <summary>
                /// When true, Save returns without writing; Load still reads the file.
                /// </summary>
                public static bool ReadOnly;
                /// <summary>
                /// A non-empty path here replaces the default settings.json under
                /// Application.persistentDataPath.
                /// </summary>
                public static string FileOverride = "";

                /// <summary>
                /// Clears the static state at startup, so the first read of Current loads from the
                /// default path and Save is allowed.
                /// </summary>
                [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
                static void BeforeTheGameReads ()
                {
                        ReadOnly = false;
                        FileOverride = "";
                        _current = null;
                }

                public static string FilePath =>
                        !string.IsNullOrEmpty(FileOverride) ? FileOverride : Path.Combine(Application.persistentDataPath, "settings.json");

                static GameSettings _current;
                public static GameSettings Current
                {
                        // The file is read only on first access; later changes to the file are not
                        // seen while _current is set.
                        get { return _current ?? (_current = Load()); }
                }

                public static GameSettings Load ()
                {
                        var settings = new GameSettings();
                        try
                        {
                                // A missing file keeps the defaults; a read or parse failure is
                                // logged and keeps whatever fields were already set.
                                if (File.Exists(FilePath))
                                        JsonUtility.FromJsonOverwrite(File.ReadAllText(FilePath), settings);
                        }
                        catch (Exception e) { Debug.LogWarning("AntWorld: could not read the settings. " + e.Message); }

                        // fullscreen follows the actual screen rather than the stored value.
                        settings.ReadScreen();
                        return settings;
                }

                public void Save ()
                {
                        if (ReadOnly) return;
                        // Writes indented JSON; a failure is only logged, and the caller is not
                        // told.
                        try { File.WriteAllText(FilePath, JsonUtility.ToJson(this, true)); }
                        catch (Exception e) { Debug.LogWarning("AntWorld: could not save the settings. " + e.Message); }
                }

                
                public void ReadScreen ()
                {
                        fullscreen = Screen.fullScreen;
                }

                
                public void ApplyControls ()
                {
                        Controls.RunSwitches = runToggle;
                        Controls.CrouchSwitches = crouchToggle;
                        Bindings.Load(bindings);
                }

                
                public void Apply ()
                {
                        // Sound and music are on or off, not levels: the listener volume is either
                        // 1 or 0.
                        AudioListener.volume  = sound ? 1f : 0f;
                        MusicPlayer.Audible   = music;
                        QualitySettings.vSyncCount = vsync ? 1 : 0;

                        // Shadows are changed only on the light set as the render sun, if there is
                        // one.
                        if (RenderSettings.sun != null)
                                RenderSettings.sun.shadows = shadows ? LightShadows.Soft : LightShadows.None;

                        // The resolution is reset only when the mode differs, so repeated Apply
                        // calls leave the window alone; fullscreen takes the display's native
                        // size, windowed a fixed 1280 by 720.
                        if (Screen.fullScreen != fullscreen)
                        {
                                if (fullscreen) Screen.SetResolution(Display.main.systemWidth,
                                                                     Display.main.systemHeight, FullScreenMode.FullScreenWindow);
                                else            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
                        }
                }
        }
}
