/*
 * Keeps the macro list filled from server packets, checks and sends save and delete requests,
 * converts commands to and from editor text, and runs a macro over time. SendMacroList carries one
 * macro per packet and replaces or appends it by Id, clearing the list first when the revision
 * changes. MacroText.Line and Parse convert between MacroCmd and text lines. MacroRunner steps
 * through Running's Cmds on each Tick and hands each non-delay command to Exec.
 */
using System;
using System.Collections.Generic;
using System.Text;
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Macros
{
    /// <summary>一条按键宏指令。字段和包里的字段一 一 对应。</summary>
    public sealed class MacroCmd
    {
        public MacroType Type;
        public int D1;
        public int D2;          // 仅 Shortcut 用
        public string Cmd = ""; // 控制台文本(/useskill 3000 等)
    }

    public sealed class Macro
    {
        public int Id;
        public string Name = "";
        public string Desc = "";
        public string Acronym = "";
        public int Icon;
        public readonly List<MacroCmd> Cmds = new List<MacroCmd>();
    }

    public sealed class MacroState
    {
        public readonly List<Macro> List = new List<Macro>();
        /// <summary>
        /// Starts at -1, so the first list packet clears the list.
        /// </summary>
        public int Revision = -1;       // 服务器给的版本号,只用来判断要不要重拉
        public readonly MacroRunner Runner = new MacroRunner();
        public event Action Changed;

        public Macro Find(int id)
        {
            // Linear scan; returns the first macro with that Id.
            foreach (Macro m in List) if (m.Id == id) return m;
            return null;
        }

        internal void Raise() => Changed?.Invoke();

        public const int MaxCmds = 12;
        public const int MaxDesc = 32;
        public const int MaxText = 255;
        public const int MaxMacros = 48;
    }

    internal static class SendMacroList
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            MacroState m = s.Macros;
            int rev = r.ReadD();
            r.ReadC();                       // current id(没用)
            byte total = r.ReadC();
            bool hasMacro = r.ReadC() != 0;

            // A new revision clears and adopts it; with the same revision, existing macros stay,
            // so successive packets build up the list.
            if (rev != m.Revision) { m.List.Clear(); m.Revision = rev; }
            // An empty answer clears the list even when the revision is unchanged, then raises and
            // stops before reading any macro.
            if (total == 0 || !hasMacro) { m.List.Clear(); m.Raise(); return; }

            var one = new Macro { Id = r.ReadD(), Name = r.ReadS(), Desc = r.ReadS(),
                                  Acronym = r.ReadS(), Icon = r.ReadC() };
            // The count is one byte, and the loop also stops once the reader is empty.
            int n = r.ReadC();
            for (int i = 0; i < n && r.Remaining > 0; i++)
            {
                // The sequence number is dropped; commands keep packet order.
                r.ReadC();                    // 顺序号
                // D2 is read as a byte.
                var c = new MacroCmd { Type = (MacroType)r.ReadC(), D1 = r.ReadD(), D2 = r.ReadC(), Cmd = r.ReadS() };
                one.Cmds.Add(c);
            }
            Macro old = m.Find(one.Id);
            // Replacing at the old index keeps the macro's place in the list.
            if (old != null) m.List[m.List.IndexOf(old)] = one; else m.List.Add(one);
            m.Raise();
        }
    }

    public static class MacroRequests
    {
        /// <summary>保存字段校验(返回错误文本 / null 表示已通过并发出)。</summary>
        public static string Save(GameSession s, Macro m)
        {
            // Checks run in this order and the first failure is returned; nothing is sent unless
            // all pass.
            if (string.IsNullOrWhiteSpace(m.Name)) return "请输入按键宏的名字";
            if ((m.Desc ?? "").Length > MacroState.MaxDesc) return "说明最多 32 个字";
            if (m.Cmds.Count == 0) return "至少要有一条指令";
            if (m.Cmds.Count > MacroState.MaxCmds) return "指令最多 12 条";
            // Text length is summed over all commands, so three commands of 100 characters each
            // (300) fail the 255 limit.
            int tot = 0; foreach (MacroCmd c in m.Cmds) tot += (c.Cmd ?? "").Length;
            if (tot > MacroState.MaxText) return "指令字太长（合计最多 255 字）";
            // Names are compared case-insensitively, skipping the macro with the same Id, so
            // saving a macro under its own name passes.
            foreach (Macro old in s.Macros.List)
                if (old.Id != m.Id && string.Equals(old.Name, m.Name, StringComparison.OrdinalIgnoreCase))
                    return "这个名字已经有别的按键宏用了";
            // Only new macros (Id 0) are held to the 48-macro limit.
            if (m.Id == 0 && s.Macros.List.Count >= MacroState.MaxMacros) return "按键宏最多 48 个";

            // The name is trimmed on send, and a null description or acronym goes out as an empty
            // string.
            PacketWriter w = new PacketWriter().C(0xCD).D(m.Id).S(m.Name.Trim()).S(m.Desc ?? "")
                .S(m.Acronym ?? "").C(m.Icon).C(m.Cmds.Count);
            for (int i = 0; i < m.Cmds.Count; i++)
            { MacroCmd c = m.Cmds[i]; w.C(i + 1).C((int)c.Type).D(c.D1).C(c.D2).S(c.Cmd ?? ""); }
            s.Net.Send(w.ToArray());
            return null;
        }

        public static void Delete(GameSession s, int id)
            => s.Net.Send(new PacketWriter().C(0xCE).D(id).ToArray());
    }

    /// <summary>按键宏指令的文本形式,编辑器就显示这种字符。
    /// 有文本时直接当「指令内容」用,文本为空时才按 D1/D2 自己拼。</summary>
    public static class MacroText
    {
        public static string Line(MacroCmd c, Func<int, string> skillName)
        {
            // Stored text wins over the type fields.
            if (!string.IsNullOrEmpty(c.Cmd)) return c.Cmd;
            switch (c.Type)
            {
                case MacroType.Skill:    return "/useskill " + skillName(c.D1);
                case MacroType.Delay:    return "/delay " + c.D1;
                case MacroType.Action:   return "/action " + c.D1;
                // D1 and D2 are stored zero-based and shown one-based: D1 = 0, D2 = 4 gives
                // "/useshortcut 1 5".
                case MacroType.Shortcut: return string.Format("/useshortcut {0} {1}", c.D1 + 1, c.D2 + 1);
                case MacroType.Item:     return "/useitem " + c.D1;
                default:                 return "";
            }
        }

        /// <summary>把一行控制台文本翻译回指令形式,认不出来的一律当聊天文本。</summary>
        public static MacroCmd Parse(string line, Func<string, int> skillByName)
        {
            line = (line ?? "").Trim();
            string low = line.ToLowerInvariant();
            // The prefix test uses the lowercased copy, but the number is read from the original
            // line; "/delay 500" gives D1 = 500, and negative numbers become 0.
            if (low.StartsWith("/delay ") && int.TryParse(line.Substring(7).Trim(), out int ms))
                return new MacroCmd { Type = MacroType.Delay, D1 = Math.Max(0, ms), Cmd = line };
            if (low.StartsWith("/useskill ") || low.StartsWith("/useskillforce ") || low.StartsWith("/useskillstand "))
            {
                // Splits at the first space, so "/useskillforce Name" looks up "Name", and a name
                // containing spaces is passed whole.
                int sp = line.IndexOf(' ');
                int sid = skillByName(line.Substring(sp + 1).Trim());
                // An ID of 0 or less falls through and ends up as plain text.
                if (sid > 0) return new MacroCmd { Type = MacroType.Skill, D1 = sid, Cmd = line };
            }
            if (low.StartsWith("/useshortcut "))
            {
                var p = line.Substring(13).Trim().Split(' ');
                if (p.Length == 2 && int.TryParse(p[0], out int a) && int.TryParse(p[1], out int b))
                    return new MacroCmd { Type = MacroType.Shortcut, D1 = a - 1, D2 = b - 1, Cmd = line };
            }
            // Keeps the trimmed line as typed.
            return new MacroCmd { Type = MacroType.Text, Cmd = line };
        }

        /// <summary>多行文本 → 指令列表。空行忽略。</summary>
        public static List<MacroCmd> ParseAll(string text, Func<string, int> skillByName)
        {
            var list = new List<MacroCmd>();
            // Removing CR lets both CRLF and LF text split into the same lines.
            foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                if (raw.Trim() == "") continue;
                list.Add(Parse(raw, skillByName));
            }
            return list;
        }

        public static string JoinAll(Macro m, Func<int, string> skillName)
        {
            var sb = new StringBuilder();
            // A command whose Line is empty still adds a line, which ParseAll would later drop as
            // blank.
            foreach (MacroCmd c in m.Cmds) { if (sb.Length > 0) sb.Append('\n'); sb.Append(Line(c, skillName)); }
            return sb.ToString();
        }
    }

    /// <summary>执行一个按键宏:每 0.15 秒发下一条指令;遇到延迟就停到延迟结束。</summary>
    public sealed class MacroRunner
    {
        /// <summary>指令间隔(秒)。</summary>
        public const double Gap = 0.15;

        /// <summary>
        /// Same time units as the now passed to Start and Tick.
        /// </summary>
        double _next;                 // 下一次发的时间
        public Macro Running { get; private set; }
        public int Step { get; private set; }
        public event Action Changed;

        /// <summary>真正执行一条指令(调用方转交给输入框逻辑/快捷栏)。</summary>
        public Action<MacroCmd> Exec;

        public void Start(Macro m, double now)
        {
            // Setting _next to now makes the first Tick at or after this time run the first
            // command.
            Running = m; Step = 0; _next = now; Changed?.Invoke();
        }

        public void Stop()
        {
            if (Running == null) return;
            Running = null; Changed?.Invoke();
        }

        /// <summary>每帧调用:到点就执行下一条,遇到延迟就停到延迟结束。</summary>
        public void Tick(double now)
        {
            int guard = 0;
            // After a command, _next moves past now, so at most one command runs per Tick; guard
            // also caps the loop at 13 passes.
            while (Running != null && now >= _next && guard++ < 13)
            {
                // Reaching the end stops on the first due Tick after the last command.
                if (Step >= Running.Cmds.Count) { Stop(); return; }
                MacroCmd c = Running.Cmds[Step++];
                // D1 is added to now unchanged and the delay is never passed to Exec.
                if (c.Type == MacroType.Delay) { _next = now + Math.Max(0, c.D1); return; }
                // Exceptions from Exec are swallowed, so one failing command neither stops the
                // macro nor escapes Tick.
                try { Exec?.Invoke(c); } catch (Exception) { }
                _next = now + Gap;
            }
        }
    }
}
