/*
 * Starts the launcher in an update-service mode when the installed layout is found, then reads its
 * JSON status lines and drives an updates panel and a version button on the main menu. Output
 * lines arrive on a reader thread and are queued. Update drains the queue on the main thread,
 * folds each line into the state string, and Refresh redraws the text, action button and progress
 * bar from that state. Commands go back as single lines on standard input: check, download, apply
 * and, on teardown, quit. Show and Close rely on the panel and flow that Initialize sets up.
 */
using System;
using System.Collections.Concurrent;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using IoPath = System.IO.Path;
using Time = UnityEngine.Time;

namespace AntWorld
{
    // Automatic updates for installed Windows play. The launcher runs the updater
    // as a child service; the game talks to it over standard input and output so
    // the user sees Ant World's own polite offer rather than a second updater window
    public sealed class WindowsUpdates : MonoBehaviour
    {
        /// <summary>
        /// JsonUtility fills only the public fields whose names match keys in a line, so keys that
        /// are absent keep their defaults: null strings and zero numbers.
        /// </summary>
        [Serializable]
        sealed class Status { public string state, version, message, phase; public int progress; public float fraction; public long bytes; }
        const float BarWidth = 560f, BarInset = 4f;
        /// <summary>
        /// OutputDataReceived fires off the main thread, so lines wait here until Update can touch
        /// Unity objects.
        /// </summary>
        readonly ConcurrentQueue<string> messages = new ConcurrentQueue<string>();
        readonly Color cream = new Color(1f, 0.95f, 0.79f);
        GameFlow flow;
        System.Diagnostics.Process service;
        /// <summary>
        /// The state stays unsupported when the installed files are absent. Refresh's default
        /// branch then shows the development or older installation message.
        /// </summary>
        string state = "unsupported", version = "", detail = "", phase = "", logged = "";
        long downloadBytes;
        bool notified, restarting, serviceReady;
        /// <summary>
        /// nextCheck starts at zero, so the first eligible frame in current or error state checks
        /// at once.
        /// </summary>
        float nextCheck, serviceStarted, progress, shownProgress;
        /// <summary>
        /// Starting at -1 means the first ShowBar call always writes the label, even at 0%.
        /// </summary>
        int shownPercent = -1;
        RectTransform panel, bar, barFill;
        TMP_Text statusText, actionText, barText;
        Button corner, action;

        public void Initialize(GameFlow game)
        {
            flow = game;
            BuildUI();
            // The installation folder is the parent of the data folder. Update.exe is looked for
            // one level above it.
            string installation = IoPath.GetFullPath(IoPath.Combine(Application.dataPath, ".."));
            string launcher = IoPath.Combine(installation, "AntWorld.Launcher.exe");
            string pin = IoPath.Combine(installation, "sq.version");
            string updater = IoPath.Combine(installation, "..", "Update.exe");
            // All three files must exist, or no process is started and the state stays
            // unsupported.
            if (System.IO.File.Exists(launcher) && System.IO.File.Exists(pin) && System.IO.File.Exists(updater))
                try
                {
                    service = new System.Diagnostics.Process
                    {
                        StartInfo = new System.Diagnostics.ProcessStartInfo(launcher,
                            "--update-service " + System.Diagnostics.Process.GetCurrentProcess().Id)
                        {
                            WorkingDirectory = installation, UseShellExecute = false, CreateNoWindow = true,
                            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
                        }
                    };
                    // Lines are only queued here, never parsed, because this handler does not run
                    // on the main thread.
                    service.OutputDataReceived += (s, e) => { if (e.Data != null) messages.Enqueue(e.Data); };
                    // Standard error is read and thrown away so its redirected pipe is drained
                    // rather than left to fill.
                    service.ErrorDataReceived += (s, e) => { };
                    service.Start();
                    service.BeginOutputReadLine();
                    service.BeginErrorReadLine();
                    state = "starting";
                    // Update gives the service 30 seconds of unscaled time from this moment to
                    // leave the starting state.
                    serviceStarted = Time.unscaledTime;
                }
                catch (Exception)
                {
                    // A process that never started has no exit status for Send to read.
                    service = null;
                    state = "error";
                    detail = "The updater could not start. Reinstall Ant World to repair it.";
                }
            Refresh();
        }

        void Update()
        {
            while (messages.TryDequeue(out string line))
            {
                Status message;
                // Lines that are not valid JSON make JsonUtility throw ArgumentException and are
                // skipped. Lines without a state are skipped just below.
                try { message = JsonUtility.FromJson<Status>(line); }
                catch (ArgumentException) { continue; }
                if (message == null || string.IsNullOrEmpty(message.state)) continue;
                state = message.state;
                // The state is logged only when it differs from the last logged one, so repeated
                // progress lines do not flood the log.
                if (state != logged)
                    Debug.Log("Ant World updater: " + state +
                        (string.IsNullOrEmpty(message.version) ? "" : " " + message.version));
                logged = state;
                if (!string.IsNullOrEmpty(message.version)) version = message.version;
                if (message.bytes > 0) downloadBytes = message.bytes;
                // The detail is overwritten even with null. Refresh then falls back to the generic
                // error text.
                detail = message.message;
                // Only the first ready or downloaded message starts a check. Check changes the
                // state to checking before the Refresh at the end of this loop.
                if (!serviceReady && (state == "ready" || state == "downloaded"))
                {
                    serviceReady = true;
                    Check();
                }
                else if (state == "downloading")
                {
                    // A nonzero fraction is preferred, otherwise the percent is scaled, so
                    // progress 37 gives 0.37. Max keeps the bar from moving backwards when a later
                    // phase reports a smaller value.
                    progress = Mathf.Max(progress, message.fraction > 0 ? message.fraction : message.progress / 100f);
                    phase = message.phase;
                }
                else if (state == "error") nextCheck = Time.unscaledTime + 60;
                else if (state == "restarting")
                {
                    // Setting restarting first stops the exit watch below from reporting the
                    // expected shutdown as a failure, and stops OnDestroy from sending quit.
                    restarting = true;
                    flow.ExitGame();
                }
                Refresh();
            }
            // The service counts as failed if it has exited, or if it has sat in starting for more
            // than 30 seconds. This applies only while no error or unsupported state is already
            // shown.
            if (service != null && !restarting && state != "error" && state != "unsupported" &&
                (service.HasExited || (state == "starting" && Time.unscaledTime - serviceStarted > 30)))
            {
                state = "error";
                detail = "The updater stopped. Close and reopen Ant World to try again.";
                Refresh();
            }
            if (state == "downloading" && bar != null)
            {
                // The fraction 1 - exp(-6·dt) makes the easing independent of frame rate. At 60
                // frames per second it closes about 9.5% of the remaining gap each frame.
                shownProgress = Mathf.Max(shownProgress,
                    Mathf.Lerp(shownProgress, progress, 1 - Mathf.Exp(-6 * Time.unscaledDeltaTime)));
                ShowBar();
            }
            // The version button is shown only on the main menu.
            if (corner != null) corner.gameObject.SetActive(flow.IsMainMenu);
            // The panel opens by itself once per session, the first time an update is available or
            // downloaded while the main menu is showing.
            if (!notified &&
                (state == "available" || state == "downloaded") && flow.IsMainMenu)
            {
                notified = true;
                flow.OpenUpdates();
            }
            // A current state is rechecked every four hours. An error state retries when its
            // 60-second delay ends.
            if (Time.unscaledTime >= nextCheck && (state == "current" || state == "error")) Check();
        }

        void Check()
        {
            // The next check is scheduled before sending, so a failed Send does not retry on every
            // frame.
            nextCheck = Time.unscaledTime + 4 * 60 * 60;
            if (Send("check"))
            {
                state = "checking";
                Refresh();
            }
        }

        void Download()
        {
            // A download can start only from available, and only if the command reached the
            // service.
            if (state != "available" || !Send("download")) return;
            state = "downloading";
            phase = "download";
            progress = shownProgress = 0;
            Refresh();
        }

        void ShowBar()
        {
            // The width is lerped from the fill's own height of 22 up to 560 - 8 = 552. At 0% the
            // fill is a round pill, and at 50% it is 22 + 0.5 × 530 = 287.
            barFill.sizeDelta = new Vector2(Mathf.Lerp(barFill.sizeDelta.y, BarWidth - BarInset * 2,
                shownProgress), barFill.sizeDelta.y);
            int percent = Mathf.FloorToInt(shownProgress * 100);
            // The text is rewritten only when the whole-number percent changes.
            if (percent == shownPercent) return;
            shownPercent = percent;
            barText.text = percent + "%";
        }

        bool Send(string command)
        {
            try
            {
                // With no service, or an exited one, Send returns false and leaves the state
                // alone. Only a pipe IOException turns into an error.
                if (service == null || service.HasExited) return false;
                service.StandardInput.WriteLine(command);
                service.StandardInput.Flush();
                return true;
            }
            catch (System.IO.IOException)
            {
                state = "error";
                detail = "The updater stopped. Close and reopen Ant World to try again.";
                Refresh();
                return false;
            }
        }

        public void Show()
        {
            panel.gameObject.SetActive(true);
            Refresh();
            // The action button gets the selection only when it is visible. Otherwise the
            // selection is cleared, so keyboard or controller focus does not land on a hidden
            // control.
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(action.gameObject.activeSelf ? action.gameObject : null);
        }

        public void Close()
        {
            panel.gameObject.SetActive(false);
            flow.CloseUpdates();
        }

        void Refresh()
        {
            // Without this guard Refresh would touch labels before BuildUI has created them.
            if (statusText == null) return;
            statusText.text = state switch
            {
                "starting" => "Getting the updater ready...",
                "ready" => "Checking for updates...",
                "checking" => "Checking for a new adventure...",
                "current" => "You're up to date. Version " + version + ".",
                "available" => "Version " + version + " is available.\nEstimated download: " +
                    (downloadBytes / 1048576f).ToString("0.0") + " MB",
                "downloading" => phase == "download" || string.IsNullOrEmpty(phase)
                    ? "Downloading version " + version + "..." : "Getting version " + version + " ready...",
                "downloaded" => "Version " + version + " is ready.",
                "restarting" => "Saving your progress and restarting...",
                "error" => string.IsNullOrEmpty(detail)
                    ? "Updates are unavailable right now. You can keep playing and try again later." : detail,
                _ => "Automatic updates need the new Windows installer.\nThis development or older installation can keep playing."
            };
            action.gameObject.SetActive(state == "available" || state == "downloaded");
            // Clicking apply turns interactable off directly, and this line turns it back on at
            // the next Refresh while the state is still downloaded.
            action.interactable = state == "available" || state == "downloaded";
            actionText.text = state == "downloaded" ? "Restart and update" : "Download update";
            bar.gameObject.SetActive(state == "downloading");
            barText.gameObject.SetActive(state == "downloading");
            if (state == "downloading") ShowBar();
        }

        void BuildUI()
        {
            var versionLabel = Label(flow.menu.transform, "VersionButton", "v" + Application.version,
                Vector2.zero, new Vector2(400, 72), 30);
            versionLabel.color = Color.white;
            versionLabel.textWrappingMode = TextWrappingModes.NoWrap;
            versionLabel.raycastTarget = true;
            RectTransform label = versionLabel.rectTransform;
            label.pivot = new Vector2(1, 0);
            label.anchorMin = label.anchorMax = new Vector2(1, 0);
            label.anchoredPosition = new Vector2(-24, 12);
            // The width follows the rendered version text plus 24 units, anchored to the
            // bottom-right corner of the menu.
            label.sizeDelta = new Vector2(versionLabel.preferredWidth + 24, 72);
            corner = versionLabel.gameObject.AddComponent<Button>();
            corner.targetGraphic = versionLabel;
            ColorBlock colours = corner.colors;
            colours.normalColor = new Color(cream.r, cream.g, cream.b, 0.4f);
            Color selected = new Color(1f, 0.74f, 0.32f);
            colours.selectedColor = selected;
            colours.highlightedColor = selected;
            colours.pressedColor = new Color(0.95f, 0.55f, 0.2f);
            colours.fadeDuration = 0.08f;
            corner.colors = colours;
            corner.onClick.AddListener(flow.OpenUpdates);
            panel = Rect("UpdatesPanel", flow.menu.transform, Vector2.zero, new Vector2(900, 440));
            var image = panel.gameObject.AddComponent<Image>();
            image.sprite = flow.settingsButton.GetComponent<Image>().sprite;
            image.type = Image.Type.Sliced;
            image.color = new Color(0.16f, 0.22f, 0.12f, 0.98f);
            Label(panel, "UpdatesTitle", "Fresh trails ahead", new Vector2(0, 130), new Vector2(820, 100), 72,
                flow.splashTitle.font);
            statusText = Label(panel, "UpdateStatus", "", new Vector2(0, 10), new Vector2(800, 140), 36);
            action = Button(panel, "DownloadUpdate", "Download update", new Vector2(0, -125),
                new Vector2(440, 82), () =>
                {
                    // In downloaded state the click sends apply. The service is expected to answer
                    // with restarting, which exits the game from Update.
                    if (state == "downloaded")
                    {
                        Send("apply");
                        action.interactable = false;
                    }
                    else if (state == "available") Download();
                }, out actionText);
            action.gameObject.AddComponent<ButtonMotion>();
            bar = Rect("UpdateBar", panel, new Vector2(0, -92), new Vector2(BarWidth, 30));
            Pill(bar, new Color(0.07f, 0.1f, 0.05f, 0.9f));
            barFill = Rect("Fill", bar, Vector2.zero, new Vector2(22, 22));
            barFill.anchorMin = new Vector2(0, .5f);
            barFill.anchorMax = new Vector2(0, .5f);
            barFill.pivot = new Vector2(0, .5f);
            barFill.anchoredPosition = new Vector2(BarInset, 0);
            Pill(barFill, new Color(1f, 0.74f, 0.32f));
            barText = Label(panel, "UpdatePercent", "", new Vector2(0, -140), new Vector2(300, 48), 32);
            panel.gameObject.SetActive(false);
        }

        Button Button(Transform parent, string name, string text, Vector2 position, Vector2 size,
            UnityAction clicked, out TMP_Text label)
        {
            // The settings button is cloned so the new button shares its look.
            var button = Instantiate(flow.settingsButton, parent, false);
            button.name = name;
            RectTransform rect = button.transform as RectTransform;
            rect.pivot = new Vector2(.5f, .5f);
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            LayoutElement layout = button.GetComponent<LayoutElement>();
            // Ignoring layout keeps a parent layout group from overriding the anchored position
            // set above.
            if (layout != null) layout.ignoreLayout = true;
            // A fresh event replaces the listeners copied from the settings button, so only
            // clicked runs.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(clicked);
            label = button.GetComponentInChildren<TMP_Text>();
            label.text = text;
            label.fontSize = 36;
            label.raycastTarget = false;
            return button;
        }

        TMP_Text Label(Transform parent, string name, string text, Vector2 position, Vector2 size,
            float fontSize, TMP_FontAsset font = null)
        {
            var label = Rect(name, parent, position, size).gameObject.AddComponent<TextMeshProUGUI>();
            // Without a given font, the label borrows the settings button's font.
            label.font = font != null ? font : flow.settingsButton.GetComponentInChildren<TMP_Text>().font;
            label.fontSize = fontSize;
            label.color = cream;
            label.text = text;
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;
            return label;
        }

        void Pill(RectTransform rect, Color color)
        {
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = flow.settingsButton.GetComponent<Image>().sprite;
            image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = 3;
            image.color = color;
            image.raycastTarget = false;
        }

        static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        void OnDestroy()
        {
            // A missing service means nothing was started, so there is nothing to stop.
            if (service == null) return;
            try
            {
                // Quit is sent only when the service is still running and no restart is in
                // progress. Closing standard input follows either way.
                if (!restarting && !service.HasExited) service.StandardInput.WriteLine("quit");
                service.StandardInput.Close();
            }
            catch (System.IO.IOException) { }
            catch (InvalidOperationException) { }
            service.Dispose();
        }
    }
}
