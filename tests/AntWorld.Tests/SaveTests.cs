/*
 * Checks how SaveGame reads, upgrades and writes the save file. Each test works in its own
 * SaveFolder, which is disposed after the test. The Open helper puts raw JSON at SaveGame.FilePath
 * and opens it with a fixed door position and rotation, so each case can be checked through the
 * Problem that Open reports.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace AntWorld.Tests
{
    public class SaveTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh folder, disposed
        /// through Dispose when that test ends.
        /// </summary>
        readonly SaveFolder _saves = new SaveFolder("save");
        readonly Vector3 _door = new Vector3(1, 0, 2);

        public void Dispose() => _saves.Dispose();

        SaveGame Open(string text, out SaveGame.Problem problem)
        {
            // Null text writes nothing, so in a fresh folder the first call opens with no save
            // file present.
            if (text != null) File.WriteAllText(SaveGame.FilePath, text);
            return SaveGame.Open(_door, Quaternion.identity, out problem);
        }

        [Fact]
        public void OpenTellsWhatIsWrongWithTheFile()
        {
            Assert.Null(Open(null, out var problem));
            Assert.Equal(SaveGame.Problem.None, problem);

            // Unreadable text yields no game, and the file is left on disk exactly as it was
            // rather than overwritten.
            Assert.Null(Open("{ not a save", out problem));
            Assert.Equal(SaveGame.Problem.Unreadable, problem);
            Assert.Equal("{ not a save", File.ReadAllText(SaveGame.FilePath));

            // A newer revision and a different world number both still return a game, and only the
            // Problem tells them apart.
            Assert.NotNull(Open("{\"world\":2,\"saveRevision\":9,\"position\":{\"x\":0,\"y\":0,\"z\":0}}", out problem));
            Assert.Equal(SaveGame.Problem.Newer, problem);

            Assert.NotNull(Open("{\"world\":1,\"saveRevision\":4,\"position\":{\"x\":0,\"y\":0,\"z\":0}}", out problem));
            Assert.Equal(SaveGame.Problem.OtherWorld, problem);
        }

        [Fact]
        public void RevisionZeroIsBroughtUpToDateWithACopyKept()
        {
            string old = "{\"world\":2,\"saveRevision\":0,\"position\":{\"x\":5,\"y\":0,\"z\":5},\"items\":[\"hook\"],\"story\":[\"out=1\",\"roll=4\"]}";
            var game = Open(old, out var problem);

            Assert.Equal(SaveGame.Problem.None, problem);
            Assert.Equal(SaveGame.CurrentRevision, game.saveRevision);
            // The saved position (5,0,5) is not kept, and the game comes back at the door passed
            // to Open.
            Assert.Equal(_door, game.position);
            Assert.Equal(new[] { "hook", "swab", "cork" }, game.items);
            Assert.Contains("roll=2", game.story);
            Assert.DoesNotContain("out=1", game.story);
            // The untouched original text is kept in the save folder under a name carrying the
            // revision it predates.
            Assert.Equal(old, File.ReadAllText(Path.Combine(_saves.Folder, "savegame.before-revision-4.json")));

            // Opening again reads what the first open left behind, so an equal story shows the
            // upgraded marks come back the same.
            var again = SaveGame.Open(_door, Quaternion.identity, out problem);
            Assert.Equal(SaveGame.Problem.None, problem);
            Assert.Equal(game.story, again.story);
        }

        [Fact]
        public void WriteReplacesTheFileWithWhatReadsBack()
        {
            var game = new SaveGame { world = 2, saveRevision = 4, position = new Vector3(3, 1, 4), story = new[] { "chapter=1" } };
            Assert.True(game.Write());
            game.position = Vector3.one;
            // The second Write must replace the first file, so the parsed copy shows the later
            // position and no leftover .writing file.
            Assert.True(game.Write());

            var read = SaveGame.Parse(File.ReadAllText(SaveGame.FilePath));
            Assert.Equal(Vector3.one, read.position);
            Assert.Equal(new[] { "chapter=1" }, read.story);
            Assert.False(File.Exists(SaveGame.FilePath + ".writing"));
        }
    }
}
