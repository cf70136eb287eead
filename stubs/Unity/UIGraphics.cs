// Stand-in for the Unity API (UnityEngine.UI): Graphic, Image, RawImage, Mask, CanvasScaler, GraphicRaycaster, LayoutElement; drawing keeps state only.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        Material m_Material;

        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        public virtual Material material
        {
            get => m_Material;
            set => m_Material = value;
        }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        /// <summary>
        /// Starts at 0 here, as does fillAmount, while in Unity both start at 1.
        /// </summary>
        public float pixelsPerUnitMultiplier { get; set; }
        public float fillAmount { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        /// <summary>
        /// Starts as an empty rect here, while Unity's starts as (0, 0, 1, 1).
        /// </summary>
        public Rect uvRect { get; set; }
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; }
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }

        // The canvas scale for a screen, as Unity's MatchWidthOrHeight screen match works it out.
        internal float Factor(float width, float height)
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1f;
            Vector2 reference = referenceResolution;
            if (width <= 0f || height <= 0f || reference.x <= 0f || reference.y <= 0f) return 1f;
            float logWidth = (float)System.Math.Log2(width / reference.x);
            float logHeight = (float)System.Math.Log2(height / reference.y);
            return Mathf.Pow(2f, Mathf.LerpUnclamped(logWidth, logHeight, matchWidthOrHeight));
        }
    }
}
