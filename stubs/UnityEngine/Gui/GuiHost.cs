// Stand-in for the Unity engine: the host side of input and IMGUI. The player queues typed
// commands here, takes one input action per frame and runs each OnGUI pass between BeginPass and
// EndPass, each behaviour's OnGUI between BeginCall and EndCall.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine.StandIn
{
    public static class GuiHost
    {
        enum Act { Move, Down, Up, Drag, Wheel, KeyDown, KeyUp, Char }

        sealed class Action
        {
            public Act Kind;
            public Vector2 At;
            public int Button, Clicks, Wheel;
            public KeyCode Key;
            public char Character;
            public KeyCode[] Mods = Array.Empty<KeyCode>();
        }

        static readonly Queue<Action> s_queue = new Queue<Action>();
        const int DragSteps = 5;

        /// <summary>True when no typed action waits.</summary>
        public static bool Idle => s_queue.Count == 0;

        /// <summary>
        /// Starts a frame: ends the one-frame Input flags, applies the next queued action to Input
        /// and returns its event (null when nothing is queued).
        /// </summary>
        public static Event BeginFrame()
        {
            Input.NewFrame();
            if (s_queue.Count == 0) return null;
            var a = s_queue.Dequeue();
            if (a.Kind == Act.Move)
            {
                // The pointer moves first; the player's OnGUI gets no event for a plain move.
                Input.MoveTo(a.At);
                return null;
            }
            var e = new Event();
            switch (a.Kind)
            {
                case Act.Down:
                    Input.MoveTo(a.At);
                    Input.mouseHeld[a.Button] = true; Input.mouseDown[a.Button] = true;
                    e.type = EventType.MouseDown; e.button = a.Button; e.clickCount = a.Clicks;
                    break;
                case Act.Up:
                    Input.MoveTo(a.At);
                    Input.mouseHeld[a.Button] = false; Input.mouseUp[a.Button] = true;
                    e.type = EventType.MouseUp; e.button = a.Button; e.clickCount = a.Clicks;
                    break;
                case Act.Drag:
                    {
                        Vector2 from = Input.guiMouse;
                        Input.MoveTo(a.At);
                        e.type = EventType.MouseDrag; e.button = a.Button; e.delta = a.At - from;
                        break;
                    }
                case Act.Wheel:
                    // The engine reports 3 lines per notch in the event and 1 per notch, with
                    // the opposite sign, in Input.mouseScrollDelta.
                    Input.scroll = new Vector2(0f, -a.Wheel);
                    e.type = EventType.ScrollWheel; e.delta = new Vector2(0f, 3f * a.Wheel);
                    break;
                case Act.KeyDown:
                    foreach (var m in a.Mods) Input.Press(m);
                    Input.Press(a.Key);
                    e.type = EventType.KeyDown; e.keyCode = a.Key; e.character = CharOf(a.Key, a.Mods);
                    break;
                case Act.KeyUp:
                    Input.Release(a.Key);
                    e.type = EventType.KeyUp; e.keyCode = a.Key;
                    e.modifiers = Input.Modifiers;   // still held while the key goes up
                    foreach (var m in a.Mods) Input.Release(m);
                    break;
                case Act.Char:
                    e.type = EventType.KeyDown; e.keyCode = KeyCode.None; e.character = a.Character;
                    break;
            }
            if (a.Kind != Act.KeyUp) e.modifiers = Input.Modifiers;
            e.screenMouse = Input.guiMouse;
            return e;
        }

        /// <summary>Starts one OnGUI pass (Layout, the input event, Repaint) over all behaviours.</summary>
        public static void BeginPass(Event e)
        {
            if (e != null && (e.type == EventType.Layout || e.type == EventType.Repaint))
            {
                e.screenMouse = Input.guiMouse;
                e.modifiers = Input.Modifiers;
            }
            Event.current = e;
            GuiState.BeginPass(e);
        }

        public static void EndPass()
        {
            GuiState.EndPass();
            Event.current = null;
        }

        /// <summary>Around one behaviour's OnGUI: fresh matrix, colour, clips and control ids.</summary>
        public static void BeginCall()
        {
            GuiState.BeginCall();
            GUI.ResetCall();
            GUILayout.ResetCall();
        }

        public static void EndCall()
        {
            GuiState.EndCall();
            GUI.matrix = Matrix4x4.identity;
        }

        /// <summary>
        /// Queues a typed input command; false if the line is not one. Coordinates are GUI
        /// coordinates (top-left origin). click X Y | click "text" | dclick X Y | rclick X Y |
        /// drag X1 Y1 X2 Y2 | wheel N | type TEXT | key NAME | keydown NAME | keyup NAME.
        /// Each action takes one frame: a click moves the pointer, presses in the next frame and
        /// releases in the one after.
        /// </summary>
        public static bool Command(string line)
        {
            if (line == null) return false;
            line = line.Trim();
            int sp = line.IndexOf(' ');
            string verb = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (verb)
            {
                case "click":
                case "dclick":
                case "rclick":
                    {
                        Vector2 p;
                        if (rest.Length >= 2 && rest[0] == '"' && rest[rest.Length - 1] == '"')
                        {
                            var found = Find(rest.Substring(1, rest.Length - 2));
                            if (found == null) { Debug.LogWarning("[gui] no control shows " + rest); return true; }
                            p = found.Value;
                        }
                        else if (!Floats(rest, 2, out var xy)) return false;
                        else p = new Vector2(xy[0], xy[1]);
                        int b = verb == "rclick" ? 1 : 0;
                        Enqueue(new Action { Kind = Act.Move, At = p });
                        Enqueue(new Action { Kind = Act.Down, At = p, Button = b, Clicks = 1 });
                        Enqueue(new Action { Kind = Act.Up, At = p, Button = b, Clicks = 1 });
                        if (verb == "dclick")
                        {
                            Enqueue(new Action { Kind = Act.Down, At = p, Button = b, Clicks = 2 });
                            Enqueue(new Action { Kind = Act.Up, At = p, Button = b, Clicks = 2 });
                        }
                        return true;
                    }
                case "drag":
                    {
                        if (!Floats(rest, 4, out var v)) return false;
                        Vector2 a = new Vector2(v[0], v[1]), z = new Vector2(v[2], v[3]);
                        Enqueue(new Action { Kind = Act.Move, At = a });
                        Enqueue(new Action { Kind = Act.Down, At = a, Clicks = 1 });
                        for (int i = 1; i <= DragSteps; i++)
                            Enqueue(new Action { Kind = Act.Drag, At = Vector2.Lerp(a, z, i / (float)DragSteps) });
                        Enqueue(new Action { Kind = Act.Up, At = z, Clicks = 1 });
                        return true;
                    }
                case "wheel":
                    {
                        if (!int.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) return false;
                        Enqueue(new Action { Kind = Act.Wheel, Wheel = n });
                        return true;
                    }
                case "type":
                    if (rest.Length == 0) return false;
                    foreach (char c in rest) Enqueue(new Action { Kind = Act.Char, Character = c });
                    return true;
                case "key":
                case "keydown":
                case "keyup":
                    {
                        if (!ParseKey(rest, out var key, out var mods)) return false;
                        if (verb != "keyup") Enqueue(new Action { Kind = Act.KeyDown, Key = key, Mods = mods });
                        if (verb != "keydown") Enqueue(new Action { Kind = Act.KeyUp, Key = key, Mods = mods });
                        return true;
                    }
            }
            return false;
        }

        /// <summary>One line per control drawn in the last Repaint: kind, x y w h, text or texture.</summary>
        public static string Dump()
        {
            var sb = new StringBuilder();
            foreach (var c in GuiState.lastDrawn)
            {
                sb.Append(c.Kind).Append(' ')
                  .Append(Num(c.Screen.x)).Append(' ').Append(Num(c.Screen.y)).Append(' ')
                  .Append(Num(c.Screen.width)).Append(' ').Append(Num(c.Screen.height));
                if (c.Texture != null) sb.Append(" tex:").Append(c.Texture);
                if (c.Text != null) sb.Append(" \"").Append(c.Text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\"", "\\\"")).Append('"');
                sb.Append('\n');
            }
            return sb.ToString();
        }

        static string Num(float f) => Mathf.RoundToInt(f).ToString(CultureInfo.InvariantCulture);

        static void Enqueue(Action a) => s_queue.Enqueue(a);

        /// <summary>The centre of the newest control showing the text: exact match first, then containing it.</summary>
        static Vector2? Find(string text)
        {
            var list = GuiState.lastDrawn;
            for (int pass = 0; pass < 2; pass++)
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    string t = list[i].Text;
                    if (t == null) continue;
                    if (pass == 0 ? t == text : t.Contains(text)) return list[i].Screen.center;
                }
            return null;
        }

        static bool Floats(string s, int n, out float[] v)
        {
            v = new float[n];
            var parts = s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != n) return false;
            for (int i = 0; i < n; i++)
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            return true;
        }

        static bool ParseKey(string s, out KeyCode key, out KeyCode[] mods)
        {
            key = KeyCode.None; mods = Array.Empty<KeyCode>();
            var list = new List<KeyCode>();
            string name = s.Trim();
            while (true)
            {
                int plus = name.IndexOf('+');
                if (plus <= 0 || plus == name.Length - 1) break;
                switch (name.Substring(0, plus).ToLowerInvariant())
                {
                    case "alt": list.Add(KeyCode.LeftAlt); break;
                    case "ctrl": case "control": list.Add(KeyCode.LeftControl); break;
                    case "shift": list.Add(KeyCode.LeftShift); break;
                    case "cmd": case "command": list.Add(KeyCode.LeftCommand); break;
                    default: return false;
                }
                name = name.Substring(plus + 1);
            }
            if (name.Length == 1 && name[0] >= '0' && name[0] <= '9') name = "Alpha" + name;
            if (name.Length == 0 || char.IsDigit(name[0]) || !Enum.TryParse(name, true, out key) || key == KeyCode.None) return false;
            mods = list.ToArray();
            return true;
        }

        /// <summary>The character the engine gives with a key press: none while ctrl, alt or command is held.</summary>
        static char CharOf(KeyCode k, KeyCode[] mods)
        {
            var m = Input.Modifiers;
            if ((m & (EventModifiers.Control | EventModifiers.Alt | EventModifiers.Command)) != 0) return '\0';
            bool shift = (m & EventModifiers.Shift) != 0;
            if (k >= KeyCode.A && k <= KeyCode.Z) { char c = (char)('a' + (k - KeyCode.A)); return shift ? char.ToUpperInvariant(c) : c; }
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return (char)('0' + (k - KeyCode.Alpha0));
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return (char)('0' + (k - KeyCode.Keypad0));
            switch (k)
            {
                case KeyCode.Space: return ' ';
                case KeyCode.Return: case KeyCode.KeypadEnter: return '\n';
                case KeyCode.Tab: return '\t';
                case KeyCode.Quote: return '\'';
                case KeyCode.Comma: return ',';
                case KeyCode.Minus: return '-';
                case KeyCode.Period: return '.';
                case KeyCode.Slash: return '/';
                case KeyCode.Semicolon: return ';';
                case KeyCode.Equals: return '=';
                case KeyCode.LeftBracket: return '[';
                case KeyCode.Backslash: return '\\';
                case KeyCode.RightBracket: return ']';
                case KeyCode.BackQuote: return '`';
            }
            return '\0';
        }
    }
}
