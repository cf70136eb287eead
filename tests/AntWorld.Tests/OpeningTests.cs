using System;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static AntWorld.Tests.Stage;

namespace AntWorld.Tests
{
    // The opening film on its set: the towel with the crumb and the ant on it, its two views and the brain, handing
    // over to the least of a GameFlow (kept inactive, so that its own Awake, Start and Update do not run).
    [Collection("Engine")]
    public class OpeningTests : IDisposable
    {
        readonly bool _readOnly = SaveGame.ReadOnly;
        readonly Opening _opening;
        readonly GameFlow _flow;
        readonly OpeningTowel _towel;
        readonly CinemachineBrain _brain;
        readonly Vector3 _restAt;

        public OpeningTests()
        {
            Engine.Reset();
            SaveGame.ReadOnly = true; // the new game's save is not written

            _flow = LeastFlow("Flow");
            _flow.ant = _flow.gameObject.AddComponent<AntController>();
            _flow.menu = _flow.gameObject.AddComponent<CanvasGroup>();
            _flow.continueButton = _flow.gameObject.AddComponent<Button>();

            _towel = new GameObject("Towel", typeof(MeshFilter), typeof(MeshRenderer)).AddComponent<OpeningTowel>();
            _towel.cloth = _towel.GetComponent<MeshFilter>();
            _towel.ground = new GameObject("Ground").AddComponent<BoxCollider>();
            _towel.crumb = new GameObject("Crumb").transform;
            _towel.crumbAt = new Vector2(3f, 9f);
            var ant = new GameObject("Ant").transform;
            _restAt = ant.position = new Vector3(-2f, _towel.thickness, 6f); // 5 in from the edge held
            _brain = new GameObject("Camera").AddComponent<CinemachineBrain>();
            new GameObject("Follow").AddComponent<CinemachineCamera>().transform.position = new Vector3(0f, 2f, -30f);

            _opening = new GameObject("Opening").AddComponent<Opening>();
            _opening.flow = _flow;
            _opening.towel = _towel;
            _opening.ant = ant;
            _opening.brain = _brain;
            _opening.closeView = View("Close", new Vector3(-4f, 1f, 2f));
            _opening.wideView = View("Wide", new Vector3(0f, 12f, -40f));
            Engine.RunFrame(1f / 60); // Start: the cloth is made, laid flat
        }

        public void Dispose()
        {
            Engine.Reset();
            SaveGame.ReadOnly = _readOnly;
        }

        [Fact]
        public void PlayRunsItsLengthAndHandsOverToTheGameOnce()
        {
            _opening.Play(replay: false);
            Run(1f);
            Assert.Equal(_opening.closeView.transform.position, _brain.transform.position);
            Run(_opening.duration - 1.1f);
            Assert.True(_opening.Playing);
            Assert.False(_flow.IsPlaying);
            Assert.Equal(_opening.wideView.transform.position, _brain.transform.position);
            Assert.False(_towel.ground.enabled);
            Assert.True(_opening.ant.position.y > 10f); // gone up with the cloth

            Run(0.2f);
            Ended();
            Assert.True(_flow.IsPlaying); // no guide here: the game begins

            // The flow moves on, and the film does not hand over again.
            _flow.BeginEnding();
            _opening.Skip();
            Run(1f);
            Assert.False(_flow.IsPlaying);
        }

        [Fact]
        public void SkipEndsItAsItsEndDoes()
        {
            _opening.Play(replay: true);
            Run(2f);
            _opening.Skip();
            Ended();
            Assert.True(_flow.IsMainMenu); // watched from the menu: back to it
        }

        [Fact]
        public void HoldAtKeepsTheClothAsShapeGivesItThen()
        {
            _opening.Play(replay: true);
            Run(0.5f);
            _opening.HoldAt(2.5f);
            Run(1f);
            var held = _towel.cloth.sharedMesh.vertices;
            Vector3 crumb = _towel.crumb.position, ant = _opening.ant.position;
            Run(1f);
            Assert.True(_opening.Playing);
            Assert.Equal(2.5f, _opening.Elapsed);
            Assert.Equal(held, _towel.cloth.sharedMesh.vertices);
            Assert.Equal(crumb, _towel.crumb.position);
            Assert.Equal(ant, _opening.ant.position);

            _towel.Shape(2.5f);
            Assert.Equal(held, _towel.cloth.sharedMesh.vertices);
            _towel.Shape(0f);
            Assert.NotEqual(held, _towel.cloth.sharedMesh.vertices);
        }

        // As the film leaves things: the towel flat with the ant back on it, the views off, the blend given back, and
        // the flow handed the film's end.
        void Ended()
        {
            Assert.False(_opening.Playing);
            Assert.True(_towel.ground.enabled);
            Assert.Equal(_restAt, _opening.ant.position);
            Assert.False(_opening.closeView.activeSelf || _opening.wideView.activeSelf);
            Assert.Equal(CinemachineBlendDefinition.Styles.EaseInOut, _brain.DefaultBlend.Style);
        }

        static GameObject View(string name, Vector3 at)
        {
            var view = new GameObject(name);
            view.AddComponent<CinemachineCamera>();
            view.transform.position = at;
            view.SetActive(false);
            return view;
        }
    }
}
