/*
 * Two bird tests on a Room with the glider ready. Met while Chirp is only Invited, the bird stays
 * no friend and the site refuses to start the departure. Met after Chirp is Taught, Chirp is
 * brought to the window and sings; the bird answers and becomes a friend. That friendship survives
 * a save and load, and then the departure begins with the bird stepping aside.
 */
using UnityEngine;
using Xunit;
using static AntWorld.Tests.Stage;
using Room = AntWorld.Tests.BedroomTests.Room;

namespace AntWorld.Tests
{
    // The bird on the sill by the crack: a friend only through Chirp's answer, and then the glider may leave.
    [Collection("Engine")]
    public class BirdTests
    {
        [Fact]
        public void MetBeforeChirpIsTaughtItIsNoFriendAndTheSiteThinksOfIt()
        {
            using var room = new Room(Room.GliderReady(("chirp", Cricket.Invited)));
            // Two units in front of the sill at (0, 0, 10), so the bird is the nearest thing to
            // use.
            room.Stand(room.ant, new Vector3(0f, 0f, 8f));
            room.Use(room.ant, room.bird);
            room.RunUntil(() => room.bird.Scene == null);
            Assert.False(room.bird.Friendly);
            Assert.Same(room.bird.bubbles[0], room.screen.Showing);
            Assert.Equal(room.chirp.perchPlace, room.chirp.transform.position);

            room.Stand(room.ant, new Vector3(0f, 0f, -2.5f));
            room.Use(room.ant, room.site);
            // The site answers in the same frame with needsTheBird, and neither the departure nor
            // the landed mark starts.
            Assert.Same(room.site.needsTheBird, room.screen.Showing);
            Assert.False(room.departure.Playing);
            Assert.Equal(0, room.story["landed"]);
        }

        [Fact]
        public void ChirpsAnswerMakesItAFriendAndItStepsAsideForTheGlider()
        {
            using var room = new Room(Room.GliderReady(("chirp", Cricket.Taught)));
            room.Stand(room.ant, new Vector3(0f, 0f, 8f));
            room.Use(room.ant, room.bird);
            room.RunUntil(() => room.chirp.voice.isPlaying);
            Near(room.chirp.windowPlace, room.chirp.transform.position, 1e-3f); // brought to the window, he sings
            Assert.Equal(room.chirp.windowTurn, room.chirp.transform.rotation);
            Assert.False(room.bird.voice.isPlaying);
            room.RunUntil(() => room.bird.voice.isPlaying); // and it answers
            // While answering, the bird is not yet a friend; Friendly turns true only once its
            // scene has ended.
            Assert.False(room.bird.Friendly);
            room.RunUntil(() => room.bird.Scene == null);
            Assert.True(room.bird.Friendly);
            Assert.Equal(Cricket.Sang, room.story["chirp"]);
            Assert.Same(room.bird.bubbles[1], room.bird.LastBubble);
            Assert.False(room.ant.Scripted);

            room.story.Restore(room.story.Marks()); // a save and a load
            Assert.True(room.bird.Friendly);
            Assert.Equal(room.bird.sill, room.bird.transform.position);

            room.Stand(room.ant, new Vector3(0f, 0f, -2.5f));
            room.Use(room.ant, room.site);
            Assert.True(room.departure.Playing);
            // The chase view switching on marks the glider leaving through the crack. By then the
            // bird stands aside, turned, and sings again.
            room.RunUntil(() => room.chaseView.activeSelf); // out through the crack
            Assert.Equal(room.bird.aside, room.bird.transform.position);
            Assert.Equal(room.bird.asideTurn, room.bird.transform.rotation);
            Assert.True(room.bird.voice.isPlaying); // answering Chirp again
            Assert.False(room.card.Shown);
        }
    }
}
