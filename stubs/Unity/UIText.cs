// Stand-in for the Unity API (TMPro): TMP_Text, TextMeshProUGUI, font assets; sizes are a plain estimate, nothing is drawn.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, Midline, MidlineLeft, MidlineRight, Baseline, Justified, Flush }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Settings : ScriptableObject
    {
        static TMP_FontAsset s_DefaultFont;

        public static TMP_FontAsset defaultFontAsset
            => s_DefaultFont != null ? s_DefaultFont : s_DefaultFont = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public abstract class TMP_Text : Graphic
    {
        // Rough metrics of the estimate: a character is half the font size wide, a line 1.2 of it high.
        const float CharacterWidth = 0.5f, LineHeight = 1.2f;

        string m_Text = "";

        public string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public float characterSpacing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }

        /// <summary>
        /// This stub gives alpha only a setter, which replaces the colour's alpha channel; in
        /// TextMeshPro, alpha can also be read.
        /// </summary>
        public float alpha
        {
            set { Color c = color; color = new Color(c.r, c.g, c.b, value); }
        }

        public float preferredWidth => GetPreferredValues(m_Text).x;

        public Vector2 GetPreferredValues(string text) => Estimate(text, 0f);

        public Vector2 GetPreferredValues(string text, float width, float height) => Estimate(text, width);

        // Width of the longest line and height of all lines; lines wrap at spaces to fit wrapWidth when it is above 0.
        Vector2 Estimate(string text, float wrapWidth)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            float size = enableAutoSizing ? fontSizeMax : fontSize;
            float advance = size * CharacterWidth + size * characterSpacing * 0.01f;
            int fit = wrapWidth > 0f && textWrappingMode != TextWrappingModes.NoWrap && advance > 0f
                ? Math.Max(1, (int)(wrapWidth / advance)) : int.MaxValue;
            int lines = 0, widest = 0;
            foreach (string line in text.Split('\n'))
            {
                int length = 0;
                foreach (string word in line.Split(' '))
                {
                    int wanted = length == 0 ? word.Length : length + 1 + word.Length;
                    if (wanted <= fit || length == 0) length = wanted;
                    else
                    {
                        lines++;
                        widest = Math.Max(widest, length);
                        length = word.Length;
                    }
                    // A word longer than a line is broken across lines.
                    while (length > fit)
                    {
                        lines++;
                        widest = fit;
                        length -= fit;
                    }
                }
                lines++;
                widest = Math.Max(widest, length);
            }
            return new Vector2(widest * advance, lines * size * LineHeight);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
