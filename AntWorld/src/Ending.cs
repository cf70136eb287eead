/*
 * Plays the closing cutscene as one coroutine. Play starts Run, which tells the flow the ending
 * has begun and sets the story keys. Run then walks the ant and the woodlouse from mouth to
 * farSide to their stops, while it switches between four camera objects with the blend forced to a
 * cut. At the end it places both at their rest poses and blends back to the follow camera. Skip
 * stops the coroutines and jumps to that same end state, and Arrival writes the same poses into a
 * save. Playing guards both Play and Skip.
 */
using System.Collections;
using Unity.Cinemachine;
using UnityEngine;

namespace AntWorld
{
    // The closing scene: the ant and the woodlouse go under the bathroom door
    // into the bedroom, the wedge falls and the flap shuts behind them, and the
    // player gets the ant back standing in the bedroom.
    public class Ending : MonoBehaviour
    {
        public GameFlow flow;
        public Story story;
        public Party party;
        public Woodlouse roll;
        public DoorSeal seal;
        public Rooms rooms;
        public BubbleScreen bubbles;

        public CinemachineBrain brain;
        [Header("The views")]
        [Tooltip("In the bathroom, low, beside the door: they go under.")]
        public GameObject roomView;
        [Tooltip("In the bedroom, looking back at the door: they come out.")]
        public GameObject farView;
        [Tooltip("In the bedroom, close to the foot of the door: the wedge falls and the flap shuts.")]
        public GameObject flapView;
        [Tooltip("In the bedroom, from behind the two: the room they have come into, and the window at its far end.")]
        public GameObject wideView;

        [Header("The way, in world space")]
        [Tooltip("The mouth of the way under the door, the far side of the door, and where the ant stops in the bedroom.")]
        public Vector3 mouth;
        public Vector3 farSide;
        public Vector3 stop;
        [Tooltip("Where the woodlouse stops in the bedroom: beside the ant, a little behind.")]
        public Vector3 stopRoll;

        [Header("What they think")]
        [Tooltip("The ant's thought once it is through: its home.")]
        public Bubble home = new Bubble();
        [Tooltip("And at its first look round the bedroom: the garden, beyond the window.")]
        public Bubble garden = new Bubble();

        [Tooltip("Something to look at in the room they come into: the paper dart on the floor, and the window.")]
        public Vector3 dart;
        [Tooltip("Something to look at in the room they come into: the paper dart on the floor, and the window.")]
        public Vector3 window;

        /// <summary>
        /// Used by Arrived, which turns the flat direction from farSide to stop by this many
        /// degrees about up. If that direction is +z (yaw 0), the default -33 gives a yaw of -33°.
        /// </summary>
        [Tooltip("The way the ant is turned when the player gets it back: into the bedroom, so that the room is in view. Degrees to the right of the way it walked out from the door.")]
        public float arrivesTurned = -33f;

        [Tooltip("How fast they go under the rubber and the door, ducking, and how fast they walk on once they are out: units a second.")]
        public float creepSpeed = 1.5f;
        public float walkSpeed = 3f;
        [Tooltip("How long the camera takes to come round behind the ant when the scene is over, in seconds.")]
        public float handsOver = 1.3f;

        /// <summary>
        /// Holds the brain's blend from before the scene. Run saves it before its first yield, so
        /// it is already set whenever Skip can run, and both Run's end and Skip put it back.
        /// </summary>
        CinemachineBlendDefinition _glide;

        /// <summary>
        /// Set true near the start of Run and false at the end of Run or Skip. Play will not start
        /// a second run while it is true.
        /// </summary>
        public bool Playing { get; private set; }

        // The way the ant faces in the bedroom once the scene is over.
        public Quaternion Arrived =>
            Quaternion.Euler(0, arrivesTurned, 0)
            * Quaternion.LookRotation(Vector3.ProjectOnPlane(stop - farSide, Vector3.up).normalized, Vector3.up);

        /// <summary>
        /// StartCoroutine runs Run at once up to its first yield, so Playing is true and the blend
        /// is saved before Play returns.
        /// </summary>
        public void Play()
        {
            if (!Playing) StartCoroutine(Run());
        }

        // Where the player is put in a saved game once the scene is over.
        public void Arrival(SaveGame game)
        {
            // The same poses that Run and Skip place the party at. The woodlouse is the only
            // companion, under id "roll", and it faces the same way as the ant.
            game.position = stop;
            game.rotation = Arrived;
            game.party = new SaveGame.PartyPlaces
            {
                selected = "ant",
                companions = new[] { new SaveGame.Companion { id = "roll", position = stopRoll, rotation = Arrived } },
            };
        }

        IEnumerator Run()
        {
            flow.BeginEnding();
            Playing = true;
            var ant = party.Ant;
            var louse = party.Member("roll");
            // Read before the ant is selected below, so it records whether the player had the
            // woodlouse selected when the scene began. Only then does the step-aside-and-wave part
            // play.
            bool theLouseIsWithTheAnt = party.Selected == louse;

            story["party.roll"] = 1;
            story["done"] = 1;
            story["out"] = 1;
            story.Chapter = 1;

            bubbles.Clear();
            // Turned on here and off again at the end of Run or Skip.
            if (rooms != null) rooms.Both(true);
            if (party.Selected != ant) party.Select(ant, false);
            // A woodlouse that still has a job is dropped from it before it is walked.
            if (louse.Job != null) party.Drop(louse);

            if (roll != null) roll.Interrupt();
            // The seal is reset before the walk: nothing lies on it, and it lifts to proppedAngle
            // over 0.4 seconds.
            if (seal != null) { seal.LieOn(null); seal.LiftTo(seal.proppedAngle, 0.4f); }

            ant.BeginScene();
            louse.BeginScene();

            _glide = brain.DefaultBlend;
            // A cut blend makes each SetActive switch between the views jump instead of glide.
            brain.DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.Cut, 0);

            roomView.SetActive(true);
            // The flat direction from mouth towards farSide. through is its unit forward, so mouth
            // - through * 2.2f is a point 2.2 units back on the bathroom side.
            var heading = Quaternion.LookRotation(Vector3.ProjectOnPlane(farSide - mouth, Vector3.up).normalized, Vector3.up);
            var through = heading * Vector3.forward;

            // The woodlouse steps aside and waves the ant on ahead.
            if (theLouseIsWithTheAnt)
            {
                yield return party.Walk(louse, roll.aside, walkSpeed);
                yield return party.Turn(louse, roll.asideTurn, 260f);
                // Waving ramps from 0 to 1 over 0.3 seconds, and back to 0 once the ant has
                // passed.
                yield return Tween(0.3f, t => roll.Waving = t);
                yield return party.Walk(ant, mouth - through * 2.2f, walkSpeed);
                yield return Tween(0.3f, t => roll.Waving = 1f - t);
            }

            // The fourth argument is 1 on every creep under the door and 0 on the walk out to
            // farSide.
            yield return party.Walk(ant, mouth, creepSpeed, 1f, heading);
            // Started and not awaited, so the ant keeps going while the woodlouse follows. The ant
            // is joined at the yield on antGoes.
            var antGoes = StartCoroutine(AntThrough(ant, heading));
            // The woodlouse follows the ant through the mouth.
            yield return party.Walk(louse, mouth - through * 2.4f, walkSpeed, 0f, heading);
            // The woodlouse lies on the seal from the mouth until 0.62 of the way to farSide,
            // where LieOn is cleared.
            if (seal != null) seal.LieOn(roll);
            yield return party.Walk(louse, mouth, creepSpeed, 1f, heading);
            yield return party.Walk(louse, Vector3.Lerp(mouth, farSide, 0.3f), creepSpeed, 1f, heading);

            roomView.SetActive(false);
            farView.SetActive(true);
            yield return party.Walk(louse, Vector3.Lerp(mouth, farSide, 0.62f), creepSpeed, 1f, heading);
            if (seal != null) seal.LieOn(null);

            // Coming out into the bedroom: they stand up and walk again.
            yield return party.Walk(louse, farSide, creepSpeed * 1.3f, 0f, heading);
            // Yielding the started coroutine waits only if the ant has not yet reached stop. The
            // woodlouse moves to stopRoll only after that.
            yield return antGoes;
            yield return party.Walk(louse, stopRoll, walkSpeed);

            yield return Hold(0.4f);
            farView.SetActive(false);
            flapView.SetActive(true);
            yield return Hold(0.45f);
            // Yielded, so the 0.8-second hold counts from when the wedge has finished.
            if (seal != null) yield return seal.LoseWedge();   // the wedge drops; the spring shuts it
            yield return Hold(0.8f);

            flapView.SetActive(false);
            farView.SetActive(true);

            // Both startle and turn back towards the door.
            var behind = Quaternion.LookRotation(-through, Vector3.up);
            // The nod, the startle and the woodlouse's turn all run alongside. Only the ant's turn
            // is waited on before the one-second hold.
            if (ant.hands != null) ant.hands.Nod(-16f, 0.3f);
            StartCoroutine(roll.Startle());
            StartCoroutine(party.Turn(louse, behind, 320f));
            yield return party.Turn(ant, behind, 300f);
            yield return Hold(1f);

            // Faces the woodlouse towards wherever the ant is standing now.
            yield return party.Turn(louse, Party.Facing(louse.transform, ant.transform.position), 240f);
            yield return Tween(0.35f, t => roll.Waving = t);
            yield return Hold(0.5f);
            yield return Tween(0.35f, t => roll.Waving = 1f - t);

            yield return party.Turn(ant, Arrived, 170f);
            if (ant.hands != null) ant.hands.Think(home);
            yield return Hold(2.6f);
            roll.SayTogether();
            yield return Hold(3f);

            bubbles.Clear();
            farView.SetActive(false);
            wideView.SetActive(true);
            StartCoroutine(party.Turn(louse, Arrived, 200f));
            yield return Hold(0.6f);

            roll.LookAt(dart, 2.2f);
            if (ant.hands != null) ant.hands.Glance(window, 2.6f);
            yield return Hold(1.2f);
            if (ant.hands != null) ant.hands.Think(garden);
            yield return Hold(3.4f);

            story["arrived"] = 1;

            // Snaps both to the exact end poses, whatever the walks left behind, matching Skip and
            // Arrival.
            party.Place(ant, stop, Arrived);
            party.Place(louse, stopRoll, Arrived);
            louse.EndScene();
            ant.EndScene();
            party.Regroup();

            // The follow camera is told where the ant is now, and the view
            // blends back to it.
            flow.view.Snap();
            // Marks the follow camera's previous state invalid so it does not damp in from where
            // it was before the scene.
            flow.followCamera.PreviousStateIsValid = false;
            // With an eased blend set, turning off wideView blends over handsOver to the follow
            // camera. The hold adds 0.1 seconds so the blend finishes before _glide is put back.
            brain.DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, handsOver);
            wideView.SetActive(false);
            yield return Hold(handsOver + 0.1f);
            brain.DefaultBlend = _glide;

            if (rooms != null) rooms.Both(false);

            Playing = false;
            flow.FinishEnding();
        }

        // Ends the scene at once: the party placed at its rest pose and the
        // flow handed back.
        public void Skip()
        {
            if (!Playing) return;
            // Stops Run, AntThrough and the turns and startle this component started, wherever
            // they are.
            StopAllCoroutines();

            var ant = party.Ant;
            var louse = party.Member("roll");
            // Waving is zeroed because a wave tween may have been cut off mid-ramp.
            if (roll != null) { roll.Interrupt(); roll.Waving = 0; }
            // Settle stands in for the wedge drop that Run would have played.
            if (seal != null) { seal.LieOn(null); seal.Settle(); }
            foreach (var v in new[] { roomView, farView, flapView, wideView })
                if (v != null) v.SetActive(false);
            if (bubbles != null) bubbles.Clear();

            story["arrived"] = 1;
            party.Place(ant, stop, Arrived);
            if (louse != null) { party.Place(louse, stopRoll, Arrived); louse.EndScene(); }
            ant.EndScene();
            party.Regroup();

            flow.view.Snap();
            flow.followCamera.PreviousStateIsValid = false;
            brain.DefaultBlend = _glide;
            if (rooms != null) rooms.Both(false);

            Playing = false;
            flow.FinishEnding();
        }

        /// <summary>
        /// The ant creeps 40% of the way from mouth to farSide. It then walks upright to farSide
        /// and on to stop, turning as it goes.
        /// </summary>
        IEnumerator AntThrough(PartyMember ant, Quaternion heading)
        {
            yield return party.Walk(ant, Vector3.Lerp(mouth, farSide, 0.4f), creepSpeed, 1f, heading);
            yield return party.Walk(ant, farSide, walkSpeed, 0f, heading);
            yield return party.Walk(ant, stop, walkSpeed);
        }

        static IEnumerator Tween(float seconds, System.Action<float> set)
        {
            // t rises by deltaTime/seconds each frame. For 0.3 seconds at 60 fps that is about
            // 1/18 a frame, about 18 frames. The Max keeps a zero duration from dividing by zero,
            // and the loop can stop short of 1, so the last call sets exactly 1.
            for (float t = 0f; t < 1f; t += Time.deltaTime / Mathf.Max(seconds, 0.01f))
            {
                set(t);
                yield return null;
            }
            set(1f);
        }

        static IEnumerator Hold(float seconds)
        {
            // Counts scaled frame time, so it stretches or stops along with Time.timeScale.
            for (float t = 0f; t < seconds; t += Time.deltaTime) yield return null;
        }
    }
}
