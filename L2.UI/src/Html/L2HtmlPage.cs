/*
 * Parses a restricted HTML dialect into an element tree, lays that tree out into a flat list of
 * positioned draw operations, and then draws and hit-tests those operations in a scrolling IMGUI
 * view. Load parses the markup and resets page state. Draw reruns Layout whenever the inner width
 * or the L2Gui.S scale has changed, and then draws each visible op. Layout passes text through
 * Words, Token and Inline into line buffers, which EndLine then positions; tables lay out each
 * cell in its own flow. Values of edit, multiedit and combobox controls live in one shared
 * variable dictionary, and Fire substitutes them into $name placeholders before it hands the
 * action to OnAction.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using L2.UI.Common;

namespace L2.UI.Html {
    /// 布告栏式HTML页：原版 htm 文法的解析、排版与绘制（文本、表格、图片、按钮、
    /// 输入框、下拉框）。点中链接或按钮时，动作里的 $变量 换成当前输入值后交给 OnAction。
    public sealed class L2HtmlPage {
        /// <summary>
        /// Receives the action of a clicked link or button after $name substitution. It is invoked
        /// through a null-conditional call, so if it is left unset, clicks are dropped.
        /// </summary>
        public Action<string> OnAction;
        /// <summary>
        /// Defaults to a no-op delegate, so Miss can call it without a null check.
        /// </summary>
        public Action<string> Log = _ => { };
        /// <summary>
        /// Every TextBox key this page creates is Id plus a dot plus the variable name. Id plus a
        /// dot is also the prefix that Load, Fire and combo opening pass to TextBox.Release.
        /// </summary>
        public string Id = "页";

        /// <summary>
        /// Maps a control's var name to its current value. Layout seeds an entry only when the name
        /// is absent, so relayouts keep typed input; only Load clears it.
        /// </summary>
        private readonly Dictionary<string, string> _vars = new Dictionary<string, string>();
        /// <summary>
        /// Output of Layout in draw order. Table backgrounds are appended before cell contents, so
        /// they paint underneath.
        /// </summary>
        private readonly List<Op> _ops = new List<Op>();
        /// <summary>
        /// Width and scale used by the last Layout; a value of -1 forces Draw to lay out again.
        /// </summary>
        private float _laidW = -1f, _laidS = -1f;
        /// <summary>
        /// Text widths in unscaled layout units. The cache is cleared on every Layout and whenever
        /// it grows past 5000 entries.
        /// </summary>
        private readonly Dictionary<string, float> _wCache = new Dictionary<string, float>();
        /// <summary>
        /// Screen y of the last press or drag step inside the view; -1 means no press is being
        /// tracked.
        /// </summary>
        private float _dragY = -1f;
        /// <summary>
        /// Texture names already logged, so each missing image is reported once per page instance.
        /// </summary>
        private readonly HashSet<string> _missed = new HashSet<string>();

        private El _root;
        private string _html;
        /// <summary>
        /// Built in Draw. W measures text with it, so widths depend on the current font size.
        /// </summary>
        private GUIStyle _font;
        /// <summary>
        /// Minimum line height, and the height given to every text or link op.
        /// </summary>
        private const float LineH = 16f;
        private const float FontPx = 11f;
        public static readonly Color TextCol = new Color(0.86f, 0.84f, 0.76f);
        public static readonly Color LinkCol = new Color(0.98f, 0.86f, 0.52f);
        /// <summary>
        /// Scroll offset in unscaled content units, kept between 0 and the maximum scroll by
        /// ScrollInput.
        /// </summary>
        private float _scroll;
        /// <summary>
        /// Set once a drag passes its threshold, and cleared only by the next MouseDown inside the
        /// view. While it is set, Click and plain buttons report no click.
        /// </summary>
        private bool _dragged;
        /// <summary>
        /// Var name of the open dropdown, or null when no dropdown is open.
        /// </summary>
        private string _openCombo;
        /// <summary>
        /// Rect directly below the open combo box in outer view coordinates, refreshed every frame
        /// while that combo is drawn.
        /// </summary>
        private Rect _comboAt;
        private string[] _comboList;
        /// <summary>
        /// Dropdown rect from the previous Draw, used at the start of the next Draw to compute
        /// _inBox.
        /// </summary>
        private Rect _comboBox;
        private bool _inBox;

        /// <summary>
        /// Laid-out height plus a 6-unit bottom margin. It sets the maximum scroll and the
        /// scrollbar thumb size.
        /// </summary>
        public float ContentHeight { get; private set; }

        public void Load(string html) {
            _html = html ?? "";
            _vars.Clear();
            _openCombo = null;
            _scroll = 0f;
            // Resetting _laidW makes the next Draw run Layout. Because _vars was just cleared,
            // that layout seeds every control with fresh defaults.
            _laidW = -1f;
            TextBox.Release(Id + ".");
            _root = Parse(_html);
        }

        // ---- 解析：标签树 ----
        private static readonly Regex TagRx = new Regex(@"<(/?)([a-zA-Z][\w]*)([^>]*)>",
            RegexOptions.Singleline);
        /// <summary>
        /// The value may be double-quoted (group 3), single-quoted (group 4) or bare up to
        /// whitespace (group 5), and only one of these groups succeeds per match.
        /// </summary>
        private static readonly Regex AttrRx = new Regex(@"([\w\-]+)\s*=\s*(""([^""]*)""|'([^']*)'|([^\s>]+))");
        private static readonly Regex CommentRx = new Regex(@"<!--.*?-->", RegexOptions.Singleline);
        private static readonly Regex PiRx = new Regex(@"<\?.*?\?>", RegexOptions.Singleline);
        /// <summary>
        /// Void tags never become the current parent, so text after them goes to the enclosing
        /// element. A closing tag for one of them finds no open ancestor and is ignored.
        /// </summary>
        private static readonly HashSet<string> Empty = new HashSet<string> {
            "br", "br1", "img", "button", "edit", "combobox", "multiedit", "hr"
        };

        /// <summary>
        /// An element when Tag is set; a text node when Tag is null and Text holds the decoded
        /// string. Up points to the parent.
        /// </summary>
        private sealed class El {
            public string Tag;
            public string Text;
            public readonly Dictionary<string, string> A = new Dictionary<string, string>();
            public readonly List<El> Kids = new List<El>();
            public El Up;
            public string Get(string k, string d = null) { return A.TryGetValue(k, out var v) ? v : d; }
            /// <summary>
            /// Strips a trailing '%', so "50%" yields 50; callers use Pct to tell percentages from
            /// absolute values. A missing or unparsable value returns d.
            /// </summary>
            public float Num(string k, float d) {
                var v = Get(k, null);
                if (v == null) return d;
                v = v.Trim().TrimEnd('%');
                return float.TryParse(v, out var r) ? r : d;
            }
            public bool Pct(string k) { var v = Get(k, null); return v != null && v.Trim().EndsWith("%"); }
        }

        /// <summary>
        /// One drawable item. R is in unscaled content coordinates; its x and y are filled in by
        /// EndLine, or by Table for cell contents.
        /// </summary>
        private sealed class Op {
            public K Kind;
            public Rect R;
            public string Text;
            public string Action;
            public string Var;
            public string Img;
            public string Back;
            public string Fore;
            public Color Col;
            public string[] List;
            public bool Numeric;
            public int Max;
        }

        /// <summary>
        /// Buffered row of ops. W sums item widths plus a 2-unit gap after each non-text item.
        /// Align is 0 for left, 1 for center and 2 for right.
        /// </summary>
        private sealed class Line {
            public float W;
            public float H;
            public int Align;
            public readonly List<Op> Items = new List<Op>();
        }

        /// <summary>
        /// Layout cursor. X0 and Width frame the column, and Y is the top of the next line. Table
        /// cells get their own Flow at origin 0 and are shifted into place afterwards.
        /// </summary>
        private sealed class Flow {
            public float X0;
            public float Width;
            public float Y;
            public List<Op> Ops;
            public int Align;
            public Line Cur = new Line();
        }

        private enum K {
            Fill,
            Tex,
            Img,
            Text,
            Link,
            Button,
            Edit,
            Combo,
            Multi
        }

        /// <summary>
        /// Passed by value down the tree, so changes made by font, a or center do not leak to
        /// siblings.
        /// </summary>
        private struct Style {
            public Color Col;
            public string Link;
            public int Align;
        }

        private static El Parse(string html) {
            // 只截止于 </html>
            int close = html.IndexOf("</html>", StringComparison.OrdinalIgnoreCase);
            // Everything after the first </html> is discarded.
            if (close >= 0) html = html.Substring(0, close);
            html = CommentRx.Replace(html, "");
            // XML 声明和处理指令不是元素
            html = PiRx.Replace(html, "");
            var root = new El { Tag = "root" };
            var cur = root;
            int pos = 0;
            int n = html.Length;
            // Text between two tags goes to the element that is open at that point.
            foreach (Match m in TagRx.Matches(html)) {
                if (m.Index > pos) AddText(cur, html.Substring(pos, m.Index - pos));
                pos = m.Index + m.Length;
                var tag = m.Groups[2].Value.ToLowerInvariant();
                bool closing = m.Groups[1].Value == "/";
                if (tag == "title" && !closing) {
                    // <title> 的内容不渲染
                    int te = html.IndexOf("</title", pos, StringComparison.OrdinalIgnoreCase);
                    // When no </title follows, only the opening tag is skipped, and the title text
                    // is later added as ordinary text.
                    if (te >= 0) {
                        int g = html.IndexOf('>', te);
                        pos = g >= 0 ? g + 1 : n;
                    }
                    continue;
                }
                if (closing) {
                    // Closes the nearest open ancestor with the same name, together with
                    // everything inside it; for example, </font> in "<font><b>x</font>" closes
                    // both b and font. A closing tag with no match is ignored.
                    for (var p = cur; p != null && p != root; p = p.Up)
                        if (p.Tag == tag) { cur = p.Up; break; }
                    continue;
                }
                var el = new El { Tag = tag };
                // Attribute names are lowercased, and a repeated attribute keeps its last value.
                foreach (Match a in AttrRx.Matches(m.Groups[3].Value))
                    el.A[a.Groups[1].Value.ToLowerInvariant()] =
                        a.Groups[3].Success ? a.Groups[3].Value
                        : (a.Groups[4].Success ? a.Groups[4].Value : a.Groups[5].Value);
                // <td> <tr> 可以省略闭标记：开新单元格先关上一格，开新行先关上一行
                if (tag == "td" || tag == "th") cur = CloseUpTo(cur, root, "td", "th", "table");
                else if (tag == "tr") cur = CloseUpTo(cur, root, "tr", null, "table");
                // Example: in "<tr><td>a<td>b", the second td closes the first and returns to the
                // tr, so both cells become siblings.
                el.Up = cur;
                cur.Kids.Add(el);
                if (!Empty.Contains(tag)) cur = el;
            }
            // Text after the last tag is kept.
            if (pos < n) AddText(cur, html.Substring(pos));
            return root;
        }

        // 往上找 a（或 b）并关到它；但若先碰到 stop 就停在原地——格不能跨表、行不能跨格组
        private static El CloseUpTo(El cur, El root, string a, string b, string stop) {
            // Example: for a td inside a nested table, the walk meets the inner table before the
            // outer td, so the new cell stays inside the inner table.
            for (var p = cur; p != null && p != root; p = p.Up) {
                if (p.Tag == stop) return cur;
                if (p.Tag == a || (b != null && p.Tag == b)) return p.Up;
            }
            return cur;
        }

        private static void AddText(El cur, string s) {
            // HTML 空白折叠（回车、制表）
            s = s.Replace("\r", "").Replace("\n", " ").Replace("\t", " ");
            // 只剩空白、且没有 &nbsp; 的，只落成一个空格
            if (s.Trim().Length == 0 && !s.Contains("&nbsp;")) {
                // An all-blank run between tags becomes one space, and an empty run adds nothing.
                // Spaces inside mixed text are kept one for one.
                if (s.Length > 0) cur.Kids.Add(new El { Text = " " });
                return;
            }
            // Whitespace is collapsed before decoding, so &nbsp; survives the blank test and
            // becomes U+00A0 only here.
            s = WebUtility.HtmlDecode(s); // &nbsp; &gt; …
            cur.Kids.Add(new El { Text = s });
        }

        // ---- 排版 ----
        private float W(string s) {
            if (_wCache.TryGetValue(s, out var w)) return w;
            // CalcSize measures in scaled screen pixels; dividing by L2Gui.S gives unscaled layout
            // units.
            w = _font.CalcSize(new GUIContent(s)).x / L2Gui.S;
            if (_wCache.Count > 5000) _wCache.Clear();
            _wCache[s] = w;
            return w;
        }

        private void Layout(float width) {
            _ops.Clear();
            // The cache is cleared because the font size may have changed since the widths were
            // measured.
            _wCache.Clear();
            var flow = new Flow { X0 = 0f, Width = width, Y = 0f, Ops = _ops };
            if (_root != null) Walk(_root, flow, new Style { Col = TextCol, Align = 0 });
            // Flushes the last buffered line, so its height is counted in ContentHeight.
            EndLine(flow, false);
            ContentHeight = flow.Y + 6f;
            _laidW = width;
            _laidS = L2Gui.S;
        }

        private void Walk(El el, Flow f, Style st) {
            foreach (var k in el.Kids) Node(k, f, st);
        }

        private void Node(El e, Flow f, Style st) {
            // Text nodes have no tag.
            if (e.Tag == null) { Words(e.Text, f, st); return; }
            switch (e.Tag) {
            // br adds a blank LineH only when the current line is already empty, so "a<br><br>b"
            // leaves one blank line between a and b; br1 never adds blank space.
            case "br": EndLine(f, true); return;
            case "br1": EndLine(f, false); return;
            case "p":
                // The first EndLine empties the line, so the blank EndLine that follows always
                // adds one LineH gap above the paragraph.
                EndLine(f, false);
                EndLine(f, true);
                Walk(e, f, st);
                EndLine(f, false);
                return;
            case "hr":
                EndLine(f, false);
                // A 1-unit rule drawn 3 units below the cursor, with 7 units of vertical space in
                // total.
                f.Ops.Add(new Op { Kind = K.Fill, R = new Rect(f.X0, f.Y + 3f, f.Width, 1f),
                                   Col = new Color(0.45f, 0.42f, 0.35f, 0.8f) });
                f.Y += 7f;
                return;
            case "center": {
                EndLine(f, false);
                var s = st; s.Align = 1;
                // Lines take their alignment from Flow.Align, not from Style. Saving and restoring
                // it keeps nested centers balanced.
                int save = f.Align; f.Align = 1;
                Walk(e, f, s);
                EndLine(f, false);
                f.Align = save;
                return;
            }
            case "font": {
                var s = st;
                var c = e.Get("color");
                // A color that cannot be parsed leaves the inherited color in place.
                if (c != null && TryColor(c, out var col)) s.Col = col;
                Walk(e, f, s);
                return;
            }
            case "a": {
                var s = st;
                // Without an action attribute, Link is null and the text lays out as plain text.
                s.Link = e.Get("action");
                Walk(e, f, s);
                return;
            }
            case "img": {
                var src = e.Get("src");
                var t = src != null ? UiTex.Get(src) : null;
                // Attribute sizes take precedence over texture sizes. With neither available, the
                // width or height is 0 and nothing is laid out.
                var w = e.Num("width", t != null ? t.width : 0);
                var h = e.Num("height", t != null ? t.height : 0);
                if (w <= 0 || h <= 0) return;
                // The width is capped at the column width, but the height is kept, so a wide image
                // is cropped rather than scaled.
                Inline(f, new Op { Kind = K.Img, R = new Rect(0, 0, Mathf.Min(w, f.Width), h), Img = src });
                return;
            }
            case "button": {
                var txt = e.Get("value", "");
                // The default width is the text width plus LineH, but at least 60. The op is 2
                // units taller than the button, and Btn trims 1 unit from the top and bottom.
                var w = e.Num("width", Mathf.Max(60f, W(txt) + LineH));
                var h = Mathf.Max(LineH, e.Num("height", 21f));
                Inline(f, new Op { Kind = K.Button, R = new Rect(0, 0, Mathf.Min(w, f.Width), h + 2f),
                                   Text = txt, Action = e.Get("action"), Back = e.Get("back"), Fore = e.Get("fore") });
                return;
            }
            case "edit": {
                // Edits without a var attribute all share the variable name "edit", and therefore
                // share one value.
                var v = e.Get("var", "edit");
                var w = e.Num("width", 100f);
                var h = Mathf.Max(17f, e.Num("height", 17f));
                bool num = string.Equals(e.Get("type", ""), "number", StringComparison.OrdinalIgnoreCase);
                // The default length is 18 for numeric fields and 64 otherwise; Max is at least 1.
                int max = (int)e.Num("length", num ? 18 : 64);
                if (!_vars.ContainsKey(v)) _vars[v] = "";
                Inline(f, new Op { Kind = K.Edit, R = new Rect(0, 0, Mathf.Min(w, f.Width), h + 2f),
                                   Var = v, Numeric = num, Max = Mathf.Max(1, max) });
                return;
            }
            case "multiedit": {
                var v = e.Get("var", "multi");
                var w = e.Num("width", 200f);
                var h = Mathf.Max(34f, e.Num("height", 60f));
                if (!_vars.ContainsKey(v)) _vars[v] = "";
                // The multiedit starts on a fresh line, but no line end follows it, so later
                // inline content can share its row.
                EndLine(f, false);
                Inline(f, new Op { Kind = K.Multi, R = new Rect(0, 0, Mathf.Min(w, f.Width), h),
                                   Var = v, Max = (int)e.Num("length", 1000f) });
                return;
            }
            case "combobox": {
                var v = e.Get("var", "combo");
                // Split always returns at least one item, so a missing list attribute gives a
                // single empty choice.
                var list = (e.Get("list", "") ?? "").Split(';');
                var w = e.Num("width", 80f);
                var h = Mathf.Max(18f, e.Num("height", 18f));
                if (!_vars.ContainsKey(v)) {
                    var sel = e.Get("sel");
                    _vars[v] = list.Length > 0 ? list[0] : "";
                    // Example: with list "A;B;C", sel "B" gives "B", while sel "D" or no sel gives
                    // "A".
                    if (!string.IsNullOrEmpty(sel)) foreach (var x in list) if (x == sel) _vars[v] = x;
                }
                Inline(f, new Op { Kind = K.Combo, R = new Rect(0, 0, Mathf.Min(w, f.Width), h + 2f),
                                   Var = v, List = list });
                return;
            }
            case "table":
                Table(e, f, st);
                return;
            case "tr": case "td": case "th":
                // 表格外落单的行或单元格按块排
                EndLine(f, false);
                Walk(e, f, st);
                EndLine(f, false);
                return;
            // Unknown tags such as body or b are transparent: their children lay out with the same
            // style.
            default:
                Walk(e, f, st);
                return;
            }
        }

        private static bool TryColor(string c, out Color col) {
            c = c.Trim().Trim('"');
            // LEVEL：原版专用的色名
            if (c.Equals("LEVEL", StringComparison.OrdinalIgnoreCase))
                { col = new Color(1f, 0.8f, 0.25f); return true; }
            // Accepts a color with or without a leading '#'.
            return ColorUtility.TryParseHtmlString("#" + c.TrimStart('#'), out col);
        }

        // 词元：空格 / 中日韩字逐字 / 其余按词
        private void Words(string s, Flow f, Style st) {
            if (string.IsNullOrEmpty(s)) return;
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++) {
                char ch = s[i];
                // Every char at U+2E80 or above is its own token, so CJK text can wrap between any
                // two characters. Decoded &nbsp; (U+00A0) is neither ' ' nor in that range, so it
                // binds words together.
                if (ch == ' ' || ch >= 0x2E80) {
                    // Example: "ab cd" becomes the tokens "ab", " " and "cd".
                    Flush(sb, f, st);
                    Token(ch == ' ' ? " " : ch.ToString(), f, st);
                } else sb.Append(ch);
            }
            Flush(sb, f, st);
        }

        private void Flush(StringBuilder sb, Flow f, Style st) {
            if (sb.Length > 0) { Token(sb.ToString(), f, st); sb.Clear(); }
        }

        private void Token(string t, Flow f, Style st) {
            // 行首空格吃掉；换行优先卡在词边界，词本身超宽才硬卡
            if (t == " " && f.Cur.Items.Count == 0) return;
            float w = W(t);
            // A space never triggers a wrap. A word that overflows starts a new line; on an empty
            // line, it is placed whole even if it is wider than Width.
            if (f.Cur.W + w > f.Width && f.Cur.Items.Count > 0 && t != " ") EndLine(f, false);
            if (t == " " && f.Cur.Items.Count == 0) return;
            var last = f.Cur.Items.Count > 0 ? f.Cur.Items[f.Cur.Items.Count - 1] : null;
            var kind = st.Link != null ? K.Link : K.Text;
            // Adjacent tokens with the same kind, color and action merge into one op, so a run
            // such as "Hello world" becomes a single op whose width is the sum of its parts.
            if (last != null && last.Kind == kind && last.Col == st.Col && last.Action == st.Link) {
                last.Text += t; last.R.width += w; f.Cur.W += w;
                return;
            }
            Inline(f, new Op { Kind = kind, R = new Rect(0, 0, w, LineH), Text = t,
                               Col = st.Col, Action = st.Link });
        }

        private void Inline(Flow f, Op op) {
            // The 0.5 tolerance absorbs rounding in measured widths. An item always fits on an
            // empty line.
            if (f.Cur.W + op.R.width > f.Width + 0.5f && f.Cur.Items.Count > 0) EndLine(f, false);
            f.Cur.Items.Add(op);
            // Non-text items reserve a 2-unit gap after them, matching the spacing EndLine
            // applies.
            f.Cur.W += op.R.width + (op.Kind == K.Text || op.Kind == K.Link ? 0 : 2);
            f.Cur.H = Mathf.Max(f.Cur.H, op.R.height);
            // The line takes the alignment in force at its last insert.
            f.Cur.Align = f.Align;
        }

        private void EndLine(Flow f, bool blank) {
            var line = f.Cur;
            if (line.Items.Count == 0) {
                if (blank) f.Y += LineH;
                return;
            }
            // 去行尾空格
            var last = line.Items[line.Items.Count - 1];
            // Only the string is trimmed: the op's width and the line's W still include the
            // trailing space.
            if (last.Kind == K.Text || last.Kind == K.Link)
                if (last.Text.EndsWith(" ")) last.Text = last.Text.TrimEnd();
            float h = Mathf.Max(LineH, line.H);
            // Example: Width 200 and W 120 give x0 = 40 when centered and 80 when right-aligned.
            // An overflowing line is clamped to 0.
            float x0 = line.Align == 1 ? (f.Width - line.W) / 2f
                     : line.Align == 2 ? f.Width - line.W : 0f;
            x0 = Mathf.Max(0f, x0);
            float x = f.X0 + x0;
            foreach (var o in line.Items) {
                o.R.x = x;
                // Items are centered vertically within the row; a 16-unit text op on a 23-unit
                // line sits 3.5 units down.
                o.R.y = f.Y + (h - o.R.height) / 2f;
                x += o.R.width + (o.Kind == K.Text || o.Kind == K.Link ? 0 : 2);
                f.Ops.Add(o);
            }
            // Adds 1 unit of leading between lines.
            f.Y += h + 1f;
            f.Cur = new Line { Align = f.Align };
        }

        // HTML 表格：单元格在这里按格排版（格子里可以再有表格）
        private void Table(El t, Flow f, Style st) {
            EndLine(f, false);
            float width = f.Width;
            // Example: a width of "50%" inside a 300-unit column states 150. A missing width gives
            // -1, meaning the width is automatic.
            float stated = t.Get("width") != null ? (t.Pct("width") ? width * t.Num("width", 100f) / 100f : t.Num("width", width)) : -1f;
            float pad = t.Num("cellpadding", 1f), space = t.Num("cellspacing", 1f);

            var rows = new List<El>(); CollectRows(t, rows);
            // 列数按各行单元格的 colspan 之和取最大
            var cells = new List<List<El>>();
            int ncols = 0;
            foreach (var row in rows) {
                var cs = new List<El>();
                foreach (var c in row.Kids) if (c.Tag == "td" || c.Tag == "th") cs.Add(c);
                cells.Add(cs);
                int n = 0; foreach (var c in cs) n += Mathf.Max(1, (int)c.Num("colspan", 1));
                ncols = Mathf.Max(ncols, n);
            }
            // A table without cells produces nothing after the line break.
            if (ncols == 0) return;

            var colw = new float[ncols];
            // 只有不跨列的单元格写的宽才算作列宽
            var set = new bool[ncols];
            float basis = stated > 0f ? stated : width;
            foreach (var cs in cells) {
                int col = 0;
                foreach (var c in cs) {
                    int cs2 = Mathf.Max(1, (int)c.Num("colspan", 1));
                    if (cs2 == 1 && col < ncols && c.Get("width") != null) {
                        float w2 = c.Pct("width") ? basis * c.Num("width", 0) / 100f : c.Num("width", 0);
                        // When several rows give a width for the same column, the widest wins.
                        // Percentages are taken of the stated table width, or of the column width
                        // when none is stated.
                        if (!set[col] || w2 > colw[col]) colw[col] = w2;
                        set[col] = true;
                    }
                    col += cs2;
                }
            }
            // 表格没写宽时，没写宽的列按内容的自然宽度量；整表放得下才采用
            if (stated <= 0) {
                var measure = new float[ncols];
                bool anyFree = false;
                for (int i = 0; i < ncols; i++) if (!set[i]) anyFree = true;
                if (anyFree) {
                    foreach (var cs in cells) {
                        int col = 0;
                        foreach (var c in cs) {
                            int cs2 = Mathf.Max(1, (int)c.Num("colspan", 1));
                            if (cs2 == 1 && col < ncols && !set[col])
                                measure[col] = Mathf.Max(measure[col], Natural(c, width, st) + pad * 2f);
                            col += cs2;
                        }
                    }
                    float natural = space * (ncols + 1);
                    for (int i = 0; i < ncols; i++) natural += set[i] ? colw[i] : measure[i];
                    // Natural widths are used only when the whole table fits. Otherwise the free
                    // columns stay unset and share the leftover width below.
                    if (natural <= width) for (int i = 0; i < ncols; i++) if (!set[i]) { colw[i] = Mathf.Max(measure[i], 4f); set[i] = true; }
                }
            }
            // 剩下没定宽的列平分余下的宽度，再把总宽缩放到可用宽度
            float stub = 0f; int free = 0;
            for (int i = 0; i < ncols; i++) if (!set[i]) free++; else stub += colw[i];
            float gaps = space * (ncols + 1);
            // A stated width is capped at the column width; the outer and inner cell spacings come
            // off the top.
            float avail = (stated > 0f ? Mathf.Min(stated, width) : width) - gaps;
            // With an automatic width and every column sized, the table shrinks to the sum of its
            // columns instead of filling the column.
            if (stated <= 0f && free == 0) avail = Mathf.Min(width - gaps, stub);
            // Example: avail 200, stub 80 and 3 free columns give 40 each. If the leftover is
            // below 12 per free column, each free column gets 12.
            if (free > 0) { float fair = Mathf.Max(0f, avail - stub); float w = Mathf.Max(free * 12 > fair ? 12f : fair / free, 12f); for (int i = 0; i < ncols; i++) if (!set[i]) colw[i] = w; stub += w * free; }
            // Scaling down: stub 300 and avail 200 multiply every column by 2/3. Columns are
            // scaled up only when there are no free columns, for example when the stated table
            // width exceeds the fixed columns.
            if (stub > avail && stub > 0f) { float s = avail / stub; for (int i = 0; i < ncols; i++) colw[i] *= s; }
            else if (stub < avail && stub > 0f && free == 0) { float s = avail / stub; for (int i = 0; i < ncols; i++) colw[i] *= s; }

            float sumW = space * (ncols + 1);
            for (int i = 0; i < ncols; i++) sumW += colw[i];

            // An align attribute on the table wins; otherwise the table follows the surrounding
            // flow. Clamping to X0 makes an oversized table start at the left edge.
            int align = t.Get("align") != null ? AlignOf(t.Get("align")) : f.Align;
            float x0 = f.X0 + (align == 1 ? (width - sumW) / 2f : align == 2 ? width - sumW : 0f);
            x0 = Mathf.Max(f.X0, x0);
            float y = f.Y;

            // These ops are added before any cell content, so they draw under it. Their rects are
            // set once the table height is known.
            var bgOps = new List<Op>(); // 表格背景，尺寸在排完后补上
            if (t.Get("bgcolor") != null && TryColor(t.Get("bgcolor"), out var bg))
                { var op = new Op { Kind = K.Fill, Col = new Color(bg.r, bg.g, bg.b, 0.85f) }; f.Ops.Add(op); bgOps.Add(op); }
            if (t.Get("background") != null)
                { var op = new Op { Kind = K.Tex, Img = t.Get("background") }; f.Ops.Add(op); bgOps.Add(op); }

            float rowY = y + space;
            for (int r = 0; r < rows.Count; r++) {
                var cs = cells[r];
                // The row starts from the tr height attribute, and each cell can only make it
                // taller.
                float rowH = rows[r].Num("height", 0f);
                // ① 单元格内容: 排版后得到本行真实高度
                var laid = new List<(El td, List<Op> ops, float x, float w, float h, int col)>();
                int col0 = 0;
                float x = x0 + space;
                foreach (var td in cs) {
                    int span = Mathf.Max(1, (int)td.Num("colspan", 1));
                    // Example: a colspan of 2 over columns of 50 and 60 with spacing 1 gives 50 +
                    // 60 + 1 = 111.
                    float w = 0; for (int i = col0; i < Mathf.Min(ncols, col0 + span); i++) w += colw[i];
                    w += space * (Mathf.Min(ncols, col0 + span) - col0 - 1);
                    // The cell is laid out at origin 0 with padding removed from its width, at
                    // least 4. Its ops are shifted into place in step 2.
                    var cf = new Flow { X0 = 0, Width = Mathf.Max(4f, w - pad * 2f), Y = 0, Ops = new List<Op>() };
                    int ta = td.Get("align") != null ? AlignOf(td.Get("align")) : 0;
                    // Cur already exists with the flow's previous alignment, so it must be set
                    // here as well.
                    cf.Align = ta; cf.Cur.Align = ta;
                    var cs2 = st; cs2.Align = ta;
                    Walk(td, cf, cs2);
                    EndLine(cf, false);
                    // The cell height includes padding on both sides, and is at least the td
                    // height attribute.
                    float ch = Mathf.Max(cf.Y + pad * 2f, td.Num("height", 0f));
                    rowH = Mathf.Max(rowH, ch);
                    laid.Add((td, cf.Ops, x, w, ch, col0));
                    x += w + space;
                    col0 += span;
                }
                // An empty row still occupies 2 units.
                if (cs.Count == 0) rowH = Mathf.Max(rowH, 2f);
                // ② 按行高铺背景并摆放单元格内容
                foreach (var L in laid) {
                    var rect = new Rect(L.x, rowY, L.w, rowH);
                    if (L.td.Get("bgcolor") != null && TryColor(L.td.Get("bgcolor"), out var cb))
                        f.Ops.Add(new Op { Kind = K.Fill, R = rect, Col = new Color(cb.r, cb.g, cb.b, 0.85f) });
                    if (L.td.Get("background") != null)
                        f.Ops.Add(new Op { Kind = K.Tex, R = rect, Img = L.td.Get("background") });
                    string va = (L.td.Get("valign") ?? "middle").ToLowerInvariant();
                    float inner = L.h - pad * 2f;
                    float room = rowH - pad * 2f;
                    // Example: room 40 and inner 20 give an offset of 0 for top, 20 for bottom and
                    // 10 for middle, the default.
                    float iy = va == "top" ? 0f
                        : va == "bottom" ? room - inner : (room - inner) / 2f;
                    if (L.td.Get("height") != null && inner > room) iy = 0f;
                    foreach (var op in L.ops) {
                        // The Max stops content from shifting above the top padding of its cell.
                        op.R.x += L.x + pad; op.R.y += rowY + pad + Mathf.Max(0f, iy);
                        f.Ops.Add(op);
                    }
                }
                rowY += rowH + space;
            }
            // The table is at least as tall as its height attribute. The cursor moves directly
            // below the table with no extra gap.
            float height = Mathf.Max(rowY - y, t.Num("height", 0f));
            foreach (var op in bgOps) op.R = new Rect(x0, y, sumW, height);
            f.Y = y + height;
        }

        // 单元格内容的自然宽度（不计背景）
        private float Natural(El cell, float avail, Style st) {
            // The cell is laid out alone at the full available width, and the rightmost edge of
            // its non-background ops is taken, so long text measures close to avail.
            var lf = new Flow { X0 = 0f, Width = avail, Y = 0f, Ops = new List<Op>() };
            var s2 = st; s2.Align = 0;
            Walk(cell, lf, s2);
            EndLine(lf, false);
            float nw = 0f;
            foreach (var op in lf.Ops)
                if (op.Kind != K.Fill && op.Kind != K.Tex)
                    nw = Mathf.Max(nw, op.R.xMax);
            // 只写了高、没有内容的单元格给个最小宽度
            if (cell.Get("width") == null && cell.Get("height") != null && nw == 0f) nw = 4f;
            return nw;
        }

        // tr 是直接子，还是藏在 tbody / thead / tfoot 里；落单的 td 自成一行
        private static void CollectRows(El e, List<El> rows) {
            // Row order is preserved, and children that are neither rows, row groups nor cells are
            // ignored.
            foreach (var c in e.Kids) {
                if (c.Tag == "tr") rows.Add(c);
                else if (c.Tag == "tbody" || c.Tag == "thead" || c.Tag == "tfoot") CollectRows(c, rows);
                else if (c.Tag == "td" || c.Tag == "th") {
                    // A stray cell is wrapped in a new one-cell row that is not part of the tree.
                    var r = new El { Tag = "tr" }; r.Kids.Add(c); rows.Add(r);
                }
            }
        }

        private static int AlignOf(string a) {
            // "middle" counts as center; unknown or missing values mean left.
            switch ((a ?? "").ToLowerInvariant()) { case "center": case "middle": return 1; case "right": return 2; default: return 0; }
        }

        // ---- 绘制 ----
        public void Draw(Rect view) {
            if (_root == null) return;
            // The font size follows the UI scale. A new style invalidates every cached width, so a
            // relayout is forced.
            int sz = Mathf.RoundToInt(FontPx * L2Gui.S);
            if (_font == null || _font.fontSize != sz) {
                _font = new GUIStyle(GUI.skin.label) {
                    fontSize = sz, wordWrap = false, clipping = TextClipping.Overflow,
                    padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleLeft
                };
                _laidW = -1f;
            }
            // 14 units on the right are reserved for the scrollbar, which is drawn 10 units in
            // from the right edge.
            float innerW = view.width - 14f;
            if (Mathf.Abs(_laidW - innerW) > 0.5f || Mathf.Abs(_laidS - L2Gui.S) > 0.001f)
                Layout(innerW);

            float maxS = Mathf.Max(0f, ContentHeight - view.height);
            var sv = L2Gui.Scr(view);
            // 鼠标在打开的下拉列表上时，底下的控件不响应点击
            _inBox = _openCombo != null && Event.current != null && L2Gui.Scr(_comboBox).Contains(Event.current.mousePosition);
            // Scroll and drag handling runs before any control is drawn, so this frame's clicks
            // already see the drag state.
            ScrollInput(sv, maxS);
            GUI.BeginClip(sv);
            Op drop = null;
            foreach (var o in _ops) {
                var r = new Rect(o.R.x, o.R.y - _scroll, o.R.width, o.R.height);
                // Ops entirely above or below the view are skipped.
                if (r.yMax < 0 || r.y > view.height) continue;
                switch (o.Kind) {
                case K.Fill:
                    L2Gui.Fill(r, o.Col); break;
                case K.Tex: {
                    var tx = UiTex.Get(o.Img);
                    if (tx == null) { Miss(o.Img); break; }
                    var op = UiTex.Opaque(tx);
                    if (op.width <= 0 || op.height <= 0) {
                        GUI.DrawTexture(L2Gui.Scr(r), tx, ScaleMode.StretchToFill, true);
                        break;
                    }
                    // Draws only the opaque pixel rect. UV y is flipped because texture
                    // coordinates start at the bottom.
                    GUI.DrawTextureWithTexCoords(L2Gui.Scr(r), tx,
                        new Rect((float)op.x / tx.width, 1f - (float)(op.y + op.height) / tx.height,
                                 (float)op.width / tx.width, (float)op.height / tx.height), true);
                    break;
                }
                case K.Img: {
                    var tx = UiTex.Get(o.Img);
                    if (tx != null) {
                        // UVs are cropped rather than scaled: a 64×64 texture drawn in a 32×32 op
                        // shows its top-left quarter, and a larger op gets UVs clamped to 1, which
                        // stretches the whole texture.
                        float uw = Mathf.Clamp01(o.R.width / Mathf.Max(1, tx.width));
                        float uh = Mathf.Clamp01(o.R.height / Mathf.Max(1, tx.height));
                        GUI.DrawTextureWithTexCoords(L2Gui.Scr(r), tx, new Rect(0, 1f - uh, uw, uh), true);
                    } else Miss(o.Img);
                    break;
                }
                case K.Text:
                    Txt(r, o.Text, o.Col); break;
                case K.Link: {
                    bool hover = Event.current != null && L2Gui.Scr(r).Contains(Event.current.mousePosition);
                    Txt(r, o.Text, hover ? Color.white : LinkCol);
                    if (hover) L2Gui.Fill(new Rect(r.x, r.yMax - 2f, r.width, 1f), LinkCol);
                    if (Click(r)) Fire(o.Action);
                    break;
                }
                case K.Button:
                    if (Btn(r, o)) Fire(o.Action);
                    break;
                case K.Edit:
                    // TextBox's returned text is written back every frame, so _vars always holds
                    // what is currently typed.
                    _vars[o.Var] = TextBox.Draw(new Rect(r.x, r.y + 1, r.width, r.height - 2),
                        Id + "." + o.Var, Val(o.Var), o.Max, o.Numeric, false);
                    break;
                case K.Multi:
                    _vars[o.Var] = TextBox.DrawArea(r, Id + "." + o.Var, Val(o.Var), o.Max);
                    break;
                case K.Combo: {
                    var cb = new Rect(r.x, r.y + 1f, r.width, r.height - 2f);
                    L2Gui.Fill(cb, new Color(0.02f, 0.02f, 0.02f, 0.9f));
                    var brd = _openCombo == o.Var ? new Color(0.95f, 0.75f, 0.35f) : new Color(0.4f, 0.38f, 0.33f);
                    L2Gui.Fill(new Rect(cb.x, cb.y, cb.width, 1), brd);
                    L2Gui.Fill(new Rect(cb.x, cb.yMax - 1, cb.width, 1), brd);
                    L2Gui.Fill(new Rect(cb.x, cb.y, 1, cb.height), brd);
                    L2Gui.Fill(new Rect(cb.xMax - 1, cb.y, 1, cb.height), brd);
                    Txt(new Rect(cb.x + 4, cb.y, cb.width - 18, cb.height), Val(o.Var), L2Gui.TextWhite);
                    L2Gui.LabelCenter(new Rect(cb.xMax - 15, cb.y, 14, cb.height), "▼",
                        new Color(0.85f, 0.75f, 0.5f));
                    // Clicking the open combo closes it. Opening another combo is deferred through
                    // drop until after the loop.
                    if (Click(cb)) {
                        if (_openCombo == o.Var) _openCombo = null; else drop = o;
                    }
                    if (_openCombo == o.Var) {
                        // cb is local to the clip, so the view origin is added to keep the rect
                        // valid after EndClip.
                        _comboAt = new Rect(view.x + cb.x, view.y + cb.yMax, cb.width, cb.height);
                        _comboList = o.List;
                    }
                    break;
                }
                }
            }
            GUI.EndClip();

            // Opening a dropdown also releases every text box of this page.
            if (drop != null) { _openCombo = drop.Var; _comboList = drop.List; TextBox.Release(Id + "."); }

            // 滚动条
            if (maxS > 0) {
                var sbar = new Rect(view.xMax - 10, view.y, 8, view.height);
                L2Gui.Fill(sbar, new Color(0, 0, 0, 0.4f));
                // Example: view 200 and content 800 give a thumb of 0.25 × 200 = 50. The ratio is
                // kept between 8% and 100%, and the thumb is at least LineH tall.
                float th = Mathf.Clamp(view.height / ContentHeight, 0.08f, 1f);
                float h = Mathf.Max(LineH, sbar.height * th);
                L2Gui.Fill(new Rect(sbar.x + 1, sbar.y + (sbar.height - h) * (_scroll / maxS), 6, h),
                    new Color(0.6f, 0.55f, 0.42f, 0.9f));
            }
            // 下拉列表（盖在最上层）
            if (_openCombo != null && _comboList != null) {
                float ih = Mathf.Max(18f, _comboAt.height);
                var box = new Rect(_comboAt.x, _comboAt.y, Mathf.Max(_comboAt.width, 60f), ih * _comboList.Length + 2f);
                // A list that would reach more than 40 units below the view flips up to end at the
                // top of its combo box.
                if (box.yMax > view.yMax + 40f) box.y = _comboAt.y - _comboAt.height - box.height;
                _comboBox = box;
                // trig is the combo box itself, so the click that toggles it is not treated as a
                // click outside the list.
                var trig = new Rect(_comboAt.x, _comboAt.y - _comboAt.height, _comboAt.width, _comboAt.height);
                L2Gui.Fill(box, new Color(0.04f, 0.04f, 0.035f, 0.97f));
                var bd = new Color(0.55f, 0.5f, 0.38f);
                L2Gui.Fill(new Rect(box.x, box.y, box.width, 1), bd);
                L2Gui.Fill(new Rect(box.x, box.yMax - 1, box.width, 1), bd);
                L2Gui.Fill(new Rect(box.x, box.y, 1, box.height), bd);
                L2Gui.Fill(new Rect(box.xMax - 1, box.y, 1, box.height), bd);
                for (int i = 0; i < _comboList.Length; i++) {
                    var ir = new Rect(box.x + 1, box.y + 1 + i * ih, box.width - 2, ih);
                    bool cur = _comboList[i] == Val(_openCombo);
                    if (cur) L2Gui.Fill(ir, new Color(0.35f, 0.3f, 0.18f, 0.6f));
                    Txt(new Rect(ir.x + 4, ir.y, ir.width - 6, ir.height), _comboList[i],
                        cur ? L2Gui.TextGold : L2Gui.TextWhite);
                    // Choosing an item stores it and closes the list immediately.
                    if (L2Gui.Hit(L2Gui.Scr(ir), false)) {
                        _vars[_openCombo] = _comboList[i];
                        _openCombo = null;
                        break;
                    }
                }
                // 列表外点一下关掉
                var ev = Event.current;
                // The drop check keeps the click that just opened a combo from closing it again.
                if (_openCombo != null && ev != null && ev.type == EventType.MouseDown
                    && !L2Gui.Scr(box).Contains(ev.mousePosition)
                    && !L2Gui.Scr(trig).Contains(ev.mousePosition)
                    && drop == null) _openCombo = null;
            }
        }

        /// <summary>
        /// True while a dropdown is open.
        /// </summary>
        public bool ComboOpen { get { return _openCombo != null; } }

        // ---- 控件 ----
        private string Val(string v) { return v != null && _vars.TryGetValue(v, out var s) ? s ?? "" : ""; }

        /// <summary>
        /// Draws a 1-unit shadow in 75% black, then the text in color c, on a rect 4 units wider.
        /// The shared style's color is restored afterwards.
        /// </summary>
        private void Txt(Rect r, string s, Color c) {
            if (string.IsNullOrEmpty(s)) return;
            var a = L2Gui.Scr(r);
            var old = _font.normal.textColor;
            _font.normal.textColor = new Color(0, 0, 0, 0.75f);
            GUI.Label(new Rect(a.x + 1, a.y + 1, a.width + 4, a.height), s, _font);
            _font.normal.textColor = c;
            GUI.Label(new Rect(a.x, a.y, a.width + 4, a.height), s, _font);
            _font.normal.textColor = old;
        }

        // 拖动滚动时不算点击
        private bool Click(Rect r) {
            // Presses that land on the open dropdown, or that end a drag, are not clicks.
            if (_inBox) return false;
            return L2Gui.Hit(L2Gui.Scr(r), false) && !_dragged;
        }

        private bool Btn(Rect r, Op op) {
            var b = new Rect(r.x, r.y + 1, r.width, r.height - 2);
            var back = string.IsNullOrEmpty(op.Back) ? null : UiTex.Get(op.Back);
            var fore = string.IsNullOrEmpty(op.Fore) ? null : UiTex.Get(op.Fore);
            // A button with no usable textures uses the plain L2Gui button, with the same drag and
            // dropdown suppression.
            if (back == null && fore == null)
                return L2Gui.Button(b, op.Text) && !_dragged && !_inBox;
            // 有底图的按钮：按下时换 back 图、文字下沉一像素，松开时底下带一道阴影
            bool down = Event.current != null && L2Gui.Scr(b).Contains(Event.current.mousePosition) && Input.GetMouseButton(0);
            if (!down) L2Gui.Fill(new Rect(b.x + 5, b.yMax, b.width - 10, 2), new Color(0, 0, 0, 0.45f));
            var dr = L2Gui.Scr(b);
            var tex = down ? (back ?? fore) : (fore ?? back);
            ButtonTex(dr, tex);
            var face = down ? new Rect(b.x + 1, b.y + 1, b.width, b.height) : b;
            var ts = new GUIStyle(_font) { alignment = TextAnchor.MiddleCenter };
            ts.normal.textColor = new Color(0, 0, 0, 0.8f);
            GUI.Label(L2Gui.Scr(new Rect(face.x + 0.8f, face.y + 0.8f, face.width, face.height)), op.Text, ts);
            ts.normal.textColor = down ? new Color(0.85f, 0.82f, 0.72f) : new Color(0.97f, 0.94f, 0.85f);
            GUI.Label(L2Gui.Scr(face), op.Text, ts);
            // The click itself comes from Click, so skinned buttons follow the same drag and
            // dropdown rules.
            return Click(b);
        }

        // 按钮底图：只取不透明区域；宽度与原图比例相近时整张铺上，
        // 否则两端保留原样、中间横向拉伸
        static void ButtonTex(Rect dst, Texture2D t) {
            var o = UiTex.Opaque(t);
            float W = t.width, H = t.height;
            float k = dst.height / Mathf.Max(1, o.height);
            float natW = o.width * k;
            // Example: an opaque rect of 40×20 drawn into 120×20 gives k 1 and natW 40, so cap =
            // min(10, 6) = 6 and end = 6. Both 6-unit caps are drawn as-is, and the 28 middle
            // source pixels stretch over 108 units.
            float cap = natW < dst.width ? Mathf.Min(o.width * 0.25f, 6f) : Mathf.Min(o.width * 0.5f, 14f);
            float end = cap * k;
            Rect Src(float x, float w) => new Rect(x / W, 1f - (o.y + o.height) / H, w / W, o.height / H);
            // The texture is drawn in one piece when the target is within 2 units of the natural
            // width, or too narrow for both end caps.
            if (Mathf.Abs(dst.width - natW) <= 2f || dst.width < end * 2f) {
                GUI.DrawTextureWithTexCoords(dst, t, Src(o.x, o.width), true);
                return;
            }
            GUI.DrawTextureWithTexCoords(new Rect(dst.x, dst.y, end, dst.height), t, Src(o.x, cap), true);
            GUI.DrawTextureWithTexCoords(new Rect(dst.x + end, dst.y, dst.width - end * 2f, dst.height), t, Src(o.x + cap, o.width - cap * 2f), true);
            GUI.DrawTextureWithTexCoords(new Rect(dst.xMax - end, dst.y, end, dst.height), t, Src(o.x + o.width - cap, cap), true);
        }

        private void Miss(string name) {
            // Logs each missing name only once.
            if (name != null && _missed.Add(name)) Log("布告栏缺图：" + name);
        }

        // 动作里的 $变量 换成输入框/下拉框的当前值
        private void Fire(string action) {
            if (string.IsNullOrEmpty(action)) return;
            // Example: with amount " 500 ", the action "bid $amount" becomes "bid 500". Names
            // without a stored variable are left as written.
            var s = VarRx.Replace(action, m => _vars.TryGetValue(m.Groups[1].Value, out var v)
                ? (v ?? "").Trim() : m.Value);
            // The dropdown is closed and the text boxes released before the handler runs, so the
            // handler may call Load.
            _openCombo = null;
            TextBox.Release(Id + ".");
            OnAction?.Invoke(s);
        }

        /// <summary>
        /// A name runs through word characters only, so "$qty," stops before the comma.
        /// </summary>
        private static readonly Regex VarRx = new Regex(@"\$(\w+)");

        private void ScrollInput(Rect sv, float maxScroll) {
            var ev = Event.current;
            // Each wheel unit scrolls 14 content units.
            if (ev.type == EventType.ScrollWheel && sv.Contains(ev.mousePosition)) {
                _scroll += ev.delta.y * 14f; ev.Use();
            } else if (ev.type == EventType.MouseDown && sv.Contains(ev.mousePosition)) {
                // A press inside the view starts tracking and clears any earlier drag.
                _dragY = ev.mousePosition.y; _dragged = false;
            } else if (ev.type == EventType.MouseDrag && _dragY >= 0) {
                float dy = ev.mousePosition.y - _dragY;
                // Dragging starts only after the pointer moves more than 4 scaled pixels; the
                // screen delta is then divided by the scale to get content units.
                if (Mathf.Abs(dy) > 4f * L2Gui.S || _dragged) {
                    _dragged = true;
                    _scroll -= dy / L2Gui.S;
                    _dragY = ev.mousePosition.y;
                    ev.Use();
                }
            } else if (ev.rawType == EventType.MouseUp) _dragY = -1f;
            // Clamping also corrects the offset after a relayout shrinks the content.
            _scroll = Mathf.Clamp(_scroll, 0, maxScroll);
        }
    }
}
