/*
 * Draws the henna NPC window from HennaState as two pages: a scrollable list of symbols that can
 * be drawn or removed, and a detail page shown whenever h.Detail is non-null. Clicking a row only
 * calls OnPick with its symbol. On the detail page, 确定 calls OnConfirm and 上一步 clears Detail to go
 * back to the list. Names, icons and descriptions come from the Info and ItemName delegates, whose
 * defaults return empty strings, so each label falls back to a number. Most rects are looked up by
 * window and control name through L2Gui.L, with fixed offsets from the window rect used when a
 * lookup gives a zero width.
 */
using System;
using UnityEngine;
using L2.State.Henna;
using L2.UI.Common;

namespace L2.UI.Windows {

// 纹样师 NPC 那张窗：先列能画（或能去除）的纹样，点哪个进详情看染料需求 / 能力变化。
public sealed class HennaWnd {
    /// <summary>
    /// Returns name, icon key and description for a symbol. An empty Name or Icon makes the drawing
    /// code use its fallbacks.
    /// </summary>
    public System.Func<int, (string Name, string Icon, string Desc)> Info = _ => ("", "", "");
    public System.Func<int, string> ItemName = _ => "";
    public Rect ScreenRect;
    public System.Action<int> OnPick;       // 选一个纹样（值是要盖在身上的那个）
    public System.Action<int> OnConfirm;    // 确定画 / 去除
    public System.Action OnClose;

    /// <summary>
    /// Layout window names passed to L2Gui.TopSize and L2Gui.L.
    /// </summary>
    private const string WL = "HennaListWnd", WI = "HennaInfoWnd";
    private int _row;

    /// <summary>
    /// Indexed by the same positions as HennaDetail.Before and After.
    /// </summary>
    private static readonly string[] StatName = { "智力", "力量", "体质", "精神", "敏捷", "智慧" };

    public void Draw(HennaState h) {
        ScreenRect = Rect.zero;
        if (h == null || !h.Open) return;

        float SW = Screen.width / L2Gui.S;
        // Takes the size from the WL layout, defaulting to 273×363.
        Vector2 sz = L2Gui.TopSize(WL, new Vector2(273, 363));
        Rect w = L2Gui.Place("纹样", new Rect(Mathf.Max(0, SW / 2 - sz.x - 20), 50, sz.x, sz.y));
        L2Gui.Fill(new Rect(w.x + 3, w.y + 3, w.width - 6, w.height - 6), new Color(0.07f, 0.07f, 0.08f, 1));
        L2Gui.Window(w, h.RemoveMode ? "去除纹样" : "纹样清单", out bool cancel);
        ScreenRect = L2Gui.Scr(w);
        // Cancel only calls OnClose and returns; h.Open is not changed here.
        if (cancel) { OnClose?.Invoke(); return; }

        // Once Detail is set, the detail page replaces the list entirely.
        if (h.Detail != null) { DrawInfo(w, h); return; }
        DrawList(w, h);
    }

    private void DrawList(Rect r, HennaState h) {
        // A width of zero or less from L2Gui.L counts as not found, and the fixed offset relative
        // to r is used instead.
        Rect P(string n, float x, float y, float wd, float ht) {
            Rect u = L2Gui.L(WL, n, r); return u.width > 0 ? u : new Rect(r.x + x, r.y + y, wd, ht);
        }
        L2Gui.Label(P("txtList", 13, 37, 245, 12), h.RemoveMode ? "可以去除的纹样" : "可以画的纹样（背包里要有染料）", L2Gui.TextGray);

        Rect tr = P("HennaListTreeBg", 6, 52, 261, 269);
        L2Gui.Nine(tr, "GroupBox.GroupBox_DF", 3);
        // With the default 269-unit table this gives (269 - 4) / 40 = 6 rows of 38 units plus a
        // 2-unit gap.
        int rows = Mathf.Max(1, (int)((tr.height - 4) / 40));
        _row = Mathf.Clamp(_row, 0, Mathf.Max(0, h.List.Count - rows));

        if (h.List.Count == 0)
            L2Gui.LabelCenter(new Rect(tr.x, tr.y + 20, tr.width, 16),
                              h.RemoveMode ? "身上没有纹样" : "背包里没有合用的染料", L2Gui.TextGray);

        for (int i = 0; i < rows && _row + i < h.List.Count; i++) {
            HennaEntry e = h.List[_row + i];
            Rect row = new Rect(tr.x + 4, tr.y + 3 + i * 40, tr.width - 24, 38);
            var inf = Info(e.Symbol);
            Rect ic = new Rect(row.x + 2, row.y + 2, 34, 34);
            // 图标：先按这纹样自己的图标，没有再退到染料图标
            Texture2D t = UiTex.Get(inf.Icon);
            // Falls back to the dye item's icon when the symbol has no icon texture.
            if (t == null) t = UiTex.ItemIcon(e.DyeItem);
            L2Gui.ItemCell(ic, t, 0, 0);
            L2Gui.Label(new Rect(row.x + 40, row.y + 3, row.width - 40, 14),
                        (inf.Name != "" ? inf.Name : "纹样 " + e.Symbol) + "  " + inf.Desc,
                        e.Allowed ? L2Gui.TextWhite : L2Gui.TextGray);
            L2Gui.Label(new Rect(row.x + 40, row.y + 20, row.width - 40, 14),
                        string.Format("染料 {0} 个　费用 {1:N0}", e.DyeCount, e.Fee) + (e.Allowed ? "" : "（职业不合）"),
                        L2Gui.TextGray);
            // Passes e.Symbol, the value the OnPick field describes.
            if (L2Gui.Hit(L2Gui.Scr(row))) OnPick?.Invoke(e.Symbol);
        }
        if (h.List.Count > rows) {
            if (L2Gui.Button(new Rect(tr.xMax - 18, tr.y + 2, 16, 16), "▲")) _row--;
            if (L2Gui.Button(new Rect(tr.xMax - 18, tr.yMax - 18, 16, 16), "▼")) _row++;
        }
        // The adena shown on the list page comes from HennaState, while the detail page uses
        // HennaDetail.Adena.
        Adena(P("txtAdena", 151, 334, 107, 17), h.Adena);
    }

    private void DrawInfo(Rect r, HennaState h) {
        // 先按 HennaInfoWndEquip 找槽位，找不到再用 HennaInfoWnd，都没有才用写死的坐标。
        Rect P(string n, float x, float y, float wd, float ht) {
            // Tries the HennaInfoWndEquip layout first, then WI, and only then the fixed
            // coordinates.
            Rect u = L2Gui.L("HennaInfoWndEquip", n, r);
            if (u.width <= 0) u = L2Gui.L(WI, n, r);
            return u.width > 0 ? u : new Rect(r.x + x, r.y + y, wd, ht);
        }
        HennaDetail d = h.Detail;
        var inf = Info(d.Symbol);
        L2Gui.Label(P("txtDyeInfo", 13, 37, 245, 12), "染料", L2Gui.TextHead);
        L2Gui.Nine(P("DyeBg", 6, 52, 261, 63), "GroupBox.GroupBox_DF", 3);
        L2Gui.ItemCell(P("textureDyeIconName", 18, 67, 32, 32), UiTex.ItemIcon(d.DyeItem), d.DyeCount, 0);
        string dn = ItemName(d.DyeItem);
        L2Gui.Label(P("txtDyeName", 59, 70, 200, 12), (dn != "" ? dn : "染料 " + d.DyeItem) + " ×" + d.DyeCount, L2Gui.TextWhite);
        L2Gui.Label(P("txtFee", 59, 86, 200, 12), (d.Remove ? "去除费用 " : "费用 ") + d.Fee.ToString("N0") + " 金币", L2Gui.TextGold);

        L2Gui.Label(P("txtTattooInfo", 13, 123, 245, 12), "纹样", L2Gui.TextHead);
        L2Gui.Nine(P("tatooBg", 6, 139, 261, 63), "GroupBox.GroupBox_DF", 3);
        Texture2D ti = UiTex.Get(inf.Icon);
        if (ti == null) ti = UiTex.ItemIcon(d.DyeItem);   // 没有纹样图标就退到染料图标
        L2Gui.ItemCell(P("textureTattooIconName", 18, 154, 32, 32), ti, 0, 0);
        L2Gui.Label(P("txtTattooName", 59, 156, 200, 12), inf.Name != "" ? inf.Name : "纹样 " + d.Symbol, L2Gui.TextWhite);
        L2Gui.Label(P("txtTattooAddName", 59, 173, 200, 12), inf.Desc, L2Gui.TextGray);

        // 能力变化：前 → 后，六格
        L2Gui.Label(P("txtVariation", 13, 211, 245, 12), "能力变化", L2Gui.TextHead);
        L2Gui.Nine(P("statusChangeBg", 6, 226, 261, 68), "GroupBox.GroupBox_DF", 3);
        // Reorders the stats so the left column reads 力量, 敏捷, 体质 and the right column reads 智力,
        // 智慧, 精神.
        int[] order = {1, 4, 2, 0, 5, 3};   // 力量 敏捷 体质 / 智力 智慧 精神
        for (int n = 0; n < 6; n++) {
            int i = order[n];
            // These positions ignore the layout lookup. For example, n = 4 lands in the right
            // column at x + 147, y + 248.
            float x = r.x + (n < 3 ? 14 : 147), y = r.y + 232 + n % 3 * 16;
            L2Gui.Label(new Rect(x, y, 48, 12), StatName[i], L2Gui.TextGray);
            L2Gui.Label(new Rect(x + 49, y, 24, 12), d.Before[i].ToString(), L2Gui.TextWhite);
            L2Gui.Label(new Rect(x + 75, y, 14, 12), "→", L2Gui.TextGray);
            // An increase shows light blue, a decrease shows red, and no change shows white.
            Color c = d.After[i] > d.Before[i] ? new Color(0.55f, 0.85f, 1) : d.After[i] < d.Before[i] ? new Color(1, 0.5f, 0.45f) : L2Gui.TextWhite;
            L2Gui.Label(new Rect(x + 89, y, 24, 12), d.After[i].ToString(), c);
        }
        Adena(P("txtHaveAdena", 150, 308, 107, 17), d.Adena);
        if (!d.Allowed) L2Gui.Label(new Rect(r.x + 14, r.y + 310, 130, 12), "职业不合，不能" + (d.Remove ? "去除" : "画"), new Color(1, 0.5f, 0.45f));

        // Clears Detail on the shared state object, so the next Draw shows the list again.
        if (L2Gui.Button(P("btnPrev", 52, 331, 84, 27), "上一步")) h.Detail = null;
        // 确定 does nothing when Allowed is false.
        if (L2Gui.Button(P("btnOK", 139, 331, 84, 27), "确定") && d.Allowed) OnConfirm?.Invoke(d.Symbol);
    }

    // 底行：左下角那只钱袋 + 右边金额
    private static void Adena(Rect a, long n) {
        L2Gui.Nine(a, "GroupBox.GroupBox_df_text", 3);
        L2Gui.Tex(new Rect(a.x - 22, a.y + 1, 18, 13), "Icon_DF_Common_Adena");
        L2Gui.Value(new Rect(a.x, a.y, a.width - 4, a.height), n.ToString("N0"), L2Gui.TextGold);
    }
}

}
