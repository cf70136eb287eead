using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
namespace AntWorld.Setup;

/// <summary>
/// What ships with the setup, in the setup's own folder: setup.json, and payload/, the game's
/// files in the layout they are installed in.
/// </summary>
internal sealed class SetupMetadata
{
    /// <summary>
    /// The version of Ant World in the payload. Named as the JSON key.
    /// </summary>
    public string version = "";
}

/// <summary>
/// The installer's work, apart from its screens: checks a folder, lays the game into it,
/// registers it with Windows and starts it. Needs no WPF.
/// </summary>
internal sealed class SetupSession
{
    /// <summary>
    /// The layout the game's updater checks: the game's folder ("current") holds the launcher and
    /// sq.version, and Update.exe sits one level up, in the folder the player chose.
    /// </summary>
    private static readonly string[] Layout = { "Update.exe", Path.Combine("current", "AntWorld.Launcher.exe"), Path.Combine("current", "sq.version") };
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AntWorld";
    private readonly string payload;

    /// <summary>
    /// Under the user's own local application data, so no administrator password is needed.
    /// </summary>
    internal string DefaultInstallPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AntWorld");
    internal SetupMetadata Metadata { get; }
    internal string LogPath { get; } = Path.Combine(Path.GetTempPath(), "Ant World Setup.log");

    /// <summary>
    /// source is the folder holding setup.json and payload/; by default the setup's own folder.
    /// </summary>
    internal SetupSession(string? source = null)
    {
        source ??= AppContext.BaseDirectory;
        payload = Path.Combine(source, "payload");
        Metadata = JsonSerializer.Deserialize<SetupMetadata>(File.ReadAllText(Path.Combine(source, "setup.json")), new JsonSerializerOptions { IncludeFields = true })
            ?? throw new InvalidDataException("setup.json is empty.");
    }

    /// <summary>
    /// Quotes one argument so that CommandLineToArgvW reads it back unchanged: backslashes are
    /// doubled only where a quote follows them, and quotes are escaped.
    /// </summary>
    internal static string Quote(string argument)
    {
        var quoted = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in argument)
        {
            if (c == '\\') { slashes++; continue; }
            quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
            slashes = 0;
        }
        // The closing quote follows, so trailing backslashes are doubled too.
        return quoted.Append('\\', slashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// Throws, with a message a player can read, when the folder can't take Ant World. The folder
    /// is created only once everything else has passed.
    /// </summary>
    internal void Validate(string path)
    {
        Log("Checking " + path);
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw Fail("\"" + path + "\" is not a full folder path. Choose a folder such as " + DefaultInstallPath + ".");
        if (Running(path)) throw Logged(new GameRunningException());
        long needed = PayloadFiles().Sum(f => f.Length), free = FreeSpace(path);
        if (needed > free)
            throw Fail("There's not enough space in this folder. Ant World needs " + Megabytes(needed) + " and only " + Megabytes(free) + " is free. Choose another home for Ant World and try again.");
        try
        {
            Directory.CreateDirectory(path);
            using (new FileStream(Path.Combine(path, ".setup-probe"), FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            Log(x.ToString());
            throw Fail("Ant World can't save its files in this folder. Choose a folder of your own, such as " + DefaultInstallPath + ".");
        }
    }

    /// <summary>
    /// Lays the payload into the folder on a worker thread, then registers the uninstall entry.
    /// The fraction rises with the bytes copied and reaches 1 when all is done.
    /// </summary>
    internal Task InstallAsync(string path, IProgress<InstallProgress> progress) => Task.Run(() =>
    {
        try
        {
            Log("Installing Ant World " + Metadata.version + " into " + path);
            progress.Report(new InstallProgress("Preparing the trail", 0));
            if (Running(path)) throw new GameRunningException();
            var files = PayloadFiles();
            long total = files.Sum(f => f.Length), copied = 0;
            // Files of an earlier version must not linger beside the new ones.
            string game = Path.Combine(path, "current");
            if (Directory.Exists(game)) Directory.Delete(game, true);
            foreach (var file in files)
            {
                string target = Path.Combine(path, Path.GetRelativePath(payload, file.FullName));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                file.CopyTo(target, true);
                copied += file.Length;
                progress.Report(new InstallProgress("Unpacking your world", total == 0 ? .95 : .95 * copied / total));
            }
            progress.Report(new InstallProgress("The last little touches", .95));
            Register(path, total);
            progress.Report(new InstallProgress("The last little touches", 1));
            Log("Installed " + files.Length + " files.");
        }
        catch (Exception x)
        {
            Log(x.ToString());
            throw;
        }
    });

    /// <summary>
    /// Starts the installed game through its launcher. Throws when it is missing or won't start.
    /// </summary>
    internal void Launch(string path)
    {
        string launcher = Path.Combine(path, Layout[1]);
        Log("Starting " + launcher);
        if (!File.Exists(launcher)) throw Fail("Ant World's launcher is missing from " + path + ". Install Ant World again.");
        using (Process.Start(new ProcessStartInfo(launcher) { WorkingDirectory = Path.GetDirectoryName(launcher)!, UseShellExecute = false })) { }
    }

    /// <summary>
    /// A process of any user that can't be read is skipped: the game runs as the player.
    /// </summary>
    private static bool Running(string path)
    {
        string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcesses())
            using (process)
                try { if (process.MainModule?.FileName.StartsWith(folder, StringComparison.OrdinalIgnoreCase) == true) return true; }
                catch (Exception) { }
        return false;
    }

    private FileInfo[] PayloadFiles()
    {
        if (!Layout.All(f => File.Exists(Path.Combine(payload, f))))
            throw Fail("This setup is missing Ant World's files. Download the installer again.");
        return new DirectoryInfo(payload).GetFiles("*", SearchOption.AllDirectories);
    }

    /// <summary>
    /// Measured on the nearest folder that exists. Unknown space (a network share) is not
    /// counted against the folder.
    /// </summary>
    private static long FreeSpace(string path)
    {
        string? existing = path;
        while (existing != null && !Directory.Exists(existing)) existing = Path.GetDirectoryName(existing);
        try { return existing == null ? long.MaxValue : new DriveInfo(existing).AvailableFreeSpace; }
        catch (ArgumentException) { return long.MaxValue; }
    }

    private static string Megabytes(long bytes) => Math.Ceiling(bytes / 1048576.0).ToString("N0") + " MB";

    /// <summary>
    /// The entry Windows Settings lists under installed apps. Uninstalling goes through Update.exe.
    /// </summary>
    private void Register(string path, long bytes)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", "Ant World");
        key.SetValue("DisplayVersion", Metadata.version);
        key.SetValue("DisplayIcon", Path.Combine(path, Layout[1]));
        key.SetValue("InstallLocation", path);
        key.SetValue("UninstallString", Quote(Path.Combine(path, Layout[0])) + " --uninstall");
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, bytes / 1024), Microsoft.Win32.RegistryValueKind.DWord);
        key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
        Log("Registered the uninstall entry.");
    }

    private Exception Fail(string message) => Logged(new InvalidOperationException(message));
    private Exception Logged(Exception x) { Log(x.Message); return x; }
    private void Log(string line)
    {
        try { File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine); }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
    }
}
