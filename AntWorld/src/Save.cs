/*
 * Saves and restores the game state as JSON, through one main save file and six numbered slot
 * files. Open reads the main file once, sorts out what is wrong with it, and brings older
 * revisions up to date: revisions 1 to 3 are stamped in place, and revision 0 or below goes
 * through SaveMigration. Open also remembers the original text so that the next Write first keeps
 * a copy of it. Every write goes to a temporary file, is read back and checked, and only then
 * replaces the real file. Static state (FileOverride, ReadOnly, OutsideRestarted and the
 * remembered text) is reset at subsystem registration; SaveSlots wraps a copy of a SaveGame with a
 * format number, a level, a UTC time and a base64 picture, and checks it on both reading and
 * writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace AntWorld
{
    [Serializable]
    public class SaveGame
    {
        /// <summary>
        /// Open reports a save with any other world as Problem.OtherWorld, and SaveSlots.Validate
        /// rejects it.
        /// </summary>
        public const int CurrentWorld = 2;
        /// <summary>
        /// Lower revisions are brought up to this one on load; a higher one is reported as
        /// Problem.Newer and left untouched.
        /// </summary>
        public const int CurrentRevision = 4;
        /// <summary>
        /// Becomes true when an upgrade from revision 1 or 2 drops "ext." story entries. Open
        /// clears it first, and SaveSlots.TryLoad sets it only when a load succeeds.
        /// </summary>
        public static bool OutsideRestarted;

        /// The save file; "-savefile <path>" on the command line names another one.
        public static string FilePath
        {
            get
            {
                // An empty or null override falls back to savegame.json in Unity's persistent data
                // folder.
                return string.IsNullOrEmpty(FileOverride)
                    ? Path.Combine(Application.persistentDataPath, "savegame.json")
                    : FileOverride;
            }
        }
        /// <summary>
        /// Filled in by BeforeTheGameReads from the command line.
        /// </summary>
        public static string FileOverride = "";

        /// <summary>
        /// A failed delete is ignored, so the file may still exist afterwards.
        /// </summary>
        public static void Clear() { try { File.Delete(FilePath); } catch (Exception) { } }

        /// <summary>
        /// Runs before the first scene loads and resets every static field, so values from an
        /// earlier play session do not carry over. If "-savefile" is the last argument, no path
        /// follows it and the override stays empty.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void BeforeTheGameReads()
        {
            ReadOnly = false; FileOverride = ""; OutsideRestarted = false;
            _foundAs = null;
            _found = null;
            var args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, "-savefile");
            if (at >= 0 && at + 1 < args.Length) FileOverride = args[at + 1];
        }

        /// <summary>
        /// A plain read with no world, revision or format checks and no Remember call; returns null
        /// both when the file is missing and when reading fails.
        /// </summary>
        public static SaveGame Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                return JsonUtility.FromJson<SaveGame>(File.ReadAllText(FilePath));
            }
            catch (Exception e) { Debug.LogWarning("AntWorld: could not read the saved game. " + e.Message); return null; }
        }

        /// Reads the save file once and says what, if anything, was wrong with it.
        public static SaveGame Open(Vector3 checkpoint, Quaternion facing, out Problem problem)
        {
            // Clearing the remembered text here keeps a copy from an earlier Open from being
            // written out by the next Write.
            problem = Problem.None; _foundAs = null; _found = null; OutsideRestarted = false;
            string text;
            // A missing file returns null with Problem.None, which is the normal first-run case.
            try { if (!File.Exists(FilePath)) return null; text = File.ReadAllText(FilePath); }
            catch (Exception e) { Debug.LogWarning("AntWorld: could not read the saved game. " + e.Message); problem = Problem.Unreadable; return null; }

            var game = Parse(text);
            // The unreadable text is remembered, so a later Write keeps it as
            // savegame.unreadable.json before writing over it.
            if (game == null) { problem = Problem.Unreadable; Remember(text, "unreadable"); return null; }
            // The game is still returned so the caller can decide what to do; only the problem
            // marks it.
            if (game.world != SaveGame.CurrentWorld) { problem = Problem.OtherWorld; Remember(text, "other-world"); return game; }
            if (game.saveRevision > SaveGame.CurrentRevision)
            {
                problem = Problem.Newer;
                Remember(text, "newer-version");
                Debug.LogWarning("AntWorld: the saved game was written by a newer version of the game (revision " +
                                 game.saveRevision + "). It is left as it is.");
                return game;
            }
            // An up-to-date save is not remembered, so writing it later makes no backup copy.
            if (game.saveRevision == SaveGame.CurrentRevision) return game;

            // Revisions 1 to 3 need no structural change, only a new revision number. For
            // revisions 1 and 2, story entries starting with "ext." are dropped; for example,
            // ["roll=2","ext.door=1"] becomes ["roll=2"] and OutsideRestarted is set. Nothing is
            // written here: the caller's Write persists it, and Keep first copies the old text to
            // savegame.before-revision-4.json.
            if (game.saveRevision >= 1)
            {
                if (game.saveRevision <= 2 && game.story != null)
                {
                    var rest = new List<string>();
                    foreach (var entry in game.story)
                        if (entry == null || !entry.StartsWith("ext.")) rest.Add(entry);
                    if (rest.Count != game.story.Length) { game.story = rest.ToArray(); OutsideRestarted = true; }
                }
                Remember(text, "before-revision-" + SaveGame.CurrentRevision);
                game.saveRevision = SaveGame.CurrentRevision;
                return game;
            }

            // Revision 0 or below goes through SaveMigration. Any exception is logged and leads to
            // NotConverted below.
            SaveGame converted = null;
            try
            {
                converted = SaveMigration.Convert(game, checkpoint, facing, out string what);
                Debug.Log("AntWorld: saved game brought up to date. " + what);
            }
            catch (Exception e) { Debug.LogWarning("AntWorld: could not bring the saved game up to date. " + e.Message); }

            if (converted == null) { problem = Problem.NotConverted; Remember(text, "not-converted"); return null; }

            Remember(text, "before-revision-" + SaveGame.CurrentRevision);
            // A converted save is written at once unless ReadOnly. Because Write calls Keep first,
            // the original text is copied aside before the real file is replaced.
            if (!ReadOnly && !converted.Write()) { problem = Problem.NotConverted; return null; }
            return converted;
        }

        /// <summary>
        /// The reason Open gives for a missing or partial result; None also covers an absent file.
        /// </summary>
        public enum Problem
        {
            None,
            Unreadable,
            OtherWorld,
            Newer,
            NotConverted
        }

        /// <summary>
        /// Shared by Open, by Write's read-back and by SaveSlots. It returns null for blank text,
        /// broken JSON, or JSON without a "position" key, so text like "{}", which would parse into
        /// a default game, is rejected.
        /// </summary>
        public static SaveGame Parse(string text)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text)) return null;
                var game = JsonUtility.FromJson<SaveGame>(text);
                return game != null && text.Contains("\"position\"") ? game : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Only the latest call counts; Keep consumes it once.
        /// </summary>
        static void Remember(string text, string called)
        {
            _found = text;
            _foundAs = called;
        }

        /// <summary>
        /// Refuses when ReadOnly, and also when Keep cannot keep the remembered original. The JSON
        /// goes to FilePath + ".writing" and is parsed back; world, revision and story length must
        /// match before the real file is swapped. On any failure the temporary file is deleted and
        /// false is returned.
        /// </summary>
        public bool Write()
        {
            if (ReadOnly) return false;
            string temp = FilePath + ".writing";
            try
            {
                if (!Keep()) { Debug.LogWarning("AntWorld: could not keep the saved game as it was, so nothing is written over it."); return false; }
                string text = JsonUtility.ToJson(this, true);
                File.WriteAllText(temp, text);

                var back = Parse(File.ReadAllText(temp));
                if (back == null || back.saveRevision != saveRevision || back.world != world || back.story.Length != story.Length)
                    throw new IOException("what was written does not read back as it was written");

                // File.Replace needs an existing destination, so a first save moves the file
                // instead.
                if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
                else File.Move(temp, FilePath);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("AntWorld: could not save the game. " + e.Message);
                try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { }
                return false;
            }
        }
        /// <summary>
        /// Writes the remembered text to savegame.&lt;label&gt;.json, or to -2, -3 and so on when
        /// that name is taken by different text. For example, if savegame.before-revision-4.json
        /// already holds other text, the copy goes to savegame.before-revision-4-2.json. A file
        /// that already holds exactly this text counts as kept. Returning false stops Write.
        /// </summary>
        static bool Keep()
        {
            if (_found == null) return true;
            string folder = Path.GetDirectoryName(FilePath) ?? "";
            string path = Path.Combine(folder, "savegame." + _foundAs + ".json");
            // Numbering starts at 2, so the unnumbered name counts as the first copy.
            for (int n = 2; File.Exists(path); n++)
            {
                if (File.ReadAllText(path) == _found) { _found = null; return true; }   // kept on a previous call
                path = Path.Combine(folder, "savegame." + _foundAs + "-" + n + ".json");
            }
            File.WriteAllText(path, _found);
            // If the copy does not read back identically, _found stays set and the next Write
            // tries again.
            if (File.ReadAllText(path) != _found) return false;
            _found = null;     // kept now, and kept the once
            return true;
        }
        /// <summary>
        /// The raw text found by Open and the label that names its backup; null means there is
        /// nothing to keep.
        /// </summary>
        static string _found, _foundAs;
        /// <summary>
        /// When set, Write and SaveSlots.Write refuse, and Open returns converted saves without
        /// writing them.
        /// </summary>
        public static bool ReadOnly;

        public int world;
        public string chapter = "";
        public int saveRevision;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public float cameraPitch;
        public float cameraZoom = 1f;
        public string[] items = new string[0];
        public string equipped = "";
        /// <summary>
        /// Progress marks as "name=value" lines, turned into a dictionary by SaveMigration.Read.
        /// </summary>
        public string[] story = new string[0];
        public string[] found = new string[0];
        public string walked = "";
        /// <summary>
        /// Per-room copies of the found and walked data.
        /// </summary>
        public RoomMap[] maps = new RoomMap[0];
        public PartyPlaces party = new PartyPlaces();

        [Serializable]
        public class RoomMap
        {
            public string room = "";
            public string[] found = new string[0];
            public string walked = "";
        }

        [Serializable]
        public class PartyPlaces
        {
            [Tooltip("The one the player is: \"ant\", \"roll\" or \"snip\". Anything else, or somebody who has not joined, reads as the ant.")]
            public string selected = "ant";
            /// <summary>
            /// Positions and facings of party members other than the selected one.
            /// </summary>
            public Companion[] companions = new Companion[0];
        }

        [Serializable]
        public class Companion
        {
            public string id = "";
            public Vector3 position;
            public Quaternion rotation = Quaternion.identity;
        }
    }

    /// <summary>
    /// Upgrades revision-0 saves. The story lines become a name-to-number dictionary, and a nonzero
    /// "out" or "done" mark decides between resetting the ant to a checkpoint and leaving it where
    /// it is.
    /// </summary>
    public static class SaveMigration
    {
        public static SaveGame Convert(SaveGame from, Vector3 checkpoint, Quaternion facing, out string what)
        {
            if (from == null) throw new ArgumentNullException("from");
            // A JSON round trip makes a separate copy, so the caller's object is not changed.
            var game = JsonUtility.FromJson<SaveGame>(JsonUtility.ToJson(from));
            // Already current or newer: the copy comes back with the revision untouched.
            if (from.saveRevision >= SaveGame.CurrentRevision)
            {
                what = "Nothing to do: revision " + from.saveRevision + ".";
                return game;
            }
            var world = Read(from.story);

            if (Mark(world, "out") != 0 || Mark(world, "done") != 0)
            {
                BackToTheDoor(game, world, checkpoint, facing);
                what = "The ant had left the bathroom: back at its door, before Roll lifts the rubber.";
            }
            else
            {
                StillInTheBathroom(world);
                what = "Still in the bathroom: left where it is.";
            }

            game.story = Write(world);
            game.chapter = "bathroom";
            game.saveRevision = SaveGame.CurrentRevision;
            return game;
        }

        /// <summary>
        /// Moves the ant to the given checkpoint, clears the equipped item and party, and rewinds
        /// the story marks to the point just before Roll joins. Roll is set to 2 and the party,
        /// chapter and tutor marks are removed. The listed characters are marked as met.
        /// </summary>
        static void BackToTheDoor(SaveGame game, Dictionary<string, int> world,
                                  Vector3 checkpoint, Quaternion facing)
        {
            game.position = checkpoint;
            game.rotation = facing;
            game.equipped = "";
            game.party = new SaveGame.PartyPlaces();

            world["roll"] = 2;
            world.Remove("done");
            world.Remove("out");
            world.Remove("chapter");
            world.Remove("party.roll"); world.Remove("party.snip");
            world.Remove("tutor.roll");

            // A nonzero button mark is kept; only a missing or zero one becomes 1.
            if (Mark(world, "button") == 0) world["button"] = 1;
            world["stitch"] = 1; world["nib"] = 1; world["skipper"] = 1;
            world["badge"] = 1;
            world["intro"] = 1;

            world.Remove("swab");

            foreach (var name in new[] { "roll", "button", "stitch", "nib", "skipper" }) world[name + ".met"] = 1;

            // Makes each of swab, hook and cork appear exactly once. A first occurrence stays in
            // place, repeats are dropped, and missing ones are appended. For example,
            // ["hook","leaf","hook"] becomes ["hook","leaf","swab","cork"].
            var legacy = new List<string> { "swab", "hook", "cork" };
            var keep = new List<string>();
            foreach (var got in game.items ?? new string[0])
            {
                if (got == "swab" || got == "hook" || got == "cork")
                {
                    if (legacy.Remove(got)) keep.Add(got);
                }
                else keep.Add(got);
            }
            keep.AddRange(legacy);
            game.items = keep.ToArray();
        }

        /// <summary>
        /// A roll mark of 3 goes back to 2; a mark of 4 or more also puts Roll in the party.
        /// </summary>
        static void StillInTheBathroom(Dictionary<string, int> world)
        {
            int rescued = Mark(world, "roll");
            if (rescued == 3) world["roll"] = 2;
            if (rescued >= 4) world["party.roll"] = 1;
        }

        /// <summary>
        /// A missing name reads as 0, and Write drops zero entries, so missing and zero mean the
        /// same thing.
        /// </summary>
        static int Mark(Dictionary<string, int> world, string name)
        {
            world.TryGetValue(name, out int value);
            return value;
        }

        /// <summary>
        /// Each line is split at its last '=': "a=b=3" gives key "a=b" with value 3. Null lines,
        /// lines with no name before the '=', and lines with no integer value are skipped. A later
        /// duplicate name overwrites an earlier one.
        /// </summary>
        public static Dictionary<string, int> Read(string[] lines)
        {
            var world = new Dictionary<string, int>();
            if (lines == null) return world;
            foreach (var line in lines)
            {
                int j = line != null ? line.LastIndexOf('=') : -1;
                if (j <= 0) continue;
                if (int.TryParse(line.Substring(j + 1), out var value))
                    world[line.Substring(0, j)] = value;
            }
            return world;
        }

        /// Sorted, nonzero entries as "name=value" lines.
        public static string[] Write(Dictionary<string, int> world)
        {
            var kept = new List<string>();
            foreach (var kv in world)
                if (kv.Value != 0) kept.Add(kv.Key + "=" + kv.Value);
            // An ordinal sort gives the same order whatever the machine's culture.
            kept.Sort(StringComparer.Ordinal);
            return kept.ToArray();
        }
    }

        /// <summary>
        /// Six slot files in a save-slots folder next to the main save file, which also follows the
        /// -savefile override.
        /// </summary>
        public static class SaveSlots
        {
            public const int Count = 6;
            /// <summary>
            /// Slots with any other format number read as unsupported.
            /// </summary>
            const int Format = 1;

            public static string DirectoryPath
            {
                get
                {
                    // GetDirectoryName returns null only for a root path, and then the persistent
                    // data folder is used.
                    return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(SaveGame.FilePath))
                        ?? Application.persistentDataPath, "save-slots");
                }
            }

            public static string FilePath(int index)
            {
                CheckIndex(index);
                // The number is one-based and two digits wide: index 0 gives slot-01.json.
                return Path.Combine(DirectoryPath, "slot-" + (index + 1).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ".json");
            }

            /// <summary>
            /// Returns null for an empty slot. Otherwise it returns a Slot, which may be unusable
            /// with Error set, including when reading throws.
            /// </summary>
            public static Slot Read(int index)
            {
                CheckIndex(index);
                try
                {
                    var path = FilePath(index);
                    return File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
                }
                catch (Exception error)
                {
                    return Unreadable("This saved game could not be read. " + error.Message);
                }
            }

            public static bool Write(int index, SaveGame game, byte[] screenshot,
                                     int level, out string error)
            {
                CheckIndex(index);
                error = "";
                if (SaveGame.ReadOnly) { error = "Saving is disabled for this test session."; return false; }

                var problem = Validate(game);
                if (problem.Length > 0) { error = problem; return false; }
                if (screenshot == null || screenshot.Length == 0)
                {
                    error = "The picture could not be captured. Please try saving again.";
                    return false;
                }

                string temp = null;
                try
                {
                    // The game is copied through SaveGame.Parse so later changes to the live
                    // object do not reach the slot. Level is raised to at least 1, and the time is
                    // written in round-trip "O" form.
                    var text = JsonUtility.ToJson(new Slot
                    {
                        format = Format,
                        game = SaveGame.Parse(JsonUtility.ToJson(game)),
                        level = Mathf.Max(1, level),
                        savedUtc = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                        screenshot = Convert.ToBase64String(screenshot)
                    });

                    var path = FilePath(index);
                    Directory.CreateDirectory(DirectoryPath);
                    // A unique suffix keeps two writes to the same slot from sharing a temporary
                    // file.
                    temp = path + ".writing-" + Guid.NewGuid().ToString("N");
                    File.WriteAllText(temp, text);

                    var back = File.ReadAllText(temp);
                    var readBack = Parse(back);
                    // The raw text must match exactly, and it must also pass the same Parse checks
                    // a later Read applies.
                    if (back != text || readBack == null || !readBack.Usable)
                        throw new IOException("The saved game did not read back correctly.");

                    if (File.Exists(path)) File.Replace(temp, path, null);
                    else File.Move(temp, path);
                    return true;
                }
                catch (Exception exception)
                {
                    error = "The game could not be saved. " + exception.Message;
                    Debug.LogWarning("AntWorld: " + error);
                    return false;
                }
                finally
                {
                    // After a successful Replace or Move the temporary file no longer exists, so
                    // this only cleans up after failures.
                    if (temp != null) try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { }
                }
            }

            /// <summary>
            /// Revision 0 goes through SaveMigration. Revisions 1 to 3 are stamped, dropping "ext."
            /// entries for 1 and 2. The result is then validated. The slot file itself is not
            /// rewritten, and OutsideRestarted changes only on success.
            /// </summary>
            public static bool TryLoad(int index, Vector3 checkpoint, Quaternion facing,
                                       out SaveGame game, out string error)
            {
                game = null; error = "";
                var slot = Read(index);
                if (slot == null) { error = "This slot is empty."; return false; }
                if (!slot.Usable) { error = slot.Error; return false; }

                try
                {
                    var text = JsonUtility.ToJson(slot.game);
                    // Works on a JSON copy, so slot.game stays as it was read.
                    var loaded = SaveGame.Parse(text);

                    var outsideRestarted = false;
                    if (loaded.saveRevision == 0)
                        loaded = SaveMigration.Convert(loaded, checkpoint, facing, out var _);
                    else if (loaded.saveRevision < SaveGame.CurrentRevision)
                    {
                        if (loaded.saveRevision <= 2 && loaded.story != null)
                        {
                            var rest = new List<string>();
                            foreach (var entry in loaded.story)
                                if (entry == null || !entry.StartsWith("ext.", StringComparison.Ordinal))
                                    rest.Add(entry);
                            outsideRestarted = rest.Count != loaded.story.Length;
                            loaded.story = rest.ToArray();
                        }
                        loaded.saveRevision = SaveGame.CurrentRevision;
                    }

                    error = Validate(loaded);
                    if (error.Length > 0) return false;
                    SaveGame.OutsideRestarted = outsideRestarted;
                    game = loaded;
                    return true;
                }
                catch (Exception exception)
                {
                    error = "This saved game could not be opened. " + exception.Message;
                    return false;
                }
            }

            /// <summary>
            /// Checks in order: the format and the required keys, then the game, then level, time
            /// and picture. A game that fails Validate still returns the slot with Error set, so it
            /// is unusable. Bad base64 throws and is reported as unreadable.
            /// </summary>
            static Slot Parse(string text)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(text)) return Unreadable("This saved game is unreadable.");
                    var slot = JsonUtility.FromJson<Slot>(text);
                    if (slot == null || slot.format != Format || !text.Contains("\"position\"") || !text.Contains("\"savedUtc\""))
                        return Unreadable("This saved game has an unsupported format.");

                    slot.Error = Validate(slot.game);
                    if (slot.Error.Length > 0) return slot;
                    if (slot.level < 1 || slot.LocalTime == DateTime.MinValue || string.IsNullOrEmpty(slot.screenshot))
                        return Unreadable("This saved game's details are incomplete.");
                    if (Convert.FromBase64String(slot.screenshot).Length == 0)
                        return Unreadable("This saved game's picture is unreadable.");
                    return slot;
                }
                catch (Exception) { return Unreadable("This saved game is unreadable."); }
            }

            /// <summary>
            /// Returns an empty string when the game is acceptable, otherwise a message for the
            /// player. A rotation whose squared length is under 0.0001, such as one with all four
            /// parts zero, counts as unreadable, as do NaN or infinite values.
            /// </summary>
            static string Validate(SaveGame game)
            {
                if (game == null) return "This saved game is unreadable.";
                if (game.world != SaveGame.CurrentWorld) return "This saved game belongs to an earlier world.";
                if (game.saveRevision > SaveGame.CurrentRevision) return "This saved game needs a newer version of Ant World.";
                if (game.saveRevision < 0 || !Finite(game.position.x) || !Finite(game.position.y) ||
                    !Finite(game.position.z) || !Finite(game.rotation.x) || !Finite(game.rotation.y) ||
                    !Finite(game.rotation.z) || !Finite(game.rotation.w) ||
                    game.rotation.x * game.rotation.x + game.rotation.y * game.rotation.y +
                    game.rotation.z * game.rotation.z + game.rotation.w * game.rotation.w < .0001f ||
                    !Finite(game.cameraPitch) || !Finite(game.cameraZoom))
                    return "This saved game's position is unreadable.";
                return "";
            }

            static bool Finite(float value)
            {
                return !float.IsNaN(value) && !float.IsInfinity(value);
            }

            [Serializable]
            public sealed class Slot
            {
                public int format;
                public SaveGame game;
                /// <summary>
                /// Parses savedUtc in round-trip form and converts it to local time; it gives
                /// DateTime.MinValue on failure, which Parse rejects.
                /// </summary>
                public System.DateTime LocalTime
                {
                    get
                    {
                        return DateTime.TryParse(savedUtc, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.RoundtripKind, out var value)
                            ? value.ToLocalTime() : DateTime.MinValue;
                    }
                }
                public int level;
                public string savedUtc = "";
                public string screenshot = "";
                public string Error { get; internal set; } = "";
                /// <summary>
                /// Both Unreadable slots and slots that fail validation count as unusable.
                /// </summary>
                public bool Usable { get { return game != null && string.IsNullOrEmpty(Error); } }
            }

            /// <summary>
            /// A slot with no game and only an error message, so Usable is false.
            /// </summary>
            static Slot Unreadable(string error)
            {
                return new Slot { Error = error };
            }

            static void CheckIndex(int index)
            {
                // Valid indices are 0 to Count - 1, that is 0 to 5.
                if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException("index");
            }
        }
    }
