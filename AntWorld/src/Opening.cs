using System.Collections;
using Unity.Cinemachine;
using UnityEngine;

namespace AntWorld
{
    // The film a new game opens with: the towel the ant stands on, with a crumb
    // beside it, is picked up by the middle of one edge. The crumb falls off as the
    // cloth gets steep; the ant holds on and goes up with it, the cloth gathered
    // and turning as it hangs. It is seen close by at first, then from further off.
    //
    // When it is over, or skipped, the towel lies flat again with the crumb and the
    // ant on it, as the film found them, and the flow goes on: into the game, or
    // back to the menu when it was watched from there.
    public class Opening : MonoBehaviour
    {
        public GameFlow flow;
        public OpeningTowel towel;
        [Tooltip("The ant of the film, standing on the towel: it goes where the cloth under it goes.")]
        public Transform ant;

        public CinemachineBrain brain;
        [Header("The views")]
        [Tooltip("Low, beside the ant on the towel: the tug at the edge.")]
        public GameObject closeView;
        [Tooltip("Further off: the towel going up with the ant on it, and the crumb falling.")]
        public GameObject wideView;
        [Tooltip("Seconds into the film when the close view gives way to the wide one.")]
        public float cutAt = 1.5f;

        [Tooltip("How long the film is, in seconds.")]
        public float duration = 6f;
        [Tooltip("The cloth's pattern: units of the world to a centimetre of it.")]
        public float unitsPerCentimetre = 1f;

        // Whether the film is on: from Play until it has handed over to the flow.
        public bool Playing { get; private set; }

        // Seconds into the film, which is also the towel's time.
        public float Elapsed { get; private set; }

        bool _replay, _held;
        Vector3 _restAt;
        Quaternion _restTurn;
        CinemachineBlendDefinition _glide;

        void Start()
        {
            // The cloth is made once, laid flat with the crumb on it.
            if (towel.cloth != null) towel.cloth.sharedMesh = towel.Build(unitsPerCentimetre);
        }

        // At the start of a new game, and from the menu (replay): the flow is told which when it is over.
        public void Play(bool replay)
        {
            if (Playing) return;
            _replay = replay;
            // Playing turns true before Run's first yield, so a second call in the same frame is refused.
            StartCoroutine(Run());
        }

        IEnumerator Run()
        {
            Playing = true;
            _held = false;
            // Where the ant stands on the flat cloth: what Carry takes it from, and where it is put back.
            _restAt = ant.position;
            _restTurn = ant.rotation;

            // Every change of view is a cut; the blend the game had is given back at the end.
            _glide = brain.DefaultBlend;
            brain.DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.Cut, 0);

            // Held by HoldAt, the time stands still and the same moment is drawn every frame.
            for (Elapsed = 0f; _held || Elapsed < duration; Elapsed += _held ? 0f : Time.deltaTime)
            {
                Pose(Elapsed);
                yield return null;
            }
            Finish();
        }

        // Ends the film at once, as its end would.
        public void Skip()
        {
            if (!Playing) return;
            StopAllCoroutines();
            Finish();
        }

        // The film stopped at a moment and kept there, drawn as it is then, until it is skipped.
        public void HoldAt(float seconds)
        {
            if (!Playing) return;
            _held = true;
            Elapsed = Mathf.Clamp(seconds, 0f, duration);
            Pose(Elapsed);
        }

        // The cloth, the crumb and the ant as they are at `seconds`, and the view that shows them then.
        void Pose(float seconds)
        {
            towel.Shape(seconds);
            towel.Carry(_restAt, _restTurn, seconds, out var at, out var turn);
            ant.SetPositionAndRotation(at, turn);
            Show(seconds < cutAt ? closeView : wideView);
        }

        // The towel laid flat again, the ant back on it, the views off and the blend given back; then the flow goes on.
        void Finish()
        {
            towel.Forget();
            ant.SetPositionAndRotation(_restAt, _restTurn);
            Show(null);
            brain.DefaultBlend = _glide;
            _held = false;
            Playing = false;
            flow.FinishOpening(_replay);
        }

        void Show(GameObject view)
        {
            foreach (var v in new[] { closeView, wideView })
                if (v != null) v.SetActive(v == view);
        }
    }
}
