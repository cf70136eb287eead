/*
 * Runs the chapter 1 jobs in a Bedroom stage built by hand. Each test adds the creature and props
 * its job needs and wires them to the story, bag, hands and party before Begin. It then moves and
 * selects party members and drives the scene with UseOn and RunWhile until it ends, checking story
 * values, the bag and positions. Each job needs a friend: Roll pushes Bram's marble and braces the
 * fringe, and Snip cuts Flick's thread. When the ant tries such a job itself, it must fail or pass
 * the work on. Bedroom sets chapter 1, has Roll joined with the seal job done, and adds a Hud
 * built by Sign.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static AntWorld.Tests.Stage;

namespace AntWorld.Tests
{
    // The bedroom's friends (chapter 1): Bram and his train, Snip and the scarf's fringe, Flick and her thread, each
    // staged as its scene would hold it and driven as the player drives it.
    [Collection("Engine")]
    public class BedroomFriendsTests
    {
        [Fact]
        public void BedroomBramsTrainRunsOnceRollClearsTheMarbleAndTheSparDrops()
        {
            using var s = new Bedroom(new Vector3(0.5f, 0, 6), Quaternion.identity);
            var bram = s.Part<Beetle>("Bram", new Vector3(2.5f, 0, 5));
            s.Wire(bram, "bram", 2);
            // Bram's body is 0.42 up with the head ahead of it; home is where he stands, facing
            // west.
            bram.body = Child("Body", bram.transform, new Vector3(0, 0.42f, 0));
            bram.head = Child("Head", bram.body, new Vector3(0, 0.4f, 0.4f));
            bram.home = bram.transform.position;
            bram.homeTurn = Quaternion.LookRotation(Vector3.left);
            var train = s.Part<ToyTrain>("Train");
            train.story = s.Story;
            // A closed loop: east along z = 8, north, west along z = 20, then back south.
            train.track = new[] { new Vector3(-6, 0, 8), new Vector3(6, 0, 8), new Vector3(6, 0, 20), new Vector3(-6, 0, 20) };
            train.cars = new[] { Child("Engine", train.transform, Vector3.zero), Child("BlueWaggon", train.transform, Vector3.zero) };
            // The engine is at 0 and the waggon 3 behind it along the track.
            train.behind = new[] { 0f, 3f };
            train.start = 5f; // the engine's middle at (-1, 0, 8)
            train.others = new[] { bram.transform };
            bram.train = train;
            // The marble sits on the first leg (z = 8) in the train's way; its way rolls it north
            // off the track and down to (0.9, 0.4, 11).
            bram.marbleAt = new Vector3(0.9f, 0.9f, 8);
            bram.marble = s.Part<Transform>("Marble", bram.marbleAt);
            bram.marbleWay = new[] { bram.marbleAt, new Vector3(0.9f, 0.9f, 9.5f), new Vector3(0.9f, 0.4f, 11) };
            bram.spar = s.Part<Transform>("Spar");
            // The spar rides the waggon and is to end on the floor 1.5 south of it.
            bram.sparOnWaggon = new Vector3(-4, 0.5f, 8);
            bram.sparOnFloor = new Vector3(-4, 0.05f, 6.5f);
            bram.rollPushes = new Vector3(0.9f, 0, 6);
            // A story point at the marble, owned by Bram, is what the hands target there.
            bram.marblePoint = s.Part<StoryPoint>("MarblePoint", bram.marbleAt);
            bram.marblePoint.owner = bram;
            bram.marblePoint.priority = 1;
            s.Story["party.roll"] = 1;
            s.Begin();

            // The ant asks him: he shows his trouble, and the marble is then a thing to do.
            s.UseOn(bram);
            s.RunWhile(() => bram.Scene != null);
            Assert.Equal(1, s.Story["bram.says"]);

            // At the marble, once his bubble has gone, the ant is shown Roll's face, and refused.
            s.RunWhile(() => s.Bubbles.Showing != null);
            s.Frames(1);
            // After one frame the hands target the marble point, and the sign shows Roll's
            // portrait as the friend whose work it is.
            Assert.Same(bram.marblePoint, s.Hands.Target);
            Assert.True(s.Hud.signFriend.activeSelf);
            Assert.Same(s.Roll.portrait, s.Hud.signFriendFace.sprite);
            // Used by the ant, Bram's story goes to Stuck, the train stays still and the marble
            // stays put.
            s.UseOn(bram.marblePoint);
            s.RunWhile(() => s.Hands.Busy || bram.Scene != null);
            Assert.Equal(Beetle.Stuck, s.Story["bram"]);
            Assert.False(train.Running);
            Near(bram.marbleAt, bram.marble.position);

            // As Roll, at the marble, the ant told to wait off the track: he pushes the marble off it, the train runs
            // and the spar is thrown to the floor.
            Assert.True(s.Party.Select(s.Roll, false));
            s.Party.Waiting = true;
            s.Party.Place(s.Ant, new Vector3(4, 0, 3), Quaternion.identity);
            // Roll stands at (0.9, 0, 5.5), just south of rollPushes at (0.9, 0, 6), before his
            // hands use the point.
            s.Party.Place(s.Roll, new Vector3(0.9f, 0, 5.5f), Quaternion.identity);
            // Taken before the push, so the engine can be expected to move more than 1 unit east.
            Vector3 engineAt = train.Engine.position;
            s.UseOn(bram.marblePoint, s.Roll.hands);
            s.RunWhile(() => bram.Scene != null);
            Assert.Equal(Beetle.Running, s.Story["bram"]);
            Assert.True(train.Running);
            Assert.True(train.Engine.position.x > engineAt.x + 1f, "the engine went from " + engineAt + " to " + train.Engine.position);
            Near(bram.marbleWay[2], bram.marble.position);
            Near(bram.sparOnFloor, bram.spar.position);
            // The spar, once on the floor, is also hidden.
            Assert.False(bram.spar.gameObject.activeSelf);
            // Scripted false shows that Roll is handed back after the scene.
            Assert.False(s.Roll.Scripted);
            s.NoErrors();
        }

        [Fact]
        public void BedroomRollBracesTheFringeTheAntPullsTheStrandAndSnipMendsHerSeamAndJoins()
        {
            // The ant and Roll start just south of their stand points, (1.5, 0, 8.8) and (-1.5, 0,
            // 9).
            using var s = new Bedroom(new Vector3(1.5f, 0, 7.5f), Quaternion.identity);
            var fringe = s.Part<ScarfFringe>("ScarfFringe", new Vector3(0, 0, 10));
            fringe.story = s.Story;
            // The strand starts shown under the fringe; the pull is to hide it and put the repair
            // strand in the bag.
            fringe.strand = Child("Strand", fringe.transform, new Vector3(1, 0.05f, 0)).gameObject;
            fringe.strandEnd = new Vector3(1.5f, 0.1f, 10);
            fringe.rollStands = new Vector3(-1.5f, 0, 9);
            fringe.antStands = new Vector3(1.5f, 0, 8.8f);
            fringe.takesTwo = Words();
            // Snip gets her Earwig part here, as only these tests need it.
            var snip = s.Snip.gameObject.AddComponent<Earwig>();
            s.Wire(snip, "snip", 2);
            snip.body = Child("Body", snip.transform, new Vector3(0, 0.42f, 0));
            snip.head = Child("Head", snip.body, new Vector3(0, 0.2f, 0.5f));
            snip.home = new Vector3(7, 0, 4);
            snip.homeTurn = Quaternion.LookRotation(Vector3.left);
            snip.seamOpen = s.Part<Transform>("SeamOpen", new Vector3(8, 1, 4));
            // Open and mended seams share one place; the three stitches hang under the mended one,
            // which is shown only once she mends.
            snip.seamMended = s.Part<Transform>("SeamMended", new Vector3(8, 1, 4));
            for (int i = 0; i < 3; i++) Child("Stitch", snip.seamMended, new Vector3(0, 0.2f * i, 0));
            snip.strandHeld = Child("StrandHeld", snip.head, new Vector3(0, 0, 0.2f)).gameObject;
            s.Story["party.roll"] = 1;
            s.Begin();

            // Roll braces himself on the fringe, and holds it.
            Assert.True(s.Party.Select(s.Roll, false));
            s.Party.Place(s.Roll, new Vector3(-1.5f, 0, 7.5f), Quaternion.identity);
            s.UseOn(fringe, s.Roll.hands);
            // Frames run while Roll is scripted or has no job, so they stop once he is braced and
            // holds the fringe as his job.
            s.RunWhile(() => s.Roll.Scripted || s.Roll.Job == null);
            Assert.Same(fringe, s.Roll.Job);
            // Braced reads 1 while he holds the fringe and 0 once he is let go.
            Assert.Equal(1f, s.Louse.Braced);

            // The ant pulls, and gets the repair strand; Roll is let go.
            Assert.True(s.Party.Select(s.Ant, false));
            s.Party.Place(s.Ant, new Vector3(1.5f, 0, 7.5f), Quaternion.identity);
            s.UseOn(fringe);
            // Frames run while the ant's scene lasts or Roll still holds the job.
            s.RunWhile(() => s.Ant.Scripted || s.Roll.Job != null);
            Assert.True(s.Inventory.Has("bedroom.repair_strand"));
            Assert.Equal(1, s.Story["bedroom.repair_strand.gone.0"]);
            Assert.False(fringe.strand.activeSelf);
            Assert.Equal(0f, s.Louse.Braced);

            // Offered the wrong thing, Snip shakes her head and shows her seam.
            s.Party.Place(s.Ant, new Vector3(7, 0, 2), Quaternion.identity);
            s.Offer("bristle");
            s.UseOn(snip);
            float shook = 0f;
            // Turned folds the y turn into 0 to 180, so a shake to either side counts; the peak
            // over the scene must pass 3 degrees.
            s.RunWhile(() => { shook = Mathf.Max(shook, Turned(snip.body.localRotation.eulerAngles.y)); return snip.Scene != null; });
            Assert.True(shook > 3f, "her head shook by " + shook);
            Assert.Equal(Earwig.Torn, s.Story["snip"]);
            Assert.Equal(1, s.Story["snip.says"]);
            Assert.True(s.Inventory.Has("bristle"));

            // Offered the strand, she mends her seam and joins the party.
            s.Offer("bedroom.repair_strand");
            s.UseOn(snip);
            s.RunWhile(() => snip.Scene != null);
            Assert.Equal(Earwig.Mended, s.Story["snip"]);
            Assert.Equal(1, s.Story["party.snip"]);
            Assert.True(s.Snip.Joined);
            Assert.False(s.Snip.Scripted);
            Assert.False(s.Inventory.Has("bedroom.repair_strand"));
            // Mending hides the open seam and shows the mended one.
            Assert.False(snip.seamOpen.gameObject.activeSelf);
            Assert.True(snip.seamMended.gameObject.activeSelf);
            Assert.Equal(2, s.Story["snip.says"]);
            s.NoErrors();
        }

        [Fact]
        public void BedroomSnipCutsFlicksThreadAndSheFliesToTheKiteAnyoneElseFails()
        {
            using var s = new Bedroom(new Vector3(0, 0, 5.5f), Quaternion.identity);
            var snip = s.Snip.gameObject.AddComponent<Earwig>();
            s.Wire(snip, "snip", 2);
            snip.body = Child("Body", snip.transform, new Vector3(0, 0.42f, 0));
            snip.head = Child("Head", snip.body, new Vector3(0, 0.2f, 0.5f));
            var flick = s.Part<Moth>("Flick", new Vector3(0, 0, 10));
            s.Wire(flick, "flick", 4);
            flick.body = Child("Body", flick.transform, new Vector3(0, 0.6f, 0));
            flick.head = Child("Head", flick.body, new Vector3(0, 0.2f, 0.4f));
            // One wing to each side of the body.
            flick.wings = new[] { Child("Wing", flick.body, Vector3.left), Child("Wing", flick.body, Vector3.right) };
            flick.caughtPlace = flick.transform.position;
            flick.caughtTurn = Quaternion.LookRotation(Vector3.back);
            // She is to end at (10, 2, 14), facing west.
            flick.freePlace = new Vector3(10, 2, 14);
            flick.freeTurn = Quaternion.LookRotation(Vector3.left);
            flick.thread = s.Part<Transform>("Thread", new Vector3(1, 0.5f, 9)).gameObject;
            flick.offcut = s.Part<Transform>("Offcut", new Vector3(2, 0.5f, 8)).gameObject;
            flick.threadPoint = s.Part<StoryPoint>("ThreadPoint", new Vector3(1, 0.5f, 8));
            flick.threadPoint.owner = flick;
            flick.threadPoint.priority = 1;
            // snipper is where Snip must stand to cut, 1 unit on from where she is placed.
            flick.snipper = new Vector3(1, 0, 7);
            flick.snipperTurn = Quaternion.identity;
            flick.snipNeeded = Words();
            // Roll and Snip are in the party, and Snip's seam is already mended.
            s.Story["party.roll"] = 1;
            s.Story["party.snip"] = 1;
            s.Story["snip"] = Earwig.Mended;
            s.Begin();

            // The ant tries the thread: it fails, and thinks of Snip cutting it.
            s.UseOn(flick.threadPoint);
            // Before any frame, the offcut is still hidden and snipNeeded already shows, spoken
            // from the ant's head.
            Assert.False(flick.offcut.activeSelf);
            Assert.Same(flick.snipNeeded, s.Bubbles.Showing);
            Assert.Same(s.Hands.head, s.Bubbles.Speaker);
            s.RunWhile(() => s.Hands.Busy || flick.Scene != null);
            Assert.Equal(Moth.Caught, s.Story["flick"]);
            Assert.True(flick.thread.activeSelf);

            // As Snip, at her point: the thread is cut, and she flies to the kite.
            Assert.True(s.Party.Select(s.Snip, false));
            // The ant is moved well away before Snip uses the point through her own hands.
            s.Party.Place(s.Ant, new Vector3(-4, 0, 4), Quaternion.identity);
            s.Party.Place(s.Snip, new Vector3(1, 0, 6), Quaternion.identity);
            s.UseOn(flick.threadPoint, s.Snip.hands);
            s.RunWhile(() => flick.Scene != null);
            Assert.Equal(Moth.Free, s.Story["flick"]);
            // Freeing Flick also sets the design key.
            Assert.Equal(1, s.Story["design"]);
            Assert.False(flick.thread.activeSelf);
            Assert.True(flick.offcut.activeSelf);
            Near(flick.freePlace, flick.transform.position);
            Assert.Equal(2, s.Story["flick.says"]);
            Assert.False(s.Snip.Scripted);
            s.NoErrors();
        }

        /// <summary>
        /// Angles above 180 become 360 minus the angle: 357 gives 3, and 10 stays 10.
        /// </summary>
        static float Turned(float degrees) => degrees > 180f ? 360f - degrees : degrees;

        // The bedroom as its scene holds it: the story at chapter 1, the floor, the camera, the bubble screen and the
        // sign, the ant with its bag, Roll (the woodlouse) and Snip in the party.
        sealed class Bedroom : PartyRoom
        {
            /// <summary>
            /// The Hud built by Sign on the canvas; the hands and the marble test read it.
            /// </summary>
            public readonly Hud Hud;

            /// <summary>
            /// The base stage gets the canvas name and a camera at (0, 12, -6) looking along (0,
            /// -12, 16).
            /// </summary>
            public Bedroom(Vector3 antAt, Quaternion antFacing)
                : base("Canvas", new Vector3(0, 12, -6), Quaternion.LookRotation(new Vector3(0, -12, 16)))
            {
                // The chapter is set before any member or item is made.
                Story.Chapter = 1;
                Hud = Sign(Canvas);

                Ant = Member("Ant", "ant", "", 0, antAt, antFacing, Picture());
                Ant.controller.enabled = true;
                Hands.enabled = true;
                Hands.hud = Hud;
                Bag();
                Inventory.catalogue = Catalogue();
                // The Hud is given the bag once the bag's catalogue is set.
                Hud.inventory = Inventory;

                // Roll starts 2.5 west and 2.5 south of the ant, facing the same way.
                Roll = Member("Roll", "roll", "party.roll", 0, antAt + new Vector3(-2.5f, 0, -2.5f), antFacing, Picture());
                Louse = Roll.gameObject.AddComponent<Woodlouse>();
                Wire(Louse, "roll", 6);
                Louse.body = Child("Body", Roll.transform, new Vector3(0, 0.5f, 0));
                Louse.head = Child("Head", Louse.body, new Vector3(0, 0, 0.6f));
                Louse.plates = new[] { Child("Plate", Louse.body, Vector3.zero), Child("Plate", Louse.body, new Vector3(0, 0, -0.4f)) };
                Louse.eyes = new[] { Child("Eye", Louse.head, new Vector3(0, 0.1f, 0.2f)) };
                // The seal job is already done, as the bathroom's ending leaves it.
                Story["roll"] = Woodlouse.WayOpen;

                // Snip starts at (7, 0, 4) facing west, the same home the fringe test gives her
                // Earwig part.
                Snip = Member("Snip", "snip", "party.snip", 1, new Vector3(7, 0, 4), Quaternion.LookRotation(Vector3.left), Picture());
                Gather();
            }

            // The items these jobs reach.
            static Item[] Catalogue()
            {
                var prefabs = new GameObject("Prefabs");
                prefabs.SetActive(false);
                // Only the bristle and the repair strand, the items these jobs use.
                return new[] { Prefab<Trinket>(prefabs, "bristle", ItemPlace.Jaws), Prefab<Trinket>(prefabs, "bedroom.repair_strand", ItemPlace.Jaws) };
            }

            // The sign over what can be used, with the face of the friend whose work it is, and the card of what is got.
            static Hud Sign(RectTransform frame)
            {
                var hud = frame.gameObject.AddComponent<Hud>();
                hud.frame = frame;
                RectTransform Card(string name, Transform parent)
                {
                    // A GameObject made with RectTransform has that as its transform, so the cast
                    // holds; the CanvasGroup lets the sign and the got card each fade as a whole.
                    var go = new GameObject(name, typeof(RectTransform), typeof(CanvasGroup));
                    go.transform.SetParent(parent, false);
                    return (RectTransform)go.transform;
                }
                hud.sign = Card("Sign", frame);
                hud.signGroup = hud.sign.GetComponent<CanvasGroup>();
                hud.signPicture = Child("Mouse", hud.sign, Vector3.zero).gameObject.AddComponent<Image>();
                hud.signFriend = Child("Friend", hud.sign, Vector3.zero).gameObject;
                // The friend's face starts hidden; the marble test expects it shown when Roll's
                // work is targeted.
                hud.signFriend.SetActive(false);
                hud.signFriendFace = hud.signFriend.AddComponent<Image>();
                hud.signItem = Child("Item", hud.sign, Vector3.zero).gameObject.AddComponent<Image>();
                hud.gotCard = Card("Got", frame);
                hud.gotGroup = hud.gotCard.GetComponent<CanvasGroup>();
                hud.gotPicture = Child("Picture", hud.gotCard, Vector3.zero).gameObject.AddComponent<Image>();
                return hud;
            }
        }
    }
}
