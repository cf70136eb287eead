/*
 * Checks the Story component's named integer marks: when Changed fires, how Marks lists them, and
 * how Restore swaps in a saved list. Engine.Reset runs first so each test starts from a clear
 * engine.
 */
using System;
using UnityEngine;
using Xunit;

namespace AntWorld.Tests
{
    public class StoryTests
    {
        [Fact]
        public void MarksChapterAndChangedFollowWhatIsWritten()
        {
            Engine.Reset();
            var story = new GameObject("Story").AddComponent<Story>();
            int changed = 0;
            story.Changed += () => changed++;

            Assert.Equal(0, story["roll"]);
            story["roll"] = 2;
            // Writing the value a mark already holds does not count, so roll, badge and Chapter
            // give three changes, not four.
            story["roll"] = 2;
            story["badge"] = 1;
            story.Chapter = 3;
            Assert.Equal(3, changed);
            Assert.Same(story, Story.Now);
            // Marks come out as "name=value" strings ordered by name, with Chapter listed as the
            // chapter mark.
            Assert.Equal(new[] { "badge=1", "chapter=3", "roll=2" }, story.Marks());

            // A mark set back to 0 drops out of Marks.
            story["badge"] = 0;
            Assert.Equal(new[] { "chapter=3", "roll=2" }, story.Marks());
            Assert.Equal("bathroom", Story.ChapterName(0));
            Assert.Equal("kitchen", Story.ChapterName(story.Chapter));
        }

        [Fact]
        public void RestorePutsTheSavedMarksInPlaceOfAllOthers()
        {
            Engine.Reset();
            var story = new GameObject("Story").AddComponent<Story>();
            story["intro"] = 1;
            int changed = 0, restored = 0;
            story.Changed += () => changed++;
            story.Restored += () => restored++;

            // Restore fires Restored once and Changed never. It clears intro, which is absent from
            // the list, and skips "broken", which has no '=', and "zero=0".
            story.Restore(new[] { "chapter=1", "out=1", "broken", "zero=0" });

            Assert.Equal((0, 1), (changed, restored));
            Assert.Equal(0, story["intro"]);
            Assert.Equal(1, story.Chapter);
            Assert.Equal(new[] { "chapter=1", "out=1" }, story.Marks());
        }
    }
}
