// Stand-in for the Unity engine's TextMeshPro package: plain property holders; the text of an active object counts
// as a text on screen.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Center = 514
    }

    public sealed class TextMeshProUGUI : Graphic
    {
        public string text { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
    }
}
