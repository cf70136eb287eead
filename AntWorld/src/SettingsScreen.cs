using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AntWorld
{
    // The Settings screen behind the title menu's button: what GameSettings holds at
    // present, as a row of switches.
    //
    // Changing a row applies immediately, so there is no separate "save" step: the
    // screen's whole point is a setting you can see change in front of you.
    public class SettingsScreen : MonoBehaviour
    {
        public CanvasGroup group;
        public SwitchRow fullscreen;
        public SwitchRow vsync;
        public SwitchRow shadows;
        public SwitchRow sound;
        public SwitchRow music;
        public Button backButton;

        public event Action Closed;
        public bool IsOpen { get; private set; }

        private GameSettings _settings;

        private void Awake()
        {
            _settings = GameSettings.Current;
            // Saved settings take effect at start, even if this screen is never opened.
            _settings.Apply();
            fullscreen.Changed += on => { _settings.fullscreen = on; Commit(); };
            vsync.Changed += on => { _settings.vsync = on; Commit(); };
            shadows.Changed += on => { _settings.shadows = on; Commit(); };
            sound.Changed += on => { _settings.sound = on; Commit(); };
            music.Changed += on => { _settings.music = on; Commit(); };
            backButton.onClick.AddListener(Close);
            // It starts hidden through Show, so Closed is not raised at load.
            Show(false);
        }

        public void Open()
        {
            _settings.ReadScreen();  // another screen (or an earlier open of this one) may
                                     // have changed a value since this screen's own controls
                                     // were last set - read it fresh before drawing it.
            fullscreen.Set(_settings.fullscreen);
            vsync.Set(_settings.vsync);
            shadows.Set(_settings.shadows);
            sound.Set(_settings.sound);
            music.Set(_settings.music);
            Show(true);
            // The first row gets focus, so pad and keys can move through the screen at once.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(fullscreen.button.gameObject);
        }

        public void Close()
        {
            // This guard means Closed fires once per opening.
            if (!IsOpen) return;
            Show(false);
            Closed?.Invoke();
        }

        private void Commit()
        {
            // Every switch both applies and writes at once, so there is nothing to lose on
            // leaving.
            _settings.Apply();
            _settings.Save();
        }

        private void Show(bool visible)
        {
            IsOpen = visible;
            // It is hidden by fading and shutting off input rather than by deactivating, so the
            // object and its handlers stay live.
            group.alpha = visible ? 1f : 0f;
            group.interactable = visible;
            group.blocksRaycasts = visible;
        }
    }
}
