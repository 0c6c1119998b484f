// Stand-in for the Unity engine: immediate-mode GUI. Nothing is drawn; the labels of the repaint are kept as the
// texts on screen, and text sizes are estimated from the font size and the text length.

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        Repaint = 7,
        Used = 12
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; internal set; }
        public Vector2 mousePosition { get; internal set; }
        public int button { get; internal set; }
        public int clickCount { get; internal set; }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerCenter = 7
    }

    public enum FontStyle
    {
        Bold = 1
    }

    public enum TextClipping
    {
        Overflow = 0
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2
    }

    public sealed class GUIContent
    {
        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
        public Texture2D background { get; set; }

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public sealed class GUIStyle
    {
        private const int DefaultFontSize = 13;

        internal GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
        public GUIStyleState hover { get; private set; } = new GUIStyleState();
        public GUIStyleState active { get; private set; } = new GUIStyleState();
        public GUIStyleState focused { get; private set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; private set; } = new GUIStyleState();
        public GUIStyleState onHover { get; private set; } = new GUIStyleState();
        public GUIStyleState onActive { get; private set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; private set; } = new GUIStyleState();

        private float Size => fontSize > 0 ? fontSize : DefaultFontSize;

        private float LineHeight => Mathf.Ceil(Size * 1.2f);

        /// <summary>Estimate: a CJK character is as wide as the font size, any other character a little over half.</summary>
        private float TextWidth(string text)
        {
            var width = 0f;
            foreach (var c in text ?? string.Empty)
            {
                width += c >= '\u2e80' ? Size : Size * 0.56f;
            }

            return Mathf.Ceil(width);
        }

        public Vector2 CalcSize(GUIContent content) => new Vector2(TextWidth(content.text), LineHeight);

        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap || width <= 0f)
            {
                return LineHeight;
            }

            var lines = Mathf.Max(1f, Mathf.Ceil(TextWidth(content.text) / width));
            return lines * LineHeight;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { wordWrap = true };
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>Each OnGUI call starts from the default GUI state.</summary>
        internal static void BeginOnGui()
        {
            color = Color.white;
            matrix = Matrix4x4.identity;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Engine.RecordText(text);

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }

        public static void BeginGroup(Rect position)
        {
        }

        public static void EndGroup()
        {
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var rotation = Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle));
            GUI.matrix = Matrix4x4.Translate(pivotPoint) * rotation * Matrix4x4.Translate(-pivotPoint) * GUI.matrix;
        }
    }
}
