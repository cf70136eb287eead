using System;
using System.IO;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using static AntWorld.Tests.Stage;

namespace AntWorld.Tests
{
    // The way round the outside (chapter two), staged as its scene would hold it: a ledge, the path on from it and the
    // far side across a gap, boxes for floors, each with its checkpoint; the ant, Roll and Snip, the Hud's use sign,
    // the saved sign and the change window; a GameFlow kept inactive (as in OpeningTests), brought into play by its
    // FinishEnding. Each test adds what its job needs, then Begin loads it as GameFlow.Apply does and play begins.
    // Changing who the player is (the 1, 2, 3 keys) and Use (the mouse button) are what GameFlow.Update calls for
    // them: Party.Select and Interactor.Use.
    public class OutsideTests : IDisposable
    {
        const string W = "<Keyboard>/w", S = "<Keyboard>/s", Space = "<Keyboard>/space";

        readonly SaveFolder _saves;
        readonly InputActionAsset _actions;
        readonly Story _story;
        readonly Hud _hud;
        readonly PartyMember _ant, _roll, _snip;
        readonly Party _party;
        readonly ChangeWindow _window;
        readonly SavedSign _sign;
        readonly GameFlow _flow;
        readonly Exterior _exterior;

        // Where each is set back to on the ledge: the ant, Roll, Snip.
        static readonly Vector3[] Ledge = { new Vector3(0f, 0f, -2f), new Vector3(3f, 0f, -2f), new Vector3(-3f, 0f, -2f) };

        public OutsideTests()
        {
            Engine.Reset();
            _saves = new SaveFolder("outside");
            _actions = Actions();

            _story = new GameObject("Story").AddComponent<Story>();
            _story.Chapter = 2;
            _story["landed"] = 1;
            _story["party.roll"] = 1;
            _story["party.snip"] = 1;

            Box("Ledge", new Vector3(0f, -0.5f, 0f), new Vector3(10f, 1f, 10f));               // x, z -5..5
            Box("Path", new Vector3(0f, -0.5f, 10f), new Vector3(10f, 1f, 10f));               // z 5..15
            Box("Far side", new Vector3(13.75f, -0.5f, 0f), new Vector3(10.5f, 1f, 10f));       // x 8.5..19

            _hud = LeastHud(null);

            _ant = Member("ant", "", Ledge[0]);
            _roll = Member("roll", "party.roll", Ledge[1]);
            _snip = Member("snip", "party.snip", Ledge[2]);
            _party = Off<Party>("Party", null);
            _party.members = new[] { _ant, _roll, _snip };
            _party.story = _story;
            _party.moveAction = Key(_actions, "Move");
            _party.curtain = new GameObject("Blink").AddComponent<CanvasGroup>();
            _party.gameObject.SetActive(true);

            _window = new GameObject("Change window").AddComponent<ChangeWindow>();
            var sign = new GameObject("Saved", typeof(RectTransform));
            sign.SetActive(false);                                                              // off until a test switches it on
            _sign = sign.AddComponent<SavedSign>();
            _sign.group = sign.AddComponent<CanvasGroup>();
            _sign.face = new GameObject("Face", typeof(RectTransform)).AddComponent<Image>();
            _sign.ring = new GameObject("Ring", typeof(RectTransform)).AddComponent<Image>();
            _sign.changeWindow = _window;

            _exterior = new GameObject("Exterior").AddComponent<Exterior>();
            _flow = LeastFlow("Game");
            _flow.ant = _ant.controller;
            _flow.party = _party;
            _flow.story = _story;
            _flow.exterior = _exterior;

            _exterior.flow = _flow;
            _exterior.story = _story;
            _exterior.party = _party;
            _exterior.hud = _hud;
            _exterior.changeWindow = _window;
            _exterior.savedSign = _sign;
            _exterior.fallenBelow = -10f;
            _exterior.inside = 3;
            _exterior.checkpoints = new[]
            {
                Checkpoint("Ledge", new Vector3(0f, 1f, 0f), new Vector3(10f, 4f, 10f), 0, Ledge),
                Checkpoint("Path", new Vector3(0f, 1f, 8.5f), new Vector3(10f, 4f, 5f), 1,
                    new Vector3(0f, 0f, 8f), new Vector3(2.5f, 0f, 8f), new Vector3(-2.5f, 0f, 8f)),
                Checkpoint("Far side", new Vector3(13.75f, 1f, 0f), new Vector3(10.5f, 4f, 10f), 2,
                    new Vector3(12f, 0f, 0f), new Vector3(14f, 0f, -2f), new Vector3(14f, 0f, 2f)),
                Checkpoint("Inside", new Vector3(0f, 1f, 13f), new Vector3(10f, 4f, 4f), 3,
                    new Vector3(0f, 0f, 13f), new Vector3(2.5f, 0f, 13f), new Vector3(-2.5f, 0f, 13f)),
            };
        }

        public void Dispose()
        {
            Engine.Reset();
            _saves.Dispose();
        }

        [Fact]
        public void ReachingACheckpointSavesAndShowsTheSavedSign()
        {
            Begin();
            Assert.DoesNotContain("ext.cp.ant=1", Saved().story);

            InputHost.Press(W);
            Assert.True(RunUntil(() => _story["ext.cp.ant"] == 1, 5f));
            InputHost.Release(W);
            Assert.Contains("ext.cp.ant=1", Saved().story);
            Assert.True(_sign.Showing);
            Assert.Same(_ant.portrait, _sign.face.sprite);
            Assert.Equal(_exterior.dotColours[0], _sign.ring.color);
            // The sign was off as it was shown: switched on, it slides in to its own place, not one it was put out at.
            _sign.gameObject.SetActive(true);
            Run(0.5f);
            Assert.Equal(Vector2.zero, ((RectTransform)_sign.transform).anchoredPosition);
            Assert.True(RunUntil(() => !_sign.Showing, 4f));

            // Back on the ledge: a checkpoint further back does not take the place of the one reached, nor is it saved.
            InputHost.Press(S);
            Assert.True(RunUntil(() => _ant.transform.position.z < 3f, 5f));
            InputHost.Release(S);
            Run(0.5f);
            Assert.Equal(1, _story["ext.cp.ant"]);
            Assert.False(_sign.Showing);
        }

        [Fact]
        public void AFallIsPutBackAtTheCheckpoint()
        {
            Box("Pillar", new Vector3(-4f, 6.5f, 4f), new Vector3(2f, 13f, 2f));                 // its top at 13
            Begin();

            // A jump off the ledge's edge, down past the line the chapter draws: set back on the ledge behind the curtain.
            _party.Place(_ant, Ledge[0], Quaternion.Euler(0f, 180f, 0f));
            InputHost.Press(W);
            Assert.True(RunUntil(() => _ant.transform.position.z < -4f, 2f));
            Tap(Space);
            Assert.True(RunUntil(() => _exterior.Recovering, 3f));
            InputHost.Release(W);
            Assert.True(_ant.transform.position.y < _exterior.fallenBelow);
            Assert.True(RunUntil(() => _party.curtain.alpha == 1f, 1f));
            Assert.True(RunUntil(() => !_exterior.Recovering, 2f));
            Grounded(_ant, Ledge[0]);
            Assert.Equal(0f, _party.curtain.alpha);

            // A jump off the pillar down onto the ledge itself: coming down more than maxDrop is a fall too.
            _party.Place(_ant, new Vector3(-4f, 13f, 4f), Quaternion.Euler(0f, 90f, 0f));
            InputHost.Press(W);
            Assert.True(RunUntil(() => _ant.transform.position.x > -3.6f, 1f));
            Tap(Space);
            Assert.True(RunUntil(() => _exterior.Recovering, 3f));
            InputHost.Release(W);
            Assert.True(Mathf.Abs(_ant.transform.position.y) < 0.01f, "landed at " + _ant.transform.position);
            Assert.True(RunUntil(() => !_exterior.Recovering, 2f));
            Grounded(_ant, Ledge[0]);
        }

        [Fact]
        public void AJumpOffACrossingChangesItAndTheLandingKeepsOrUndoesIt()
        {
            var pivot = new GameObject("Plank").transform;
            pivot.position = new Vector3(6.5f, 0f, 0f);
            var board = Box("Board", new Vector3(6.5f, -0.5f, 0f), new Vector3(3f, 1f, 3f));  // x 5..8, off the ledge
            board.transform.SetParent(pivot, true);
            var plank = MakeCrossing("plank", new Crossing.Change
            {
                from = 0, to = 1, onTakeoff = true, motion = Crossing.Motion.Fall, landing = 2, seconds = 0.8f,
                launch = new Collider[] { board },
                watchArea = new Bounds(new Vector3(6.5f, -1.5f, 0f), new Vector3(3f, 4f, 3f)),
                watchFrom = new Vector3(6.5f, 4f, -8f), watchAt = new Vector3(6.5f, -1.5f, 0f),
            }, board, new Crossing.Part
            {
                pivot = pivot,
                positions = new[] { new Vector3(6.5f, 0f, 0f), new Vector3(6.5f, -3f, 0f) },
                angles = new[] { Vector3.zero, Vector3.zero },
            });
            _ant.transform.position = new Vector3(6.5f, 0f, 0f);
            Begin();

            // Straight up off it: it gives, shown in the window, and the ant comes down with it, not across.
            Tap(Space);
            Assert.True(RunUntil(() => plank.Pending != null, 1f));
            Assert.True(RunUntil(() => _window.Showing, 0.5f));
            Assert.True(RunUntil(() => _exterior.Recovering, 3f));
            Assert.True(Mathf.Abs(_ant.transform.position.y + 3f) < 0.1f, "landed at " + _ant.transform.position);
            Assert.True(RunUntil(() => !_exterior.Recovering, 2f));
            Assert.Null(plank.Pending);
            Assert.Equal(0, plank.State);
            Assert.Equal(0, _story["ext.plank"]);
            Assert.Equal(new Vector3(6.5f, 0f, 0f), pivot.position);
            Assert.False(_window.Showing);
            Grounded(_ant, Ledge[0]);

            // A running jump off its end onto the far side: the change is kept, and saved with the checkpoint there.
            _party.Place(_ant, new Vector3(5.5f, 0f, 0f), Quaternion.Euler(0f, 90f, 0f));
            InputHost.Press(W);
            Assert.True(RunUntil(() => _ant.transform.position.x > 7f, 2f));
            InputHost.Press(Space);
            Assert.True(RunUntil(() => _ant.controller.IsAirborne, 0.5f));
            InputHost.Release(Space);
            Assert.True(RunUntil(() => _story["ext.cp.ant"] == 2, 2f));
            InputHost.Release(W);
            Assert.Equal(1, plank.State);
            Assert.Null(plank.Pending);
            Assert.Contains("ext.plank=1", Saved().story);
            Run(1f);
            Assert.Equal(new Vector3(6.5f, -3f, 0f), pivot.position);
        }

        [Fact]
        public void RollPushesAndSnipCutsAtTheirPointsAndTheWrongOneIsRefused()
        {
            var pot = MakeCrossing("pot", new Crossing.Change { from = 0, to = 1, who = "roll", seconds = 0.6f });
            var stay = MakeCrossing("stay", new Crossing.Change { from = 0, to = 1, who = "snip", seconds = 0.6f });
            var push = Point("Pot's side", ExteriorPoint.Kind.Push, new Vector3(-3f, 0.5f, 4f));
            push.crossing = pot;
            var cut = Point("Stay", ExteriorPoint.Kind.Cut, new Vector3(-3f, 0.5f, -2.5f));
            cut.crossing = stay;
            // Far off, a gate of Roll's whose change needs the stay cut first.
            var gate = MakeCrossing("gate", new Crossing.Change { from = 0, to = 1, who = "roll", needs = "ext.stay", seconds = 0.6f });
            var lift = Point("Gate", ExteriorPoint.Kind.Push, new Vector3(15f, 0.5f, 0f));
            lift.crossing = gate;
            _snip.transform.position = new Vector3(-3f, 0f, 2f);
            _roll.transform.position = new Vector3(-1f, 0f, 3.5f);
            Begin();

            // Snip at the pot: the sign shows Roll's face, and she tries, and turns to him.
            Be("snip");
            Run(0.2f);
            Assert.Same(push, _snip.hands.Target);
            Assert.True(_hud.signFriend.activeSelf);
            Assert.Same(_roll.portrait, _hud.signFriendFace.sprite);
            Assert.True(_snip.hands.Use());
            Assert.True(_snip.hands.Busy);
            Assert.True(RunUntil(() => !_snip.hands.Busy, 3f));
            Assert.Equal(0, pot.State);
            Assert.False(lift.Open);

            // Backed up to the stay, hers: no face, and she cuts it.
            InputHost.Press(S);
            Assert.True(RunUntil(() => _snip.hands.Target == cut, 2f));
            InputHost.Release(S);
            Run(0.2f);
            Assert.False(_hud.signFriend.activeSelf);
            Assert.True(_snip.hands.Use());
            Assert.True(RunUntil(() => !_snip.hands.Busy, 3f));
            Assert.Equal(1, stay.State);
            Assert.Equal(1, _story["ext.stay"]);
            Assert.False(cut.Waiting);
            Assert.True(lift.Open);

            // Roll at the pot pushes it.
            Be("roll");
            Run(0.2f);
            Assert.Same(push, _roll.hands.Target);
            Assert.False(_hud.signFriend.activeSelf);
            Assert.True(_roll.hands.Use());
            Assert.True(RunUntil(() => !_roll.hands.Busy, 3f));
            Assert.Equal(1, pot.State);
            Assert.Equal(1, _story["ext.pot"]);
        }

        [Fact]
        public void SnipCutsTheVineItSwingsWithWhoCatchesItAndSlipsUnderRoll()
        {
            var pivot = new GameObject("Vine").transform;
            pivot.position = new Vector3(0f, 14f, 1f);
            var upper = Child("Upper", pivot, Vector3.zero);
            var lower = Child("Lower", upper, new Vector3(0f, -6.6f, 0f));
            var vine = pivot.gameObject.AddComponent<Vine>();
            vine.exterior = _exterior;
            vine.story = _story;
            vine.pivot = pivot;
            vine.upper = upper;
            vine.lower = lower;
            vine.gripBelow = 5.4f;                                                              // held 12 below where it hangs from
            vine.moveAction = Key(_actions, "Move");
            vine.jumpAction = Key(_actions, "Jump");
            vine.sagTo = new Vector3(1.5f, 0f, 3.5f);
            vine.watchArea = new Bounds(new Vector3(0f, 8f, 1f), new Vector3(8f, 12f, 4f));
            vine.watchFrom = new Vector3(0f, 6f, -10f);
            vine.watchAt = new Vector3(0f, 6f, 1f);
            // Its lower part's collider (off, out of everyone's way here) and what it is to climb.
            var bark = lower.gameObject.AddComponent<Surface>();
            var stem = lower.gameObject.AddComponent<BoxCollider>();
            stem.enabled = false;
            vine.lowerColliders = new Collider[] { stem };
            _exterior.vine = vine;
            var knot = Point("Knot", ExteriorPoint.Kind.CutVine, new Vector3(3f, 0.5f, 4f));
            knot.vine = vine;
            _snip.transform.position = new Vector3(3f, 0f, 2f);
            _roll.transform.SetPositionAndRotation(new Vector3(-3f, 0f, 1f), Quaternion.Euler(0f, 90f, 0f));
            Begin();

            Assert.False(bark.climbable);                                                       // tied, it is held
            Be("snip");
            Run(0.2f);
            Assert.Same(knot, _snip.hands.Target);
            Assert.True(_snip.hands.Use());
            Assert.True(RunUntil(() => vine.Free, 3f));
            Assert.Equal(1, _story["ext.vine"]);
            Assert.True(RunUntil(() => !_snip.hands.Busy, 2f));

            // The ant jumps into it, swings it out with the forward key held, and lets go with another jump.
            Be("ant");
            Run(4f);                                                                           // it springs free and settles
            InputHost.Press(W);
            Assert.True(RunUntil(() => _ant.transform.position.z > 0.2f, 2f));
            InputHost.Press(Space);
            Assert.True(RunUntil(() => vine.Holds(_ant), 0.5f));
            InputHost.Release(Space);
            float farthest = 0f, off = 0f;
            for (int frame = 0; frame < 90; frame++)
            {
                Engine.RunFrame(Dt);
                farthest = Mathf.Max(farthest, _ant.transform.position.x);
                if (frame > 10) off = Mathf.Max(off, (_ant.transform.position - vine.Grip).magnitude);
            }
            InputHost.Release(W);
            Assert.True(farthest > 1.5f, "swung out to " + farthest);
            Assert.True(off < 0.6f, "held " + off + " from where it is held");
            Tap(Space);
            Assert.False(vine.Holds(_ant));
            Assert.True(RunUntil(() => _ant.controller.enabled && !_ant.controller.IsAirborne, 3f));
            Assert.True(vine.Free);

            // Roll jumps into it: it slips under him, and lets him down.
            Run(4f);
            Be("roll");
            InputHost.Press(W);
            Assert.True(RunUntil(() => _roll.transform.position.x > -0.5f, 3f));
            InputHost.Press(Space);
            Assert.True(RunUntil(() => vine.Holds(_roll), 0.5f));
            InputHost.Release(Space);
            InputHost.Release(W);
            Assert.True(RunUntil(() => vine.Slipped && !vine.Holds(_roll), 5f));
            Assert.Equal(2, _story["ext.vine"]);
            Assert.True(bark.climbable);                                                        // slipped, it is climbed
            Run(0.2f);
            Grounded(_roll, vine.sagTo);
        }

        [Fact]
        public void AllThreeInsideTheWindowEndTheChapter()
        {
            _roll.transform.position = new Vector3(2.5f, 0f, 13f);
            _snip.transform.position = new Vector3(-2.5f, 0f, 13f);
            // The follow camera, with the outside's camera on it, which holds the view on the window for the finale.
            _party.view = new GameObject("View").AddComponent<CameraFrame>();
            foreach (var member in new[] { _ant, _roll, _snip }) member.cameraTarget = member.transform;
            _party.view.target = _ant.cameraTarget;
            var follow = new GameObject("Follow camera").AddComponent<CinemachineCamera>();
            follow.Follow = _party.view.transform;
            _exterior.view = follow.gameObject.AddComponent<ExteriorCamera>();
            _exterior.view.exterior = _exterior;
            _exterior.view.party = _party;
            _exterior.finaleFrom = new Vector3(0f, 4f, 30f);
            _exterior.finaleAt = new Vector3(0f, 0f, 13f);
            var camera = new GameObject("Camera").AddComponent<CinemachineBrain>().transform;
            Begin();

            InputHost.Press(W);
            Assert.True(RunUntil(() => _story["ext.in.ant"] == 1, 6f));
            InputHost.Release(W);
            Run(0.3f);
            Be("roll");
            Run(0.1f);
            Assert.Equal(1, _story["ext.in.roll"]);
            Assert.True(_flow.IsPlaying);
            Be("snip");
            Assert.True(RunUntil(() => !_flow.IsPlaying, 1f));                                  // the ending takes over
            Assert.True(_ant.Scripted && _roll.Scripted && _snip.Scripted);
            Run(2f);
            Assert.True((camera.position - _exterior.finaleFrom).magnitude < 0.01f);                // held on the window
            Assert.True(RunUntil(() => _story["ext.done"] == 1, 8f));
            Assert.True(_flow.IsPlaying);
            Assert.False(_ant.Scripted || _roll.Scripted || _snip.Scripted);
            Assert.False(_exterior.Active);
            Run(0.1f);
            Assert.False(_party.Waiting);
            Assert.Contains("ext.done=1", Saved().story);
            Run(2f);
            Assert.True((camera.position - _exterior.finaleFrom).magnitude > 1f);                    // and let go after the card
        }

        // ---- staging ----

        // As GameFlow.Apply puts a game in place (the party, then the outside), and play begins.
        void Begin()
        {
            _party.Restore(_party.Capture());
            _exterior.Restored();
            _flow.FinishEnding();
            Engine.RunFrame(Dt);
        }

        void Be(string id) => Assert.True(_party.Select(id));

        PartyMember Member(string id, string joined, Vector3 at)
        {
            var body = new GameObject(id);
            body.SetActive(false);
            body.transform.position = at;
            var member = Stage.Member(body, id, joined, _story, null, _hud);
            member.portrait = Picture(size: 1);
            Steer(member.controller, _actions);
            body.SetActive(true);
            return member;
        }

        static Exterior.Checkpoint Checkpoint(string name, Vector3 centre, Vector3 size, int order, params Vector3[] places)
        {
            return new Exterior.Checkpoint
            {
                name = name, zone = new Bounds(centre, size), order = order, places = places,
                turns = new[] { Quaternion.identity, Quaternion.identity, Quaternion.identity },
            };
        }

        Crossing MakeCrossing(string id, Crossing.Change change, Collider solid = null, Crossing.Part part = null)
        {
            var go = new GameObject(id);
            go.SetActive(false);
            var crossing = go.AddComponent<Crossing>();
            crossing.id = id;
            crossing.story = _story;
            crossing.changes = new[] { change };
            if (solid != null) crossing.solid = new[] { solid };
            if (part != null) crossing.parts = new[] { part };
            go.SetActive(true);
            var all = _exterior.crossings;
            Array.Resize(ref all, all.Length + 1);
            all[all.Length - 1] = crossing;
            _exterior.crossings = all;
            return crossing;
        }

        ExteriorPoint Point(string name, ExteriorPoint.Kind kind, Vector3 at)
        {
            var point = new GameObject(name).AddComponent<ExteriorPoint>();
            point.transform.position = at;
            point.kind = kind;
            point.exterior = _exterior;
            point.workAt = at + Vector3.forward * 0.5f;
            return point;
        }

        static SaveGame Saved() => SaveGame.Parse(File.ReadAllText(SaveGame.FilePath));

        static void Grounded(PartyMember member, Vector3 at)
        {
            Assert.True((member.transform.position - at).magnitude < 0.05f, member.id + " at " + member.transform.position + ", not " + at);
            Assert.False(member.Scripted);
            Assert.True(member.controller.enabled && !member.controller.IsAirborne);
        }

        // A key's tap: three frames down.
        static void Tap(string key) => Hold(key, 0.05f);
    }
}
