// Stand-in for the Unity engine (it can't be had here): legacy Input fed from a queue, holding only what the client calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        internal enum Kind { KeyDown, KeyUp, MouseMove, Scroll, Text }
        internal readonly struct Event
        {
            public readonly Kind kind; public readonly KeyCode key; public readonly Vector2 v; public readonly string text;
            public Event(Kind kind, KeyCode key, Vector2 v, string text) { this.kind = kind; this.key = key; this.v = v; this.text = text; }
        }
        static readonly ConcurrentQueue<Event> s_queue = new ConcurrentQueue<Event>();
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        static Event? s_deferred;

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }
        /// <summary>
        /// Fixed at true in this stub, while Unity reports whether a mouse device is actually
        /// present.
        /// </summary>
        public static bool mousePresent => true;
        public static string inputString { get; private set; } = "";

        internal static void Enqueue(Event e) => s_queue.Enqueue(e);

        internal static void BeginFrame()
        {
            s_down.Clear(); s_up.Clear();
            mouseScrollDelta = Vector2.zero;
            inputString = "";
            var touched = new HashSet<KeyCode>();
            while (true)
            {
                Event e;
                if (s_deferred.HasValue) { e = s_deferred.Value; s_deferred = null; }
                else if (!s_queue.TryDequeue(out e)) break;
                if ((e.kind == Kind.KeyDown || e.kind == Kind.KeyUp) && touched.Contains(e.key)) { s_deferred = e; break; }
                // Each applied event is handed on to the UI as Unity's event system does.
                switch (e.kind)
                {
                    case Kind.KeyDown:
                        touched.Add(e.key);
                        if (s_held.Add(e.key)) s_down.Add(e.key);
                        if (e.key >= KeyCode.Mouse0 && e.key <= KeyCode.Mouse6) UIElements.UiStandInInput.FeedMouseDown(e.key - KeyCode.Mouse0);
                        else UIElements.UiStandInInput.FeedKeyDown(e.key);
                        break;
                    case Kind.KeyUp:
                        touched.Add(e.key);
                        if (s_held.Remove(e.key)) s_up.Add(e.key);
                        if (e.key >= KeyCode.Mouse0 && e.key <= KeyCode.Mouse6) UIElements.UiStandInInput.FeedMouseUp(e.key - KeyCode.Mouse0);
                        else UIElements.UiStandInInput.FeedKeyUp(e.key);
                        break;
                    case Kind.MouseMove: mousePosition = new Vector3(e.v.x, e.v.y, 0f); UIElements.UiStandInInput.FeedMouseMove(); break;
                    case Kind.Scroll: mouseScrollDelta += e.v; UIElements.UiStandInInput.FeedScroll(e.v.y); break;
                    case Kind.Text: inputString += e.text; UIElements.UiStandInInput.FeedText(e.text); break;
                }
            }
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        internal static bool TryParseKey(string name, out KeyCode key)
        {
            key = KeyCode.None;
            if (string.IsNullOrEmpty(name)) return false;
            switch (name.ToLowerInvariant())
            {
                case "space": key = KeyCode.Space; return true;
                case "enter": case "return": key = KeyCode.Return; return true;
                case "escape": case "esc": key = KeyCode.Escape; return true;
                case "tab": key = KeyCode.Tab; return true;
                case "backspace": key = KeyCode.Backspace; return true;
                case "left shift": key = KeyCode.LeftShift; return true;
                case "left alt": key = KeyCode.LeftAlt; return true;
                case "left ctrl": key = KeyCode.LeftControl; return true;
                case "up": key = KeyCode.UpArrow; return true;
                case "down": key = KeyCode.DownArrow; return true;
                case "left": key = KeyCode.LeftArrow; return true;
                case "right": key = KeyCode.RightArrow; return true;
            }
            if (name.Length == 1 && char.IsDigit(name[0])) { key = KeyCode.Alpha0 + (name[0] - '0'); return true; }
            return Enum.TryParse(name, true, out key);
        }
    }
}
