/*
 * Draws three immediate-mode panels that are called again on every GUI pass: a summoned-pet
 * window, a party-invite prompt and a pet-inventory panel that the pet window can host in its
 * third tab. Each panel keeps only small view state (selected tab, selected object id, scroll
 * rows, mode flag) and hands every player choice to the caller through its Action and Func fields,
 * so no game state changes here. Every Draw method sets its ScreenRect to Rect.zero first and
 * fills it in only when something is actually shown, so a hidden panel reports an empty rect.
 */
using System;
using L2.Data.L2text;
using L2.State.Items;
using L2.State.Pets;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>소환수 창. 소환수가 없으면 그리지 않음.</summary>
    public sealed class PetWnd
    {
        public bool Open;
        public Rect ScreenRect;
        public Action<int> OnAction;
        public Action<Rect> DrawInventory;   // 소환수 보관함
        /// <summary>
        /// Kept between frames, so the window reopens on the tab last chosen.
        /// </summary>
        private int _tab;                    // 0 정보 1 행동 2 보관함

        public void Draw(PetState pet)
        {
            // Cleared before any early return, so a closed window or a missing pet leaves an empty
            // rect.
            ScreenRect = Rect.zero;
            PetInfo p = pet?.Pet;
            if (!Open || p == null)
            {
                return;
            }

            var outer = L2Gui.Place("召唤界面", new Rect(200, 120, 262, 270));
            var r = L2Gui.Window(outer, "召唤界面", out bool x);
            // The close button returns before ScreenRect is filled in, so the rect stays zero on
            // the frame the window closes.
            if (x)
            {
                Open = false;
                return;
            }
            ScreenRect = L2Gui.Scr(outer);

            // y is a running cursor down the content area: 18 after the name line, 14 after each
            // gauge row, then a gap of 4 before the tabs.
            float y = r.y;
            L2Gui.Label(new Rect(r.x + 4, y, r.width, 16), $"Lv {p.Level}  {PartyWnd.PetName(p)}", L2Gui.TextWhite);
            y += 18;
            L2Gui.Label(new Rect(r.x + 4, y, 34, 13), "体力");
            L2Gui.Gauge(new Rect(r.x + 38, y, r.width - 42, 12), "HP", p.Hp, p.MaxHp, $"{p.Hp}/{p.MaxHp}");
            y += 14;
            L2Gui.Label(new Rect(r.x + 4, y, 34, 13), "魔力");
            L2Gui.Gauge(new Rect(r.x + 38, y, r.width - 42, 12), "MP", p.Mp, p.MaxMp, $"{p.Mp}/{p.MaxMp}");
            y += 14;
            // The fullness row is drawn only for Type 1 pets that report a positive MaxFed, and it
            // reuses the "CP" gauge style; other pets go straight to the tabs.
            if (p.Type == 1 && p.MaxFed > 0)
            {
                L2Gui.Label(new Rect(r.x + 4, y, 34, 13), "饱食");
                L2Gui.Gauge(new Rect(r.x + 38, y, r.width - 42, 12), "CP", p.Fed, p.MaxFed, $"{p.Fed}/{p.MaxFed}");
                y += 14;
            }
            y += 4;
            if (L2Gui.Tab(new Rect(r.x, y, 72, 22), "情报", _tab == 0))
            {
                _tab = 0;
            }
            if (L2Gui.Tab(new Rect(r.x + 74, y, 72, 22), "动作", _tab == 1))
            {
                _tab = 1;
            }
            // The inventory tab exists only for Type 1 with a DrawInventory delegate set;
            // otherwise a stored tab 2 falls back to 0, so the call below can never run with a
            // null delegate.
            if (p.Type == 1 && DrawInventory != null)
            {
                if (L2Gui.Tab(new Rect(r.x + 148, y, 72, 22), "背包", _tab == 2))
                {
                    _tab = 2;
                }
            }
            else if (_tab == 2)
            {
                _tab = 0;
            }
            y += 26;
            if (_tab == 2)
            {
                // The hosted panel gets the rest of the window below the tabs, from y down to
                // r.yMax.
                DrawInventory(new Rect(r.x, y, r.width, r.yMax - y));
            }
            else if (_tab == 0)
            {
                L2Gui.Panel(new Rect(r.x, y, r.width, r.yMax - y));
                // Stats are laid out in two columns; each Pair call fills one row of both halves
                // and moves y down 15.
                float half = r.width / 2;
                y += 2;
                Pair(r, half, ref y, "攻击力", p.PAtk, "魔法攻击力", p.MAtk);
                Pair(r, half, ref y, "防御力", p.PDef, "魔法防御力", p.MDef);
                Pair(r, half, ref y, "命中率", p.Accuracy, "回避率", p.Evasion);
                Pair(r, half, ref y, "致命攻击率", p.Critical, "移动速度", p.Speed);
                Pair(r, half, ref y, "攻击速度", p.AtkSpd, "施法速度", p.CastSpd);
                // Extra 6 units of space set the shot-consumption row apart from the combat stats.
                y += 6;
                Pair(r, half, ref y, "灵魂弹消耗", p.Soulshots, "魔灵弹消耗", p.Spiritshots);
            }
            else
            {
                int col = 0;
                float x0 = r.x;
                // Which action list is shown depends only on Type: 4 for Type 1, otherwise 5.
                // Icons are 34 wide on a 37 step, six per row; the seventh action wraps to column
                // 0 one row lower, 36 units further down.
                foreach (Names.ActionInfo a in Names.ActionsOf(p.Type == 1 ? 4 : 5))
                {
                    var cell = new Rect(x0 + col * 37, y, 34, 34);
                    L2Gui.ItemCell(cell, UiTex.Get(a.Icon), 0, 0, false, false);
                    if (L2Gui.Hit(L2Gui.Scr(cell)))
                    {
                        // A click sends the action's id and leaves the window open.
                        OnAction?.Invoke(a.Action);
                    }
                    if (++col >= 6)
                    {
                        col = 0;
                        y += 36;
                    }
                }
            }
        }

        /// <summary>
        /// The label and its value start at the same x in each half, so each value shares its row
        /// with its label; y is passed by ref so successive calls stack the rows.
        /// </summary>
        private static void Pair(Rect c, float half, ref float y, string a, int av, string b, int bv)
        {
            L2Gui.Label(new Rect(c.x + 4, y, 70, 15), a);
            L2Gui.Value(new Rect(c.x + 4, y, half - 10, 15), av.ToString(), L2Gui.TextGold);
            L2Gui.Label(new Rect(c.x + half + 4, y, 70, 15), b);
            L2Gui.Value(new Rect(c.x + half, y, half - 6, 15), bv.ToString(), L2Gui.TextGold);
            y += 15;
        }
    }

    /// <summary>파티 초대 수신 알림 — 수락/거절.</summary>
    public sealed class InviteBox
    {
        public Rect ScreenRect;
        public Action<bool> OnAnswer;

        /// <summary>
        /// Shown while from is non-empty; answering fires OnAnswer and does not hide the box by
        /// itself. Both buttons can be pressed on any frame the box is drawn.
        /// </summary>
        public void Draw(string from)
        {
            ScreenRect = Rect.zero;
            if (string.IsNullOrEmpty(from))
            {
                return;
            }
            // Screen size is divided by L2Gui.S to get the layout units all rects use. For
            // example, width 1920 with S = 2 gives w = 960, so the 240-wide box starts at x = 360,
            // at 35% of the height.
            float w = Screen.width / L2Gui.S, h = Screen.height / L2Gui.S;
            var r = new Rect((w - 240) / 2, h * 0.35f, 240, 96);
            L2Gui.Box(r);
            ScreenRect = L2Gui.Scr(r);
            L2Gui.Center(new Rect(r.x, r.y + 14, r.width, 18), from + " 邀请你加入队伍", L2Gui.TextWhite);
            if (L2Gui.Button(new Rect(r.x + 24, r.y + 56, 84, 24), "同意"))
            {
                OnAnswer?.Invoke(true);
            }
            if (L2Gui.Button(new Rect(r.xMax - 108, r.y + 56, 84, 24), "拒绝"))
            {
                OnAnswer?.Invoke(false);
            }
        }
    }

    /// <summary>소환수 보관함 — 펫 안 목록(클릭=선택)과 내 가방(클릭=주기)을 번갈아 보여 줌.</summary>
    public sealed class PetInvPanel
    {
        public System.Action<int> OnUse;
        public System.Action<int, long> OnTake, OnGive;
        public System.Func<int, string> ItemName = _ => "";
        /// <summary>
        /// _sel holds the selected item's ObjectId (0 = none); _row and _myRow are the scroll
        /// positions of the pet grid and the own-bag grid.
        /// </summary>
        int _sel, _row, _myRow;
        /// <summary>
        /// Switches the panel between the pet's items and the player's own bag; the flag persists
        /// until the collapse button is pressed.
        /// </summary>
        bool _giving;

        public void Draw(Rect area, PetInventoryState pi, InventoryState mine)
        {
            if (pi == null)
            {
                return;
            }
            L2Gui.Panel(area);
            var grid = new Rect(area.x + 2, area.y + 2, area.width - 4, area.height - 30);
            if (!_giving)
            {
                var lst = new System.Collections.Generic.List<InventoryItem>(pi.Items.Values);
                // Equipped items come first, because true compares greater than false in
                // b-versus-a order; ties are broken by ascending ItemId, so the order stays stable
                // from frame to frame.
                lst.Sort((a, b) => b.Equipped.CompareTo(a.Equipped) != 0 ? b.Equipped.CompareTo(a.Equipped) : a.ItemId.CompareTo(b.ItemId));
                if (lst.Count == 0)
                {
                    L2Gui.Label(new Rect(grid.x + 4, grid.y + 4, grid.width - 8, 14), "宠物背包是空的", L2Gui.TextGray);
                }
                NpcShopWnd.Grid(grid, lst, ref _row, (it, cell) =>
                {
                    L2Gui.ItemCell(cell, UiTex.ItemIcon(it.ItemId), it.Count, it.Enchant, it.Equipped, _sel == it.ObjectId);
                    L2Gui.TipSource(cell, Title(it), it.Equipped ? "<宠物穿着>" : "");
                    if (L2Gui.Hit(L2Gui.Scr(cell)))
                    {
                        _sel = it.ObjectId;
                    }
                });
                // The selection is looked up again each frame by object id; if that item has left
                // the pet's inventory, cur is null and the Use and Take buttons do nothing.
                pi.Items.TryGetValue(_sel, out InventoryItem cur);
                float by = area.yMax - 26;
                // The button is drawn and tested before the null check, so it always shows but
                // only acts with a selection.
                if (L2Gui.Button(new Rect(area.x + 2, by, 60, 24), "使用") && cur != null)
                {
                    OnUse?.Invoke(cur.ObjectId);
                }
                if (L2Gui.Button(new Rect(area.x + 64, by, 60, 24), "拿回") && cur != null)
                {
                    // Taking back always asks for the whole stack, then clears the selection.
                    OnTake?.Invoke(cur.ObjectId, cur.Count);
                    _sel = 0;
                }
                if (L2Gui.Button(new Rect(area.xMax - 76, by, 74, 24), "给宠物…"))
                {
                    _giving = true;
                    // Entering give mode resets the own-bag scroll to the top.
                    _myRow = 0;
                }
            }
            else
            {
                var lst = new System.Collections.Generic.List<InventoryItem>();
                if (mine != null)
                {
                    foreach (InventoryItem it in mine.Items.Values)
                    {
                        // Equipped items, adena and items with Type2 3 are never offered for
                        // giving.
                        if (!it.Equipped && it.ItemId != InventoryState.AdenaId && it.Type2 != 3)
                        {
                            lst.Add(it);
                        }
                    }
                }
                lst.Sort((a, b) => a.ItemId.CompareTo(b.ItemId));
                L2Gui.Label(new Rect(grid.x + 2, grid.y - 1, grid.width, 12), "点一下＝整叠给宠物", L2Gui.TextGray);
                // The grid starts 12 units lower to leave room for the hint line above it.
                NpcShopWnd.Grid(new Rect(grid.x, grid.y + 12, grid.width, grid.height - 12), lst, ref _myRow, (it, cell) =>
                {
                    L2Gui.ItemCell(cell, UiTex.ItemIcon(it.ItemId), it.Count, it.Enchant, false, false);
                    L2Gui.TipSource(cell, Title(it));
                    if (L2Gui.Hit(L2Gui.Scr(cell)))
                    {
                        // A click gives the whole stack at once and stays in give mode, so several
                        // stacks can be given in turn.
                        OnGive?.Invoke(it.ObjectId, it.Count);
                    }
                });
                if (L2Gui.Button(new Rect(area.xMax - 76, area.yMax - 26, 74, 24), "收起"))
                {
                    _giving = false;
                }
            }
        }

        private string Title(InventoryItem it)
        {
            // The name lookup defaults to an empty string, which triggers the id-based fallback
            // name.
            string n = ItemName(it.ItemId);
            if (n == "")
            {
                n = "物品 " + it.ItemId;
            }
            // Example: Enchant 3, name "X", Count 1200 gives "+3 X ×1,200", with digit grouping
            // from the current culture; no enchant prefix at Enchant 0 and no count suffix at
            // Count 1.
            return (it.Enchant > 0 ? "+" + it.Enchant + " " : "") + n + (it.Count > 1 ? " ×" + it.Count.ToString("N0") : "");
        }
    }
}
