/*
 * Drives a real ant through Engine frames of a fixed 1/60 s, with keys and mouse motion fed
 * through InputHost. Each test first calls Stage, which resets Engine and the static Controls
 * switches and then builds and wires a fresh ant. The test then lays box colliders as ground and
 * checks velocity, pose, footfalls, the Landed event and the jump phase as frames pass. Footfalls
 * are recorded through the FootPlanted event that Stage subscribes to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace AntWorld.Tests
{
    // Moving the ant: AntController with AntLegs, AntSecondaryMotion and AntSounds, as a scene wires
    // them, on floors of box colliders, driven by the game's own input actions.
    public class AntMovementTests
    {
        /// <summary>
        /// Fixed step for every frame. Run(0.5f) rounds 0.5 / Dt to 30 frames.
        /// </summary>
        const float Dt = 1f / 60f;

        /// <summary>
        /// Handles to the staged ant's parts. planted records each leg as its foot comes down, in
        /// order.
        /// </summary>
        sealed class Ant
        {
            public GameObject go;
            public AntController controller;
            public AntLegs legs;
            public AntSecondaryMotion motion;
            public AudioSource steps;
            public Transform body, abdomen;
            public readonly List<AntLeg> planted = new List<AntLeg>();
            public Transform transform => go.transform;
        }

        static Ant Stage(Vector3 at)
        {
            Engine.Reset();
            // These are static, so they are reset here to keep one test's settings from leaking
            // into the next.
            Controls.RunSwitches = Controls.CrouchSwitches = false;
            // The actions come from the game's own AntWorld.inputactions, copied next to the test
            // binary, so the tests use the real key bindings.
            var actions = InputActionAsset.FromJson(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "AntWorld.inputactions")));
            // Passing true makes FindAction throw when an action is missing, instead of handing
            // back null.
            InputActionReference Action(string name) => InputActionReference.Create(actions.FindAction("Player/" + name, true));

            var ant = new Ant { go = new GameObject("Ant") };
            // While the object is inactive, the components added below don't wake. They wake at
            // SetActive(true), with every reference already assigned.
            ant.go.SetActive(false);
            ant.transform.position = at;
            ant.body = new GameObject("Body").transform;
            ant.body.SetParent(ant.transform, false);
            var head = new GameObject("Head").transform;
            head.SetParent(ant.body, false);
            ant.abdomen = new GameObject("Abdomen").transform;
            ant.abdomen.SetParent(ant.body, false);

            ant.controller = ant.go.AddComponent<AntController>();
            ant.controller.moveAction = Action("Move");
            ant.controller.lookAction = Action("Look");
            ant.controller.sprintAction = Action("Sprint");
            ant.controller.jumpAction = Action("Jump");
            ant.controller.crouchAction = Action("Crouch");
            ant.legs = ant.go.AddComponent<AntLegs>();
            ant.legs.controller = ant.controller;
            ant.legs.body = ant.body;
            ant.motion = ant.go.AddComponent<AntSecondaryMotion>();
            ant.motion.controller = ant.controller;
            ant.motion.legs = ant.legs;
            ant.motion.head = head;
            ant.motion.abdomen = ant.abdomen;
            var sounds = ant.go.AddComponent<AntSounds>();
            sounds.controller = ant.controller;
            sounds.legs = ant.legs;
            sounds.stepSource = ant.steps = ant.go.AddComponent<AudioSource>();
            sounds.jumpSource = ant.go.AddComponent<AudioSource>();
            // A 441-sample mono clip at 44100 Hz is 0.01 s of sound, enough for stepSource to
            // report isPlaying.
            sounds.stepClip = AudioClip.Create("step", 441, 1, 44100, false);
            ant.go.SetActive(true);
            ant.legs.FootPlanted += ant.planted.Add;
            return ant;
        }

        /// <summary>
        /// A static box collider. climbable adds a Surface, which makes it a wall the ant can grip.
        /// </summary>
        static GameObject Box(Vector3 centre, Vector3 size, bool climbable = false)
        {
            var go = new GameObject("Box");
            go.transform.position = centre;
            go.AddComponent<BoxCollider>().size = size;
            if (climbable) go.AddComponent<Surface>();
            return go;
        }

        // A floor with its top at y = 0, ending at z = end.
        static GameObject Floor(float end = 20f) => Box(new Vector3(0f, -0.5f, end - 20f), new Vector3(40f, 1f, 40f));

        static void Run(float seconds)
        {
            for (int i = 0; i < Mathf.RoundToInt(seconds / Dt); i++) Engine.RunFrame(Dt);
        }

        static float Speed(Ant ant) => new Vector3(ant.controller.Velocity.x, 0f, ant.controller.Velocity.z).magnitude;

        /// <summary>
        /// Each foot must lie within 0.01 of its gait rest point, taken from the ant's local space
        /// into world space.
        /// </summary>
        static void FeetAtRest(Ant ant)
        {
            foreach (var leg in ant.legs.Legs)
                Assert.True((leg.Foot - ant.transform.TransformPoint(ant.legs.gait.feet[leg.Index])).magnitude < 0.01f, "foot " + leg.Index);
        }

        [Fact]
        public void LegsStepInTurnAsTheAntWalksStandAtRestAndRideWithoutSteps()
        {
            var ant = Stage(Vector3.zero);
            Floor();
            Run(0.2f);
            // Standing still for 12 frames plants no feet.
            Assert.Empty(ant.planted);

            InputHost.Press("<Keyboard>/w");
            float cycled = 0f, last = ant.legs.Cycle;
            var sounded = false;
            var abdomen = new HashSet<float>();
            for (int i = 0; i < 60; i++)
            {
                Engine.RunFrame(Dt);
                // Mathf.Repeat counts a wrap of Cycle as forward progress. Going from 0.95 to
                // 0.05, Repeat(-0.9, 1) adds 0.1.
                cycled += Mathf.Repeat(ant.legs.Cycle - last, 1f);
                last = ant.legs.Cycle;
                sounded |= ant.steps.isPlaying;
                abdomen.Add((float)Math.Round(Quaternion.Angle(ant.abdomen.localRotation, Quaternion.identity)));
            }
            // 3.5 units a second, a cycle every 0.5 / 0.6 units: about four cycles, two tripods a cycle.
            Assert.InRange(cycled, 3f, 4.5f);
            Assert.InRange(ant.legs.Speed01, 0.37f, 0.41f);
            Assert.Equal(1f, ant.legs.BodyMotion);
            // One second of walking at about four cycles, each with two tripods of three feet, is
            // about 24 footfalls; the range allows 18 to 30.
            Assert.InRange(ant.planted.Count, 18, 30);
            // The tripods take turns: left front, right middle, left hind; then the other three.
            var turns = ant.planted.Select(leg => leg.Index).Chunk(3).Select(three => string.Join(",", three.OrderBy(i => i))).ToList();
            Assert.All(turns, (three, i) => Assert.Equal(i % 2 == 0 ? "0,3,4" : "1,2,5", three));
            Assert.All(ant.planted, leg => Assert.InRange(leg.Foot.y, -0.01f, 0.01f));
            Assert.True(sounded);
            Assert.True(abdomen.Count > 3, "the abdomen bounces with the walk");

            InputHost.Release("<Keyboard>/w");
            // The first 0.4 s lets the walk wind down. Only footfalls after the clear count, so
            // the following 0.5 s must bring no steps at all.
            Run(0.4f);
            ant.planted.Clear();
            Run(0.5f);
            Assert.Empty(ant.planted);
            Assert.Equal(0f, ant.legs.Speed01);

            ant.controller.Teleport(new Vector3(5f, 0f, 5f), Quaternion.Euler(0f, 90f, 0f));
            // After a teleport the feet are put straight back at rest. Half a second of standing
            // must neither plant a foot nor move one.
            ant.legs.PoseAtRest();
            FeetAtRest(ant);
            Run(0.5f);
            Assert.Empty(ant.planted);
            FeetAtRest(ant);

            // Carried on a seat, as the glider's, with the controller left off.
            var seat = new GameObject("Seat").transform;
            seat.position = ant.transform.position;
            ant.controller.enabled = false;
            // Parenting with worldPositionStays keeps the ant where it is. From here on it moves
            // only because the seat does.
            ant.transform.SetParent(seat, true);
            ant.legs.carried = true;
            for (int i = 0; i < 60; i++)
            {
                // Each frame moves the seat 0.05 forward and 0.02 up, so 3 and 1.2 units a second.
                // Being carried must still plant no feet and leave the feet at rest.
                seat.position += new Vector3(0f, 0.02f, 0.05f);
                Engine.RunFrame(Dt);
            }
            Assert.Empty(ant.planted);
            Assert.Equal(0f, ant.legs.Speed01);
            FeetAtRest(ant);
        }

        [Fact]
        public void MoveKeysWalkRunCrouchAndBack()
        {
            var ant = Stage(Vector3.zero);
            Floor();
            Run(0.1f);

            InputHost.Press("<Keyboard>/w");
            Run(0.5f);
            // Each check compares to one decimal place. Walking gives 3.5, running with shift
            // gives 9, and crouching gives 1.6.
            Assert.Equal(3.5f, ant.controller.Velocity.z, 1);
            InputHost.Press("<Keyboard>/shift");
            Run(0.5f);
            Assert.Equal(9f, ant.controller.Velocity.z, 1);
            InputHost.Release("<Keyboard>/shift");
            InputHost.Press("<Keyboard>/ctrl");
            Run(0.5f);
            Assert.Equal(1f, ant.controller.Crouch);
            Assert.Equal(1.6f, ant.controller.Velocity.z, 1);
            // A full crouch lowers the body 0.2 below the ant's origin.
            Assert.Equal(0.2f, -ant.legs.body.localPosition.y, 3);
            InputHost.Release("<Keyboard>/ctrl");
            InputHost.Release("<Keyboard>/w");
            InputHost.Press("<Keyboard>/s");
            Run(0.5f);
            Assert.Equal(0f, ant.controller.Crouch);
            // Walking backwards with s goes at 0.6 of walk speed: -3.5 * 0.6 = -2.1. The crouch is
            // gone once ctrl is released.
            Assert.Equal(-3.5f * 0.6f, ant.controller.Velocity.z, 1);
            Assert.InRange(ant.transform.position.y, -0.01f, 0.01f);
            // The keys only move the ant; its heading stays at 0.
            Assert.Equal(0f, ant.transform.eulerAngles.y, 1);
        }

        [Fact]
        public void JumpGathersFliesAndLandsWithTheBodyPressedDown()
        {
            var ant = Stage(Vector3.zero);
            Floor();
            Run(0.1f);
            var landed = new List<float>();
            ant.controller.Landed += landed.Add;

            InputHost.Press("<Keyboard>/space");
            // One frame of space is enough to start the jump. It gathers first, squashing the body
            // down before leaving the ground.
            Engine.RunFrame(Dt);
            InputHost.Release("<Keyboard>/space");
            Assert.Equal(AntController.JumpPhase.Gathering, ant.controller.Phase);
            Assert.True(ant.legs.Squash > 0f);
            Assert.True(ant.legs.body.localPosition.y < 0f);
            float top = 0f;
            while (!ant.controller.IsAirborne) Engine.RunFrame(Dt);
            while (ant.controller.IsAirborne)
            {
                Engine.RunFrame(Dt);
                top = Mathf.Max(top, ant.transform.position.y);
                // Bounds the wait: if the ant never lands, the test fails before 2 s of game time
                // instead of looping forever.
                Assert.True(Time.time < 2f);
            }
            // The highest point reached, to one decimal place, is 1.6.
            Assert.Equal(1.6f, top, 1);
            Assert.Single(landed);
            // Landing leaves a squash over 0.1, which is gone within 0.3 s (18 frames).
            Assert.True(ant.legs.Squash > 0.1f);
            Assert.InRange(ant.transform.position.y, -0.01f, 0.01f);
            Run(0.3f);
            Assert.Equal(0f, ant.legs.Squash);
        }

        [Fact]
        public void MouseTurnsTheAnt()
        {
            var ant = Stage(Vector3.zero);
            Floor();
            Run(0.1f);
            InputHost.SetVector("<Mouse>/delta", new Vector2(300f, 0f));
            Run(1f);
            // 300 counts at 0.1 degrees each.
            Assert.Equal(30f, ant.transform.eulerAngles.y, 0);
            // Turning in place must not move the ant.
            Assert.InRange(ant.transform.position.magnitude, 0f, 0.01f);
        }

        [Fact]
        public void AntGripsAndClimbsAClimbableWall()
        {
            var ant = Stage(Vector3.zero);
            Floor();
            // The wall's near face is at z 3 (centre 3.5, depth 1), and the wall runs from y 0 to
            // 10, right in the ant's forward path.
            Box(new Vector3(0f, 5f, 3.5f), new Vector3(10f, 10f, 1f), climbable: true);
            Run(0.1f);
            InputHost.Press("<Keyboard>/w");
            Run(3f);
            Assert.True(ant.transform.position.y > 3f, "up the wall: " + ant.transform.position);
            Assert.InRange(ant.transform.position.z, 2.9f, 3.1f);
            // Once on the wall, the ant's up points along -z, out of the face it stands on.
            Assert.True(Vector3.Angle(ant.transform.up, Vector3.back) < 5f, "standing on it: " + ant.transform.up);
            Assert.False(ant.controller.IsAirborne);
            // The feet come down on the wall; those in the air are lifted off it.
            var planted = new List<Vector3>();
            ant.legs.FootPlanted += leg => planted.Add(leg.Foot);
            Run(0.5f);
            Assert.True(planted.Count > 6);
            // Feet that come down land on the face, at z 3 give or take 0.01.
            Assert.All(planted, foot => Assert.InRange(foot.z, 2.99f, 3.01f));
            // Feet in the air may stand off the face by up to 0.15, toward -z, but never go into
            // the wall.
            Assert.All(ant.legs.Legs, leg => Assert.InRange(leg.Foot.z, 2.85f, 3.01f));
        }

        [Fact]
        public void AntFallsWhenTheFloorEnds()
        {
            // Walking +x off an edge at x = 2: a pull onto the edge alone used to run another pass of
            // Settle, which Walk took for a push and stepped back, so the ant hovered past the edge.
            var ant = Stage(Vector3.zero);
            // This ledge spans x from -38 to 2 with its top at y 0. The lower floor below has its
            // top at y -3.
            Box(new Vector3(-18f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
            Box(new Vector3(0f, -3.5f, 0f), new Vector3(40f, 1f, 40f));
            var landed = new List<float>();
            ant.controller.Landed += landed.Add;
            // A yaw of 90 degrees turns the ant to face +x, toward the edge.
            ant.controller.Teleport(Vector3.zero, Quaternion.Euler(0f, 90f, 0f));
            Run(0.1f);
            InputHost.Press("<Keyboard>/w");
            while (!ant.controller.IsAirborne)
            {
                Engine.RunFrame(Dt);
                Assert.True(Time.time < 2f);
            }
            // The ant must leave the ground between the edge at x 2 and x 2.7, not hover further
            // out.
            Assert.InRange(ant.transform.position.x, 2f, 2.7f);
            while (ant.controller.IsAirborne)
            {
                Engine.RunFrame(Dt);
                Assert.True(Time.time < 3f);
            }
            Assert.Single(landed);
            // It lands once, on the lower floor's top at y -3, and still past the edge.
            Assert.InRange(ant.transform.position.y, -3.01f, -2.99f);
            Assert.True(ant.transform.position.x > 2f);
        }
    }
}
