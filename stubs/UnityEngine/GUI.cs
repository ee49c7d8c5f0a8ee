// Stand-in for the Unity engine (headless): immediate-mode GUI controls, hit-testing and the OnGUI passes of a frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public static class GUI
    {
        static GUISkin _skin;
        static readonly Stack<(float, float, Rect)> stack = new Stack<(float, float, Rect)>();
        static readonly Rect NoClip = new Rect(-1e7f, -1e7f, 2e7f, 2e7f);
        static float offX, offY;          // group / scroll offset, in the space before GUI.matrix
        static Rect clip = NoClip;        // visible area, same space
        static int ids;                   // controls made so far in this OnGUI call
        static string nextName, pendingFocus;
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        static bool hotButton;            // hotControl was taken by a Button's MouseDown
        internal static readonly List<string> Drawn = new List<string>();

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>
        /// This is set-only in this stub, while Unity's GUI.depth can also be read. The value is
        /// kept for the behaviour whose OnGUI is running, and a value set outside OnGUI is dropped.
        /// </summary>
        public static int depth { set => GuiDriver.SetDepth(value); }
        public static GUISkin skin => _skin ??= new GUISkin();

        // GUI state at the start of each behaviour's OnGUI.
        internal static void Begin(int idBase)
        {
            matrix = Matrix4x4.identity; color = Color.white; enabled = true;
            stack.Clear(); offX = offY = 0; clip = NoClip; ids = idBase; nextName = null;
        }

        internal static int NextId()
        {
            int id = ++ids;
            if (nextName != null)
            {
                names[id] = nextName;
                if (nextName == pendingFocus) { GUIUtility.keyboardControl = id; pendingFocus = null; }
                nextName = null;
            }
            else names.Remove(id);
            return id;
        }

        static Vector2 Unmatrix(Vector2 s) { var q = matrix.InverseAffine().MultiplyPoint3x4(new Vector3(s.x, s.y, 0)); return new Vector2(q.x, q.y); }
        internal static Vector2 ToLocal(Vector2 screen) { var q = Unmatrix(screen); return new Vector2(q.x - offX, q.y - offY); }
        static Rect Shift(Rect r) => new Rect(r.x + offX, r.y + offY, r.width, r.height);
        static Rect Cut(Rect a, Rect b)
        {
            float x0 = Math.Max(Math.Min(a.x, a.xMax), Math.Min(b.x, b.xMax)), y0 = Math.Max(Math.Min(a.y, a.yMax), Math.Min(b.y, b.yMax));
            float x1 = Math.Min(Math.Max(a.x, a.xMax), Math.Max(b.x, b.xMax)), y1 = Math.Min(Math.Max(a.y, a.yMax), Math.Max(b.y, b.yMax));
            return new Rect(x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
        }

        // Is the current event's mouse inside r (and inside the visible area of groups / scroll views)?
        static bool Hit(Rect r)
        {
            var q = Unmatrix(Event.cur.pos);
            return clip.Contains(q) && r.Contains(new Vector2(q.x - offX, q.y - offY));
        }

        // During Repaint: one line `<kind> x y w h <text>` with the rect in screen pixels.
        internal static void Record(string kind, Rect r, string text, float alpha = 1f)
        {
            if (Event.cur.type != EventType.Repaint || color.a * alpha < 0.01f) return;
            var c = Cut(clip, Shift(r));
            if (c.width <= 0 || c.height <= 0) return;
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (var (px, py) in new[] { (c.x, c.y), (c.xMax, c.y), (c.x, c.yMax), (c.xMax, c.yMax) })
            {
                var p = matrix.MultiplyPoint3x4(new Vector3(px, py, 0));
                x0 = Math.Min(x0, p.x); y0 = Math.Min(y0, p.y); x1 = Math.Max(x1, p.x); y1 = Math.Max(y1, p.y);
            }
            Drawn.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} {5}", kind, Math.Round(x0), Math.Round(y0),
                Math.Round(x1 - x0), Math.Round(y1 - y0), (text ?? "").Replace("\r", "").Replace('\n', ' ')).TrimEnd());
        }

        public static void BeginGroup(Rect position)
        {
            stack.Push((offX, offY, clip));
            clip = Cut(clip, Shift(position)); offX += position.x; offY += position.y;
        }

        /// <summary>
        /// An EndGroup without a matching BeginGroup is silently ignored here, whereas Unity
        /// reports an error for the unbalanced clip stack.
        /// </summary>
        public static void EndGroup() { if (stack.Count > 0) (offX, offY, clip) = stack.Pop(); }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal = false, bool alwaysShowVertical = false)
            => BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical, GUIStyle.none, GUIStyle.none);

        /// <summary>
        /// Unlike Unity, no scrollbars are drawn or clicked here. Both always-show flags and both
        /// scrollbar styles are ignored; only the clamp of scrollPosition and the view offset are
        /// applied.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            scrollPosition = new Vector2(Math.Clamp(scrollPosition.x, 0, Math.Max(0, viewRect.width - position.width)),
                Math.Clamp(scrollPosition.y, 0, Math.Max(0, viewRect.height - position.height)));
            stack.Push((offX, offY, clip));
            clip = Cut(clip, Shift(position));
            offX += position.x - viewRect.x - scrollPosition.x; offY += position.y - viewRect.y - scrollPosition.y;
            return scrollPosition;
        }

        /// <summary>
        /// Unity's EndScrollView also moves the view on a ScrollWheel event over it. Here it only
        /// restores the offset and clip, so a wheel event does not scroll the view.
        /// </summary>
        public static void EndScrollView() => EndGroup();

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text, style?.normal.textColor.a ?? 1f);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true, float imageAspect = 0)
        {
            if (image == null || Event.cur.type != EventType.Repaint) return;
            float a = imageAspect > 0 ? imageAspect : image.height > 0 ? (float)image.width / image.height : 0;
            if (scaleMode == ScaleMode.ScaleToFit && a > 0 && position.height != 0)
            {
                if (a > position.width / position.height) { float h = position.width / a; position = new Rect(position.x, position.y + (position.height - h) / 2, position.width, h); }
                else { float w = position.height * a; position = new Rect(position.x + (position.width - w) / 2, position.y, w, position.height); }
            }
            Record("texture", position, image.name);
        }

        // True on the MouseUp inside the rect (the MouseDown inside takes hotControl).
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = NextId();
            var e = Event.cur;
            if (e.type == EventType.Repaint)
            {
                if (style?.normal.background != null) Record("panel", position, "");
                Record("button", position, content?.text, style?.normal.textColor.a ?? 1f);
            }
            if (!enabled) return false;
            // Unity returns true only for the control that took hotControl on MouseDown. Here the
            // hotButton flag also lets a MouseUp inside a different enabled button count while
            // some button holds the press.
            if (e.type == EventType.MouseDown && Hit(position)) { GUIUtility.hotControl = id; hotButton = true; e.Use(); }
            else if (e.type == EventType.MouseUp && Hit(position) && (GUIUtility.hotControl == id || hotButton))
            {
                GUIUtility.hotControl = 0; hotButton = false; e.Use();
                return true;
            }
            return false;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Field("textfield", position, text, '\0', maxLength, style);

        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) => Field("password", position, password, maskChar, maxLength, style);

        /// <summary>
        /// Editing is reduced to appending a typed character at the end and removing the last one
        /// on Backspace. Unlike Unity, there is no cursor, selection, arrow-key movement, Delete or
        /// clipboard.
        /// </summary>
        static string Field(string kind, Rect r, string text, char mask, int max, GUIStyle style)
        {
            int id = NextId();
            var e = Event.cur;
            text ??= "";
            if (max >= 0 && text.Length > max) text = text.Substring(0, max);
            if (enabled && e.type == EventType.MouseDown && Hit(r)) { GUIUtility.keyboardControl = id; e.Use(); }
            else if (enabled && e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                else if (e.character >= ' ' && e.character != '\x7f') { if (max < 0 || text.Length < max) text += e.character; e.Use(); }
            }
            if (e.type == EventType.Repaint && style != null && (style.normal.background != null || style.focused.background != null)) Record("panel", r, "");
            Record(kind, r, mask == '\0' ? text : new string(mask, text.Length), style?.normal.textColor.a ?? 1f);
            return text;
        }

        // A click inside sets the value from the x position.
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            int id = NextId();
            var e = Event.cur;
            if (enabled && (e.type == EventType.MouseDown && Hit(position) || e.type == EventType.MouseDrag && GUIUtility.hotControl == id))
            {
                float t = position.width > 0 ? Math.Clamp((ToLocal(e.pos).x - position.x) / position.width, 0f, 1f) : 0f;
                value = leftValue + t * (rightValue - leftValue);
                GUIUtility.hotControl = id; hotButton = false; e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            Record("slider", position, value.ToString("0.###", CultureInfo.InvariantCulture));
            return value;
        }

        public static void SetNextControlName(string name) => nextName = name;

        public static void FocusControl(string name)
        {
            pendingFocus = null;
            if (string.IsNullOrEmpty(name)) { GUIUtility.keyboardControl = 0; return; }
            foreach (var kv in names) if (kv.Value == name) { GUIUtility.keyboardControl = kv.Key; return; }
            pendingFocus = name;   // focus it when the control is made
        }

        public static string GetNameOfFocusedControl() => names.TryGetValue(GUIUtility.keyboardControl, out var n) ? n : "";

        internal static void EndMouseUp() { GUIUtility.hotControl = 0; hotButton = false; }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// The focus type is ignored here, whereas Unity uses it to decide whether the control can
        /// take keyboard focus.
        /// </summary>
        public static int GetControlID(FocusType focus) => GUI.NextId();
        public static int hotControl { get; set; }
        /// <summary>
        /// This can be set only inside this stub, whereas Unity lets any code assign
        /// keyboardControl to move focus.
        /// </summary>
        public static int keyboardControl { get; internal set; }
    }

    // Runs the OnGUI passes of a frame: Layout, one pass per input event of the frame, then Repaint.
    internal static class GuiDriver
    {
        static readonly Dictionary<MonoBehaviour, int> depths = new Dictionary<MonoBehaviour, int>(ReferenceEqualityComparer.Instance);
        static readonly Dictionary<MonoBehaviour, int> bases = new Dictionary<MonoBehaviour, int>(ReferenceEqualityComparer.Instance);
        static MonoBehaviour current;
        static Vector2? last;

        internal static void SetDepth(int d) { if (current != null) depths[current] = d; }
        static int Depth(MonoBehaviour mb) => depths.TryGetValue(mb, out var d) ? d : 0;

        internal static void Frame(List<MonoBehaviour> live)
        {
            var now = InputScript.mouse;
            var prev = last ?? now;
            var evs = new List<Event> { new Event(EventType.Layout, now) };
            foreach (var a in InputScript.Frame)
            {
                if (a.Length == 0) continue;
                switch (a[0])
                {
                    case "click" when a.Length > 2:
                    {
                        var p = Pos(a);
                        evs.Add(new Event(EventType.MouseDown, p)); evs.Add(new Event(EventType.MouseUp, p)); prev = p; break;
                    }
                    case "mouse" when a.Length > 2:
                    {
                        var p = Pos(a);
                        evs.Add(new Event(EventType.MouseMove, p) { d = new Vector2(p.x - prev.x, p.y - prev.y) }); prev = p; break;
                    }
                    case "key" when a.Length > 1:
                        if (Enum.TryParse(a[1], true, out KeyCode k)) evs.Add(new Event(EventType.KeyDown, now) { key = k });
                        break;
                    case "type" when a.Length > 1:
                        foreach (char c in a[1]) evs.Add(new Event(EventType.KeyDown, now) { character = c });
                        break;
                    case "scroll" when a.Length > 1:
                        if (float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float dy))
                            evs.Add(new Event(EventType.ScrollWheel, now) { d = new Vector2(0, -dy) });
                        break;
                }
            }
            last = now;
            evs.Add(new Event(EventType.Repaint, now));

            var gui = live.Where(b => b != null && b.Has("OnGUI")).ToList();
            foreach (var mb in gui) if (!bases.ContainsKey(mb)) bases[mb] = (bases.Count + 1) * 100000;
            foreach (var e in evs)
            {
                if (e.type == EventType.Repaint) GUI.Drawn.Clear();
                // Events go front (low depth) to back; Repaint draws back to front.
                foreach (var mb in gui.OrderBy(b => e.type == EventType.Repaint ? -Depth(b) : Depth(b)).ToList())
                {
                    if (mb == null) continue;
                    current = mb; Event.cur = e; GUI.Begin(bases[mb]);
                    mb.Send("OnGUI");
                }
                current = null;
                if (e.rawType == EventType.MouseUp) GUI.EndMouseUp();
            }
            HeadlessScreen.Last = new List<string>(GUI.Drawn);
            Event.cur = new Event(EventType.Layout, now);
        }

        static Vector2 Pos(string[] a) => new Vector2(float.Parse(a[1], CultureInfo.InvariantCulture), float.Parse(a[2], CultureInfo.InvariantCulture));
    }
}
