/*
 * Tests SetupSession against a throwaway folder that each test builds from scratch: setup.json,
 * plus a payload with Update.exe at its top and the launcher, sq.version and a data file under
 * current. Validate must refuse a relative path, a path under a regular file, a drive with too
 * little space, and a folder a game is running from. InstallAsync must copy the payload in the
 * same layout, drop files left by an earlier install, report ordered progress and write the log.
 * Quote is checked against the Windows argument rules by round-tripping through a real printf.
 * Some tests start /bin/sleep and printf, so they need a Unix-like host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace AntWorld.Setup.Tests
{
    /// <summary>
    /// Each test gets its own setup folder: setup.json and a small payload in the installed layout.
    /// </summary>
    public sealed class SetupSessionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets its own
        /// unique folder, and Dispose deletes it recursively afterwards.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("antworld-setup-").FullName;
        private readonly SetupSession session;

        public SetupSessionTests()
        {
            File.WriteAllText(Path.Combine(root, "setup.json"), "{ \"version\": \"1.2.3\" }");
            Lay("payload/Update.exe", "updater");
            Lay("payload/current/AntWorld.Launcher.exe", "launcher");
            Lay("payload/current/sq.version", "1.2.3");
            Lay("payload/current/AntWorld_Data/level0", "level");
            // The session is built only after the payload is laid, so that every test sees the
            // same complete payload.
            session = new SetupSession(root);
        }

        public void Dispose() => Directory.Delete(root, true);

        [Fact]
        public void Validate_refuses_a_folder_that_cannot_take_the_game()
        {
            // A relative path such as Games/Ant World is refused before anything is checked on
            // disk.
            Assert.Contains("not a full folder path", Assert.Throws<InvalidOperationException>(() => session.Validate(Path.Combine("Games", "Ant World"))).Message);
            // No one, root included, can make a folder inside a regular file.
            string file = Lay("notes.txt", "");
            Assert.Contains("can't save its files", Assert.Throws<InvalidOperationException>(() => session.Validate(Path.Combine(file, "Ant World"))).Message);
            // A sparse file makes what is installed larger than the drive's free space.
            using (var huge = File.Create(Path.Combine(root, "payload", "current", "huge.assets")))
                huge.SetLength(new DriveInfo(root).AvailableFreeSpace + (1L << 30));
            string folder = Path.Combine(root, "Ant World");
            Assert.Contains("not enough space", Assert.Throws<InvalidOperationException>(() => session.Validate(folder)).Message);
            // A refused install must leave no trace: the target folder is not created.
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public async Task InstallAsync_lays_the_payload_in_the_updaters_layout()
        {
            string folder = Path.Combine(root, "Ant World");
            // The stale file sits in the target's current folder before the install. The check
            // further down shows that the install replaces current rather than merging into it.
            Lay("Ant World/current/stale.assets", "from an earlier version");
            var reports = new Reports();
            session.Validate(folder);
            await session.InstallAsync(folder, reports);

            Assert.Equal("updater", File.ReadAllText(Path.Combine(folder, "Update.exe")));
            Assert.Equal("launcher", File.ReadAllText(Path.Combine(folder, "current", "AntWorld.Launcher.exe")));
            Assert.Equal("1.2.3", File.ReadAllText(Path.Combine(folder, "current", "sq.version")));
            Assert.Equal("level", File.ReadAllText(Path.Combine(folder, "current", "AntWorld_Data", "level0")));
            Assert.False(File.Exists(Path.Combine(folder, "current", "stale.assets")));
            // Every report must carry a Fraction (the ! would throw otherwise). The fractions must
            // never go down, and the last one must be exactly 1.
            var fractions = reports.Select(r => r.Fraction!.Value).ToList();
            Assert.Equal(fractions.OrderBy(f => f), fractions);
            Assert.Equal(1, fractions[^1]);
            Assert.All(reports, r => Assert.NotEmpty(r.Message));
            Assert.Contains("Installed", File.ReadAllText(session.LogPath));
        }

        [Fact]
        public async Task A_game_running_from_the_folder_stops_validation_and_install()
        {
            // The fake game lives at current/AntWorld.exe inside the target, where a real install
            // would put it.
            string folder = Path.Combine(root, "Ant World"), game = Path.Combine(folder, "current", "AntWorld.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(game)!);
            // sleep, copied into the game's folder, stands in for a game that keeps running.
            File.Copy("/bin/sleep", game);
            // With the argument 60 the copied sleep runs for a minute, long enough to outlast both
            // checks. The finally kills it and waits, so a failing assert leaves no process
            // behind.
            using var process = Process.Start(game, "60");
            try
            {
                Assert.Throws<GameRunningException>(() => session.Validate(folder));
                // InstallAsync must refuse too, not only Validate; the exception surfaces from the
                // returned task.
                await Assert.ThrowsAsync<GameRunningException>(() => session.InstallAsync(folder, new Reports()));
            }
            finally { process.Kill(); process.WaitForExit(); }
        }

        [Theory]
        [InlineData(@"C:\Program Files\Ant World\setup.log", @"""C:\Program Files\Ant World\setup.log""")]
        [InlineData(@"C:\Ant ""World""\", @"""C:\Ant \""World\""\\""")]
        [InlineData(@"two\\""quoted", @"""two\\\\\""quoted""")]
        public void Quote_gives_one_argument_by_the_Windows_rules(string argument, string quoted)
        {
            // Backslashes stay single unless a quote follows them. So C:\Ant "World"\ gets each
            // inner quote escaped as \", and its trailing backslash doubled to \\ before the
            // closing quote. In two\\"quoted, the two backslashes before the quote become four,
            // followed by \".
            Assert.Equal(quoted, SetupSession.Quote(argument));
            // .NET splits Arguments by the same rules on Linux, so printf gets the argument back whole.
            var printf = Process.Start(new ProcessStartInfo("printf", "%s " + quoted) { RedirectStandardOutput = true })!;
            Assert.Equal(argument, printf.StandardOutput.ReadToEnd());
            printf.WaitForExit();
        }

        /// <summary>
        /// Writes text to a file under root, creating any folders on the way, and returns its full
        /// path.
        /// </summary>
        private string Lay(string name, string text)
        {
            string path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Collects every progress report in order. Report takes a lock so that reports from any
        /// thread are added one at a time; the list is read only after the install has been
        /// awaited.
        /// </summary>
        private sealed class Reports : List<InstallProgress>, IProgress<InstallProgress>
        {
            public void Report(InstallProgress value) { lock (this) Add(value); }
        }
    }
}
