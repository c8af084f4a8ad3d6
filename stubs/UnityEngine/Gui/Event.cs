// Stand-in for the Unity engine: the IMGUI event. GuiHost makes one per input action and one for
// each Layout and Repaint pass.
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
        Ignore = 11,
        Used = 12,
    }

    [System.Flags]
    public enum EventModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4,
        Command = 8,
    }

    public sealed class Event
    {
        EventType _type;
        EventType _rawType;
        // The pointer in GUI coordinates of the whole screen (top-left origin). Reads inside an
        // OnGUI call see it through the current matrix, groups, clips and scroll views.
        internal Vector2 screenMouse;

        public Event() { }

        public static Event current { get; set; }

        public EventType type
        {
            get => _type;
            set { _type = value; if (value != EventType.Used && value != EventType.Ignore) _rawType = value; }
        }
        /// <summary>The type the event came with; Use() and Ignore leave it unchanged.</summary>
        public EventType rawType => _rawType;

        public Vector2 mousePosition
        {
            get => GuiState.Active(this) ? GuiState.ScreenToLocal(screenMouse) : screenMouse;
            set => screenMouse = GuiState.Active(this) ? GuiState.LocalToScreen(value) : value;
        }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }

        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;

        /// <summary>Marks the event as taken: type becomes Used, rawType keeps the original.</summary>
        public void Use()
        {
            if (_type == EventType.Repaint || _type == EventType.Layout) return;
            _type = EventType.Used;
        }

        public override string ToString() => $"Event:{_type}";
    }
}
