// Stand-in for the Unity engine: the Input state, fed one typed action per frame by GuiHost.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static readonly bool[] mouseHeld = new bool[3];
        internal static readonly bool[] mouseDown = new bool[3];
        internal static readonly bool[] mouseUp = new bool[3];
        // Pointer in GUI coordinates (top-left origin) and this frame's move in the same space.
        internal static Vector2 guiMouse = new Vector2(-1f, -1f);
        internal static Vector2 guiMouseDelta;
        internal static Vector2 scroll;

        /// <summary>Clears what holds for one frame only.</summary>
        internal static void NewFrame()
        {
            down.Clear();
            Array.Clear(mouseDown, 0, 3); Array.Clear(mouseUp, 0, 3);
            guiMouseDelta = Vector2.zero; scroll = Vector2.zero;
        }

        internal static void MoveTo(Vector2 p) { guiMouseDelta = guiMouseDelta + (p - guiMouse); guiMouse = p; }

        internal static void Press(KeyCode k) { if (held.Add(k)) down.Add(k); }
        internal static void Release(KeyCode k) => held.Remove(k);

        internal static EventModifiers Modifiers
        {
            get
            {
                var m = EventModifiers.None;
                if (held.Contains(KeyCode.LeftShift) || held.Contains(KeyCode.RightShift)) m |= EventModifiers.Shift;
                if (held.Contains(KeyCode.LeftControl) || held.Contains(KeyCode.RightControl)) m |= EventModifiers.Control;
                if (held.Contains(KeyCode.LeftAlt) || held.Contains(KeyCode.RightAlt)) m |= EventModifiers.Alt;
                if (held.Contains(KeyCode.LeftCommand) || held.Contains(KeyCode.RightCommand)) m |= EventModifiers.Command;
                return m;
            }
        }

        /// <summary>Screen coordinates: origin at the bottom-left, y = Screen.height - GUI y.</summary>
        public static Vector3 mousePosition => new Vector3(guiMouse.x, Screen.height - guiMouse.y, 0f);
        /// <summary>Positive y scrolls up (away from the user).</summary>
        public static Vector2 mouseScrollDelta => scroll;

        /// <summary>
        /// touchCount is fixed at 0 and GetTouch throws for every index, so no touch input can ever
        /// reach code under test here, whereas Unity reports the touches of a touch device.
        /// </summary>
        public static int touchCount => 0;
        public static Touch GetTouch(int index) { throw new ArgumentException("Index out of bounds."); }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        public static bool GetMouseButton(int button) => button >= 0 && button < 3 && mouseHeld[button];
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 3 && mouseDown[button];
        public static bool GetMouseButtonUp(int button) => button >= 0 && button < 3 && mouseUp[button];

        /// <summary>The engine's default axes: mouse moves scaled by 0.1, keys as -1/0/1.</summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);

        /// <summary>
        /// GetAxis hands back this raw value unchanged, so keyboard axes jump straight between -1,
        /// 0 and 1 in this stub, unlike Unity, whose GetAxis smooths keyboard axes over several
        /// frames.
        /// </summary>
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal":
                    return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f);
                case "Vertical":
                    return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f);
                case "Mouse X": return guiMouseDelta.x * 0.1f;
                case "Mouse Y": return -guiMouseDelta.y * 0.1f;
                case "Mouse ScrollWheel": return scroll.y * 0.1f;
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }
    }

    public enum TouchPhase
    {
        Began = 0,
        Moved = 1,
        Stationary = 2,
        Ended = 3,
        Canceled = 4,
    }

    public struct Touch
    {
        public int fingerId { get; internal set; }
        public Vector2 position { get; internal set; }
        public Vector2 deltaPosition { get; internal set; }
        public TouchPhase phase { get; internal set; }
        public int tapCount { get; internal set; }
    }

    public enum TouchScreenKeyboardType
    {
        Default = 0,
        NumberPad = 4,
    }

    /// <summary>No on-screen keyboard on this player: isSupported is false.</summary>
    public class TouchScreenKeyboard
    {
        public enum Status { Visible = 0, Done = 1, Canceled = 2, LostFocus = 3 }

        public static bool isSupported => false;

        public string text { get; set; }
        public bool active { get; set; }
        public Status status { get; private set; }

        TouchScreenKeyboard(string text) { this.text = text; active = true; status = Status.Visible; }

        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType, bool autocorrection, bool multiline, bool secure)
            => new TouchScreenKeyboard(text ?? "");
    }
}
