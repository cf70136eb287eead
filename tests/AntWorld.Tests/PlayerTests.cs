/*
 * Runs the player two ways: in-process through Player.Program.Run, fed a queue of typed lines with
 * its screens written to a string, and as its own program for snapshot runs. Each in-process test
 * runs inside InData, which points Application.persistentDataPath at a fresh temporary folder, so
 * the save and settings one Play leaves are what the next Play in that test starts from. The tests
 * check the screens in that output text and the json files left in the folder.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace AntWorld.Tests
{
    // The player's start (stubs/Player), fed lines as a player would type them: the menu, a new game, the save and the settings.
    [Collection("Engine")]
    public class PlayerTests
    {
        [Fact]
        public void NewGameIsSavedAndContinuedOnTheNextStart() => InData(data =>
        {
            // The first run starts a new game, walks, opens the menu with Escape, turns Music off
            // in Settings and exits; the second Play below starts from the files this leaves.
            string first = Play("wait 7", "click New game", "wait 7", "click Let's explore!", "hold w 1", "press Escape",
                "click Settings", "click Music", "click Back", "click Exit");
            Assert.Contains("screen: Ant World | Continue (dimmed) | New game | Settings | Controls | Exit", first);
            Assert.Contains("screen: Your first steps | A little help before a big adventure.", first);
            Assert.Contains("| Sound | On | Music | Off | Back", first);
            Assert.EndsWith("quit", first.TrimEnd());
            // The settings file is checked as raw text, so this holds only while it is written
            // with that exact spacing.
            Assert.Contains("\"music\": false", File.ReadAllText(Path.Combine(data, "settings.json")));
            var saved = SaveGame.Parse(File.ReadAllText(Path.Combine(data, "savegame.json")));
            Assert.Equal("bathroom", saved.chapter);
            Assert.Contains("intro=1", saved.story);
            Assert.True(saved.position.z > 1f, "the ant walked forwards before the menu saved");

            // With the save in place, Continue is no longer dimmed on the first screen.
            string second = Play("press Escape", "wait 7", "click Continue", "press Escape");
            Assert.Contains("screen: Ant World | Continue | New game | Settings | Controls | Exit", second);
            // IndexOf gives -1 if the click never appears, and Substring then throws, so a missing
            // click fails the test as well.
            Assert.DoesNotContain("(dimmed)", second.Substring(second.IndexOf("> click Continue", StringComparison.Ordinal)));
            // Carriage returns are dropped so the expected text, joined by "\n", matches whatever
            // line endings the output uses.
            Assert.Contains("> click Continue\nscreen: (nothing)", second.Replace("\r", ""));
        });

        [Fact]
        public void TheMenuTellsOfASaveItCannotGoOnWithAndNewGameAsksFirst() => InData(data =>
        {
            Directory.CreateDirectory(data);
            // A save carrying saveRevision 9 leaves Continue dimmed and shows the notice of a
            // newer game.
            File.WriteAllText(Path.Combine(data, "savegame.json"), "{\"world\":2,\"saveRevision\":9,\"position\":{\"x\":0,\"y\":0,\"z\":0}}");
            Assert.Contains("Continue (dimmed) | New game | Settings | Controls | Exit | Your saved game is from a newer Ant World.", Play("wait 7"));
            // A slot loaded in its place becomes the save, and the notice goes with the newer one.
            var slot = SaveGame.Parse("{\"world\":2,\"saveRevision\":4,\"position\":{\"x\":0,\"y\":0,\"z\":0},\"rotation\":{\"w\":1}}");
            // Slot 0 is written with a 1x1 PNG as its picture; the out value is not needed.
            Assert.True(SaveSlots.Write(0, slot, new Texture2D(1, 1).EncodeToPNG(), 1, out _));
            // Loading the slot makes it the save, so after Escape the menu offers Continue again
            // and the newer-save notice is gone.
            string loaded = Play("wait 7", "press ctrl+o", "click 01", "click Load adventure", "press Escape").Replace("\r", "");
            Assert.Contains("> press Escape\nscreen: Ant World | Continue | New game | Settings | Controls | Exit | Watch", loaded);
            // Text that is not json gives the could-not-read notice instead.
            File.WriteAllText(Path.Combine(data, "savegame.json"), "{ not a save");
            Assert.Contains("Exit | The saved game could not be read. It has been left as it is.", Play("wait 7"));

            string saved = "{\"world\":2,\"saveRevision\":4,\"position\":{\"x\":0,\"y\":0,\"z\":0},\"story\":[\"intro=1\"]}";
            File.WriteAllText(Path.Combine(data, "savegame.json"), saved);
            float savedAt = 0f;
            // The callback runs once the lines run out, before the game closes, so savedAt is the
            // position play saved by itself; the save began at z 0.
            string asked = Play(() => savedAt = SaveGame.Parse(File.ReadAllText(Path.Combine(data, "savegame.json"))).position.z,
                "wait 7", "click New game", "click No", "click Continue", "hold w 1", "wait 10");
            asked = asked.Replace("\r", "");
            Assert.Contains("Start a new game? | New game | The adventure you have saved will be lost.", asked);
            Assert.Contains("> click No\nscreen: Ant World | Continue | New game", asked);
            Assert.True(savedAt > 1f, "saved every few seconds while playing, before the game is closed");
        });

        [Fact]
        public void TheKeysAloneWorkTheMenusTheMouseTurnsTheAntAPictureWithAltChangesWhoIsPlayedAndTheWindowIsKept() => InData(data =>
        {
            // Enter starts a new game, Escape skips the opening, Enter leaves the guide; the mouse turns the ant a quarter
            // right and tilts the camera, and the walk goes the new way.
            string first = Play("wait 7", "press enter", "press Escape", "press enter", "move <Mouse>/delta 30 -20 0.5", "hold w 1",
                "press Escape", "click New game", "press enter", "click Settings", "press downArrow", "press enter", "click Fullscreen",
                "click Back", "click Exit").Replace("\r", "");
            string save = Path.Combine(data, "savegame.json");
            var saved = SaveGame.Parse(File.ReadAllText(save));
            // The mouse turn means holding w walks along x, not z.
            Assert.True(saved.position.x > 1f && Mathf.Abs(saved.position.z) < 0.5f, "walked to the right: " + saved.position);
            Assert.True(saved.cameraPitch > 17.5f);
            // "Start a new game?" is answered No by Enter; in Settings the arrows and Enter switch the row below.
            Assert.Contains("> press enter\nscreen: Ant World | Continue | New game | Settings", first);
            Assert.Contains("> press enter\nscreen: Settings | Fullscreen | On | Vsync | Off", first);

            // Started again, the window is as it was left; Roll, who has joined, is played by his picture with Alt held.
            File.WriteAllText(save, File.ReadAllText(save).Replace("\"intro=1\"", "\"intro=1\",\"party.roll=1\""));
            // With Alt held, clicking 2 plays the second member; the save then names him as
            // selected.
            string second = Play("wait 7", "click Settings", "click Back", "click Continue", "down alt", "click 2", "up alt");
            Assert.Contains("screen: Settings | Fullscreen | Off", second);
            Assert.Equal("roll", SaveGame.Parse(File.ReadAllText(save)).party.selected);
        });

        [Fact]
        public void SnapshotRunsWriteTheirPictureOrTheOpeningsFrameTimesAndQuit()
        {
            string data = Stage.TempPath("snapshot");
            Directory.CreateDirectory(data);
            try
            {
                string shot = Path.Combine(data, "shot.png"), times = Path.Combine(data, "times.txt");
                // The -map snapshot is checked only by the first four bytes of the PNG signature.
                Start(data, "-snapshot", shot, "-map");
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shot)[..4]);
                Start(data, "-snapshot", shot, "-opening", "1", "-frames", times);
                // The times file must open with a line for second 00 at 16.7 ms a frame.
                Assert.Matches(@"^second 00: \d+ frames, 16\.7 ms each", File.ReadAllText(times));
            }
            finally { Directory.Delete(data, true); }
        }

        // The player's data (Application.persistentDataPath) in a folder of the test's own while it runs.
        static void InData(Action<string> test)
        {
            string data = Stage.TempPath("player");
            // The real path is kept and put back in finally, even when the test fails.
            string kept = Application.persistentDataPath;
            Application.persistentDataPath = data;
            try { test(data); }
            finally
            {
                Application.persistentDataPath = kept;
                Engine.Reset();
                // A folder that cannot be removed is left behind rather than failing the test.
                try { Directory.Delete(data, true); } catch (IOException) { }
            }
        }

        // The player as its own program, with a command line of its own; it must quit by itself.
        static void Start(string data, params string[] args)
        {
            // The player program is looked for beside the test assembly, with .exe on Windows.
            var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "AntWorld.Player.exe" : "AntWorld.Player"))
                { RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (string arg in args) start.ArgumentList.Add(arg);
            start.Environment["ANTWORLD_DATA"] = data;
            using var player = System.Diagnostics.Process.Start(start);
            // Standard input is closed at once so the player reads no lines; its output is read to
            // the end before waiting, so a full pipe cannot hold it up.
            player.StandardInput.Close();
            player.StandardOutput.ReadToEnd();
            // It gets 60 seconds to quit, and must exit with code 0.
            Assert.True(player.WaitForExit(60000), "the snapshot run quits by itself");
            Assert.Equal(0, player.ExitCode);
        }

        static string Play(params string[] lines) => Play(null, lines);

        // atTheEnd runs when the player asks for a line after the last, before it closes the game.
        static string Play(Action atTheEnd, params string[] lines)
        {
            var output = new StringWriter();
            // No command-line arguments; a run that does not return 0 fails here.
            Assert.Equal(0, Player.Program.Run(new string[0], new Lines(lines, atTheEnd), output));
            return output.ToString();
        }

        sealed class Lines : TextReader
        {
            readonly System.Collections.Generic.Queue<string> _lines;
            readonly Action _atTheEnd;

            public Lines(string[] lines, Action atTheEnd) { _lines = new System.Collections.Generic.Queue<string>(lines); _atTheEnd = atTheEnd; }

            /// <summary>
            /// Gives the queued lines in order; once they are gone, every further call runs
            /// atTheEnd again and returns null.
            /// </summary>
            public override string ReadLine()
            {
                if (_lines.Count > 0) return _lines.Dequeue();
                _atTheEnd?.Invoke();
                return null;
            }
        }
    }
}
