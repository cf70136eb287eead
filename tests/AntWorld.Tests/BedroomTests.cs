/*
 * Runs the bedroom's story jobs end to end. Each test builds a Room, which wires every component
 * the scene would and sets story marks. The test then drives it frame by frame through Stand, Be
 * and Use with Run or RunUntil, and asserts on the marks, positions and bubbles left behind. The
 * Room constructor resets the engine and sets SaveGame.ReadOnly; Dispose resets again and puts
 * back the earlier flag, so every test holds its Room in a using. The "Engine" collection keeps
 * xUnit from running these tests in parallel with others in that collection that share the engine
 * state.
 */
using System;
using Unity.Cinemachine;
using UnityEngine;
using Xunit;
using static AntWorld.Tests.Stage;

namespace AntWorld.Tests
{
    // The bedroom's jobs, each staged as the scene would lay it out and driven as the player drives it.
    [Collection("Engine")]
    public class BedroomTests
    {
        [Fact]
        public void PartsBroughtRollHoldingSnipAssemblingAndFlickInspectingReadyTheGlider()
        {
            // Besides Room's defaults, design is 1 and Flick starts free. The final check that
            // Flick is AtTheSite therefore shows he was brought there by the finished glider.
            using var room = new Room(("design", 1), ("flick", Moth.Free));
            // Disposed with the test; its Errors must still be empty after all the steps below
            // (the last assert).
            using var log = new Log();
            // The left wing's slot left empty in the scene: the right wing still shows only once its leaf is on.
            var right = room.glider.wings[1].gameObject;
            room.glider.wings[0] = null;
            // One frame lets the glider show its wings for the current marks before any leaf is
            // fitted; the right wing must start hidden.
            room.Run(Room.Step);
            Assert.False(right.activeSelf);
            // Five parts for five uses: one spar, one swab, one hook and two leaves. The leaf is
            // the one stacking kind in Room's catalogue, so both leaves sit under one Kind.
            foreach (var part in new[] { "bedroom.spar", "swab", "hook", "bedroom.leaf", "bedroom.leaf" }) room.bag.Give(part);
            room.bag.Equip(room.bag.Kind("bedroom.leaf")); // a leaf offered goes to the first wing, then the second
            room.Stand(room.ant, new Vector3(0f, 0f, -2.5f));
            // Each pass waits until the site is open and the ant is no longer scripted. That way
            // one part's fitting has ended before the next click, and no click lands mid-scene.
            for (int i = 0; i < 5; i++)
            {
                room.Use(room.ant, room.site);
                room.RunUntil(() => room.site.Open && !room.ant.Scripted);
            }
            // Each use took one item, so each part's mark is 1 and the leaf's is 2. The bag is
            // left empty.
            Assert.Equal(new[] { 1, 1, 1, 2 }, new[] { room.story["site.spar"], room.story["site.swab"], room.story["site.hook"], room.story["site.leaf"] });
            Assert.Empty(room.bag.ItemIds());
            Assert.True(right.activeSelf);

            // The player switches to Roll, a step from the site. Be asserts that the selection was
            // accepted.
            room.Be(room.roll, new Vector3(1f, 0f, -2f));
            room.Use(room.roll, room.site);
            room.RunUntil(() => room.site.Open);
            Assert.Same(room.site, room.roll.Job);
            // Roll's Woodlouse sits on the same GameObject as his PartyMember (see Body in Room),
            // so GetComponent finds it. Braced is 1 while he holds the job.
            Assert.Equal(1f, room.roll.GetComponent<Woodlouse>().Braced);
            Assert.Equal(room.site.rollStands, room.roll.transform.position);

            room.Be(room.snip, new Vector3(-1f, 0f, -2f));
            room.Use(room.snip, room.site);
            // The first wait sees the glider mark reach 1. Only after that is the site reopening
            // the end of Snip's whole scene, when the mark has gone on to 2.
            room.RunUntil(() => room.story["glider"] == 1);
            room.RunUntil(() => room.site.Open);
            Assert.Equal(2, room.story["glider"]);
            // Finishing releases Roll: no job, Braced back to 0. Flick is moved to the site's
            // flickStands, which Room set to his sitePlace.
            Assert.Null(room.roll.Job);
            Assert.Equal(0f, room.roll.GetComponent<Woodlouse>().Braced);
            Assert.Equal(Moth.AtTheSite, room.story["flick"]);
            Assert.Equal(room.site.flickStands, room.flick.transform.position);
            Assert.Same(room.flick.bubbles[3], room.flick.LastBubble); // the balance is right
            Assert.Empty(log.Errors);
        }

        [Fact]
        public void TheAntAtTheStoolStartsTheShowAndRollAtTheCrankGivesTheLesson()
        {
            using var room = new Room();
            // The ant stands 1.5 units in front of the stool at (-20, 0, -4). Use then checks that
            // the stool is what the ant is nearest to.
            room.Stand(room.ant, new Vector3(-20f, 0f, -5.5f));
            room.Use(room.ant, room.stool);
            // Chirp's Scene going null marks the end of his scripted show. Afterwards he waits at
            // perchPlace and no party member stays scripted.
            room.RunUntil(() => room.chirp.Scene == null);
            Assert.Equal(Cricket.Invited, room.story["chirp"]); // waiting on the shelf
            Assert.Equal(room.chirp.perchPlace, room.chirp.transform.position);
            Assert.All(room.party.members, m => Assert.False(m.Scripted));

            // Roll stands one unit behind the cranker spot (-31, 0, -13.5) next to the crank. The
            // lesson moves him onto cranker exactly.
            room.Be(room.roll, new Vector3(-31f, 0f, -14.5f));
            room.Use(room.roll, room.crank);
            room.RunUntil(() => room.chirp.Scene == null);
            Assert.Equal(Cricket.Taught, room.story["chirp"]);
            Assert.Equal(1, room.story["musicbox"]);
            Assert.Equal(room.chirp.cranker, room.roll.transform.position);
            Assert.Equal(room.chirp.stagePlace, room.chirp.transform.position);
            Assert.False(room.roll.Scripted);
        }

        [Fact]
        public void WithTheBirdAFriendTheDeparturePlaysToChapterTwoAndSkipDuringTheCardEndsIt()
        {
            // GliderReady's marks, plus Chirp having sung and the bird a friend: everything the
            // site needs to start the departure.
            using var room = new Room(Room.GliderReady(("chirp", Cricket.Sang), ("bird", Bird.Friend)));
            room.Stand(room.ant, new Vector3(0f, 0f, -2.5f));
            // No frame runs between the use and these asserts, so the departure starts within Use
            // itself. Chapter 2 and landed 1 are already set, and play is taken from the flow.
            room.Use(room.ant, room.site);
            Assert.True(room.departure.Playing);
            Assert.Equal(2, room.story.Chapter);
            Assert.Equal(1, room.story["landed"]);
            Assert.False(room.flow.IsPlaying);

            // By the time the card shows, the party stands on the ledge points in members order
            // (within 1e-3), the glider is at landed and the bird is aside.
            room.RunUntil(() => room.card.Shown);
            for (int i = 0; i < 3; i++) Near(room.departure.onLedge[i], room.party.members[i].transform.position, 1e-3f);
            Assert.Equal(room.departure.landed, room.glider.transform.position);
            Assert.Equal(room.bird.aside, room.bird.transform.position);
            // Three more seconds (about 180 frames) change nothing: the card waits for input and
            // the departure keeps playing.
            room.Run(3f);
            Assert.True(room.card.Shown); // a key takes it away, or a Skip
            Assert.True(room.departure.Playing);

            // Skip must end the departure within one second. The card is hidden, the flow plays
            // again with the ant selected and nobody scripted.
            room.departure.Skip();
            room.RunUntil(() => !room.departure.Playing, 1f);
            Assert.False(room.card.Shown);
            Assert.True(room.flow.IsPlaying);
            Assert.Same(room.ant, room.party.Selected);
            Assert.All(room.party.members, m => Assert.False(m.Scripted));
            room.story.Restore(room.story.Marks()); // a load after it: the bird stays aside
            Assert.Equal(room.bird.aside, room.bird.transform.position);
        }

        /// <summary>
        /// The bedroom as its scene lays it out, on one floor: the party (the ant with the bag, Roll and Snip, both joined),
        /// Chirp with his stool, the music box and its crank, Flick, the glider and its site, the bird on the sill by the
        /// crack, the departure with its card, and the least of a GameFlow (inactive) to hand play back to.
        /// </summary>
        internal sealed class Room : IDisposable
        {
            /// <summary>
            /// One frame of a 60-per-second clock; Run and RunUntil advance the engine only in
            /// steps of this size.
            /// </summary>
            public const float Step = 1f / 60;

            public readonly Story story;
            public readonly BubbleScreen screen;
            public readonly Party party;
            public readonly PartyMember ant, roll, snip;
            public readonly Inventory bag;
            public readonly Cricket chirp;
            public readonly StoryPoint stool, crank;
            public readonly Moth flick;
            public readonly Bird bird;
            public readonly Glider glider;
            public readonly GliderSite site;
            public readonly Departure departure;
            public readonly ChapterCard card;
            public readonly GameFlow flow;
            public readonly GameObject chaseView;
            /// <summary>
            /// A field initialiser runs before the constructor body, so this captures the flag
            /// before the constructor sets it true. Dispose puts that earlier value back.
            /// </summary>
            readonly bool _readOnly = SaveGame.ReadOnly;

            /// <summary>The glider built and looked over, Flick at the site; and other marks.</summary>
            public static (string, int)[] GliderReady(params (string, int)[] more)
            {
                // The same marks the first test ends with after building: each part once, two
                // leaves, glider 2 and Flick at the site.
                var ready = new[] { ("design", 1), ("site.spar", 1), ("site.swab", 1), ("site.hook", 1), ("site.leaf", 2), ("glider", 2), ("flick", Moth.AtTheSite) };
                // The extra marks go after the ready ones. Since the constructor applies marks in
                // order, a duplicate in more wins: GliderReady(("glider", 0)) leaves glider at 0.
                var marks = new (string, int)[ready.Length + more.Length];
                ready.CopyTo(marks, 0);
                more.CopyTo(marks, ready.Length);
                return marks;
            }

            public Room(params (string mark, int value)[] marks)
            {
                // Reset both here and in Dispose, so a Room starts from an empty engine and leaves
                // one behind even if an assert failed mid-test.
                Engine.Reset();
                SaveGame.ReadOnly = true;
                story = new GameObject("Story").AddComponent<Story>();
                story.Chapter = 1;
                // Defaults that have Roll and Snip joined. They come before the caller's marks so
                // those can override them.
                foreach (var (mark, value) in new[] { ("party.roll", 1), ("roll", Woodlouse.WayOpen), ("party.snip", 1), ("snip", Earwig.Mended) })
                    story[mark] = value;
                foreach (var (mark, value) in marks) story[mark] = value;
                Floor(400f);

                // The object stays inactive while BubbleScreen is added and wired. Unity runs a
                // component's Awake and OnEnable only on activation, so they see frame, group and
                // bubble already set.
                var bubbles = new GameObject("Bubbles", typeof(RectTransform));
                bubbles.SetActive(false);
                screen = bubbles.AddComponent<BubbleScreen>();
                screen.frame = (RectTransform)bubbles.transform;
                screen.group = bubbles.AddComponent<CanvasGroup>();
                screen.bubble = (RectTransform)new GameObject("Card", typeof(RectTransform)).transform;
                bubbles.SetActive(true);

                // The ant has no joining mark; Roll and Snip are tied to party.roll and
                // party.snip, which the defaults above set to 1.
                ant = Member("Ant", "ant", "", new Vector3(0f, 0f, -3f));
                roll = Member("Roll", "roll", "party.roll", new Vector3(3f, 0f, -6f));
                snip = Member("Snip", "snip", "party.snip", new Vector3(-3f, 0f, -6f));
                // Body adds the creature to the member's own GameObject, giving Roll a PartyMember
                // and a Woodlouse on one object.
                Body<Woodlouse>(roll.gameObject, "roll").body = Child("Body", roll.transform, Vector3.up * 0.5f);
                Body<Earwig>(snip.gameObject, "snip").body = Child("Body", snip.transform, Vector3.up * 0.4f);
                // The bag hangs on the ant and is the one the site takes parts from
                // (site.inventory below). Only the leaf stacks.
                bag = ant.gameObject.AddComponent<Inventory>();
                bag.catalogue = new Item[] { Item("bedroom.spar"), Item("swab"), Item("hook"), Item("bedroom.leaf", stacks: true) };
                ant.hands.inventory = bag;
                // The party is activated only after its members and story are set.
                party = Off<Party>("Party", null);
                party.members = new[] { ant, roll, snip };
                party.story = story;
                party.gameObject.SetActive(true);
                // Only the ant starts with a working controller and hands; Roll and Snip begin
                // with both turned off.
                foreach (var other in new[] { roll, snip }) { other.controller.enabled = false; other.hands.enabled = false; }

                // Chirp's places as the tests check them: perchPlace after the invitation,
                // stagePlace after the lesson, windowPlace when brought to sing to the bird.
                chirp = Body<Cricket>(new GameObject("Chirp"), "chirp");
                chirp.body = Child("Body", chirp.transform, Vector3.up * 0.5f);
                chirp.stagePlace = new Vector3(-20f, 0f, 0f);
                chirp.stageTurn = Quaternion.Euler(0f, 180f, 0f);
                chirp.perchPlace = new Vector3(-32f, 0f, -9f);
                chirp.backstage = new Vector3(-22f, 0f, 3f);
                chirp.windowPlace = new Vector3(-2f, 0f, 10f);
                chirp.windowTurn = Quaternion.Euler(0f, 90f, 0f);
                chirp.seats = new[] { new Vector3(-20f, 0f, -5f), new Vector3(-22.5f, 0f, -5.5f), new Vector3(-17.5f, 0f, -5.5f) };
                // The stool is Chirp's audience point, just behind the first seat at (-20, 0, -5).
                // Its owner is Chirp.
                chirp.audience = stool = Point("Stool", new Vector3(-20f, 0f, -4f), chirp);
                chirp.musicBox = new GameObject("MusicBox").AddComponent<MusicBox>();
                chirp.musicBox.transform.position = new Vector3(-32f, 0f, -12f);
                chirp.crank = crank = Point("Crank", new Vector3(-31f, 0f, -12f), chirp);
                chirp.cranker = new Vector3(-31f, 0f, -13.5f);
                // Clip gives an answer 1.6 s long at 8000 Hz; the bird tests wait on Chirp's and
                // the bird's voices playing.
                chirp.missing = Words();
                chirp.voice = chirp.gameObject.AddComponent<AudioSource>();
                chirp.answer = Clip("answer", 1.6f);

                flick = Body<Moth>(new GameObject("Flick"), "flick");
                flick.body = Child("Body", flick.transform, Vector3.up * 0.6f);
                flick.caughtPlace = new Vector3(25f, 0f, 25f);
                flick.freePlace = new Vector3(20f, 0f, 20f);
                // The site's flickStands is set to this same place, so one check covers both.
                flick.sitePlace = new Vector3(3f, 0f, -1f);

                bird = Body<Bird>(new GameObject("Bird"), "bird");
                bird.body = Child("Body", bird.transform, Vector3.up * 0.8f);
                bird.wings = new[] { Child("LeftWing", bird.body, Vector3.left * 0.3f), Child("RightWing", bird.body, Vector3.right * 0.3f) };
                bird.tail = Child("Tail", bird.body, Vector3.back * 0.5f);
                // The beak and eyes hang from bird.head, which Body set above. This line has to
                // come after Body.
                bird.beak = Child("Beak", bird.head, Vector3.forward * 0.2f);
                bird.eyes = new[] { Child("LeftEye", bird.head, new Vector3(-0.1f, 0.1f, 0.1f)), Child("RightEye", bird.head, new Vector3(0.1f, 0.1f, 0.1f)) };
                bird.sill = new Vector3(0f, 0f, 10f);
                bird.sillTurn = Quaternion.Euler(0f, 180f, 0f);
                // The bird's sill and aside both lie on the crack line z = 10, four units apart.
                // The departure tests expect it at aside once it has stepped away.
                bird.aside = new Vector3(4f, 0f, 10f);
                bird.asideTurn = Quaternion.Euler(0f, -90f, 0f);
                bird.chirp = chirp;
                bird.voice = bird.gameObject.AddComponent<AudioSource>();
                bird.song = Clip("song", 2f);

                glider = new GameObject("Glider").AddComponent<Glider>();
                glider.story = story;
                glider.wings = new[] { Child("LeftWing", glider.transform, Vector3.left), Child("RightWing", glider.transform, Vector3.right) };
                glider.rollSeat = Child("RollSeat", glider.transform, new Vector3(0f, 0.6f, 1.2f));
                glider.antSeat = Child("AntSeat", glider.transform, new Vector3(0f, 0.6f, 0f));
                glider.snipSeat = Child("SnipSeat", glider.transform, new Vector3(0f, 0.6f, -1.2f));
                // Copied into departure.landed further down, so the glider's landing spot and the
                // departure's landing point are one value.
                glider.landedAt = new Vector3(-10f, 0f, 52f);

                card = new GameObject("ChapterCard").AddComponent<ChapterCard>();
                flow = LeastFlow("Flow");
                flow.ant = ant.controller;
                flow.party = party;
                flow.story = story;
                flow.view = flow.gameObject.AddComponent<CameraFrame>();
                // The flow gets only a camera frame and a Cinemachine camera, beyond what
                // LeastFlow makes.
                flow.followCamera = flow.gameObject.AddComponent<CinemachineCamera>();

                departure = new GameObject("Departure").AddComponent<Departure>();
                // Flow and departure point at each other. The departure hands play back through
                // flow, as test three checks with IsPlaying.
                flow.departure = departure;
                departure.flow = flow;
                departure.story = story;
                departure.party = party;
                departure.bubbles = screen;
                departure.brain = new GameObject("Camera").AddComponent<CinemachineBrain>();
                departure.glider = glider;
                departure.bird = bird;
                departure.chirp = chirp;
                departure.flick = flick;
                departure.card = card;
                departure.crackView = new GameObject("CrackView");
                departure.chaseView = chaseView = new GameObject("ChaseView");
                departure.crackLine = new Vector3(0f, 0f, 10f);
                departure.launch = new Vector3(0f, 0f, 16f);
                // The flight runs from the launch point (0, 0, 16) to (-10, 0.2, 50), just short
                // of landed at (-10, 0, 52).
                departure.flight = new[] { new Vector3(0f, 0f, 16f), new Vector3(0f, 1f, 26f), new Vector3(-4f, 0.5f, 36f), new Vector3(-8f, 0.3f, 44f), new Vector3(-10f, 0.2f, 50f) };
                departure.landed = glider.landedAt;
                // One ledge point per party member, in the order of party.members; test three
                // matches them by index.
                departure.onLedge = new[] { new Vector3(-8f, 0f, 62f), new Vector3(-12f, 0f, 62f), new Vector3(-14f, 0f, 62f) };
                departure.onLedgeTurn = new[] { Quaternion.identity, Quaternion.identity, Quaternion.identity };
                departure.steady = new Vector3(-10f, 0f, 61f);
                departure.fallenBelow = -10f;

                site = new GameObject("GliderSite").AddComponent<GliderSite>();
                site.story = story;
                site.inventory = bag;
                site.glider = glider;
                site.flick = flick;
                site.bird = bird;
                site.departure = departure;
                site.antStands = new Vector3(0f, 0f, -2f);
                site.rollStands = new Vector3(1.5f, 0f, -1f);
                site.snipStands = new Vector3(-1.5f, 0f, -1f);
                // Flick is fetched to his own sitePlace when the glider is finished.
                site.flickStands = flick.sitePlace;
                site.noDesign = Words();
                site.lacking = Words();
                // Three lines the site can show when it will not act. The bird tests expect
                // needsTheBird when the bird is no friend.
                site.needsTheBird = Words();

                // Called last, once the departure and site are wired. The flow reports playing
                // from the start, and test three sees that drop during the departure and return
                // after it.
                flow.FinishEnding(); // the game is being played
            }

            public void Dispose()
            {
                // Resets the engine and restores the read-only flag from before this Room,
                // whatever state the test left.
                Engine.Reset();
                SaveGame.ReadOnly = _readOnly;
            }

            /// <summary>Puts one of the party at a place, facing +z (or as turned, in degrees).</summary>
            public void Stand(PartyMember who, Vector3 at, float turn = 0f) => party.Place(who, at, Quaternion.Euler(0f, turn, 0f));

            /// <summary>The player becomes this one, standing at a place.</summary>
            public void Be(PartyMember who, Vector3 at)
            {
                // Select must accept this member, or the test fails here rather than later with
                // the wrong one in control.
                Assert.True(party.Select(who, false));
                Stand(who, at);
            }

            /// <summary>The mouse button, once a frame has shown what is nearest: it must be this thing.</summary>
            public void Use(PartyMember who, Interactable thing) => UseOn(thing, who.hands);

            public void Run(float seconds)
            {
                // Steps while the summed time is under seconds. For 3 s that is about 180 frames,
                // and float rounding in the sum can add one more.
                for (float t = 0f; t < seconds; t += Step) Engine.RunFrame(Step);
            }

            public void RunUntil(Func<bool> done, float most = 120f)
            {
                // The condition is checked before each frame, so one already true runs no frame.
                // Once t reaches most (120 s by default, 7200 frames) the assert fails with the
                // time in its message.
                for (float t = 0f; !done(); t += Step)
                {
                    Assert.True(t < most, "still not done after " + most + " s");
                    Engine.RunFrame(Step);
                }
            }

            PartyMember Member(string name, string id, string mark, Vector3 at)
            {
                var body = new GameObject(name);
                body.transform.position = at;
                // Stage.Member wires the body to the story and bubble screen. A Head child sits
                // 0.8 up and 0.6 forward and serves as both the hands' head and the camera target.
                var member = Stage.Member(body, id, mark, story, screen, null);
                member.hands.head = member.cameraTarget = Child("Head", body.transform, new Vector3(0f, 0.8f, 0.6f));
                return member;
            }

            T Body<T>(GameObject body, string id) where T : Creature
            {
                // Each creature is wired with the ant's controller, so this must run after the ant
                // is made. Every creature gets six empty bubbles; the tests index up to 3.
                var creature = Wire(body.AddComponent<T>(), id, story, screen, ant.controller);
                creature.head = Child("Head", body.transform, new Vector3(0f, 0.9f, 0.3f));
                creature.bubbles = new[] { Words(), Words(), Words(), Words(), Words(), Words() };
                return creature;
            }

            StoryPoint Point(string name, Vector3 at, Creature owner)
            {
                // A point to use, placed in the room and owned by a creature; for both the stool
                // and the crank that is Chirp.
                var point = new GameObject(name).AddComponent<StoryPoint>();
                point.transform.position = at;
                point.owner = owner;
                return point;
            }

            static Item Item(string id, bool stacks = false)
            {
                var kind = new GameObject(id);
                kind.SetActive(false); // a prefab, not a thing in the room
                // Trinket is the item class; id matches the mark names the bag and site use, and
                // stacks lets several share one kind.
                var item = kind.AddComponent<Trinket>();
                item.id = id;
                item.stacks = stacks;
                return item;
            }

            /// <summary>
            /// Mono, 8000 samples a second, seconds × 8000 samples truncated, so Clip("answer",
            /// 1.6f) holds 12800 samples and lasts 1.6 s.
            /// </summary>
            static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 8000), 1, 8000, false);
        }
    }
}
