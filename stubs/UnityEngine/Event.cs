// Stand-in for the Unity engine (headless): the IMGUI event (Event, EventType, FocusType).
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public enum FocusType { Passive = 2 }

    public sealed class Event
    {
        internal static Event cur = new Event(EventType.Layout, Vector2.zero);
        EventType _type;
        readonly EventType _raw;
        internal readonly Vector2 pos;   // screen pixels, origin top-left
        internal Vector2 d;
        internal KeyCode key;
        internal char character;

        internal Event(EventType type, Vector2 screenPos) { _type = _raw = type; pos = screenPos; }

        public static Event current => cur;
        public EventType type => _type;
        public EventType rawType => _raw;
        // In the current GUI space: through GUI.matrix, groups and scroll views.
        public Vector2 mousePosition => GUI.ToLocal(pos);
        public Vector2 delta => d;
        public int button => 0;
        public KeyCode keyCode => key;
        public bool isMouse => _type == EventType.MouseDown || _type == EventType.MouseUp || _type == EventType.MouseMove || _type == EventType.MouseDrag;

        public void Use() { if (_type != EventType.Repaint && _type != EventType.Layout) _type = EventType.Used; }
    }
}
