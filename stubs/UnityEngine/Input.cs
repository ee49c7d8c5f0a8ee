// Stand-in for the Unity engine (headless): Input driven by a script file (env UNITY_INPUT), KeyCode, Cursor, Screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        CapsLock = 301, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    // The input script: lines "<frame> <action> <args>", frame 1 = the first Update frame.
    // Actions: click x y | mouse x y | key KeyCode | hold KeyCode frames | type text | scroll dy | shot path | quit.
    internal static class InputScript
    {
        static Dictionary<int, List<string[]>> script;
        static readonly Dictionary<KeyCode, int> releaseAt = new Dictionary<KeyCode, int>();
        internal static List<string[]> Frame = new List<string[]>();
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        internal static Vector2 mouse, lastMouse, scroll;   // mouse in GUI pixels, origin top-left

        static void Load()
        {
            script = new Dictionary<int, List<string[]>>();
            var path = Environment.GetEnvironmentVariable("UNITY_INPUT");
            if (string.IsNullOrEmpty(path)) return;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                var head = line.Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);
                if (head.Length < 2 || !int.TryParse(head[0], out int f)) continue;
                var rest = head.Length > 2 ? head[2] : "";
                var tokens = head[1] == "type" ? new[] { "type", rest }
                    : (head[1] + " " + rest).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (!script.TryGetValue(f, out var list)) script[f] = list = new List<string[]>();
                list.Add(tokens);
            }
        }

        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        internal static KeyCode? Key(string name)
        {
            if (Enum.TryParse(name, true, out KeyCode k)) return k;
            Debug.LogError("input script: unknown key " + name);
            return null;
        }

        static void Press(KeyCode k, int frame, int frames)
        {
            if (held.Add(k)) down.Add(k);
            releaseAt[k] = frame + Math.Max(1, frames);
        }

        internal static void BeginFrame(int frame)
        {
            if (script == null) Load();
            down.Clear(); up.Clear();
            scroll = Vector2.zero;
            lastMouse = mouse;
            foreach (var kv in new List<KeyValuePair<KeyCode, int>>(releaseAt))
                if (kv.Value <= frame) { releaseAt.Remove(kv.Key); held.Remove(kv.Key); up.Add(kv.Key); }
            Frame = script.TryGetValue(frame, out var list) ? list : new List<string[]>();
            foreach (var a in Frame)
            {
                switch (a[0])
                {
                    case "click" when a.Length > 2: mouse = new Vector2(Num(a[1]), Num(a[2])); Press(KeyCode.Mouse0, frame, 1); break;
                    case "mouse" when a.Length > 2: mouse = new Vector2(Num(a[1]), Num(a[2])); break;
                    case "key" when a.Length > 1: if (Key(a[1]) is KeyCode k) Press(k, frame, 1); break;
                    case "hold" when a.Length > 2: if (Key(a[1]) is KeyCode h) Press(h, frame, int.Parse(a[2])); break;
                    case "scroll" when a.Length > 1: scroll = new Vector2(0, Num(a[1])); break;
                }
            }
        }
    }

    public static class Input
    {
        public static Vector3 mousePosition => new Vector3(InputScript.mouse.x, Screen.height - InputScript.mouse.y, 0);
        public static Vector2 mouseScrollDelta => InputScript.scroll;

        public static bool GetKey(KeyCode key) => InputScript.held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => InputScript.down.Contains(key);
        internal static bool GetKeyUp(KeyCode key) => InputScript.up.Contains(key);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        static float Keys(KeyCode plus, KeyCode plus2, KeyCode minus, KeyCode minus2) =>
            (GetKey(plus) || GetKey(plus2) ? 1 : 0) - (GetKey(minus) || GetKey(minus2) ? 1 : 0);

        // Keys give -1..1, the mouse 0.1 per pixel moved this frame (up is positive).
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return Keys(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow);
                case "Vertical": return Keys(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow);
                case "Mouse X": return (InputScript.mouse.x - InputScript.lastMouse.x) * 0.1f;
                case "Mouse Y": return -(InputScript.mouse.y - InputScript.lastMouse.y) * 0.1f;
                case "Mouse ScrollWheel": return InputScript.scroll.y * 0.1f;
            }
            throw new ArgumentException($"Input Axis {axisName} is not setup.");
        }

        /// <summary>
        /// GetAxis returns the raw value here, with no smoothing. Unity's GetAxis eases key input
        /// towards its target over several frames.
        /// </summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        /// <summary>
        /// The value can be set but not read from outside here. Unity's Cursor.visible is publicly
        /// readable.
        /// </summary>
        public static bool visible { internal get; set; } = true;
    }

    // Fixed 1920x1080 unless env UNITY_SCREEN=WxH or SetResolution is called.
    public static class Screen
    {
        static int _w, _h, _mw, _mh;

        static void Init()
        {
            if (_w > 0) return;
            _w = 1920; _h = 1080;
            var s = Environment.GetEnvironmentVariable("UNITY_SCREEN")?.Split('x', 'X');
            if (s != null && s.Length == 2 && int.TryParse(s[0], out int w) && int.TryParse(s[1], out int h) && w > 0 && h > 0) { _w = w; _h = h; }
            _mw = _w; _mh = _h;
        }

        public static int width { get { Init(); return _w; } }
        public static int height { get { Init(); return _h; } }
        public static Resolution currentResolution { get { Init(); return new Resolution { width = _mw, height = _mh }; } }
        // The player keeps the screen mode between runs in its prefs, as Unity's player does.
        public static FullScreenMode fullScreenMode
        {
            get => (FullScreenMode)PlayerPrefs.GetInt("Screenmanager Fullscreen mode", (int)FullScreenMode.FullScreenWindow);
            internal set => PlayerPrefs.SetInt("Screenmanager Fullscreen mode", (int)value);
        }

        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Init();
            // The new size shows in width and height at once here. Unity applies a resolution
            // change at the end of the frame.
            if (width > 0 && height > 0) { _w = width; _h = height; }
            fullScreenMode = fullscreenMode;
        }

        internal static void SetResolution(int width, int height, bool fullscreen) =>
            SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }
}
