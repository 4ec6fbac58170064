// Stand-in for TextMeshPro (TMPro): TMP_Text / TextMeshProUGUI holding their text and layout settings
// (so a host can print what is on screen), TMP_FontAsset and the option enums. Nothing is drawn;
// textBounds is measured from the text at half the font size per character and one size per line.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, TopRight, Center, Bottom }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : Graphic
    {
        private string value = "";
        public string text { get => value; set => this.value = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableAutoSizing { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;

        public Bounds textBounds
        {
            get
            {
                string[] lines = value.Split('\n');
                int longest = 0;
                foreach (string line in lines) longest = Math.Max(longest, line.Length);
                Vector2 size = value.Length == 0 ? Vector2.zero : new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize);
                return new Bounds(Vector3.zero, size);
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
