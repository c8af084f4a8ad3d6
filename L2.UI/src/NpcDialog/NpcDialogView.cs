/*
 * Turns a server-sent HTML page into a flat list of Item entries in Show, then lays them out and
 * draws them on every OnGUI pass inside a scrollable window. Show walks the tag matches in order
 * and collects text into a line buffer, which Flush turns into text items. State fields track
 * centering, the pending font color, the open link and any open skin block or background panel.
 * OnGUI measures one row per text item, image, skin block or group of same-row buttons, scrolls
 * through Scroll, and reports clicks through OnAction unless the press became a drag.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.NpcDialog
{
    // ============================================================
    //  NPC 对话框——按服务端下发的 HTML 页面渲染
    //  • 单击 <a action="..."> 链接 → OnAction(action)
    //  • 单击 <button action="..."> 按钮 → OnAction(action)
    //  • <img> 图片、带 background 的 <td>/<table> → 皮肤块
    //  • </html> 之后的内容忽略，不显示
    // ============================================================
    public sealed class NpcDialogView : MonoBehaviour
    {
        // 当前 <font color="..."> 的颜色；LEVEL 为固定的金黄色
        private int _center;
        /// <summary>
        /// Set by an opening font tag and cleared by each Flush and by a skin block's close, so a
        /// color applies only to the next emitted line or skin-block label.
        /// </summary>
        private Color? _font;
        /// <summary>
        /// One layout entry: plain text, a link or button (Action set), an image, a sized skin
        /// block (Bg with a height) or a background panel (Bg with PanelEnd). Row holds the tr
        /// counter for buttons and -1 for everything else. PanelEnd stays -1 while a panel is open
        /// and ends as an exclusive index into the item list.
        /// </summary>
        struct Item { public string Text, Action, Img, Back, Fore; public int Row; public float ImgW, ImgH, BtnW, BtnH;
            public bool Center, Bg; public Color? Color;
            // 页面背景边框（<td background>）：覆盖到下标 PanelEnd 之前的条目
            public int PanelEnd; }

        /// <summary>
        /// Group 1 is the optional slash, group 2 the tag name, and group 3 the raw attribute text
        /// that Attr parses.
        /// </summary>
        static readonly Regex Tag = new Regex("<(/?)(\\w+)([^>]*)>", RegexOptions.IgnoreCase);
        /// <summary>
        /// A value may be double-quoted (group 3), single-quoted (group 4), or bare up to
        /// whitespace or '&gt;' (group 5).
        /// </summary>
        static readonly Regex Attr = new Regex("(\\w+)\\s*=\\s*(\"([^\"]*)\"|'([^']*)'|([^\\s>]+))", RegexOptions.IgnoreCase);
        // 状态栏标题（网页标题）；Singleline：html 中可能有换行
        static readonly Regex TitleTag = new Regex("<title[^>]*>(.*?)</title\\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        static readonly Regex Comment = new Regex("<!--.*?-->", RegexOptions.Singleline);
        static readonly Regex HtmlEnd = new Regex("</html\\s*>", RegexOptions.IgnoreCase);
        /// <summary>
        /// Filled only by Show and Flush and cleared by Show and Close; a non-empty list is what
        /// makes the dialog visible and drawn.
        /// </summary>
        readonly List<Item> _items = new List<Item>();
        /// <summary>
        /// Reused across Show calls as the pending text of the current line.
        /// </summary>
        readonly StringBuilder _line = new StringBuilder();
        /// <summary>自上而下的展示顺序中行 tr 打开的次数（按钮 action 行）。</summary>
        int _row;

        /// <summary>
        /// Screen-space rectangle of the dialog from the last OnGUI, or Rect.zero when nothing is
        /// shown.
        /// </summary>
        public Rect Area { get; private set; }
        /// <summary>页面标题（状态栏）。本地 UI 可改名。</summary>
        public string Title = "";
        /// <summary>以宽版（社区板）面板显示。</summary>
        public bool Wide;

        /// <summary>资源里找不到的图片也在页面里显示文件名（调试用，默认不显示）。</summary>
        public bool ShowMissing;

        public bool Visible => _items.Count > 0;
        /// <summary>
        /// Receives the action string of a clicked link or button.
        /// </summary>
        public Action<string> OnAction;
        public Action OnClose;

        /// <summary>解析并显示一段对话框 HTML。title 用来更新状态栏。</summary>
        public void Show(string title, string html)
        {
            // 传空标题时保留上一页的标题
            if (!string.IsNullOrEmpty(title) || _items.Count == 0) Title = title;
            // Clearing happens before the empty-html check, so an empty page hides the dialog.
            _items.Clear();
            _scrollY = 0;
            if (string.IsNullOrEmpty(html)) return;
            // 遇到 </html> 就停止解析，之后的内容不显示
            var end = HtmlEnd.Match(html);
            if (end.Success) html = html.Substring(0, end.Index);

            // 状态栏标题取网页 <TITLE>；它不是正文，要从待渲染的 html 里删掉
            var tm = TitleTag.Match(html);
            if (tm.Success)
            {
                // Comments are stripped and entities decoded before any tags are removed from the
                // title text.
                var tt = WebUtility.HtmlDecode(Comment.Replace(tm.Groups[1].Value, "")).Trim();
                tt = Regex.Replace(tt, "<[^>]*>", "").Trim();  // 标题里的 <tr><td> 之类的外壳
                if (tt.Length > 0) Title = tt;
                html = html.Remove(tm.Index, tm.Length);
            }

            // 去掉 HTML 注释，不然注释里的文字会被当正文显示出来
            html = Comment.Replace(html, "");

            //   <br/> <br1/> <p> <tr> → 换行; </center> → 关掉居中
            //   其他标签照常去掉。按钮/图片单独处理。
            var line = _line; line.Clear();
            string link = null;
            var linkText = new StringBuilder();
            int pos = 0;
            // All parser state is reset for each page, so an unclosed block or font color from the
            // previous page cannot carry over.
            _row = 0; _center = 0; _font = null;
            _bgIdx = -1; _bgDepth = 0; _bgTag = null;
            _panIdx = -1; _panDepth = 0; _panTag = null;

            foreach (Match m in Tag.Matches(html))
            {
                // Text between the previous tag and this one has CR dropped and LF turned into a
                // space, so only tags create line breaks.
                var text = WebUtility.HtmlDecode(html.Substring(pos, m.Index - pos)).Replace("\r", "").Replace("\n", " ");
                // Inside an open link the text becomes the link label rather than page text.
                if (link != null) linkText.Append(text); else line.Append(text);
                pos = m.Index + m.Length;

                var name = m.Groups[2].Value.ToLowerInvariant();
                var closing = m.Groups[1].Value == "/";
                var attrs = new Dictionary<string, string>();
                // A repeated attribute keeps its last value; keys are lower-cased so the lookups
                // below ignore case.
                foreach (Match a in Attr.Matches(m.Groups[3].Value))
                    attrs[a.Groups[1].Value.ToLowerInvariant()] =
                        a.Groups[3].Success ? a.Groups[3].Value
                        : a.Groups[4].Success ? a.Groups[4].Value : a.Groups[5].Value;

                if (name == "center" && !closing) _center++;
                // Inside a skin block the tag branch below is skipped, so a closing center is
                // counted down here instead, and the count never goes below zero.
                if (name == "center" && closing && _bgIdx >= 0) _center = Mathf.Max(0, _center - 1);
                // 页面里的字体色；字面是 HTML 颜色名或 LEVEL
                if (name == "font")
                {
                    // A color that fails to parse leaves the previous pending color in place.
                    if (!closing && attrs.TryGetValue("color", out var cv))
                    {
                        if (cv.Equals("LEVEL", StringComparison.OrdinalIgnoreCase))
                            _font = new Color(1f, 0.8f, 0.25f);
                        else if (ColorUtility.TryParseHtmlString("#" + cv.TrimStart('#'), out var fc))
                            _font = fc;
                    }
                    // </font>：字体色只罩着它之前的文字，不延续到后面。下一条 Flush 会清
                }

                // 皮肤块的收口：按同名标签的嵌套深度找到对应的结束标签
                if (_bgIdx >= 0 && name == _bgTag)
                {
                    // A nested tag with the same name deepens the count, so only the matching
                    // close ends the block. The opening tag never reaches here, because _bgIdx is
                    // still -1 when it is seen.
                    if (!closing) _bgDepth++;
                    else if (--_bgDepth == 0)
                    {
                        // All text since the block opened is still in line, because nothing
                        // flushes while _bgIdx is set. That text becomes the block's centered
                        // label with the pending color.
                        var bgItem = _items[_bgIdx];
                        var bgText = line.ToString().Trim();
                        if (bgText.Length > 0) { bgItem.Text = bgText; bgItem.Color = _font; }
                        line.Clear(); _font = null;
                        _items[_bgIdx] = bgItem; _bgIdx = -1;
                    }
                }
                if (_panIdx >= 0 && name == _panTag)
                {
                    if (!closing) _panDepth++;
                    else if (--_panDepth == 0)
                    {
                        // Text still pending inside the panel is emitted first, so it falls within
                        // the range the panel covers.
                        Flush(line);
                        var panItem = _items[_panIdx];
                        // Exclusive end. Example: a panel at index 3 that closes when 7 items
                        // exist gets PanelEnd 7, which covers items 4 to 6.
                        panItem.PanelEnd = _items.Count;
                        _items[_panIdx] = panItem; _panIdx = -1;
                    }
                }

                // ---- 背景皮肤块：带 background 图的 <td>/<table> ----
                // 没有 height：当作页面背景边框，铺满其中的各行（由 PanelEnd 记录覆盖范围）；
                // 有 height：画成一整块皮肤，里面的文字作为标签居中显示在皮肤上。
                if (name == "td" || name == "table")
                {
                    // Only one panel is open at a time, and none starts inside a skin block. A
                    // skin block with a height can still open inside a panel.
                    if (!closing && _bgIdx < 0 && _panIdx < 0 && attrs.ContainsKey("background") && !attrs.ContainsKey("height"))
                    {
                        Flush(line);  // 像 <tr> 一样强制换行
                        // A missing or unparsable width gives 0, which OnGUI treats as the full
                        // inner width.
                        if (!float.TryParse(attrs.TryGetValue("width", out var wsf) ? wsf : "", out var fw)) fw = 0f;
                        _items.Add(new Item { Img = attrs["background"], ImgW = fw, Row = -1, Bg = true, PanelEnd = -1 });
                        _panIdx = _items.Count - 1; _panTag = name; _panDepth = 1;
                        continue;
                    }
                    if (!closing && _bgIdx < 0 && attrs.TryGetValue("background", out var bg))
                    {
                        Flush(line);  // 像 <tr> 一样强制换行
                        // The defaults are 256 by 20. A value that fails to parse leaves 0,
                        // because TryParse zeroes its out argument; OnGUI then draws the block 64
                        // wide and 20 high.
                        float.TryParse(attrs.TryGetValue("width", out var ws) ? ws : "256", out var bw);
                        float.TryParse(attrs.TryGetValue("height", out var hs) ? hs : "20", out var bh);
                        _items.Add(new Item { Img = bg, ImgW = bw, ImgH = bh, Row = -1, Bg = true, Center = true });
                        // While _bgIdx is set, every later tag is ignored except the center count
                        // and this block's own tag, so the block's contents collapse into one
                        // label.
                        _bgIdx = _items.Count - 1; _bgTag = name; _bgDepth = 1;
                        continue;
                    }
                }

                // 同一行（同一 tr）里的按钮横排，按钮的 width/height 决定按钮大小。
                // 写进 Row；Draw 阶段把同一行的按钮排成一排。
                if (_bgIdx < 0)
                {
                // An opening tr starts a new line and a new button row number; a closing tr falls
                // through to the line-break branch below.
                if (name == "tr" && !closing) { Flush(line); _row++; }
                else if (name == "img" && attrs.TryGetValue("src", out var src))
                {
                    Flush(line);
                    // A missing or bad width or height gives 0. OnGUI then uses 64 for both, and
                    // caps any given height at 160.
                    if (!float.TryParse(attrs.TryGetValue("width", out var ws) ? ws : "0", out var iw)) iw = 0;
                    if (!float.TryParse(attrs.TryGetValue("height", out var hs) ? hs : "0", out var ih)) ih = 0;
                    _items.Add(new Item { Img = src, ImgW = iw, ImgH = ih, Row = -1 });
                }
                else if (name == "br" || name == "br1" || name == "p" || name == "tr" || (closing && name == "center"))
                {
                    Flush(line);
                    // Only a closing center reaches this decrement, because inside skin blocks it
                    // is handled above.
                    if (closing && name == "center") _center = Mathf.Max(0, _center - 1);
                }
                else if (name == "a" && !closing && attrs.TryGetValue("action", out var ca))
                {
                    // Text before the link is emitted first, so the link stays on its own row. An
                    // a tag without an action is not a link, and its text stays in the normal
                    // line.
                    Flush(line);
                    link = ca; linkText.Clear();
                }
                else if (name == "a" && closing && link != null)
                {
                    // A link becomes a one-item button row; Row -1 keeps OnGUI from grouping it
                    // with its neighbours.
                    _items.Add(new Item { Text = linkText.ToString().Trim(), Action = link, Row = -1 });
                    link = null;
                }
                else if (name == "button" && attrs.TryGetValue("action", out var ba))
                {
                    Flush(line);
                    if (!float.TryParse(attrs.TryGetValue("width", out var bw) ? bw : "0", out var bw2)) bw2 = 0;
                    if (!float.TryParse(attrs.TryGetValue("height", out var bh) ? bh : "0", out var bh2)) bh2 = 0;
                    // Row ties the button to the current tr, so OnGUI lays out consecutive buttons
                    // from the same tr side by side. A button before any tr has Row 0 and stands
                    // alone.
                    _items.Add(new Item { Text = attrs.TryGetValue("value", out var bv) ? bv : "（按钮）",
                        Action = ba, Row = _row, BtnW = bw2, BtnH = bh2,
                        Back = attrs.TryGetValue("back", out var ck) ? ck : null,
                        Fore = attrs.TryGetValue("fore", out var kn) ? kn : null });
                }
                }
            }

            // Text after the last tag always goes to the line, even while a link is still open.
            line.Append(WebUtility.HtmlDecode(html.Substring(pos)));
            Flush(line);
            // A page that yields no items still shows a placeholder, so any non-empty html leaves
            // the dialog visible.
            if (_items.Count == 0) _items.Add(new Item { Text = "（空白页）", Row = -1 });
        }

        /// <summary>
        /// Emits the pending line as a text item that takes the current centering and color. It
        /// then clears the buffer and the color even when the line was blank, so a color set before
        /// a break is lost.
        /// </summary>
        void Flush(StringBuilder line)
        {
            var t = line.ToString().Trim();
            if (t.Length > 0) _items.Add(new Item { Text = t, Row = -1, Center = _center > 0, Color = _font });
            line.Clear(); _font = null;
        }
        /// <summary>
        /// Clearing the items hides the dialog at once; OnClose fires on every call, including from
        /// the window's close button.
        /// </summary>
        public void Close() { _items.Clear(); OnClose?.Invoke(); }

        void OnGUI()
        {
            // Area is zeroed so that an empty dialog no longer covers any screen region.
            if (_items.Count == 0) { Area = Rect.zero; return; }
            GUI.depth = -20;
            L2Gui.BeginFrame();
            float s = L2Gui.S;
            float vw = Screen.width / s, vh = Screen.height / s;
            // 普通对话框在移动端用更宽的版式且不走窗口布局；宽版（社区板）始终按窗口布局摆放
            bool mobile = !Wide && Application.isMobilePlatform;
            float dw = (Wide ? 780f : mobile ? 416f : 312f), dh = (Wide ? 600f : 410f);
            // Example on a 1280×720 virtual screen on desktop: width 312 and x = (1280 - 312) / 2
            // = 484; height 410 and y = max(6, (720 - 410) / 2 - 20) = 135. The - 20 in each clamp
            // keeps a 10-unit margin on very small screens.
            var rect = new Rect((vw - Mathf.Min(dw, vw - 20)) / 2, Mathf.Max(6, (vh - Mathf.Min(dh, vh - 20)) / 2 - 20), Mathf.Min(dw, vw - 20), Mathf.Min(dh, vh - 20));
            var r = mobile ? rect : L2Gui.Place(Wide ? "社区板" : "NPC对话", rect);
            L2Gui.Fill(new Rect(r.x + 3, r.y + 15, r.width - 6, r.height - 18), new Color(0.075f, 0.07f, 0.065f, 0.97f));
            bool close;
            var bodyRect = L2Gui.Window(r, Title, out close);
            L2Gui.Nine(new Rect(r.x + 5, r.y + 35, r.width - 10, r.height - 44), "GroupBox_DF", 6f);
            // 页面正文区（clip 留出滚动条位）
            bodyRect = new Rect(r.x + 10, r.y + 39, r.width - 18, r.height - 51);
            Area = L2Gui.Scr(r);  // 让面板吸收其他 GUI 的鼠标
            // Close returns before any content is drawn, since the item list is now empty.
            if (close) { Close(); return; }

            // The font size is in screen pixels, so text heights below are measured at inner * s
            // and divided back by s.
            float fs = Mathf.RoundToInt(11 * s);
            // The style is rebuilt only when a scale change alters the font size.
            if (_wrap == null || _wrap.fontSize != fs)
                _wrap = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = (int)fs,
                    padding = new RectOffset(0, 0, 0, 0), normal = { textColor = new Color(0.86f, 0.84f, 0.76f) } };
            // 14 units are kept free on the right for the 12-unit scrollbar.
            float inner = bodyRect.width - 14;

            // ---- 排版 ----
            var rows = new List<float>();       // 每个块高度
            // owners[i] is the first item of row i. A button group gives one row for several
            // items, and drawing relies on this to find where the group ends.
            var owners = new List<int>();       // 块里每行 → items 的下标
            for (int n = 0; n < _items.Count; n++)
            {
                var it = _items[n];
                owners.Add(n);
                // A closed panel takes no height. An unclosed one keeps PanelEnd -1 and falls
                // through as a skin block 22 high.
                if (it.PanelEnd > 0) { rows.Add(0); continue; }  // 0 高：背景块铺满下面的行
                if (it.Img != null) // 皮肤块按自身高度（有上限），普通图片默认 64
                    rows.Add(it.Bg ? Mathf.Min(it.ImgH > 0 ? it.ImgH : 20, 200) + 2
                                   : (it.ImgH > 0 ? Mathf.Min(it.ImgH, 160) : 64) + 6);
                else if (it.Action != null)
                {
                    int j = n + 1;  // 同 tr 的后续按钮横向堆叠
                    // Only buttons with Row > 0 are grouped, so links (Row -1) and buttons before
                    // the first tr each take a row of their own.
                    if (it.Row > 0) while (j < _items.Count && _items[j].Action != null && _items[j].Row == it.Row && _items[j].Img == null) j++;
                    float bh = 24;
                    // Row height is the tallest given button height, at least 24 and at most 30,
                    // plus 4. Example: heights 20 and 40 give max(24, 20, 30) + 4 = 34.
                    for (int k = n; k < j; k++) if (_items[k].BtnH > 0) bh = Mathf.Max(bh, Mathf.Min(_items[k].BtnH, 30));
                    // n jumps to the last grouped item, so the loop resumes after the group.
                    rows.Add(bh + 4); n = j - 1;
                }
                else
                    rows.Add(_wrap.CalcHeight(new GUIContent(it.Text), inner * s) / s + 4);
            }
            float total = 0; foreach (var h in rows) total += h;

            // 页面自己的滚动（滚动条在皮框右侧）
            var view = new Rect(bodyRect.x, bodyRect.y, bodyRect.width, bodyRect.height);
            // maxScroll is 0 when the content fits, which also hides the scrollbar.
            float maxScroll = Mathf.Max(0, total - view.height);
            // Input is handled before drawing, so this frame's wheel or drag already moves the
            // content.
            Scroll(L2Gui.Scr(view), maxScroll);

            // Coordinates inside the clip are relative to the view, so rows start at x 0 and ry
            // starts at minus the scroll offset.
            GUI.BeginClip(L2Gui.Scr(view));
            float ry = -_scrollY;
            for (int n = 0; n < owners.Count; n++)
            {
                int oi = owners[n]; var it = _items[oi]; float rh = rows[n];
                if (it.PanelEnd > 0)
                {
                    // The frame spans the following rows whose owning item comes before PanelEnd,
                    // with 2 extra units above and below. It is drawn before those rows, so their
                    // content sits on top.
                    float span = 0; for (int k = n + 1; k < owners.Count && owners[k] < it.PanelEnd; k++) span += rows[k];
                    float pw = it.ImgW > 0 ? Mathf.Min(it.ImgW, inner) : inner;
                    if (span > 0) L2Gui.Nine(new Rect((inner - pw) / 2, ry - 2, pw, span + 4), it.Img, 6f);
                    continue;  // 边框本身不占高度，里面的行照常排下去
                }
                // Rows wholly above or below the view are skipped but still advance ry.
                if (ry + rh >= 0 && ry <= view.height)
                {
                    if (it.Img != null) // 图片/皮肤块居中，块上的文字居中显示
                    {
                        var t = UiTex.Get(it.Img);
                        // Each missing name is logged only once, because HashSet.Add returns false
                        // for repeats.
                        if (t == null && _missLogged.Add(it.Img)) Log("对话框缺图：" + it.Img);
                        if (t == null && ShowMissing)
                            GUI.Label(L2Gui.Scr(new Rect(0, ry, inner, 16)), "缺图：" + it.Img, _wrap);
                        float pw = it.ImgW > 0 ? Mathf.Min(it.ImgW, inner) : 64;
                        // Removes the padding added to the row height during layout: 2 for skin
                        // blocks and 6 for images.
                        float ph = it.Bg ? rh - 2 : rh - 6;
                        var pr = new Rect((inner - pw) / 2, ry, pw, ph);
                        // The source size is the given width and height, or the texture's own size
                        // where either is 0, so a smaller page size crops the image rather than
                        // stretching it.
                        if (t != null) Crop(L2Gui.Scr(pr), t, it.ImgW > 0 ? it.ImgW : t.width, it.ImgH > 0 ? it.ImgH : t.height);
                        if (!string.IsNullOrEmpty(it.Text))
                            L2Gui.Center(pr, it.Text, it.Color ?? L2Gui.TextGray);
                    }
                    else if (it.Action != null)
                    {
                        // The first item index of the next row marks where this button group ends.
                        int bi = n + 1, bend = (bi < owners.Count ? owners[bi] : _items.Count);
                        int cols = bend - oi;
                        // 按钮宽度由页面给定，没给的平分整行；总宽超出时整体按比例缩小
                        float gap = 6f, bw = 0f;
                        // Example with inner 284 and three buttons of width 100: bw = 300 and the
                        // available width is 284 - 12 = 272, so shrink ≈ 0.907, each button is ≈
                        // 90.7 wide, and bx = 0. Buttons without a width share the row equally, or
                        // get 200 when alone.
                        for (int j = oi; j < bend; j++) bw += _items[j].BtnW > 0 ? _items[j].BtnW : cols == 1 ? 200 : (inner - (cols - 1) * gap) / cols;
                        float shrink = Mathf.Min(1f, (inner - (cols - 1) * gap) / Mathf.Max(1, bw));
                        float bx = (inner - (bw * shrink + (cols - 1) * gap)) / 2;
                        for (int j = 0; j < cols; j++)
                        {
                            var bit = _items[oi + j];
                            float cw = (bit.BtnW > 0 ? bit.BtnW : cols == 1 ? 200f : (inner - (cols - 1) * 6) / cols) * shrink;
                            var br = new Rect(bx, ry + 2, cw, rh - 4); bx += cw + gap;
                            bool hit;
                            Texture2D wp = string.IsNullOrEmpty(bit.Back) ? null : UiTex.Get(bit.Back);
                            if (wp != null)
                            {
                                // Pressed is computed only during Repaint, from the held left
                                // mouse button rather than from a GUI event.
                                bool pressed = Event.current.type == EventType.Repaint && L2Gui.Scr(br).Contains(Event.current.mousePosition) && Input.GetMouseButton(0);
                                var fg = string.IsNullOrEmpty(bit.Fore) ? null : UiTex.Get(bit.Fore);
                                // The unpressed button gets a 2-unit dark strip under its bottom
                                // edge as a shadow.
                                if (!pressed) L2Gui.Fill(new Rect(br.x + 5, br.yMax, br.width - 10, 2), new Color(0f, 0f, 0f, 0.45f));
                                ButtonTex(L2Gui.Scr(br), pressed ? wp : (fg ?? wp));  // 未按下时有前景图就画前景
                                var lr = pressed ? new Rect(br.x + 1, br.y + 1, br.width, br.height) : br;  // 按下时文字下沉 1px
                                var blab = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = _wrap.fontSize, padding = new RectOffset(0, 0, 0, 0) };
                                blab.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
                                // A dark copy offset by 0.8 serves as a text shadow, and the label
                                // itself is drawn on top.
                                GUI.Label(L2Gui.Scr(new Rect(lr.x + 0.8f, lr.y + 0.8f, lr.width, lr.height)), bit.Text, blab);
                                blab.normal.textColor = pressed ? new Color(0.85f, 0.82f, 0.72f) : new Color(0.97f, 0.94f, 0.85f);
                                GUI.Label(L2Gui.Scr(lr), bit.Text, blab);
                                hit = L2Gui.Hit(L2Gui.Scr(br), false);
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(bit.Back) && _missLogged.Add(bit.Back)) Log("对话框缺按钮图：" + bit.Back);
                                // Without a loadable back texture the generic button is used.
                                hit = L2Gui.Button(br, bit.Text);
                            }
                            // A press that turned into a drag-scroll does not trigger the action;
                            // _dragged stays set until the next mouse down inside the view.
                            if (hit && !_dragged) { var ac = bit.Action; OnAction?.Invoke(ac); }
                        }
                    }
                    else
                    {
                        var st = _wrap;
                        if (it.Center || it.Color.HasValue)
                        {
                            // A copy is made so the shared _wrap style keeps its defaults for
                            // other rows.
                            st = new GUIStyle(_wrap);
                            if (it.Center) st.alignment = TextAnchor.UpperCenter;
                            if (it.Color.HasValue) st.normal.textColor = it.Color.Value;
                        }
                        GUI.Label(L2Gui.Scr(new Rect(0, ry, inner, rh)), it.Text, st);
                    }
                }
                ry += rh;
            }
            GUI.EndClip();

            // 滚动条
            if (maxScroll > 0)
            {
                float sb = 12f;  // 滚动条宽 12px，上下各一个 12px 的按钮
                var backRect = new Rect(view.xMax - sb, view.y, sb, 12);
                var downRect = new Rect(view.xMax - sb, view.yMax - 12, sb, 12);
                // The track fills the gap between the two 12-unit arrow buttons.
                var track = new Rect(view.xMax - sb, backRect.yMax, sb, downRect.y - backRect.yMax);
                var trackS = L2Gui.Scr(track);
                var back = UiTex.Get("SCROLLBAR.ScrollBarBack");
                if (back != null) GUI.DrawTexture(trackS, back, ScaleMode.StretchToFill, true);
                else L2Gui.Fill(track, new Color(0, 0, 0, 0.4f));   // 没有滚动条底图时用半透明底色
                L2Gui.Tex(backRect, "SCROLLBAR.ScrollBarUpBtn"); L2Gui.Tex(downRect, "SCROLLBAR.ScrollBarDownBtn");  // 上下按钮
                // Each arrow click moves 30 units, clamped to 0..maxScroll.
                if (L2Gui.Hit(L2Gui.Scr(backRect))) _scrollY = Mathf.Max(0, _scrollY - 30);
                if (L2Gui.Hit(L2Gui.Scr(downRect))) _scrollY = Mathf.Min(maxScroll, _scrollY + 30);
                // 滑块：上下两端各 4px，中间拉伸
                float thumb = Mathf.Clamp(view.height / total, 0.1f, 1);
                // Example: a view 359 high showing a total of 718 gives thumb 0.5, and a track of
                // 359 - 24 = 335 gives th = 167.5. The thumb is never shorter than 18.
                float th = Mathf.Max(18f, track.height * thumb);
                // maxScroll > 0 here, so the division is defined; the thumb slides from the track
                // top at scroll 0 to the track bottom at maxScroll.
                var sy = new Rect(track.x, track.y + (track.height - th) * (_scrollY / maxScroll), sb, th);
                L2Gui.Tex(new Rect(sy.x, sy.y, sb, 4), "SCROLLBAR.SliderBarTop");
                L2Gui.Tex(new Rect(sy.x, sy.y + 4, sb, th - 8), "SCROLLBAR.SliderBarCenter");
                L2Gui.Tex(new Rect(sy.x, sy.yMax - 4, sb, 4), "SCROLLBAR.SliderBarBottom");
            }
        }

        // 只画贴图左上角 w×h 的部分（超过贴图尺寸时画整张）
        static void Crop(Rect dst, Texture2D t, float w, float h)
        {
            // The UV origin is at the bottom left, so a y of 1 - uh picks the top part. Example: a
            // 256×64 texture with w 128 and h 32 gives (0, 0.5, 0.5, 0.5), the top-left quarter.
            float uw = Mathf.Clamp01(w / Mathf.Max(1, t.width)), uh = Mathf.Clamp01(h / Mathf.Max(1, t.height));
            GUI.DrawTextureWithTexCoords(dst, t, new Rect(0, 1 - uh, uw, uh));
        }

        /// <summary>按钮皮肤：取贴图不透明区域按高度缩放，宽度不合时两端保持原样、中段横向拉伸。</summary>
        static void ButtonTex(Rect dst, Texture2D t)
        {
            // o is the opaque region in pixels measured from the top, hence the 1 - (o.y +
            // o.height) / H flip in u.
            var o = UiTex.Opaque(t);
            float W = t.width, H = t.height;
            // s scales the opaque height to the destination height, and ow is the scaled opaque
            // width.
            float s = dst.height / Mathf.Max(1, o.height);
            float ow = o.width * s;
            // When stretching, the caps keep at most 6 source pixels or a quarter of the width;
            // when shrinking, at most 14 or half.
            float end = ow < dst.width ? Mathf.Min(o.width * 0.25f, 6f) : Mathf.Min(o.width * 0.5f, 14f);  // 两端保留的源宽
            float cap = end * s;
            Func<float, float, Rect> u = (x, w) => new Rect(x / W, 1 - (o.y + o.height) / H, w / W, o.height / H);
            if (Mathf.Abs(dst.width - ow) <= 2 || dst.width < cap * 2)  // 宽度相近或太窄：整图画进去
            { GUI.DrawTextureWithTexCoords(dst, t, u(o.x, o.width)); return; }
            GUI.DrawTextureWithTexCoords(new Rect(dst.x, dst.y, cap, dst.height), t, u(o.x, end));
            // The middle slice takes the remaining source width and is stretched over whatever
            // space the caps leave.
            GUI.DrawTextureWithTexCoords(new Rect(dst.x + cap, dst.y, dst.width - cap * 2, dst.height), t, u(o.x + end, o.width - end * 2));
            GUI.DrawTextureWithTexCoords(new Rect(dst.xMax - cap, dst.y, cap, dst.height), t, u(o.x + o.width - end, end));
        }

        // ---- 滚动 ----
        void Scroll(Rect sv, float maxScroll)
        {
            // Works on the current GUI event on each call. The clamp at the end runs for every
            // event, so a shorter page pulls the offset back into range.
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && sv.Contains(e.mousePosition))
            { _scrollY += e.delta.y * 12; e.Use(); }
            else if (e.type == EventType.MouseDown && sv.Contains(e.mousePosition))
            { _dragY = e.mousePosition.y; _dragged = false; }
            else if (e.type == EventType.MouseDrag && _dragY >= 0)
            {
                // 拖动超过 4 个 UI 单位才算拖动（此后松开不触发按钮）
                float d = e.mousePosition.y - _dragY;
                // Past the threshold the offset moves opposite to the pointer by the screen delta
                // divided by S, and the anchor resets so each event adds only its own movement. A
                // mouse up is read through rawType, so the drag ends even when another control has
                // used the event.
                if (Mathf.Abs(d) > 4 * L2Gui.S || _dragged) { _dragged = true; _scrollY -= d / L2Gui.S; _dragY = e.mousePosition.y; e.Use(); }
            }
            else if (e.rawType == EventType.MouseUp) _dragY = -1;
            _scrollY = Mathf.Clamp(_scrollY, 0, maxScroll);
        }

        /// <summary>
        /// Names already reported through Log, kept for the life of the component.
        /// </summary>
        readonly HashSet<string> _missLogged = new HashSet<string>();
        /// <summary>
        /// A no-op by default; the owner can assign a logger for missing textures.
        /// </summary>
        public Action<string> Log = _ => { };
        /// <summary>
        /// -1 means no skin block or panel is open; otherwise it is the index of that item in
        /// _items.
        /// </summary>
        int _bgIdx = -1, _panIdx = -1;
        int _bgDepth, _panDepth;
        /// <summary>
        /// Lower-cased name (td or table) of the tag that opened the block, matched against later
        /// tags to find its close.
        /// </summary>
        string _bgTag, _panTag;
        GUIStyle _wrap;
        /// <summary>
        /// Scroll offset in UI units, reset by Show and clamped by Scroll to 0..maxScroll.
        /// </summary>
        float _scrollY;
        /// <summary>
        /// -1 when no press started inside the view; _dragged marks that the current press moved
        /// past the drag threshold.
        /// </summary>
        float _dragY = -1; bool _dragged;
    }
}
