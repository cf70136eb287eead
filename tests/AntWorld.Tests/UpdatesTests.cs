/*
 * Drives the game's WindowsUpdates panel against the launcher copied from the test output, over
 * three feeds: empty, holding a good 1.1.0 zip, and holding a damaged 1.2.0 package. A temporary
 * install is laid out with an Update.exe at the root, a game folder holding the version file and
 * launcher, and a feed folder named by ANTWORLD_UPDATE_FEED. Open builds the panel on a minimal
 * GameFlow. Until runs engine frames until the status text reaches the awaited state. The finally
 * block puts back every global the test changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AntWorld.Tests
{
    // The stand-in launcher's update service (stubs/Launcher), driven through the game's own WindowsUpdates.
    [Collection("Engine")]
    public class UpdatesTests
    {
        [Fact]
        public void PanelFollowsTheServiceFromCheckToDownloadAndABrokenPackage()
        {
            string root = Stage.TempPath("updates");
            string game = Path.Combine(root, "game"), feed = Path.Combine(root, "feed");
            Directory.CreateDirectory(game);
            Directory.CreateDirectory(feed);
            // The root gets an empty Update.exe, and the game folder gets a version file reading
            // 1.0.0, which the panel reports as the current version.
            File.WriteAllText(Path.Combine(root, "Update.exe"), "");
            File.WriteAllText(Path.Combine(game, "sq.version"), "1.0.0\n");
            foreach (string file in new[] { ".dll", ".runtimeconfig.json", ".deps.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, "AntWorld.Launcher" + file), Path.Combine(game, "AntWorld.Launcher" + file));
            // Off Windows the launcher has no .exe suffix, but it is copied under the .exe name
            // either way.
            File.Copy(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "AntWorld.Launcher.exe" : "AntWorld.Launcher"),
                Path.Combine(game, "AntWorld.Launcher.exe"));
            string dataPath = Application.dataPath;
            var log = new List<string>();
            // Only updater lines are kept, with the 19-character prefix "Ant World updater: " cut
            // off, so the log holds bare events such as "ready".
            Action<string> logged = line => { if (line.StartsWith("Ant World updater: ")) log.Add(line.Substring(19)); };
            Engine.Logged += logged;
            Environment.SetEnvironmentVariable("ANTWORLD_UPDATE_FEED", feed);
            // dataPath is pointed into the game folder so that the updater finds the install laid
            // out above.
            Application.dataPath = Path.Combine(game, "AntWorld_Data");
            try
            {
                Engine.Reset();
                Transform panel = Open();
                Assert.Equal("You're up to date. Version 1.0.0.", Until(panel, s => s.StartsWith("You're")));
                // Each phase builds its panel anew with Open after Engine.Reset, so no status
                // carries over from the last phase.
                Engine.Reset();

                string package = Path.Combine(root, "package");
                Directory.CreateDirectory(package);
                File.WriteAllText(Path.Combine(package, "notes.txt"), "Fresh trails ahead");
                ZipFile.CreateFromDirectory(package, Path.Combine(feed, "AntWorld-1.1.0.zip"));
                // Clearing the log limits the check below to this phase, from ready to downloaded.
                log.Clear();
                panel = Open();
                Assert.StartsWith("Version 1.1.0 is available.", Until(panel, s => s.StartsWith("Version")));
                panel.Find("DownloadUpdate").GetComponent<Button>().onClick.Invoke();
                Assert.Equal("Version 1.1.0 is ready.", Until(panel, s => s.EndsWith("ready.")));
                Assert.Equal("Restart and update", panel.Find("DownloadUpdate").GetComponentInChildren<TMP_Text>(true).text);
                Assert.Equal(new[] { "ready", "available 1.1.0", "downloading 1.1.0", "downloaded 1.1.0" }, log);
                // The downloaded package must match the feed's zip byte for byte, under
                // root/packages.
                Assert.Equal(File.ReadAllBytes(Path.Combine(feed, "AntWorld-1.1.0.zip")),
                    File.ReadAllBytes(Path.Combine(root, "packages", "AntWorld-1.1.0.zip")));
                Engine.Reset();

                // A file with a zip name but no zip contents is still offered as available. Only
                // the download finds it damaged, and it keeps nothing in packages.
                File.WriteAllText(Path.Combine(feed, "AntWorld-1.2.0.zip"), "not a zip");
                panel = Open();
                Assert.StartsWith("Version 1.2.0 is available.", Until(panel, s => s.StartsWith("Version")));
                panel.Find("DownloadUpdate").GetComponent<Button>().onClick.Invoke();
                Assert.StartsWith("The download failed: the package of version 1.2.0 is damaged",
                    Until(panel, s => s.StartsWith("The download")));
                Assert.False(File.Exists(Path.Combine(root, "packages", "AntWorld-1.2.0.zip")));
            }
            finally
            {
                // This runs whether or not an assertion failed, so a failure does not leave the
                // feed variable, dataPath or log handler behind for later tests.
                Engine.Reset();
                Engine.Logged -= logged;
                Application.dataPath = dataPath;
                Environment.SetEnvironmentVariable("ANTWORLD_UPDATE_FEED", null);
                Directory.Delete(root, true);
            }
        }

        // The least of a GameFlow that WindowsUpdates builds its panel from, kept inactive so that its Awake does not run.
        static Transform Open()
        {
            var host = new GameObject("Flow");
            host.SetActive(false);
            var flow = host.AddComponent<GameFlow>();
            // WindowsUpdates puts its UpdatesPanel under menu, which is where the Find at the end
            // looks.
            flow.menu = new GameObject("Menu", typeof(RectTransform), typeof(CanvasGroup)).GetComponent<CanvasGroup>();
            var settings = new GameObject("Settings", typeof(RectTransform), typeof(Image), typeof(Button));
            // The settings button gets a TextMeshPro label child.
            new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(settings.transform, false);
            flow.settingsButton = settings.GetComponent<Button>();
            flow.splashTitle = new GameObject("Title", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            new GameObject("Updates").AddComponent<WindowsUpdates>().Initialize(flow);
            // This is null if no panel was built, and the Find calls in Until would then throw.
            return flow.menu.transform.Find("UpdatesPanel");
        }

        static string Until(Transform panel, Func<string, bool> done)
        {
            var status = panel.Find("UpdateStatus").GetComponent<TMP_Text>();
            var clock = Stopwatch.StartNew();
            // Each pass runs one 1/60 s engine frame and sleeps 10 ms to give the launcher process
            // time. After 30 s of wall time it stops and returns the text as it stands, so a stuck
            // state fails the assertion with the actual status instead of hanging.
            while (!done(status.text) && clock.Elapsed.TotalSeconds < 30)
            {
                Engine.RunFrame(1 / 60f);
                Thread.Sleep(10);
            }
            return status.text;
        }
    }
}
