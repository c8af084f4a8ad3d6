/*
 * Two windows are drawn each frame through L2Gui: a board window, which shows server-sent html
 * pages under seven tabs, and a bookmark window, which lists saved locations and edits them.
 * Neither window judges anything itself. Clicks, tab choices and form submissions go out through
 * the Action fields that the owner assigns. Each Draw first zeroes ScreenRect and sets it again
 * only while the window is open and drawn. Text entry goes through TextBox under a per-window key
 * prefix, and leaving a window or form releases that prefix.
 */
using System;
using L2.UI.Common;
using L2.UI.Html;
using UnityEngine;

namespace L2.UI.Windows;

/// <summary>
/// 社群（布告栏）：首页 / 商店 / 状态大师 / 传送 / 转职 / 服务 / 个人柜 七分页。
/// 页面内容由服务器的 html 送达后渲染在页框里，点击回发。
/// 沿用 L2Gui 惯例：仅转发不判断对不对。
/// </summary>
public sealed class BoardWnd
{
    public bool Open;
    public Rect ScreenRect;
    public Action<string> OnAction;
    public Action<string> Log = _ => { };

    private readonly L2HtmlPage _page = new() { Id = "布告栏" };
    private int _tab;
    /// <summary>
    /// -1 means nothing has been loaded yet; Show compares incoming serials against this value.
    /// </summary>
    private int _serial = -1;

    public BoardWnd()
    {
        // The lambdas read OnAction and Log when they fire, so the owner can assign those fields
        // after construction.
        _page.OnAction = a => OnAction?.Invoke(a);
        _page.Log = s => Log(s);
    }

    /// <summary>html 到货：装进页面。</summary>
    public void Show(string html, string[] links, int serial)
    {
        // Calling Show(html, links, 5) twice leaves the page untouched the second time and does
        // not reopen a closed window unless Close has reset the serial.
        if (serial == _serial) return;
        _serial = serial;
        _page.Load(html);
        Open = true;
    }

    public void Close()
    {
        Open = false;
        // Nothing is on show any more, so the next page loads whatever its serial (a new session
        // counts its serials from the start again).
        _serial = -1;
        TextBox.Release("布告栏.");
    }

    private static readonly string[] Tabs = { "首页", "商店", "状态大师", "传送", "转职", "服务", "个人柜" };
    /// <summary>各分页对应的 _bbs 命令。</summary>
    private static readonly string[] TabCmd =
    {
        "bypass _bbshome", "bypass _bbsgetfav", "bypass _bbslink",
        "bypass _bbsloc", "bypass _bbsclan", "bypass _bbsmemo", "bypass _bbsmail",
    };

    /// <summary>按屏高 70% 放大（不小于 1、不超过目前缩放），手机上按 93% 屏高；
    /// 绘制完还原缩放。</summary>
    public void Draw()
    {
        ScreenRect = Rect.zero;
        if (!Open) return;
        float old = L2Gui.S;
        // With a screen height of 1080 and a current scale of 1.2, 1080*0.7/578 ≈ 1.31 is clamped
        // to 1.2. On mobile the clamp is overridden, and 1080*0.93/578 ≈ 1.74 is used.
        float h0 = Mathf.Clamp(Screen.height * 0.7f / 578f, 1f, old);
        if (Application.isMobilePlatform) h0 = Screen.height * 0.93f / 578f;
        L2Gui.S = h0;
        // The finally block restores the shared scale even when DrawInner throws or returns early
        // after a close.
        try
        {
            DrawInner();
        }
        finally
        {
            L2Gui.S = old;
        }
    }

    private void DrawInner()
    {
        float uw = Screen.width / L2Gui.S, uh = Screen.height / L2Gui.S;
        // Sizes are in scaled units: the window is capped at 784x578 and kept 8 units inside the
        // screen.
        float w = Mathf.Min(784f, uw - 8f), h = Mathf.Min(578f, uh - 8f);
        Rect r = L2Gui.Place("布告栏", new Rect((uw - w) / 2f, Mathf.Max(4f, (uh - h) / 2f), w, h));
        // 不透明暗底，略小于窗框内缘。
        L2Gui.Fill(new Rect(r.x + 3, r.y + 15, r.width - 6, r.height - 18),
                   new Color(0.06f, 0.055f, 0.05f, 0.98f));
        L2Gui.Window(r, "布告栏", out bool close);
        ScreenRect = L2Gui.Scr(r);
        // Returning here keeps the tabs and page from drawing on the frame in which the window
        // closes.
        if (close) { Close(); return; }

        // 首页/商店/状态大师/传送/转职/服务/个人柜 七分页。
        const float tabH = 23;
        // For a 784-wide window, (784-14)/7 = 110, which is capped to 108 per tab.
        float tw = Mathf.Min(108f, (r.width - 14f) / Tabs.Length);
        for (int i = 0; i < Tabs.Length; i++)
            if (L2Gui.Tab(new Rect(r.x + 7 + i * tw, r.y + 31, tw - 2, tabH), Tabs[i], _tab == i))
            {
                _tab = i;
                // The highlight moves to the clicked tab at once; the page changes only when the
                // server answers through Show.
                OnAction?.Invoke(TabCmd[i]);
            }
        // 分页行与正文之间的细线。
        L2Gui.Fill(new Rect(r.x + 4, r.y + 55, r.width - 8, 1), new Color(0.45f, 0.42f, 0.35f, 0.8f));

        // 页面正文区。
        Rect body = new(r.x + 4, r.y + 58, r.width - 8, r.height - 64);
        // 边框外拉 1px。
        L2Gui.Nine(new Rect(body.x - 1, body.y - 1, body.width + 2, body.height + 2), "GroupBox_DF", 6);
        _page.Draw(new Rect(body.x + 4, body.y + 3, body.width - 6, body.height - 6));
    }
}

/// <summary>
/// 自由传送（我的传送）。独立窗口，放在屏幕中线右侧；
/// 操作经回调转发。名字/标签用文本框输入，确定后提交。
/// </summary>
public sealed class BookmarkWnd
{
    public bool Open;
    public Rect ScreenRect;
    /// <summary>储存目前位置：(名, 标签)。</summary>
    public Action<string, string> OnSave;
    /// <summary>覆盖更新：(码, 名, 图号, 标签)。</summary>
    public Action<int, string, int, string> OnModify;
    public Action<int> OnTeleport;
    public Action<int> OnDelete;

    /// <summary>
    /// This is the index of the first visible row of the list.
    /// </summary>
    private int _row;
    /// <summary>
    /// This index into b.List is -1 when nothing is selected.
    /// </summary>
    private int _sel = -1;
    /// <summary>
    /// This is the selection index armed by a first click on delete; -1 means disarmed.
    /// </summary>
    private int _delArm = -1;
    private int _mode; // 0 一览, 1 储存, 2 改名
    private string _name = "";
    private string _tag = "";

    public void Draw(L2.State.Bookmarks.BookmarkState b)
    {
        ScreenRect = Rect.zero;
        if (!Open || b == null) return;
        float uw = Screen.width / L2Gui.S;
        // 放在屏幕中线右侧。
        Rect r = L2Gui.Place("自由传送", new Rect(Mathf.Max(0f, uw / 2f + 20f), 60f, 260f, 340f));
        L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6),
                   new Color(0.07f, 0.07f, 0.08f, 1f));
        Rect outer = r;
        r = L2Gui.Window(r, "我的传送", out bool close);
        ScreenRect = L2Gui.Scr(outer);
        if (close)
        {
            Open = false;
            _mode = 0;
            TextBox.Release("自由传送.");
            return;
        }

        L2Gui.Label(new Rect(r.x + 2, r.y, r.width, 14),
                    $"已存 {b.List.Count}／{b.Slots} 格",
                    L2Gui.TextGray);

        // 名单：滚动一览，点击选中。
        Rect box = new(r.x, r.y + 18, r.width, 190);
        L2Gui.Nine(box, "GroupBox.GroupBox_DF", 3);
        int rows = (int)((box.height - 4) / 20f);
        // With 12 entries and (190-4)/20 → 9 rows, _row stays within 0..3. This clamp also bounds
        // the ▲/▼ changes on the next frame.
        _row = Mathf.Clamp(_row, 0, Mathf.Max(0, b.List.Count - rows));
        for (int k = 0; k < rows && _row + k < b.List.Count; k++)
        {
            int i = _row + k;
            var bm = b.List[i];
            Rect row = new(box.x + 3, box.y + 2 + k * 20f, box.width - 22, 19);
            if (i == _sel) L2Gui.Fill(row, new Color(0.35f, 0.3f, 0.18f, 0.45f));
            L2Gui.Label(new Rect(row.x + 4, row.y + 2, row.width - 4, 14),
                        bm.Name + (bm.Tag != "" ? "  [" + bm.Tag + "]" : ""), L2Gui.TextWhite);
            L2Gui.TipSource(row, bm.Name, new[] { bm.Tag, $"座标 {bm.X}, {bm.Y}, {bm.Z}" });
            if (L2Gui.Hit(L2Gui.Scr(row)))
            {
                _sel = i;
                _delArm = -1;
            }
        }
        if (b.List.Count > rows)
        {
            if (L2Gui.Button(new Rect(box.xMax - 17, box.y + 2, 15, 15), "▲")) _row--;
            if (L2Gui.Button(new Rect(box.xMax - 17, box.yMax - 17, 15, 15), "▼")) _row++;
        }

        // _sel can outlive a shrinking list, so an out-of-range index yields no selection.
        var sel = _sel >= 0 && _sel < b.List.Count ? b.List[_sel] : null;
        float ty = box.yMax + 6;

        if (_mode != 0)
        {
            L2Gui.Label(new Rect(r.x + 2, ty + 2, 40, 14), "名字", L2Gui.TextGray);
            _name = TextBox.Draw(new Rect(r.x + 42, ty, r.width - 42, 18), "自由传送.名字", _name, 32);
            L2Gui.Label(new Rect(r.x + 2, ty + 26, 40, 14), "标签", L2Gui.TextGray);
            _tag = TextBox.Draw(new Rect(r.x + 42, ty + 24, r.width - 42, 18), "自由传送.标签", _tag, 4);
            // A name that is blank after trimming makes the confirm do nothing, and the form stays
            // open.
            if (L2Gui.Button(new Rect(r.x, ty + 50, 70, 24), "确定") && _name.Trim() != "")
            {
                if (_mode == 1) OnSave?.Invoke(_name.Trim(), _tag.Trim());
                else if (sel != null) OnModify?.Invoke(sel.Id, _name.Trim(), sel.Icon, _tag.Trim());
                _mode = 0;
                TextBox.Release("自由传送.");
            }
            if (L2Gui.Button(new Rect(r.x + 76, ty + 50, 70, 24), "取消")) { _mode = 0; TextBox.Release("自由传送."); }
            // Returning here hides the list action buttons while the form is open.
            return;
        }

        if (L2Gui.Button(new Rect(r.x, ty, 76, 24), "传送") && sel != null) OnTeleport?.Invoke(sel.Id);
        if (L2Gui.Button(new Rect(r.x + 82, ty, 76, 24), "储存目前位置")) { _mode = 1; _name = ""; _tag = ""; }
        ty += 30;
        if (L2Gui.Button(new Rect(r.x, ty, 76, 24), "改名") && sel != null) { _mode = 2; _name = sel.Name; _tag = sel.Tag; }
        // Deleting takes two clicks. The first arms the current selection and relabels the button,
        // and the second fires OnDelete. Clicking any row disarms it again.
        if (L2Gui.Button(new Rect(r.x + 82, ty, 76, 24), _delArm == _sel && sel != null ? "确定删除？" : "删除")
            && sel != null)
        {
            if (_delArm == _sel) { OnDelete?.Invoke(sel.Id); _sel = -1; _delArm = -1; }
            else _delArm = _sel;
        }
    }
}
