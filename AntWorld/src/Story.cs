using System;
using System.Collections.Generic;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// The marks of the story: how far each creature, thing and place has got, each a number under a
    /// name. A mark that was never set reads 0, and a mark set to 0 is as good as never set, so a saved
    /// game holds only the marks that are not 0.
    ///
    /// The chapter is one of the marks too, "chapter": the bathroom, where a game begins, is 0 and so
    /// is not written at all.
    /// </summary>
    public class Story : MonoBehaviour
    {
        /// <summary>The name of the mark that holds the chapter.</summary>
        const string ChapterMark = "chapter";

        static readonly string[] ChapterNames = { "bathroom", "bedroom", "outside", "kitchen" };

        /// <summary>The story of the game being played, for what has no story set on it (the swab).</summary>
        public static Story Now { get; private set; }

        /// <summary>Raised whenever a mark is given a value other than the one it had.</summary>
        public event Action Changed;
        /// <summary>Raised once the marks of a saved game have been put in place of all the others.</summary>
        public event Action Restored;

        readonly Dictionary<string, int> _marks = new Dictionary<string, int>();

        /// <summary>
        /// The mark under a name: 0 where it was never set. Writing a value other than the one it had
        /// raises <see cref="Changed"/>; writing the same one does nothing.
        /// </summary>
        public int this[string name]
        {
            get
            {
                // A mark with no name is never kept, so it always reads 0.
                if (string.IsNullOrEmpty(name)) return 0;
                _marks.TryGetValue(name, out int value);
                return value;
            }
            set
            {
                if (string.IsNullOrEmpty(name) || this[name] == value) return;
                // 0 is kept as no mark at all, so it is never written into a save.
                if (value == 0) _marks.Remove(name);
                else _marks[name] = value;
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// The chapter the game is in: 0 the bathroom, 1 the bedroom, 2 outside, 3 the kitchen. It is
        /// the mark "chapter", the one SaveMigration takes out when it sends the ant back to the
        /// bathroom's door.
        /// </summary>
        public int Chapter
        {
            get => this[ChapterMark];
            set => this[ChapterMark] = value;
        }

        /// <summary>
        /// What a saved game calls a chapter: "bathroom" for 0, then "bedroom", "outside" and
        /// "kitchen". A number that is no chapter gives "".
        /// </summary>
        public static string ChapterName(int chapter)
            => chapter >= 0 && chapter < ChapterNames.Length ? ChapterNames[chapter] : "";

        void Awake() => Now = this;

        void OnDestroy()
        {
            if (Now == this) Now = null;
        }

        /// <summary>
        /// The marks that are not 0, as "name=value" lines in ordinal order: what a saved game keeps,
        /// and what SaveMigration reads and writes.
        /// </summary>
        public string[] Marks() => SaveMigration.Write(_marks);

        /// <summary>
        /// Puts the marks of a saved game in place of all the others, and raises
        /// <see cref="Restored"/>. Lines that are not "name=value" are passed over; with no lines at
        /// all every mark reads 0.
        /// </summary>
        public void Restore(string[] marks)
        {
            _marks.Clear();
            foreach (var mark in SaveMigration.Read(marks))
                if (mark.Value != 0) _marks[mark.Key] = mark.Value;
            Restored?.Invoke();
        }
    }
}
