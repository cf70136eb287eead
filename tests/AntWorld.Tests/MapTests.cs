/*
 * Tests the map memory. For each room it keeps the named things the ant came near and a grid of
 * walked squares. It draws the room's map with the faces of creatures met, saves both, and
 * restores only what fits. Rooms builds the same two rooms into any Game, so a second Game on the
 * same folder can read the save back against identical plans.
 */
using System;
using UnityEngine;
using Xunit;

namespace AntWorld.Tests
{
    public class MapTests
    {
        /// <summary>
        /// Makes a room as a parent Transform with one box-collider child per named thing at a
        /// world position. Names may repeat, as the bathroom's two tubs do.
        /// </summary>
        static Transform Room(string name, params (string name, Vector3 at)[] things)
        {
            var room = new GameObject(name).transform;
            foreach (var (thing, at) in things)
            {
                var made = new GameObject(thing);
                made.transform.SetParent(room, false);
                made.transform.position = at;
                made.AddComponent<BoxCollider>();
            }
            return room;
        }

        // Two rooms, the bedroom reached once the story says so; a caterpillar in the bathroom and another far off.
        static void Rooms(Game game)
        {
            // Two things share the name Tub; the restore test reaches the second one as "Tub 2".
            // The second tub and the shelf lie away from the caterpillar the first test walks to.
            var bathroom = Room("Bathroom", ("Tub", new Vector3(0, 0.5f, 6)), ("Shelf", new Vector3(15, 0.5f, -15)), ("Tub", new Vector3(-3, 0.5f, -12)));
            var bedroom = Room("Bedroom", ("Bed", new Vector3(60, 0.5f, 2)));
            // Both plans cover 40 × 40 units with 40 × 40 squares, one square per unit. The
            // bedroom counts only once the "bedroom" mark is set, and only the bathroom has a
            // lines texture.
            game.Memory.plans = new[]
            {
                new MapMemory.Plan { name = "Bathroom", title = "The bathroom", room = bathroom, area = new Rect(-20, -20, 40, 40),
                    floor = new Rect(-20, -20, 40, 40), wide = 40, high = 40, lines = new Texture2D(40, 40) },
                new MapMemory.Plan { name = "Bedroom", title = "The bedroom", since = "bedroom", room = bedroom,
                    area = new Rect(40, -20, 40, 40), floor = new Rect(40, -20, 40, 40), wide = 40, high = 40 },
            };

            // One creature near the ant's start and one far off at (18, 0, 18); face i stands for
            // creature i.
            game.Map.creatures = new Creature[] { game.Caterpillar("caterpillar", new Vector3(2, 0, 3.5f)), game.Caterpillar("other", new Vector3(18, 0, 18)) };
            game.Map.faces = new RectTransform[2];
            for (int i = 0; i < 2; i++)
            {
                game.Map.faces[i] = (RectTransform)Game.Pushed("Face " + (i + 1), game.Map.drawing.transform, null, Vector2.zero).transform;
                game.Map.faces[i].sizeDelta = new Vector2(60, 60);
            }
        }

        [Fact]
        public void WhatTheAntCameNearIsKeptPerRoomDrawnOnTheMapWithTheFacesMetAndSaved()
        {
            using var game = new Game();
            game.Start(Rooms);
            var memory = game.Memory;
            var caterpillar = (Creature)game.Map.creatures[0];

            // Up to the caterpillar, which says its piece when spoken to.
            game.Hold("<Keyboard>/w", 0.5f);
            game.Press("<Mouse>/leftButton");
            Assert.Same(caterpillar.bubbles[0], game.Bubbles.Showing);
            Assert.Equal(new[] { "Tub" }, memory.SeenNames());
            var bathroom = memory.plans[0];
            var ant = game.Ant.transform.position;
            // The grid is row-major: square = floor(z + 20) × 40 + floor(x + 20). An ant at (0.3,
            // 2.7) fills square 22 × 40 + 20 = 900 with 255, while the corner square 0 stays 0.
            Assert.Equal(255, bathroom.walked[Mathf.FloorToInt(ant.z + 20) * 40 + Mathf.FloorToInt(ant.x + 20)]);
            Assert.Equal(0, bathroom.walked[0]);

            // M: the bathroom's map, the ant's mark where it is, the caterpillar's face and not the bird's.
            game.Press("<Keyboard>/m");
            game.Frames(0.5f);
            var map = game.Map;
            Assert.True(map.IsOpen);
            Assert.Equal(1f, map.group.alpha);
            Assert.Equal("The bathroom", map.title.text);
            Assert.Same(bathroom.lines, map.drawing.texture);
            var centre = game.Ant.controller.Centre;
            // The mark's offset is the ant's fraction across the area minus a half, scaled by 1300
            // and 894. A centre at x = 10 gives (30 / 40 − 0.5) × 1300 = 325.
            Assert.True((map.mark.anchoredPosition - new Vector2(((centre.x + 20) / 40 - 0.5f) * 1300, ((centre.z + 20) / 40 - 0.5f) * 894)).magnitude < 1f);
            Assert.True(map.faces[0].gameObject.activeSelf);
            // Only the caterpillar has been met, so only its face shows. Clicking it repeats its
            // bubble in the map's own bubble screen.
            Assert.False(map.faces[1].gameObject.activeSelf);
            game.Click(map.faces[0].gameObject);
            Assert.Same(caterpillar.bubbles[0], game.MapBubbles.Showing);
            game.Press("<Keyboard>/m");
            Assert.False(map.IsOpen);

            // In the bedroom what is near goes on the bedroom's plan; the bathroom's is left as it was.
            var walked = (byte[])bathroom.walked.Clone();
            game.Story["bedroom"] = 1;
            // With the mark set, (60, 0, 0) lies inside the bedroom's area (x 40 to 80), so what
            // it finds there goes to the bedroom plan.
            game.Party.Place(game.Ant, new Vector3(60, 0, 0), Quaternion.identity);
            game.Frames(0.5f);
            Assert.Equal(new[] { "Tub" }, memory.SeenNames());
            Assert.Equal(walked, bathroom.walked);
            Assert.Equal(new[] { "Bed" }, Assert.Single(memory.OtherRooms()).found);

            // Outside there is no map, and the line says so.
            game.Story.Chapter = 2;
            game.Press("<Keyboard>/m");
            Assert.False(map.IsOpen);
            Assert.Equal(game.Flow.noMapOutside, game.Hud.tip.text);

            // Saved, and read back in the next run: both rooms as they were.
            var bedroom = (byte[])memory.plans[1].walked.Clone();
            // Chapter back to 1 before Escape. A new Game on the same folder then builds the same
            // rooms and must read back the seen names and both grids.
            game.Story.Chapter = 1;
            game.Press("<Keyboard>/escape");
            using var again = new Game(game.Folder);
            again.Build(Rooms);
            Assert.Equal(new[] { "Tub" }, again.Memory.SeenNames());
            Assert.Equal(walked, again.Memory.plans[0].walked);
            Assert.Equal(new[] { "Bed" }, again.Memory.OtherRooms()[0].found);
            Assert.Equal(bedroom, again.Memory.plans[1].walked);
            Assert.Empty(game.Errors);
        }

        [Fact]
        public void ARestoreTakesOnlyWhatFitsEachRoomAndClearsWhatTheSaveLacks()
        {
            using var game = new Game();
            game.Build(Rooms);
            var memory = game.Memory;
            // Put outside both areas, the ant walks no square, so SeeAll is all that fills the
            // found lists.
            game.Party.Place(game.Ant, new Vector3(0, 0, -100), Quaternion.identity);
            memory.SeeAll();
            game.Story["bedroom"] = 1;
            memory.SeeAll();

            // Things of the same name are told apart by their order; a name the room lacks, and a grid of another
            // size, are passed over; a room the save does not have is cleared.
            memory.Restore(new[] { "Tub 2", "Sink" }, Convert.ToBase64String(new byte[5]), new[] { new SaveGame.RoomMap { room = "Attic", found = new[] { "Bed" } } });
            Assert.Equal(new[] { "Tub 2" }, memory.SeenNames());
            Assert.All(memory.plans[0].walked, square => Assert.Equal(0, square));
            Assert.Empty(memory.OtherRooms()[0].found);
            Assert.All(memory.plans[1].walked, square => Assert.Equal(0, square));

            // Text that is not base64 gives one warning line and no error, and the seen list is
            // emptied.
            memory.Restore(null, "%not base64%");
            Assert.Contains("Warning: AntWorld: could not read the walked part of the map from the saved game.", game.Lines);
            Assert.Empty(memory.SeenNames());
            Assert.Empty(game.Errors);
        }

        [Fact]
        public void AFaceAskedAgainOrOfOneThatHasSaidNothingPutsTheBubbleAway()
        {
            using var game = new Game();
            game.Start(g =>
            {
                Rooms(g);
                // Both creatures met, and the caterpillar's says mark at 2, for which the test
                // expects its bubbles[1].
                g.Story["caterpillar.met"] = g.Story["other.met"] = 1;
                g.Story["caterpillar.says"] = 2;
            });
            var map = game.Map;
            var said = map.creatures[0].bubbles[1];
            // Asked with the map shut, nothing shows.
            map.Ask(0);
            Assert.Null(game.MapBubbles.Showing);

            game.Press("<Keyboard>/m");
            game.Frames(0.5f);
            // Clicks a face, gives half a second and checks what the map shows. The same face
            // clicked twice puts its bubble away, and a face of one who said nothing shows none.
            void Clicked(int face, Bubble showing)
            {
                game.Click(map.faces[face].gameObject);
                game.Frames(0.5f);
                Assert.Same(showing, game.MapBubbles.Showing);
            }
            Clicked(0, said);
            Clicked(1, null);
            Clicked(0, said);
            Clicked(0, null);
            Assert.Empty(game.Errors);
        }
    }
}
