/*
 * A yes-or-no box on a CanvasGroup: Open shows it, restarts its pop and selects No. While it is
 * open, Update moves _shown toward 1 over popTime, which drives the alpha and the box's scale, and
 * keeps Yes or No selected for pad navigation. Yes and No close the box before raising Confirmed
 * or Cancelled, and a press after it has closed is ignored. The caller acts on the answer through
 * those events.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace AntWorld
{
    /// <summary>
    /// The question asked before something is done for good.
    /// A box that pops in, with Yes and No.
    /// What is asked about stays in the script that asks.
    /// </summary>
    public class ConfirmScreen : MonoBehaviour
    {
        public CanvasGroup group;
        [Tooltip("The box with the question in it. It pops in.")]
        public RectTransform box;
        [Tooltip("Goes on with what was asked about.")]
        public Button yesButton;
        [Tooltip("Leaves things as they are. The chosen one when the question comes up.")]
        public Button noButton;
        [Tooltip("Seconds the box takes to pop in.")]
        public float popTime = 0.16f;

        private float _shown;

        public event Action Confirmed;
        public event Action Cancelled;

        public bool IsOpen { get; private set; }

        private void Awake()
        {
            // Needs yesButton, noButton, group and box set; Show(false) then starts the box
            // hidden, with clicks passing through.
            yesButton.onClick.AddListener(Confirm);
            noButton.onClick.AddListener(Cancel);
            Show(false);
        }

        public void Open()
        {
            Show(true);
            // Reset after Show, so opening while already open plays the pop again.
            _shown = 0f;
            Pop();
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(noButton.gameObject);
        }

        public void Confirm()
        {
            if (!IsOpen)
                return; // pressed again, before it has gone off
            // Closing before the event lets a handler call Open again without it being closed
            // afterwards.
            Show(false);
            Confirmed?.Invoke();
        }

        public void Cancel()
        {
            if (!IsOpen)
                return;
            Show(false);
            Cancelled?.Invoke();
        }

        private void Update()
        {
            if (!IsOpen)
                return;
            if (_shown < 1f)
            {
                // The step is capped at 0.05 seconds so one long frame cannot skip the pop; with
                // popTime 0.16 at 60 fps it takes about 10 frames.
                _shown = Mathf.MoveTowards(_shown, 1f,
                    Mathf.Min(Time.unscaledDeltaTime, 0.05f) /
                    Mathf.Max(popTime, 0.01f));
                Pop();
            }
            KeepOneChosen();
        }

        /// <summary>With a stick or the pad, always one of the two is chosen —
        /// No, when nothing is.</summary>
        private void KeepOneChosen()
        {
            var events = EventSystem.current;
            if (events == null)
                return;
            var chosen = events.currentSelectedGameObject;
            if (chosen != yesButton.gameObject && chosen != noButton.gameObject)
                events.SetSelectedGameObject(noButton.gameObject);
        }

        private void Pop()
        {
            // Alpha is already full when _shown reaches 0.4, so most of the scaling is seen.
            group.alpha = Mathf.Clamp01(_shown * 2.5f);
            // LerpUnclamped lets a result of Ease.OutBack outside 0 to 1 carry the scale past the
            // 0.86 to 1 range.
            float scale = Mathf.LerpUnclamped(0.86f, 1f, Ease.OutBack(_shown, 1.1f));
            box.localScale = new Vector3(scale, scale, 1f);
        }

        private void Show(bool visible)
        {
            IsOpen = visible;
            // Only closing sets alpha here; on opening, Pop sets it.
            if (!visible)
                group.alpha = 0f;
            group.interactable = visible;
            group.blocksRaycasts = visible;
        }
    }
}
