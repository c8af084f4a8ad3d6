/*
 * Draws the friend list window and the friend-invite prompt. Draw shows a sorted, scrollable list
 * built from FriendState and keeps one selected name. Its bottom area switches between three
 * modes: plain buttons, an add-by-name input and a private-message input. Actions leave through
 * OnInvite, OnDelete and OnSend. DrawAsk is independent of Open: it draws whenever InviteFrom is
 * non-empty and reports the choice through OnAnswer. Both methods set their rect to zero first, so
 * the rect is zero while hidden.
 */
using UnityEngine;
using L2.State.Friends;
using L2.UI.Common;

namespace L2.UI.Windows {

// 好友名单：一张小表（名字 + 在线），点“加入”在下面输名字；
// 有人邀你当好友 → 弹一个同意/拒绝。
public sealed class FriendWnd {
    public bool Open;
    public System.Func<int, string> ClassName = _ => "";
    public System.Action<string> OnInvite, OnDelete;
    public System.Action<string, string> OnSend;            // 对谁 / 话
    public Rect ScreenRect, AskRect;
    public System.Action<bool> OnAnswer;

    /// <summary>
    /// Holds a name rather than a row index, so the highlight follows the friend when the sorted
    /// order changes.
    /// </summary>
    private string _sel;
    private int _mode;                  // 0 列表 1 加人 2 发讯
    private string _input = "";
    /// <summary>
    /// Index of the first visible row. It is clamped on every Draw, so the arrow buttons can push
    /// it out of range for one frame only.
    /// </summary>
    private int _row;

    public void Draw(FriendState f) {
        ScreenRect = Rect.zero;
        if (!Open || f == null) return;

        float SW = Screen.width / L2Gui.S;
        Rect w = L2Gui.Place("好友名单", new Rect(Mathf.Max(0, SW / 2 - 240 - 20), 60, 240, 330));
        L2Gui.Fill(new Rect(w.x + 3, w.y + 3, w.width - 6, w.height - 6), new Color(0.07f, 0.07f, 0.08f, 1));
        Rect r = L2Gui.Window(w, "好友名单", out bool cancel);
        ScreenRect = L2Gui.Scr(w);
        // Closing also returns to list mode and calls TextBox.Release with "好友.", the prefix of
        // the input box id used below.
        if (cancel) { Open = false; _mode = 0; TextBox.Release("好友."); return; }

        int online = 0;
        foreach (Friend fr in f.List) if (fr.Online) online++;
        L2Gui.Label(new Rect(r.x + 4, r.y, r.width, 14),
                    string.Format("好友 {0} 人（在线 {1}）", f.List.Count, online), L2Gui.TextGray);

        Rect tr = new Rect(r.x, r.y + 18, r.width, 196);
        L2Gui.Nine(tr, "GroupBox.GroupBox_DF", 3);
        // With the 196-unit table this gives (196 - 4) / 20 = 9 visible rows.
        int rows = Mathf.Max(1, (int)((tr.height - 4) / 20));
        // Sorts a copy, so the order of f.List is left untouched. Online friends come first, then
        // names in ordinal order.
        var list = new System.Collections.Generic.List<Friend>(f.List);
        list.Sort((a, b) => a.Online != b.Online ? (a.Online ? -1 : 1) : string.Compare(a.Name, b.Name, System.StringComparison.Ordinal));
        // For example, with 12 friends and 9 rows, _row stays within 0..3. With 5 friends it is
        // pinned to 0.
        _row = Mathf.Clamp(_row, 0, Mathf.Max(0, list.Count - rows));

        // 列表
        for (int i = 0; i < rows && _row + i < list.Count; i++) {
            Friend fr = list[_row + i];
            // The row stops 22 units short of the table's right edge to leave room for the scroll
            // arrows.
            Rect row = new Rect(tr.x + 3, tr.y + 2 + i * 20, tr.width - 22, 19);
            if (fr.Name == _sel) L2Gui.Fill(row, new Color(0.35f, 0.3f, 0.18f, 0.45f));
            L2Gui.Fill(new Rect(row.x + 4, row.y + 6, 7, 7), fr.Online ? new Color(0.35f, 0.85f, 0.4f) : new Color(0.35f, 0.35f, 0.35f));
            // A Level of 0 or less shows the name alone, without level or class.
            string cls = fr.Level > 0 ? string.Format("  Lv{0} {1}", fr.Level, ClassName(fr.ClassId)) : "";
            L2Gui.Label(new Rect(row.x + 16, row.y + 2, row.width - 16, 14), fr.Name + cls,
                        fr.Online ? L2Gui.TextWhite : L2Gui.TextGray);
            // Clicking a row only selects it; no callback runs.
            if (L2Gui.Hit(L2Gui.Scr(row))) _sel = fr.Name;
        }
        // The arrows appear only when there are more friends than visible rows.
        if (list.Count > rows) {
            if (L2Gui.Button(new Rect(tr.xMax - 17, tr.y + 2, 15, 15), "▲")) _row--;
            if (L2Gui.Button(new Rect(tr.xMax - 17, tr.yMax - 17, 15, 15), "▼")) _row++;
        }

        float by = tr.yMax + 6;
        if (_mode != 0) {
            L2Gui.Label(new Rect(r.x + 2, by, r.width, 14), _mode == 1 ? "要加的角色名字：" : "私讯给 " + _sel + "：", L2Gui.TextGray);
            _input = TextBox.Draw(new Rect(r.x, by + 16, r.width, 18), "好友.输入", _input, _mode == 1 ? 16 : 200);
            // Whitespace-only input is ignored. An invite sends the trimmed name, but a message is
            // sent as typed.
            if (L2Gui.Button(new Rect(r.x, by + 40, 70, 24), "送出") && _input.Trim() != "") {
                if (_mode == 1) OnInvite?.Invoke(_input.Trim()); else OnSend?.Invoke(_sel, _input);
                _input = ""; _mode = 0;
            }
            if (L2Gui.Button(new Rect(r.x + 76, by + 40, 70, 24), "取消")) { _input = ""; _mode = 0; }
        } else {
            if (L2Gui.Button(new Rect(r.x, by, 70, 24), "加入")) { _mode = 1; _input = ""; }
            // Delete and message both need a selection. Delete also clears the selection.
            if (L2Gui.Button(new Rect(r.x + 76, by, 70, 24), "删除") && _sel != null) { OnDelete?.Invoke(_sel); _sel = null; }
            if (L2Gui.Button(new Rect(r.x + 152, by, 70, 24), "私讯") && _sel != null) { _mode = 2; _input = ""; }
            if (_sel != null) L2Gui.Label(new Rect(r.x + 2, by + 30, r.width, 14), "选中：" + _sel, L2Gui.TextGold);
        }
    }

    // 有人邀你当好友时弹的一条
    public void DrawAsk(FriendState f) {
        AskRect = Rect.zero;
        if (f == null || string.IsNullOrEmpty(f.InviteFrom)) return;
        float SW = Screen.width / L2Gui.S, SH = Screen.height / L2Gui.S;
        // Centred horizontally and placed at 35% of the scaled screen height.
        Rect w = new Rect((SW - 240) / 2, SH * 0.35f, 240, 96);
        L2Gui.Box(w, 20);
        AskRect = L2Gui.Scr(w);
        L2Gui.Center(new Rect(w.x, w.y + 14, w.width, 18), f.InviteFrom + " 想加你为好友", L2Gui.TextWhite);
        if (L2Gui.Button(new Rect(w.x + 24, w.y + 56, 84, 24), "同意")) OnAnswer?.Invoke(true);
        if (L2Gui.Button(new Rect(w.xMax - 108, w.y + 56, 84, 24), "拒绝")) OnAnswer?.Invoke(false);
    }
}

}
