/*
 * Runs the chapter 0 jobs in a Bathroom stage built by hand. Each test adds the parts its job
 * needs and wires them to the stage's story, bag, hands and party. It then calls Begin and runs
 * frames with RunWhile until the hands or the scene are done, before checking story values, bag
 * contents and transforms. The nested Bathroom builds the ant, Roll with his Woodlouse part, and
 * Snip. Its AddSeal adds the door seal, and AddEnding, which needs that seal, adds the closing
 * scene, the game flow and the cameras. The ending test points SaveGame at a temporary file and
 * clears that file and the override afterwards.
 */
using System;
using System.IO;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static AntWorld.Tests.Stage;

namespace AntWorld.Tests
{
    // The bathroom's jobs (chapter 0), each staged as its scene would hold it and driven as the player drives it.
    [Collection("Engine")]
    public class BathroomTests
    {
        /// <summary>
        /// Faces along +x, the way through the seal set in AddSeal and the turn the flow uses at
        /// its door checkpoint.
        /// </summary>
        static readonly Quaternion East = Quaternion.LookRotation(Vector3.right);

        [Fact]
        public void BathroomWaterSpotSoaksTheOfferedSwab()
        {
            // The ant starts two units south of the stream spot at (-6, 0, 0), facing +z toward
            // it.
            using var s = new Bathroom(new Vector3(-6, 0, -2), Quaternion.identity);
            var spot = s.Part<WaterSpot>("Stream", new Vector3(-6, 0, 0));
            // The spot is given the stage's bag to find the offered swab in.
            spot.inventory = s.Inventory;
            s.Begin();

            // The swab is one of the starting items; Offer picks it, UseOn sends the hands to the
            // spot, and frames run until the hands are free.
            s.Offer("swab");
            s.UseOn(spot);
            s.RunWhile(() => s.Hands.Busy);
            // State is read on the Swab type, so it is shared by every test; the roll test below
            // sets it to Wet itself rather than relying on this one.
            Assert.Equal(Swab.Wet, Swab.State);
            // One more frame lets the hands pick a target again; the soaked spot no longer offers
            // itself.
            s.Frames(1);
            Assert.Null(s.Hands.Target); // soaked, the spot is closed
            s.NoErrors();
        }

        [Fact]
        public void BathroomSourceGivesAPieceThatStaysGoneAndALoadMatchesThePiecesToWhatIsCarried()
        {
            using var s = new Bathroom(new Vector3(-6, 0, -2), Quaternion.identity);
            var source = s.Part<Source>("Cotton", new Vector3(-6, 0, 0));
            source.gives = "cotton";
            // most is 3, matching the three places; one tuft is made per place, so pieces[i]
            // stands at places[i].
            source.most = 3;
            source.story = s.Story;
            source.inventory = s.Inventory;
            source.places = new[] { new Vector3(-6, 0, 0), new Vector3(-4.5f, 0, 1), new Vector3(-7.5f, 0, 1) };
            source.pieces = Array.ConvertAll(source.places, at =>
            {
                var piece = new GameObject("Tuft");
                piece.transform.SetParent(source.transform, false);
                piece.transform.position = at;
                return piece;
            });
            s.Begin();

            // One use takes one piece: the bag gains a cotton and tuft 0 is hidden.
            s.UseOn(source);
            s.RunWhile(() => s.Hands.Busy);
            Assert.Equal(1, s.Inventory.Count("cotton"));
            Assert.Equal(new[] { false, true, true }, Array.ConvertAll(source.pieces, p => p.activeSelf));

            // A game is loaded (as GameFlow.Apply reads it in): the ant carries two, and the story has no piece gone.
            s.Inventory.Restore(new[] { "swab", "cotton", "cotton" }, "");
            s.Story.Restore(new string[0]);
            s.Frames(1);
            Assert.Equal(new[] { false, false, true }, Array.ConvertAll(source.pieces, p => p.activeSelf));
            Assert.Equal(1, s.Story["cotton.gone.1"]);
            s.NoErrors();
        }

        [Fact]
        public void BathroomRollTriesTheSealDrinksJoinsHoldsItUpAndTheCorkWedgesIt()
        {
            // The ant starts two units south of Roll, who stands at the origin.
            using var s = new Bathroom(new Vector3(0, 0, -2f), Quaternion.identity);
            // AddSeal also gives Roll's Woodlouse the seal, so his scenes reach it.
            var seal = s.AddSeal();
            var roll = s.Louse;
            s.Begin();

            // Asked, with nothing offered: he tries the seal, cannot lift it, says what he wants and naps at his rest.
            float lifted = 0f;
            s.UseOn(roll);
            // The highest flap angle is kept over the whole scene, since the flap is tossed up and
            // falls back before the scene ends; only the peak shows the try.
            s.RunWhile(() => { lifted = Mathf.Max(lifted, Flap(seal)); return roll.Scene != null; });
            Assert.Equal(Woodlouse.Asked, s.Story["roll"]);
            Assert.True(lifted > 50f, "the flap was tossed up to " + lifted);
            Assert.Equal(1, s.Story["roll.says"]);
            Near(roll.restPlace, roll.transform.position);
            Assert.True(roll.eyes[0].localScale.y < 0.35f, "his eyes are narrowed in his nap");

            // Offered the wet swab: he drinks and waits at the seal.
            Swab.State = Swab.Wet;
            // Swab.State is set directly rather than by the water spot; drinking leaves it Dry.
            s.Offer("swab");
            s.UseOn(roll);
            s.RunWhile(() => roll.Scene != null);
            Assert.Equal(Woodlouse.Ready, s.Story["roll"]);
            Assert.Equal(Swab.Dry, Swab.State);
            // He waits at the last point of his way, (4, 0, 10), just west of the seal's mouth at
            // (6, 0, 10).
            Near(roll.way[roll.way.Length - 1], roll.transform.position);

            // The ant comes with the cork: he joins the party.
            s.Inventory.Give("cork");
            // With the cork in the bag, the ant is put near the end of Roll's way, facing east,
            // before asking him.
            s.Party.Place(s.Ant, new Vector3(2, 0, 10), East);
            s.UseOn(roll);
            s.RunWhile(() => roll.Scene != null);
            Assert.Equal(1, s.Story["party.roll"]);
            Assert.True(s.Roll.Joined);

            // As Roll, using the seal: he gets under it and holds it up.
            Assert.True(s.Party.Select(s.Roll, false));
            // Roll stands at (3.5, 0, 10) facing the seal, and the seal is used through his hands
            // rather than the ant's.
            s.Party.Place(s.Roll, new Vector3(3.5f, 0, 10), East);
            s.UseOn(seal, s.Roll.hands);
            s.RunWhile(() => roll.Scene != null);
            Assert.Equal(Woodlouse.Holding, s.Story["roll"]);
            Assert.Same(roll, s.Roll.Job);
            // The flap angle is compared to one decimal place.
            Assert.Equal(seal.liftedAngle, Flap(seal), 1);

            // The ant, with the cork offered at the seal: it wedges it open.
            Assert.True(s.Party.Select(s.Ant, false));
            // The ant stands by the seal facing east while Roll holds it; the cork offered there
            // wedges the flap, leaves the bag and frees Roll of his job.
            s.Party.Place(s.Ant, new Vector3(3.2f, 0, 8.6f), East);
            s.Offer("cork");
            s.UseOn(seal);
            s.RunWhile(() => roll.Scene != null);
            Assert.Equal(Woodlouse.WayOpen, s.Story["roll"]);
            Assert.True(seal.wedge.activeSelf);
            Assert.False(s.Inventory.Has("cork"));
            Assert.Equal(seal.proppedAngle, Flap(seal), 1);
            Assert.Null(s.Roll.Job);
            s.NoErrors();
        }

        /// <summary>
        /// Each offer maps to the stage the caterpillar's story should reach; a swab is neither
        /// cotton nor fringe, so he stays at Awake_.
        /// </summary>
        [Theory]
        [InlineData("cotton", Caterpillar.OnCotton)]
        [InlineData("fringe", Caterpillar.OnFringe)]
        [InlineData("swab", Caterpillar.Awake_)]
        public void BathroomCaterpillarMakesAPillowOfCottonOrFringeAndGivesTheBristleElseTurnsAway(string offered, int stage)
        {
            using var s = new Bathroom(new Vector3(-6, 0, -2), Quaternion.identity);
            var caterpillar = s.Part<Caterpillar>("Caterpillar", new Vector3(-6, 0, 0));
            s.Wire(caterpillar, "caterpillar", 3);
            var body = caterpillar.transform;
            // Three rings 0.4 apart along z; ring 0 is also the head and carries the eye.
            caterpillar.rings = new[] { Child("Ring", body, new Vector3(0, 0.3f, 0.4f)), Child("Ring", body, new Vector3(0, 0.3f, 0)),
                Child("Ring", body, new Vector3(0, 0.3f, -0.4f)) };
            caterpillar.head = caterpillar.rings[0];
            caterpillar.eyes = new[] { Child("Eye", caterpillar.rings[0], new Vector3(0, 0.1f, 0.2f)) };
            caterpillar.bristle = Child("Bristle", body, Vector3.zero);
            caterpillar.prick = Child("Prick", body, new Vector3(0, 0.2f, 0));
            // Pillow 0 is of cotton and pillow 1 of fringe, matching the index taken from the
            // stage below.
            caterpillar.pillows = new[] { Child("CottonPillow", body, new Vector3(0, 0.1f, 0.5f)), Child("FringePillow", body, new Vector3(0, 0.1f, 0.5f)) };
            s.Begin();

            // The offered item is given first, so it is in the bag to offer.
            s.Inventory.Give(offered);
            s.Offer(offered);
            s.UseOn(caterpillar);
            // Turning round, his last ring comes full round with the others, so it never snaps back.
            var last = caterpillar.rings[2];
            // The rotation is taken before any frame runs, so the first frame's turn is measured
            // too.
            Quaternion was = last.localRotation;
            float snap = 0f;
            s.RunWhile(() =>
            {
                // snap keeps the largest turn of the last ring in one frame, in degrees; 20 or
                // more fails the test.
                snap = Mathf.Max(snap, Quaternion.Angle(was, last.localRotation));
                was = last.localRotation;
                return caterpillar.Scene != null;
            });
            Assert.True(snap < 20f, "his last ring turned " + snap + " degrees in a frame");
            Assert.Equal(stage, s.Story["caterpillar"]);
            if (stage == Caterpillar.Awake_)
            {
                // Turned away: the bristle stays where it grew and the offered item stays in the
                // bag.
                Assert.Equal(1, s.Story["caterpillar.says"]); // he turns away, and says what he says awake
                Assert.True(caterpillar.bristle.gameObject.activeSelf);
                Assert.False(s.Inventory.Has("bristle"));
                Assert.True(s.Inventory.Has(offered));
            }
            else
            {
                // stage - 1 picks the pillow made and 2 - stage the other, so with stages 1 and 2
                // the cotton case wants pillows[0] on and pillows[1] off, and the fringe case the
                // reverse.
                Assert.True(caterpillar.pillows[stage - 1].gameObject.activeSelf);
                Assert.False(caterpillar.pillows[2 - stage].gameObject.activeSelf);
                Assert.False(caterpillar.bristle.gameObject.activeSelf);
                Assert.True(s.Inventory.Has("bristle"));
                Assert.False(s.Inventory.Has(offered));
                Assert.Equal(3, s.Story["caterpillar.says"]);
                // One more frame after the scene, so his eyes are read as he sleeps.
                s.Frames(1);
                Assert.True(caterpillar.eyes[0].localScale.y < 0.1f, "asleep, his eyes are shut");
            }
            s.NoErrors();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BathroomEndingPlaysWhenTheLeaderDucksThroughThePropedSealAndSkipEndsItAtTheSamePlace(bool skip)
        {
            // Saves go to a temporary file for this test only; the finally clears the override and
            // deletes every file whose name begins with the save's name.
            string save = TempPath("bathroom") + ".json";
            SaveGame.FileOverride = save;
            try
            {
                // The ant starts at (3, 0, 10) facing east, the same place and turn as the flow's
                // door checkpoint.
                using var s = new Bathroom(new Vector3(3, 0, 10), East);
                var seal = s.AddSeal();
                var (flow, ending) = s.AddEnding(seal);
                // These values put the game past the seal job: way open, Roll joined, the
                // tutor.roll and intro keys set, and Roll put at his aside place.
                s.Story["roll"] = Woodlouse.WayOpen;
                s.Story["party.roll"] = 1;
                s.Story["tutor.roll"] = 1;
                s.Story["intro"] = 1;
                s.Louse.transform.SetPositionAndRotation(s.Louse.aside, s.Louse.asideTurn);
                // Begun with playing false, frames run until the flow shows its main menu, and the
                // new-game button is invoked as a click would.
                s.Begin(playing: false);
                s.RunWhile(() => !flow.IsMainMenu);
                flow.newGameButton.onClick.Invoke();
                Assert.True(flow.IsPlaying);

                // Ctrl held with W walks the ant east through the propped seal; the keys stay down
                // until the ending plays or the limit of 5 runs out.
                InputHost.Press("<Keyboard>/ctrl");
                InputHost.Press("<Keyboard>/w");
                s.RunWhile(() => !ending.Playing, 5f);
                InputHost.Release("<Keyboard>/w");
                InputHost.Release("<Keyboard>/ctrl");
                Assert.False(flow.IsPlaying);
                // When skipping, escape is pressed after 120 frames of the ending and released one
                // frame later.
                if (skip)
                {
                    s.Frames(120);
                    InputHost.Press("<Keyboard>/escape");
                    s.Frames(1);
                    InputHost.Release("<Keyboard>/escape");
                }
                // Either way, frames run until the flow is back in play, with a longer limit of 90
                // for the full scene.
                s.RunWhile(() => !flow.IsPlaying, 90f);

                Assert.False(ending.Playing);
                // Afterwards the story is at chapter 1, with out and arrived set and Roll still in
                // the party.
                Assert.Equal(1, s.Story.Chapter);
                Assert.Equal(1, s.Story["out"]);
                Assert.Equal(1, s.Story["party.roll"]);
                Assert.Equal(1, s.Story["arrived"]);
                Near(ending.stop, s.Ant.transform.position);
                // Skipped, Roll stands where the scene puts him; played, he has since fallen in behind the ant.
                if (skip) Near(ending.stopRoll, s.Roll.transform.position);
                else Assert.True((s.Roll.transform.position - s.Ant.transform.position).magnitude < 4f);
                Assert.True(Quaternion.Angle(ending.Arrived, s.Ant.transform.rotation) < 0.5f);
                // The expected place is wedgeThrown shifted by the wedge's starting local
                // position, (-0.3, 0, 0), from AddSeal.
                Near(seal.wedgeThrown + new Vector3(-0.3f, 0, 0), seal.wedge.transform.localPosition);
                // Play is handed back: the ant is the player's again, and the game is saved where it ended.
                Assert.Same(s.Ant, s.Party.Selected);
                Assert.True(s.AntBody.enabled && s.AntBody.inputEnabled);
                // Load reads the override file, so this is the save the ending wrote.
                Assert.Equal("bedroom", SaveGame.Load().chapter);
                s.NoErrors();
            }
            finally
            {
                SaveGame.FileOverride = "";
                foreach (string file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(save) + "*")) File.Delete(file);
            }
        }

        /// <summary>
        /// Reads the hinge's x turn as Unity gives eulerAngles, 0 to 360 degrees; the flap lifts by
        /// turning about x.
        /// </summary>
        static float Flap(DoorSeal seal) => seal.hinge.localRotation.eulerAngles.x;

        // The bathroom as its scene holds it: the story, the floor, the camera, the bubble screen, the ant with its
        // bag, Roll (the woodlouse) and Snip (of the bedroom, not yet met) in the party.
        sealed class Bathroom : PartyRoom
        {
            /// <summary>
            /// The ant's controller, enabled and steered by Keys; the seal, the camera frame and
            /// the flow are all given it.
            /// </summary>
            public readonly AntController AntBody;
            /// <summary>
            /// One action asset steers both the ant and the flow, so the same keys reach both.
            /// </summary>
            public readonly InputActionAsset Keys;

            /// <summary>
            /// The base stage gets the bubble screen's name and a camera at (0, 9, -9) looking
            /// along (3, -9, 15); the ant and its bag come first, Roll and Snip next, and Gather is
            /// called only once all three exist.
            /// </summary>
            public Bathroom(Vector3 antAt, Quaternion antFacing)
                : base("Bubbles", new Vector3(0, 9, -9), Quaternion.LookRotation(new Vector3(3, -9, 15)))
            {
                Keys = Actions();
                Ant = Member("Ant", "ant", "", 0, antAt, antFacing);
                AntBody = Ant.controller;
                AntBody.enabled = true;
                Steer(AntBody, Keys);
                // The ant's legs are added here; AddEnding hands them to the flow.
                Ant.legs = Ant.gameObject.AddComponent<AntLegs>();
                Hands.enabled = true;
                Bag();
                // The catalogue and starting items are set on the bag that Bag makes, so Bag must
                // run first.
                Inventory.catalogue = Catalogue();
                Inventory.startingItems = new[] { "swab" };

                Roll = Member("Roll", "roll", "party.roll", 0, Vector3.zero, Quaternion.identity);
                Louse = Roll.gameObject.AddComponent<Woodlouse>();
                Wire(Louse, "roll", 6);
                Louse.antsHome = Words();
                Louse.body = Child("Body", Roll.transform, new Vector3(0, 0.5f, 0));
                Louse.head = Roll.hands.head;
                Louse.head.localPosition = new Vector3(0, 0.5f, 0.6f);
                Louse.plates = new[] { Child("Plate", Louse.body, Vector3.zero), Child("Plate", Louse.body, new Vector3(0, 0, -0.4f)) };
                Louse.eyes = new[] { Child("Eye", Louse.head, new Vector3(0, 0.1f, 0.2f)) };
                Louse.restPlace = Vector3.zero;
                // His way runs north to (0, 0, 6), then to (4, 0, 10), short of underSeal at (5,
                // 0, 10) and the seal's mouth at (6, 0, 10).
                Louse.way = new[] { new Vector3(0, 0, 6), new Vector3(4, 0, 10) };
                Louse.sealTurn = East;
                Louse.underSeal = new Vector3(5, 0, 10);
                Louse.aside = new Vector3(4, 0, 12.5f);
                Louse.asideTurn = Quaternion.LookRotation(Vector3.left);
                // A capsule along z (direction 2), 1.6 long with radius 0.4 and centred 0.4 up,
                // makes Roll solid along his length.
                var shell = Roll.gameObject.AddComponent<CapsuleCollider>();
                shell.center = new Vector3(0, 0.4f, 0);
                shell.radius = 0.4f;
                shell.height = 1.6f;
                shell.direction = 2;
                Roll.solid = new Collider[] { shell };

                // Snip stands far off at (30, 0, 30); the party.snip key is not set in these
                // tests.
                Snip = Member("Snip", "snip", "party.snip", 1, new Vector3(30, 0, 30), Quaternion.identity);
                Gather();
            }

            // The game's items of the bathroom.
            static Item[] Catalogue()
            {
                // The same inactive-parent pattern as the bag tests; the swab rides on the right
                // antenna and the rest are held in the jaws.
                var prefabs = new GameObject("Prefabs");
                prefabs.SetActive(false);
                return new[]
                {
                    Prefab<Swab>(prefabs, "swab", ItemPlace.RightAntenna), Prefab<Trinket>(prefabs, "cotton", ItemPlace.Jaws, true),
                    Prefab<Trinket>(prefabs, "cork", ItemPlace.Jaws), Prefab<Trinket>(prefabs, "fringe", ItemPlace.Jaws),
                    Prefab<Trinket>(prefabs, "bristle", ItemPlace.Jaws),
                };
            }

            // The rubber flap over the way under the door, east of Roll's way to it, with the cork's place under it.
            public DoorSeal AddSeal()
            {
                // The seal stands at (6, 0, 10), turned to face -z; its flap hangs 0.6 below a
                // hinge 1.2 up, and Flap reads that hinge.
                var seal = Part<DoorSeal>("DoorSeal", new Vector3(6, 0, 10), Quaternion.LookRotation(Vector3.back));
                seal.story = Story;
                seal.ant = AntBody;
                seal.player = Hands;
                seal.roll = Louse;
                seal.hinge = Child("Hinge", seal.transform, new Vector3(0, 1.2f, 0));
                Child("Flap", seal.hinge, new Vector3(0, -0.6f, 0));
                seal.wedge = Child("Wedge", seal.transform, new Vector3(-0.3f, 0, 0)).gameObject;
                // The headroom box is 3 across, 0.6 high and 1 deep.
                var headroom = Child("Headroom", seal.transform, new Vector3(0, 1.1f, -0.5f)).gameObject.AddComponent<BoxCollider>();
                headroom.size = new Vector3(3, 0.6f, 1);
                seal.headroom = headroom;
                // The push point lies just west of the mouth; through is +x, so passing the seal
                // means going east.
                seal.pushPoint = new Vector3(5.5f, 0.4f, 10);
                seal.mouth = new Vector3(6, 0, 10);
                seal.through = Vector3.right;
                seal.duck = Words();
                // Roll's seal is set here, so AddSeal must run before any scene of his at the
                // seal.
                Louse.seal = seal;
                return seal;
            }

            // The closing scene and the game's flow, with what their Awake, Start, BeginEnding and FinishEnding reach:
            // the cameras, the menu and the title card, and the keys of the game's own input actions.
            public (GameFlow, Ending) AddEnding(DoorSeal seal)
            {
                // The brain goes on the stage's camera; the follow camera follows the camera
                // frame, and the party is given the frame, the orbit and the follow camera.
                var brain = Camera.gameObject.AddComponent<CinemachineBrain>();
                var follow = Part<CinemachineCamera>("FollowCamera");
                var orbit = follow.gameObject.AddComponent<CinemachineOrbitalFollow>();
                var view = Part<CameraFrame>("CameraFrame");
                view.ant = AntBody;
                view.target = Ant.cameraTarget;
                follow.Follow = view.transform;
                Party.view = view;
                Party.orbit = orbit;
                Party.followCamera = follow;

                var ending = Part<Ending>("Ending");
                seal.ending = ending;
                ending.story = Story;
                ending.party = Party;
                ending.roll = Louse;
                ending.seal = seal;
                ending.bubbles = Bubbles;
                ending.brain = brain;
                // Each ending shot is a Cinemachine camera made inactive, so the brain does not
                // blend to it when play begins.
                GameObject View(string name)
                {
                    var shot = Part<CinemachineCamera>(name).gameObject;
                    shot.SetActive(false);
                    return shot;
                }
                ending.roomView = View("RoomView");
                ending.farView = View("FarView");
                ending.flapView = View("FlapView");
                ending.wideView = View("WideView");
                ending.mouth = seal.mouth;
                ending.farSide = new Vector3(8, 0, 10);
                // stop and stopRoll are where the ending test expects the ant and, when skipped,
                // Roll to end up.
                ending.stop = new Vector3(11, 0, 10);
                ending.stopRoll = new Vector3(10, 0, 11.5f);
                ending.home = Words();
                ending.garden = Words();
                ending.dart = new Vector3(12, 0, 8);
                ending.window = new Vector3(20, 4, 10);

                var flow = Part<GameFlow>("GameFlow");
                ending.flow = flow;
                flow.ant = AntBody;
                flow.legs = Ant.legs;
                flow.followCamera = follow;
                flow.view = view;
                flow.orbit = orbit;
                flow.cameraInput = follow.gameObject.AddComponent<CinemachineInputAxisController>();
                // The checkpoint and facing match the ant's start in the ending test.
                flow.doorCheckpoint = new Vector3(3, 0, 10);
                flow.doorFacing = East;
                flow.party = Party;
                flow.inventory = Inventory;
                flow.story = Story;
                flow.player = Hands;
                flow.bubbles = Bubbles;
                flow.ending = ending;
                // The flow shares Keys with the ant, so escape reaches it.
                Steer(flow, Keys);

                // The menu is made last, for the fully wired flow, under the stage's world object.
                Menu(flow, World.transform);
                return (flow, ending);
            }
        }
    }
}
