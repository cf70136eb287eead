using UnityEngine;
using UnityEngine.UI;

namespace AntWorld
{
    /// <summary>
    /// What the player is looking at now, in a small picture in the corner.
    /// For when instead of a picture of a third: a light switch, the lock on
    /// a door, the thing to read — far small to put in the picture, and
    /// wanted right. A second camera placed where it is told, lined on the
    /// thing — cheap to do, and what it shows is the very lit world.
    /// </summary>
    public class ChangeWindow : MonoBehaviour
    {
        /// <summary>
        /// Made once, at the first Show; later changes to size do not reach it.
        /// </summary>
        public RawImage picture;
        public CanvasGroup group;
        [Tooltip("How wide its camera sees, up and down (degrees).")]
        public float fieldOfView = 40f;
        public Vector2Int size = new Vector2Int(640, 360);
        public float fadeIn = 0.18f;
        public float fadeOut = 0.35f;

        private Camera _camera;
        private RenderTexture _texture;
        private float _until;
        private float _alpha;
        private Vector3 _from, _at;

        public bool Showing => _alpha > 0f;

        /// <summary>Show what is at here from that, for a while; shorter, the
        /// next thing to look at takes it onward.</summary>
        public void Show(Vector3 from, Vector3 at, float seconds)
        {
            _from = from;
            _at = at;
            _until = Time.time + seconds;
            if (Prepare())
                Aim();
        }

        public void Hide()
        {
            _until = 0f;
            _alpha = 0f;
            Apply();
        }

        private void Awake()
        {
            _alpha = 0f;
            Apply();
        }

        private void OnDestroy()
        {
            if (_texture != null)
                _texture.Release();
            if (_camera != null)
                Destroy(_camera.gameObject);
        }

        private bool Prepare()
        {
            if (_camera != null)
                return true;
            var main = Camera.main;
            if (main == null)
                return false;

            _texture = new RenderTexture(size.x, size.y, 24) { name = "Change Window" };

            var holder = new GameObject("Change Window Camera");
            holder.transform.SetParent(transform, false);
            _camera = holder.AddComponent<Camera>();
            // CopyFrom also copies the main camera's target and view, so the texture and field of
            // view are set after it, never before.
            _camera.CopyFrom(main);
            _camera.targetTexture = _texture;
            _camera.fieldOfView = fieldOfView;
            // A lower depth than the main camera makes it render first each frame.
            _camera.depth = main.depth - 1f;
            _camera.enabled = false; // turned on while a picture is shown
            if (picture != null)
                picture.texture = _texture;
            return true;
        }

        private void Aim()
        {
            if (_camera == null)
                return;
            var direction = _at - _from;
            // When both ends are the same place, LookRotation has no direction to look along, so
            // it looks straight ahead.
            if (direction.sqrMagnitude < 0.000001f)
                direction = Vector3.forward;
            _camera.transform.SetPositionAndRotation(_from,
                Quaternion.LookRotation(direction, Vector3.up));
        }

        private void LateUpdate()
        {
            var wanted = Time.time < _until ? 1f : 0f;
            // Once gone, nothing is set again each frame.
            if (Mathf.Approximately(wanted, _alpha) && wanted == 0f)
                return; // gone, and wanted gone
            var speed = wanted > _alpha ? fadeIn : fadeOut;
            // Unscaled, so it fades while the game is paused. fadeIn is the seconds for a whole
            // fade: 0.18 gives about 5.6 a second. The 0.01 keeps a zero from dividing.
            _alpha = Mathf.MoveTowards(_alpha, wanted, Time.unscaledDeltaTime /
                Mathf.Max(speed, 0.01f));
            Apply();
        }

        private void Apply()
        {
            if (group != null)
            {
                group.alpha = Mathf.SmoothStep(0f, 1f, _alpha);
                group.blocksRaycasts = false;
                group.interactable = false;
            }
            if (picture != null)
                picture.enabled = _alpha > 0f;
            if (_camera != null)
            {
                // It renders only while seen, so a hidden window draws no frames.
                _camera.enabled = _alpha > 0f;
                if (_camera.enabled)
                    Aim();
            }
        }
    }
}
