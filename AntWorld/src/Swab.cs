using System;
using UnityEngine;

namespace AntWorld
{
    /// <summary>
    /// A cotton swab: dry, wet or dirty, as the story keeps it. Only the tip for its state shows.
    /// </summary>
    public class Swab : Item
    {
        /// <summary>
        /// These values index tips and pictures.
        /// </summary>
        public const int Dry = 0;
        public const int Wet = 1;
        public const int Dirty = 2;

        [Tooltip("The cotton tip as it looks dry, wet and dirty, in that order. Only one shows.")]
        public GameObject[] tips = Array.Empty<GameObject>();

        [Tooltip("Its picture on the inventory screen dry, wet and dirty.")]
        public Sprite[] pictures = Array.Empty<Sprite>();

        /// <summary>Its state as the story keeps it; dry when there is no story.</summary>
        public static int State
        {
            // The state lives under the story key "swab".
            get => Story.Now != null ? Story.Now["swab"] : Dry;
            set
            {
                // Without a story the new state is dropped.
                if (Story.Now != null) Story.Now["swab"] = value;
            }
        }

        /// <summary>
        /// Falls back to the item's icon when there is no picture for the state.
        /// </summary>
        public override Sprite Picture =>
            State >= pictures.Length || pictures[State] == null ? icon : pictures[State];

        void OnEnable()
        {
            if (Story.Now != null) Story.Now.Changed += Show;
            // Shown at once, so the tip is right before any story change.
            Show();
        }

        void OnDisable()
        {
            if (Story.Now != null) Story.Now.Changed -= Show;
        }

        /// <summary>Shows the tip for its state as it is now.</summary>
        public void Show() => Show(State);

        /// <summary>Shows the tip for <paramref name="state"/> and hides the others.</summary>
        public void Show(int state)
        {
            // A state outside the array hides every tip.
            for (var i = 0; i < tips.Length; i++)
                if (tips[i] != null) tips[i].SetActive(i == state);
        }

        /// <summary>
        /// Left empty, so using it does nothing of its own.
        /// </summary>
        public override void Use()
        {
        }
    }
}
