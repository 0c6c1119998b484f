// Stand-in for the Unity engine's TextMeshPro package: plain property holders; the text of an active object counts
// as a text on screen.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Left = 513,
        Center = 514,
        Right = 516
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
    }

    public sealed class TextMeshProUGUI : TMP_Text
    {
    }
}
