using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AntWorld
{
    /// <summary>A row with an on/off switch: a knob that slides in a track, and a label saying which it is.</summary>
    public class SwitchRow : MonoBehaviour
    {
        public Button button;

        [Tooltip("The oval the knob slides in. It changes colour with the state.")]
        public Image track;

        public RectTransform knob;
        public TMP_Text stateLabel;

        public Color onColor = new Color(0.45f, 0.8f, 0.35f);
        public Color offColor = new Color(0.7f, 0.66f, 0.6f);

        [Tooltip("How far the knob sits from the middle of the track, to either side.")]
        public float knobTravel = 26f;

        /// <summary>Raised with the new state when the player flips the switch.</summary>
        public event Action<bool> Changed;

        public bool IsOn { get; private set; }

        void Awake()
        {
            // Set runs before the event, so listeners read the new IsOn.
            button.onClick.AddListener(() =>
            {
                Set(!IsOn);
                Changed?.Invoke(IsOn);
            });
        }

        /// <summary>Shows the switch as on or off, without raising <see cref="Changed"/>.</summary>
        public void Set(bool on)
        {
            // Until Set is first called, the track, knob and label keep whatever they were given
            // in the scene.
            IsOn = on;
            track.color = on ? onColor : offColor;
            // The knob sits right of centre when on, left when off.
            knob.anchoredPosition = new Vector2(on ? knobTravel : -knobTravel, 0f);
            stateLabel.text = on ? "On" : "Off";
        }
    }
}
