using System.Collections;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;

namespace AntWorld
{
    // The logo film: plays when the game opens while the game's scene is loaded behind it, held back from showing until the film
    // is over. Then the game is switched on behind the screen, and the screen fades away over it.
    //
    // Esc, Start or B lets it end early: it goes dark over a moment first, and the game appears while it is dark. A film that
    // cannot be shown is not an error: the game is simply loaded.
    [RequireComponent(typeof(VideoPlayer))]
    public class LogoFilm : MonoBehaviour
    {
        [Tooltip("The scene of the game itself. It is loaded behind the film.")]
        public string game = "AntWorld";
        public VideoPlayer player;

        [Tooltip("The film, and behind it the film's own ground for a screen that is not 16 by 9.")]
        public RawImage picture, ground;
        [Tooltip("Black over the film: what a film that is ended early gives way to.")]
        public CanvasGroup dark;
        [Tooltip("The film's whole screen. Once the game is there it fades away over the title card.")]
        public CanvasGroup screen;
        [Tooltip("Seconds: how fast a film that is ended early goes dark, and how fast its screen leaves once the game is there.")]
        public float skipFade = 0.25f, leave = 0.4f;

        [Tooltip("Esc, or Start on a controller: ends the film early.")]
        public InputActionReference menuAction;
        [Tooltip("B on a controller: ends the film early too.")]
        public InputActionReference backAction;

        [Tooltip("A film that has not begun after this many seconds is done without.")]
        public float patience = 4f;

        // Whether each key was down when last read. They begin as down, so a key already held when the film starts does not end
        // it; it has to be let go and pressed again.
        bool _menuDown = true, _backDown = true, _escapeDown = true;
        RenderTexture _frame;
        bool _skip, _over, _failed;
        float _loadedAfter = -1f;
        int _frames, _slow;
        float _longest, _longestAt;

        // Whether this one is playing the film.
        public bool Playing { get; private set; }

        // Whether the film is held still on one frame, for a snapshot to be taken of it.
        public bool Held { get; private set; }

        void OnEnable()
        {
            if (menuAction != null) menuAction.action.Enable();
            if (backAction != null) backAction.action.Enable();
        }

        IEnumerator Start()
        {
            // A snapshot of the film itself: one frame of it, held still.
            if (Snapshot.FilmAt >= 0f)
            {
                // The snapshot path neither loads the game nor keeps this object across scenes.
                yield return Hold(Snapshot.FilmAt);
                yield break;
            }

            // No window is open, or snapshots are being taken of the game: then no film, unless it is asked for.
            if ((Application.isBatchMode || Snapshot.Running) && !Snapshot.FilmPlays)
            {
                // Loaded at once, which replaces this scene and this object with it.
                SceneManager.LoadScene(game);
                yield break;
            }

            // Kept through the scene switch so the film's screen can stay over the game and fade.
            // It destroys itself once the fade is done.
            DontDestroyOnLoad(gameObject);
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            GameSettings.Current.Apply();
            Playing = true;

            // From here.
            var began = Time.realtimeSinceStartup;

            // The film is prepared and ready for its first frame before the game starts to load.
            yield return Ready();

            // The game loads at low priority while the film plays, and is not switched on until the film is over.
            var usual = Application.backgroundLoadingPriority;
            // Set to High for the switch-on below, and put back to the usual value once the game
            // is there.
            Application.backgroundLoadingPriority = ThreadPriority.Low;
            var loading = SceneManager.LoadSceneAsync(game);
            // LoadSceneAsync gives null for a scene that is not among the scenes of the build.
            if (loading == null) { Debug.LogError($"AntWorld: the scene \"{game}\" is not among the scenes of the build."); yield break; }
            // Held back this way, loading stops at a progress of 0.9 until it is switched on. The
            // 0.9 check in Show looks for that.
            loading.allowSceneActivation = false;

            yield return Show(loading);

            // How long the film was watched, up to the moment it ended.
            var watched = Time.realtimeSinceStartup - began;
            var early = _skip;
            // From here Skip does nothing.
            Playing = false;
            if (early)
            {
                float t = 0f;
                // Step caps each frame at 0.1 s, so a hitch while loading slows the fade instead
                // of jumping it.
                while (t < 1f) { dark.alpha = t; yield return null; t += Step(skipFade); }
            }
            // Full dark whether the film ended early or not, so stopping the player and switching
            // the game on happen unseen.
            dark.alpha = 1f;
            if (player != null) player.Stop();
            Application.backgroundLoadingPriority = ThreadPriority.High;
            loading.allowSceneActivation = true;
            while (!loading.isDone) yield return null;
            Application.backgroundLoadingPriority = usual;
            var there = Time.realtimeSinceStartup - began;

            // The game is given two frames behind the screen before the screen fades away.
            yield return null;
            yield return null;
            float u = 0f;
            while (u < 1f) { screen.alpha = 1f - u; yield return null; u += Step(leave); }
            // Argument 7, where the longest frame fell, is written right after argument 3.
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "AntWorld: logo film {0} after {1:0.0} s ({2} frames, the longest {3:0} ms at {7:0.0} s, {4} over 33 ms); the game was loaded after {5} and there after {6:0.0} s",
                _failed ? "could not be shown, given up" : early ? "ended early" : "played to its end", watched, _frames, _longest * 1000f, _slow,
                _loadedAfter < 0f ? "the film" : _loadedAfter.ToString("0.0", CultureInfo.InvariantCulture) + " s", there, _longestAt));
            Destroy(gameObject);
        }

        // Ends the film early, while it plays.
        public void Skip() { if (Playing) _skip = true; }

        // The film is set up and prepared, or given up on after a while.
        IEnumerator Ready()
        {
            if (!Open()) { _failed = true; yield break; }
            player.Prepare();
            // Waiting counts at most 0.1 s a frame, so a 2 s stall spends only 0.1 s of patience.
            for (float waited = 0f; !player.isPrepared && !_failed && !_skip && waited < patience;
                 waited += Mathf.Min(Time.unscaledDeltaTime, 0.1f))
            {
                yield return null;
                if (SkipPressed()) _skip = true;
            }
            // A key pressed while preparing is not a failure. Show then returns at once and the
            // game loads.
            if (_skip || (player.isPrepared && !_failed)) yield break;
            _failed = true;
            Debug.LogWarning("AntWorld: the logo film could not be shown. The game starts without it.");
        }

        // The film shows until it ends, fails, or a key is pressed.
        IEnumerator Show(AsyncOperation loading)
        {
            if (_failed || _skip) yield break;
            player.Play();

            float length = (float)player.length;
            float shown = 0f;
            // Two seconds past the clip's length also ends the wait, in case the end is never
            // reported.
            while (!_over && !_failed && !_skip && shown < length + 2f)
            {
                yield return null;
                var step = Time.unscaledDeltaTime;
                shown += step;
                _frames++;
                if (step > _longest) { _longest = step; _longestAt = shown; }
                // A frame longer than 1/30 s is a slow one, the log's "over 33 ms".
                if (step > 1f / 30f) _slow++;
                // Taken as loaded, since progress stops at 0.9 while switch-on is held back.
                if (_loadedAfter < 0f && loading != null && loading.progress >= 0.9f) _loadedAfter = shown;
                if (SkipPressed()) _skip = true;
            }
        }

        // The film for a snapshot: one frame, held on the screen, with no loading behind it and no timer after it.
        IEnumerator Hold(float seconds)
        {
            yield return Ready();
            if (_failed) yield break;
            // Kept 0.2 s short of the end, so the held frame is one the film has.
            player.time = Mathf.Clamp(seconds, 0f, (float)player.length - 0.2f);
            player.Play();
            // Long enough to decode the frame.
            for (float waited = 0f; waited < 0.4f; waited += Mathf.Min(Time.unscaledDeltaTime, 0.1f)) yield return null;
            player.Pause();
            // Two frames for the paused frame to reach the screen before Held says so.
            yield return null;
            yield return null;
            Held = true;
        }

        bool Open()
        {
            if (player == null || player.clip == null) return false;
            // The film is drawn into a texture of its own size, which both images show.
            _frame = new RenderTexture((int)player.clip.width, (int)player.clip.height, 0, RenderTextureFormat.ARGB32) { name = "Logo film" };
            // Black under the film, not whatever the memory last held.
            var was = RenderTexture.active;
            RenderTexture.active = _frame;
            GL.Clear(false, true, Color.black);
            RenderTexture.active = was;
            player.targetTexture = _frame;
            // Both images show the same texture, which OnDestroy releases.
            picture.texture = ground.texture = _frame;
            picture.color = ground.color = Color.white;
            // Unsubscribed again in OnDestroy.
            player.loopPointReached += OnOver;
            player.errorReceived += OnError;
            return true;
        }

        void OnOver(VideoPlayer source) { _over = true; }

        void OnError(VideoPlayer source, string message)
        {
            _failed = true;
            Debug.LogWarning($"AntWorld: logo film: {message}");
        }

        // The menu action, or Esc on the keyboard where there is none, and the back action.
        bool SkipPressed()
        {
            // With a menu action set, Esc is not read apart from it.
            var menus = menuAction != null
                ? WentDown(menuAction.action, ref _menuDown)
                : Keyboard.current != null && WentDown(Keyboard.current.escapeKey.isPressed, Keyboard.current.escapeKey.wasPressedThisFrame, ref _escapeDown);
            var back = backAction != null && WentDown(backAction.action, ref _backDown);
            return menus || back;
        }

        // Pressed this frame, or down now where it was not when last read: either counts.
        static bool WentDown(InputAction action, ref bool wasDown)
        {
            return action != null && WentDown(action.IsPressed(), action.WasPressedThisFrame(), ref wasDown);
        }

        static bool WentDown(bool down, bool pressedThisFrame, ref bool wasDown)
        {
            // Either way counts, so a key that went down between reads is still caught.
            var pressed = pressedThisFrame || (down && !wasDown);
            wasDown = down;
            return pressed;
        }

        /// <summary>
        /// The share of a fade that one frame makes: frame time is capped at 0.1 s, and the
        /// duration is at least 0.01 s so zero cannot divide. At 60 fps a 0.4 s leave moves about
        /// 0.0167 / 0.4 ≈ 0.042 a frame, some 24 frames.
        /// </summary>
        static float Step(float duration) => Mathf.Min(Time.unscaledDeltaTime, 0.1f) / Mathf.Max(duration, 0.01f);

        void OnDestroy()
        {
            if (player != null)
            {
                player.loopPointReached -= OnOver;
                player.errorReceived -= OnError;
                // Unhooked from the texture before it is released.
                player.targetTexture = null;
            }
            // Null when the film never opened.
            if (_frame == null) return;
            _frame.Release();
            Destroy(_frame);
        }
    }
}
