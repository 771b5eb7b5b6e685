// Stand-in for the Unity engine's immediate-mode GUI (IMGUI): the current event of an OnGUI call,
// GUI, GUIStyle and fonts. Plain: nothing is drawn, but GUI keeps what each frame drew.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Label and Box calls append a Drawn entry with the current GUI.color to a per-frame list, and
    /// a PlayerLoop.FrameEnded handler, hooked on GUI's first use, moves that list to drawn.
    /// </summary>
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12,
    }

    public class Event
    {
        /// <summary>Set by the frame loop around each OnGUI pass: Layout, then Repaint.</summary>
        public static Event current { get; set; }

        public EventType type { get; set; }

        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextClipping { Overflow, Clip }

    public class Font : Object
    {
        public int fontSize { get; set; }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font { name = fontnames.Length > 0 ? fontnames[0] : "", fontSize = size };
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
        }

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
    }

    /// <summary>Draws nothing, but keeps what was drawn: <see cref="drawn"/> holds the draws of the last finished frame.</summary>
    public static class GUI
    {
        public readonly struct Drawn
        {
            public Drawn(Rect rect, string text, Color color, GUIStyle style)
            {
                this.rect = rect;
                this.text = text;
                this.color = color;
                this.style = style;
            }

            public readonly Rect rect;
            public readonly string text;
            public readonly Color color;
            public readonly GUIStyle style;
        }

        private static List<Drawn> current = new List<Drawn>();

        static GUI() => PlayerLoop.FrameEnded += () =>
        {
            drawn = current;
            current = new List<Drawn>();
        };

        public static IReadOnlyList<Drawn> drawn { get; private set; } = new List<Drawn>();

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Label(Rect position, string text) => Label(position, text, skin.label);

        /// <summary>
        /// Unity draws only while Event.current is Repaint, but this records every call, so a label
        /// issued in both the Layout and Repaint passes is kept twice.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => current.Add(new Drawn(position, text, color, style));

        public static void Box(Rect position, string text) => current.Add(new Drawn(position, text, color, skin.box));
    }
}
