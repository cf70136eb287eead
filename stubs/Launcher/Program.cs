// Stand-in for the launcher's update service: `AntWorld.Launcher --update-service <pid>` answers the game's
// WindowsUpdates over standard input and output, with the release packages of a feed folder on this machine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace AntWorld.Launcher
{
    // The game's folder is the launcher's own: it holds sq.version (the installed version, as text) and the game.
    // Update.exe stands one level up, and downloads go to packages/ beside it. ANTWORLD_UPDATE_FEED names the feed
    // folder, which holds AntWorld-<version>.zip packages; ANTWORLD_UPDATE_RATE, when set, paces a download to that
    // many bytes a second.
    static class Program
    {
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static string game, packages, offered, offeredPath, downloaded, downloadedPath, lastPhase;
        static int gamePid, lastPercent;

        static int Main(string[] args)
        {
            if (args.Length != 2 || args[0] != "--update-service" || !int.TryParse(args[1], out gamePid))
            {
                Console.Error.WriteLine("Usage: AntWorld.Launcher --update-service <process id of the game>");
                return 2;
            }
            game = AppContext.BaseDirectory;
            packages = Path.GetFullPath(Path.Combine(game, "..", "packages"));
            Say("ready");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string command = line.Trim();
                try
                {
                    switch (command)
                    {
                        case "quit": return 0;
                        case "check": Check(); break;
                        case "download": Download(); break;
                        case "apply": Apply(); return 0;
                        case "": break;
                        default: throw new InvalidOperationException("unknown command \"" + command + "\".");
                    }
                }
                catch (Exception e)
                {
                    Say("error", message: (command == "check" ? "The update check failed: " : command == "download"
                        ? "The download failed: " : command == "apply" ? "The update failed: " : "The updater failed: ") + e.Message);
                }
            }
            return 0;
        }

        static void Check()
        {
            string installed = File.ReadAllText(Path.Combine(game, "sq.version")).Trim();
            if (!Version.TryParse(installed, out Version current))
                throw new InvalidDataException("sq.version does not hold a version.");
            string feed = Environment.GetEnvironmentVariable("ANTWORLD_UPDATE_FEED");
            if (string.IsNullOrEmpty(feed)) throw new InvalidOperationException("no feed is set (ANTWORLD_UPDATE_FEED).");
            if (!Directory.Exists(feed)) throw new DirectoryNotFoundException("the feed folder " + feed + " is not there.");
            var newest = Directory.GetFiles(feed, "AntWorld-*.zip")
                .Select(path => (path, name: Path.GetFileNameWithoutExtension(path).Substring("AntWorld-".Length)))
                .Select(p => (p.path, p.name, version: Version.TryParse(p.name, out Version v) ? v : null))
                .Where(p => p.version != null && p.version > current)
                .OrderByDescending(p => p.version).FirstOrDefault();
            offered = newest.name;
            offeredPath = newest.path;
            if (offered == null) Say("current", installed);
            else Say("available", offered, bytes: new FileInfo(offeredPath).Length);
        }

        static void Download()
        {
            if (offered == null) throw new InvalidOperationException("there is no update to download.");
            string version = offered, target = Path.Combine(packages, Path.GetFileName(offeredPath));
            long length = new FileInfo(offeredPath).Length, copied = 0;
            long.TryParse(Environment.GetEnvironmentVariable("ANTWORLD_UPDATE_RATE"), out long rate);
            lastPhase = null;
            Directory.CreateDirectory(packages);
            var clock = Stopwatch.StartNew();
            using (var from = File.OpenRead(offeredPath))
            using (var to = File.Create(target))
            {
                var buffer = new byte[16384];
                int read;
                Progress(version, "download", 0, length);
                while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
                {
                    to.Write(buffer, 0, read);
                    copied += read;
                    if (rate > 0) Thread.Sleep(Math.Max(0, (int)(copied * 1000 / rate - clock.ElapsedMilliseconds)));
                    Progress(version, "download", 0.9 * copied / Math.Max(1, length), length);
                }
            }
            // Getting ready: every file of the package must unpack.
            try
            {
                using var zip = ZipFile.OpenRead(target);
                if (zip.Entries.Count == 0) throw new InvalidDataException("it holds no files.");
                for (int i = 0; i < zip.Entries.Count; i++)
                {
                    using (var entry = zip.Entries[i].Open()) entry.CopyTo(Stream.Null);
                    Progress(version, "prepare", 0.9 + 0.1 * (i + 1) / zip.Entries.Count, length);
                }
            }
            catch (InvalidDataException e)
            {
                File.Delete(target);
                throw new InvalidDataException("the package of version " + version + " is damaged (" + e.Message + ")");
            }
            downloaded = version;
            downloadedPath = target;
            Say("downloaded", version);
        }

        static void Apply()
        {
            if (downloaded == null) throw new InvalidOperationException("no update has been downloaded.");
            ProcessStartInfo restart = GameCommand();
            Say("restarting", downloaded);
            try
            {
                using var running = Process.GetProcessById(gamePid);
                if (!running.WaitForExit(60000)) throw new TimeoutException("the game did not close.");
            }
            catch (ArgumentException) { }
            string root = Path.GetFullPath(game);
            using (var zip = ZipFile.OpenRead(downloadedPath))
                foreach (var entry in zip.Entries)
                {
                    string path = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!path.StartsWith(root)) throw new InvalidDataException(entry.FullName + " is outside the game's folder.");
                    if (entry.FullName.EndsWith("/")) { Directory.CreateDirectory(path); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Written aside, then moved over the old file: a file still in use keeps its old contents.
                    entry.ExtractToFile(path + ".new", true);
                    File.Move(path + ".new", path, true);
                }
            File.WriteAllText(Path.Combine(root, "sq.version"), downloaded + "\n");
            Process.Start(restart)?.Dispose();
        }

        // The game's own command: its executable, and on Linux the same arguments in the same folder.
        static ProcessStartInfo GameCommand()
        {
            using var process = Process.GetProcessById(gamePid);
            var start = new ProcessStartInfo(process.MainModule.FileName) { UseShellExecute = false, WorkingDirectory = game };
            string proc = "/proc/" + gamePid + "/";
            if (File.Exists(proc + "cmdline"))
            {
                foreach (string argument in File.ReadAllText(proc + "cmdline").TrimEnd('\0').Split('\0').Skip(1))
                    start.ArgumentList.Add(argument);
                start.WorkingDirectory = new DirectoryInfo(proc + "cwd").ResolveLinkTarget(false)?.FullName ?? game;
            }
            return start;
        }

        // A downloading line whenever the phase or the whole percent changes.
        static void Progress(string version, string phase, double fraction, long bytes)
        {
            int percent = (int)(fraction * 100 + 1e-9);
            if (phase == lastPhase && percent == lastPercent) return;
            lastPhase = phase;
            lastPercent = percent;
            Say("downloading", version, phase: phase, fraction: fraction, bytes: bytes);
        }

        static void Say(string state, string version = null, string message = null, string phase = null,
            double fraction = -1, long bytes = 0)
        {
            var line = new Dictionary<string, object> { ["state"] = state };
            if (version != null) line["version"] = version;
            if (message != null) line["message"] = message;
            if (phase != null) line["phase"] = phase;
            if (fraction >= 0)
            {
                line["progress"] = (int)(fraction * 100 + 1e-9);
                line["fraction"] = Math.Round(fraction, 4);
            }
            if (bytes > 0) line["bytes"] = bytes;
            // Once the game is gone nobody reads the lines.
            try { Console.Out.WriteLine(JsonSerializer.Serialize(line, Json)); }
            catch (IOException) { }
        }
    }
}
