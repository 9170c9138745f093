// Stand-in for the Unity engine (it can't be had here): immediate-mode GUI (OnGUI), fonts and text enums; keeps state, draws nothing; holds only what the client calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public class Font : Object
    {
    }

    public sealed class Event
    {
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }

        // The event of the OnGUI call running now (outside OnGUI: a Layout event at the mouse).
        public static Event current { get; set; } = new Event { type = EventType.Layout };

        // One OnGUI pass as the engine does it each frame: a Layout event, then a Repaint event,
        // each handed to every enabled OnGUI method by runOnGui. The mouse is in GUI space (y down).
        internal static void RunGuiPass(Action runOnGui)
        {
            Vector3 m = Input.mousePosition;
            var mouse = new Vector2(m.x, Screen.height - m.y);
            try
            {
                GUI.Labels.Clear();
                current = new Event { type = EventType.Layout, mousePosition = mouse };
                runOnGui();
                current = new Event { type = EventType.Repaint, mousePosition = mouse };
                runOnGui();
            }
            finally { current = new Event { type = EventType.Layout, mousePosition = mouse }; }
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public sealed class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize; fontStyle = other.fontStyle;
            alignment = other.alignment; wordWrap = other.wordWrap;
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) }, wordWrap = true };
    }

    public static class GUI
    {
        private static GUISkin s_skin;
        public static GUISkin skin => s_skin ??= new GUISkin { name = "GameSkin" };
        public static Color color { get; set; } = Color.white;
        // The text of this frame's labels (a label drawn again at once, as its shadow, once), for the host's `show`.
        internal static readonly List<string> Labels = new List<string>();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (Event.current.type == EventType.Repaint && (Labels.Count == 0 || Labels[Labels.Count - 1] != text)) Labels.Add(text);
        }

        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static class GUIUtility
    {
        // The system clipboard is not reachable here; the buffer is kept in the process.
        public static string systemCopyBuffer { get; set; } = "";
    }
}
