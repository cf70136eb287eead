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
        public void NewGameIsSavedAndContinuedOnTheNextStart()
        {
            string data = Path.Combine(Path.GetTempPath(), "antworld-player-" + Guid.NewGuid().ToString("N"));
            string kept = Application.persistentDataPath;
            Application.persistentDataPath = data;
            try
            {
                string first = Play("wait 7", "click New game", "wait 7", "click Let's explore!", "hold w 1", "press Escape",
                    "click Settings", "click Music", "click Back", "click Exit");
                Assert.Contains("screen: Ant World | Continue (dimmed) | New game | Settings | Controls | Exit", first);
                Assert.Contains("screen: Your first steps | A little help before a big adventure.", first);
                Assert.Contains("| Sound | On | Music | Off | Back", first);
                Assert.EndsWith("quit", first.TrimEnd());
                Assert.Contains("\"music\": false", File.ReadAllText(Path.Combine(data, "settings.json")));
                var saved = SaveGame.Parse(File.ReadAllText(Path.Combine(data, "savegame.json")));
                Assert.Equal("bathroom", saved.chapter);
                Assert.Contains("intro=1", saved.story);
                Assert.True(saved.position.z > 1f, "the ant walked forwards before the menu saved");

                string second = Play("press Escape", "wait 7", "click Continue", "press Escape");
                Assert.Contains("screen: Ant World | Continue | New game | Settings | Controls | Exit", second);
                Assert.DoesNotContain("(dimmed)", second.Substring(second.IndexOf("> click Continue", StringComparison.Ordinal)));
                Assert.Contains("> click Continue\nscreen: (nothing)", second.Replace("\r", ""));
            }
            finally
            {
                Application.persistentDataPath = kept;
                Engine.Reset();
                try { Directory.Delete(data, true); } catch (IOException) { }
            }
        }

        static string Play(params string[] lines)
        {
            var output = new StringWriter();
            Assert.Equal(0, Player.Program.Run(new string[0], new StringReader(string.Join("\n", lines)), output));
            return output.ToString();
        }
    }
}
