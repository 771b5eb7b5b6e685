// Stand-in for the Unity engine's immediate-mode GUI (IMGUI): the current event of an OnGUI call.
// Plain: nothing is drawn.
namespace UnityEngine
{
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
}
