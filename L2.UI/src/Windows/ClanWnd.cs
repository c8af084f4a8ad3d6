/*
 * Draws a clan window and its side pages each frame with immediate-mode GUI calls, plus a separate
 * invitation prompt. Draw renders the header, a member list filtered by sub-unit and the button
 * grid from Btns, then calls DrawSide for the page named by _side. No clan data is changed here:
 * every action leaves through OnLeave, OnInvite, OnOther, OnAnswer or OnCmd, and replies arrive in
 * the ClanState passed to a later Draw. Selection, open page, text input, scroll offset and
 * two-click confirmation times persist across frames in private fields.
 */
using System;
using System.Collections.Generic;
using L2.State.Clan;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>
    /// 血盟窗。
    /// </summary>
    public sealed class ClanWnd
    {
        public bool Open;

        /// <summary>
        /// Screen-space area covered by the window. Draw resets it to zero, so a closed window
        /// reports no area, and DrawSide widens it to include the side panel.
        /// </summary>
        public Rect ScreenRect;
        /// <summary>
        /// Screen-space area of the invitation prompt, or zero when no invitation is pending.
        /// </summary>
        public Rect InviteRect;

        public Action                OnLeave;
        public Action                OnInvite;     // 邀请成员
        public Action<string>        OnOther;      // 提示文字
        public Action<bool>          OnAnswer;     // 加入邀请

        /// <summary>cmd + arg。情报/权限/宣战/撤销/变更阶级/驱逐/改权限/删徽章。</summary>
        public Action<string, string> OnCmd;

        /// <summary>
        /// Name of the highlighted member, or null. Clicking the same row again clears it, and
        /// member buttons fall back to MyName() while it is null or empty.
        /// </summary>
        private string _sel;
        /// <summary>
        /// Holds one of the page keys chosen in Draw; null hides the side panel.
        /// </summary>
        private string _side;          // 现在哪一页
        private int    _warTab;        // 我宣战的 / 对我宣战的
        private int    _unit;          // 血盟成员下拉
        private string _input = "";
        /// <summary>
        /// While null, the info page shows its action buttons instead of an edit form.
        /// </summary>
        private string _sub;           // 情报页里「改称号」「变阶级」
        /// <summary>
        /// _oustArm, _crestArm and _leaveArm store the time of a first click, and a second click
        /// within 4 seconds confirms. Starting at -10 means realtimeSinceStartup minus the value is
        /// at least 10, so nothing is armed at startup.
        /// </summary>
        private float  _oustArm = -10f;
        private float  _crestArm = -10f;
        /// <summary>
        /// Local copy of the privilege bits being edited, where -1 means not yet loaded. The grade
        /// page copies ClanState.EditMask into it on the next frame that has one.
        /// </summary>
        private int    _editMask = -1;
        /// <summary>
        /// Created on first use of Input and reused after that.
        /// </summary>
        private GUIStyle _inStyle;

        /// <summary>
        /// An empty result makes the member list show the raw class id instead.
        /// </summary>
        public Func<int, string>  ClassName = _ => "";
        public Func<string>       MyName    = () => "";

        private float _leaveArm = -10f;

        private const string WN = "ClanWnd";
        private const float RowH = 18f;

        /// <summary>
        /// Draws the whole window for one GUI event, so it runs several times per frame and must
        /// keep all persistent state in fields.
        /// </summary>
        public void Draw(ClanState c)
        {
            ScreenRect = Rect.zero;
            if (!Open || c == null) return;

            Vector2 sz = L2Gui.TopSize(WN, new Vector2(274f, 404f));
            Rect r = L2Gui.Place("血盟", L2Gui.TopPos(WN, sz.x, sz.y, new Rect(0f, 105f, sz.x, sz.y)));

            // Looks up a layout rect by name and falls back to def offset by the window's origin
            // when L2Gui.L returns a zero-width rect.
            Rect P(string gt, Rect def)
            {
                Rect x = L2Gui.L(WN, gt, r);
                return x.width > 0f ? x : new Rect(r.x + def.x, r.y + def.y, def.width, def.height);
            }

            bool close;
            L2Gui.Window(r, "血盟", out close);
            // Returning here leaves ScreenRect at zero for the closed window.
            if (close) { Open = false; return; }
            ScreenRect = L2Gui.Scr(r);

            L2Gui.Nine(P("GroupBox1", new Rect(5f, 35f, 263f, 57f)), "GroupBox.GroupBox_DF", 3f);
            L2Gui.Label(P("title0", new Rect(11f, 41f, 50f, 19f)), "血盟名");
            L2Gui.Label(P("title1", new Rect(11f, 57f, 50f, 19f)), "盟主");
            L2Gui.Label(P("title2", new Rect(11f, 73f, 50f, 19f)), "据点");
            L2Gui.Label(P("title3", new Rect(225f, 57f, 50f, 19f)), "Lv");
            L2Gui.Label(P("ClanNameText", new Rect(53f, 41f, 150f, 19f)),
                c.InClan ? c.Name : "", L2Gui.TextWhite);
            L2Gui.Label(P("ClanMasterNameText", new Rect(53f, 57f, 150f, 19f)),
                c.InClan ? c.Leader : "", L2Gui.TextWhite);
            L2Gui.Label(P("ClanAgitText", new Rect(53f, 73f, 150f, 19f)),
                c.InClan ? Base(c) : "", L2Gui.TextWhite);
            if (c.InClan && c.AtWar)
                L2Gui.Label(P("ClanStatusText", new Rect(213f, 41f, 50f, 19f)), "战争中", new Color(1f, 0.45f, 0.35f));
            L2Gui.Label(P("ClanLevelText", new Rect(236f, 57f, 25f, 19f)),
                c.InClan ? c.Level.ToString() : "", L2Gui.TextWhite);

            /* ---- 血盟成员 ---- */
            L2Gui.Nine(P("GroupBox2", new Rect(5f, 97f, 263f, 194f)), "GroupBox.GroupBox_DF", 3f);

            Rect combo = P("ComboboxMainClanWnd", new Rect(11f, 103f, 188f, 19f));
            L2Gui.Inset(combo);
            // The main unit 0 is always present, so the combo has an entry even for an empty
            // roster; each other PledgeType is added once.
            var units = new List<int> { 0 };
            foreach (ClanMember m in c.Members) if (!units.Contains(m.PledgeType)) units.Add(m.PledgeType);
            // Sorted by Order, for example types {100, -1, 1001} become 0, 100, 1001, -1.
            units.Sort((a, b) => Order(a).CompareTo(Order(b)));
            // A remembered unit that no longer has members falls back to the main unit.
            if (!units.Contains(_unit)) _unit = 0;

            L2Gui.Label(new Rect(combo.x + 6f, combo.y, combo.width - 24f, combo.height),
                c.InClan ? UnitName(_unit) : "", L2Gui.TextWhite);
            L2Gui.Center(new Rect(combo.xMax - 16f, combo.y, 14f, combo.height), "▼", L2Gui.TextGray);
            // Each click advances to the next unit and wraps, so with 3 units index 2 goes to
            // (2+1)%3 = 0. Scroll resets because the list contents change.
            if (c.InClan && units.Count > 1 && L2Gui.Hit(L2Gui.Scr(combo), false))
            {
                _unit = units[(units.IndexOf(_unit) + 1) % units.Count];
                _scroll = 0f;
            }

            var rows = new List<ClanMember>();
            foreach (ClanMember m in c.Members) if (m.PledgeType == _unit) rows.Add(m);
            // Online count covers only the rows of the current unit, not the whole clan.
            int on = 0; foreach (ClanMember m in rows) if (m.Online) on++;

            L2Gui.Value(P("ClanCurrentNum", new Rect(212f, 105f, 50f, 19f)),
                "(" + on + "/" + rows.Count + ")");

            Rect head = P("txtScrollNameBg", new Rect(6f, 127f, 261f, 19f));
            L2Gui.Nine(head, "ListCtrl.ListCtrl_DF_Decoration", 3f);
            float[] hx = { 6f, 108f, 146f, 214f };
            string[] hd = { "名称", "等级", "职业", "联机状态" };
            for (int i = 0; i < 4; i++)
                L2Gui.Label(new Rect(head.x + hx[i], head.y, 70f, head.height), hd[i], L2Gui.TextHead);

            Rect list = P("ClanMemberList", new Rect(7f, 127f, 259f, 162f));
            // Viewport is the list area minus the 20-pixel header strip.
            Rect vp = new Rect(list.x, list.y + 20f, list.width, list.height - 20f);

            // Online members come first, then ordinal name order within each group.
            rows.Sort((a, b) => a.Online != b.Online ? (a.Online ? -1 : 1) : string.CompareOrdinal(a.Name, b.Name));

            float count = rows.Count * RowH;
            // Largest scroll offset: 10 rows give 180 and the default viewport is 162-20 = 142
            // high, so the maximum is 38. A short list gives 0.
            float my = Mathf.Max(0f, count - vp.height);
            // Runs before BeginClip because it hit-tests the viewport in screen coordinates.
            Scroll(L2Gui.Scr(vp), my);

            // Inside the clip, rows are laid out from the viewport's top-left, shifted up by the
            // scroll offset.
            GUI.BeginClip(L2Gui.Scr(vp));
            float y = -_scroll;
            for (int i = 0; i < rows.Count; i++)
            {
                // Rows fully outside the viewport are skipped, but y still advances so later rows
                // keep their positions.
                if (y + RowH < 0f || y > vp.height) { y += RowH; continue; }
                ClanMember m = rows[i];

                if (i % 2 == 1) L2Gui.Fill(new Rect(0f, y, vp.width - 6f, RowH), new Color(1f, 1f, 1f, .04f));
                if (m.Name == _sel) L2Gui.Fill(new Rect(0f, y, vp.width - 6f, RowH), new Color(.9f, .75f, .35f, .22f));

                Event e = Event.current;
                // Selection reacts to MouseUp only when the press did not become a drag-scroll, so
                // scrolling by drag never toggles a row.
                if (e.type == EventType.MouseUp && !_dragged
                    && new Rect(0f, y, vp.width, RowH).Contains(e.mousePosition / L2Gui.S))
                {
                    _sel = _sel == m.Name ? null : m.Name;
                    e.Use();
                }

                Color cc = m.Online ? L2Gui.TextWhite : L2Gui.TextGray;
                L2Gui.Label(new Rect(hx[0] - 1f, y, 100f, RowH), m.Name, cc);
                L2Gui.Label(new Rect(hx[1] - 1f, y, 36f, RowH), m.Level.ToString(), cc);
                string cn = ClassName(m.ClassId);
                // An empty class name falls back to the numeric ClassId.
                L2Gui.Label(new Rect(hx[2] - 1f, y, 66f, RowH), cn == "" ? m.ClassId.ToString() : cn, cc);
                L2Gui.Label(new Rect(hx[3] - 1f, y, 50f, RowH), m.Online ? "在线" : "离线",
                    m.Online ? new Color(.55f, .85f, .5f) : L2Gui.TextGray);
                y += RowH;
            }
            GUI.EndClip();

            /* ---- 按钮 ---- */
            bool armed = Time.realtimeSinceStartup - _leaveArm < 4f;
            // Each entry's gt is both the layout lookup name and the key that decides what the
            // button does.
            foreach (var b in Btns)
            {
                Rect rr = P(b.gt, new Rect(b.x, b.y, 85f, 27f));
                // While the leave confirmation is armed, the quit button's label changes to ask
                // for confirmation.
                string text = b.gt == "ClanQuitBtn" && armed ? "确定脱离？" : b.txt;
                if (!L2Gui.Button(rr, text)) continue;

                switch (b.gt)
                {
                    case "ClanQuitBtn":
                        if (!c.InClan) { OnOther?.Invoke("你没有加入血盟"); break; }
                        // A second click within the window sends OnLeave and disarms; a first
                        // click only stores the time.
                        if (armed) { OnLeave?.Invoke(); _leaveArm = -10f; }
                        else _leaveArm = Time.realtimeSinceStartup;
                        break;
                    case "ClanAskJoinBtn": OnInvite?.Invoke(); break;
                    case "ClanBoardBtn": OnOther?.Invoke("布告栏是社区板，手机版还没有社区板，下一批做"); break;
                    case "ClanPenaltyBtn": OnCmd?.Invoke("惩罚", ""); break;
                    // Every remaining button opens a side page and requires clan membership.
                    default:
                        if (!c.InClan) { OnOther?.Invoke("你没有加入血盟"); break; }
                        // Member pages target the selected row, or the local player when nothing
                        // is selected.
                        string sel = string.IsNullOrEmpty(_sel) ? MyName() : _sel;
                        // ClanAuthEditBtn matches none of the names and so gets the
                        // grade-management page key.
                        string page = b.gt == "ClanMemInfoBtn" ? "情报" :
                                      b.gt == "ClanMemAuthBtn" ? "权限" :
                                      b.gt == "ClanInfoBtn"    ? "信息" :
                                      b.gt == "ClanPenaltyBtn" ? "惩罚" :
                                      b.gt == "ClanWarInfoBtn" ? "战争" :
                                      b.gt == "ClanWarDeclareBtn" ? "宣战" :
                                      b.gt == "ClanWarCancleBtn"  ? "撤销" :
                                      b.gt == "ClanTitleManageBtn"? "徽章" : "阶级";
                        // Pressing the button of the page already open closes it.
                        if (_side == page) { _side = null; break; }
                        _side = page;
                        // Switching pages clears the text field, the info sub-form and the edited
                        // mask, so a new page never inherits another page's input.
                        _input = "";
                        _sub = null;
                        _editMask = -1;
                        // Only these four pages request data. The info and power pages ask about
                        // sel, and the war and grade pages send an empty argument; the other pages
                        // work from state already held.
                        if (page == "情报" || page == "权限") OnCmd?.Invoke(page, sel);
                        else if (page == "战争" || page == "阶级") OnCmd?.Invoke(page, "");
                        break;
                }
            }

            /* ---- 侧页 ---- */
            if (_side != null) DrawSide(r, c);
        }

        /// <summary>
        /// Draws a 250×350 panel just right of the window and its contents for the current _side,
        /// reading ClanState fields that arrive from server replies.
        /// </summary>
        private void DrawSide(Rect w, ClanState c)
        {
            Rect b = new Rect(w.xMax + 2f, w.y + 28f, 250f, 350f);
            Rect bs = L2Gui.Scr(b);
            // ScreenRect becomes the union of the window and the panel, so it covers both areas.
            ScreenRect = Rect.MinMaxRect(Mathf.Min(ScreenRect.xMin, bs.xMin), Mathf.Min(ScreenRect.yMin, bs.yMin),
                                         Mathf.Max(ScreenRect.xMax, bs.xMax), Mathf.Max(ScreenRect.yMax, bs.yMax));
            L2Gui.Box(b, 20f);

            // Any key not listed gets the grade-editing title.
            string title =
                _side == "情报" ? "血盟情报" :
                _side == "权限" ? "血盟权限" :
                _side == "信息" ? "血盟信息" :
                _side == "战争" ? "战争情报" :
                _side == "宣战" ? "宣布战争" :
                _side == "撤销" ? "撤销战争" :
                _side == "徽章" ? "徽章管理" : "权限编辑";
            L2Gui.LabelCenter(new Rect(b.x, b.y + 6f, b.width, RowH), title, L2Gui.TextHead);

            float x = b.x + 12f, y = b.y + 30f;
            float lw = b.width - 24f;

            // Draws a gray label and a white value. It advances the shared y by 20, so consecutive
            // calls stack down the panel.
            void Row(string a, string v)
            {
                L2Gui.Label(new Rect(x, y, 78f, RowH), a, L2Gui.TextGray);
                L2Gui.Label(new Rect(x + 80f, y, lw - 80f, RowH), v, L2Gui.TextWhite);
                y += 20f;
            }

            switch (_side)
            {
                /* 血盟情报 */
                case "情报":
                {
                    // HasInfo stays false until the requested member data arrives, so a waiting
                    // message shows meanwhile.
                    if (!c.HasInfo) { Row("", "等服务器回…"); break; }
                    Row("名称", c.InfoName);
                    Row("称号", c.InfoTitle);
                    Row("阶级", c.InfoGrade + " 阶");
                    Row("所属", c.InfoUnit);
                    // InfoPledgeType -1 switches the label for the sponsor field.
                    Row(c.InfoPledgeType == -1 ? "保证人" : "学徒／师父",
                        string.IsNullOrEmpty(c.InfoSponsor) ? "无" : c.InfoSponsor);
                    y += 6f;

                    if (_sub == "称号" || _sub == "阶级")
                    {
                        L2Gui.Label(new Rect(x, y, lw, RowH),
                            _sub == "称号" ? "新称号（空白＝删掉称号）：" : "新阶级（1～9）：", L2Gui.TextGray);
                        y += 22f;
                        // The title field allows 16 characters, and the grade field allows 1,
                        // which fits a single digit 1 to 9.
                        Input(new Rect(x, y, lw, 24f), _sub == "称号" ? 16 : 1);
                        y += 32f;
                        if (L2Gui.Button(new Rect(x, y, 70f, 27f), "确定"))
                        {
                            // Both commands send the target name and the value separated by a
                            // newline. A grade that fails to parse or lies outside 1 to 9 sends
                            // nothing and keeps the form open.
                            if (_sub == "称号")
                            { OnCmd?.Invoke("称号", c.InfoName + "\n" + _input.Trim()); _sub = null; }
                            else if (int.TryParse(_input.Trim(), out int g) && g >= 1 && g <= 9)
                            { OnCmd?.Invoke("阶级变更", c.InfoName + "\n" + g); _sub = null; }
                        }
                        if (L2Gui.Button(new Rect(x + 76f, y, 70f, 27f), "取消")) _sub = null;
                        break;
                    }

                    // Invite, grade change and oust are drawn only for other members; the title
                    // button appears for the player's own entry too.
                    bool other = c.InfoName != MyName();
                    float half = (lw - 6f) / 2f;
                    if (other && L2Gui.Button(new Rect(x, y, half, 27f), "组队邀请")) OnCmd?.Invoke("组队", c.InfoName);
                    if (L2Gui.Button(new Rect(x + half + 6f, y, half, 27f), "称号"))
                    { _sub = "称号"; _input = c.InfoTitle ?? ""; }
                    y += 31f;
                    if (other && L2Gui.Button(new Rect(x, y, half, 27f), "阶级变更")) { _sub = "阶级"; _input = ""; }
                    if (other)
                    {
                        // Oust uses the same 4-second two-click confirmation, and confirming also
                        // closes the panel.
                        bool a = Time.realtimeSinceStartup - _oustArm < 4f;
                        if (L2Gui.Button(new Rect(x + half + 6f, y, half, 27f), a ? "确定驱逐？" : "驱逐"))
                        {
                            if (a) { OnCmd?.Invoke("驱逐", c.InfoName); _oustArm = -10f; _side = null; }
                            else _oustArm = Time.realtimeSinceStartup;
                        }
                    }
                    break;
                }

                case "权限":
                {
                    if (!c.HasPower) { Row("", "等服务器回…"); break; }
                    Row("名称", c.PowerName);
                    Row("阶级", c.PowerGrade + " 阶");
                    // The list may use the panel down to 8 pixels above its bottom edge.
                    Privs(c.PowerMask, ref y, x, lw, b.yMax - 8f);
                    break;
                }

                case "信息":
                {
                    // Counts cover the whole clan across all units, unlike the filtered list count
                    // in Draw.
                    int on = 0, all = 0;
                    foreach (ClanMember m in c.Members) { all++; if (m.Online) on++; }
                    Row("血盟名", c.Name);
                    Row("等级", c.Level.ToString());
                    Row("名声", c.Reputation.ToString());
                    Row("盟主", c.Leader);
                    Row("同盟", string.IsNullOrEmpty(c.AllyName) ? "无" : c.AllyName);
                    Row("据点", Base(c));
                    Row("人数", on + "/" + all + "（在线/全部）");
                    Row("战争", c.AtWar ? "战争中" : "无");
                    // Rank is shown only when positive.
                    if (c.Rank > 0) Row("排名", c.Rank.ToString());
                    break;
                }

                case "战争":
                {
                    // _warTab is 0 or 1 and indexes c.Wars directly, so Wars needs at least two
                    // entries.
                    if (L2Gui.Tab(new Rect(b.x + 8f, y, 115f, 22f), "我宣战的", _warTab == 0)) _warTab = 0;
                    if (L2Gui.Tab(new Rect(b.x + 127f, y, 115f, 22f), "对我宣战的", _warTab == 1)) _warTab = 1;
                    y += 28f;
                    var names = c.Wars[_warTab];
                    if (names.Count == 0) Row("", "没有");
                    foreach (string nm in names)
                    {
                        // Entries that would pass the panel's bottom are not drawn.
                        if (y > b.yMax - 26f) break;
                        L2Gui.Label(new Rect(x, y + 3f, lw - 66f, RowH), nm, L2Gui.TextWhite);
                        if (L2Gui.Button(new Rect(x + lw - 62f, y, 62f, 24f), _warTab == 0 ? "撤销" : "宣战"))
                        {
                            // After the action, a new war list is requested so the page refreshes.
                            OnCmd?.Invoke(_warTab == 0 ? "撤销" : "宣战", nm);
                            OnCmd?.Invoke("战争", "");
                        }
                        y += 27f;
                    }
                    break;
                }

                case "宣战":
                case "撤销":
                {
                    L2Gui.Label(new Rect(x, y, lw, RowH), "对方血盟名：", L2Gui.TextGray);
                    y += 22f;
                    Input(new Rect(x, y, lw, 24f), 24);
                    y += 34f;
                    // Blank or whitespace-only input does nothing. Otherwise the page key itself
                    // is the command and the panel closes.
                    if (L2Gui.Button(new Rect(b.x + b.width / 2f - 45f, y, 90f, 27f),
                            _side == "宣战" ? "宣布战争" : "撤销战争") && _input.Trim().Length > 0)
                    { OnCmd?.Invoke(_side, _input.Trim()); _side = null; }
                    break;
                }

                case "徽章":
                {
                    L2Gui.Label(new Rect(x, y, lw, RowH), "登记新徽章要上传图档（下一批）。", L2Gui.TextGray);
                    y += 30f;
                    // Deleting the crest needs two clicks within 4 seconds.
                    bool armed = Time.realtimeSinceStartup - _crestArm < 4f;
                    if (L2Gui.Button(new Rect(b.x + b.width / 2f - 60f, y, 120f, 27f),
                            armed ? "确定删除？" : "删除血盟徽章"))
                    {
                        if (armed) { OnCmd?.Invoke("删徽章", ""); _crestArm = -10f; }
                        else _crestArm = Time.realtimeSinceStartup;
                    }
                    break;
                }

                /* 阶级管理 */
                default:
                {
                    // An empty grade list means the reply has not arrived yet.
                    if (c.Grades.Count == 0) { Row("", "等服务器回…"); break; }
                    L2Gui.Label(new Rect(x, y, lw, RowH), "点一阶看／改它的权限：", L2Gui.TextGray);
                    y += 20f;

                    // Grades sit in a 3-column grid: i = 4 lands in column 1, row 1, at x + cell
                    // and y + 22.
                    float cell = lw / 3f;
                    for (int i = 0; i < c.Grades.Count; i++)
                    {
                        var g = c.Grades[i];
                        Rect rr = new Rect(x + (i % 3) * cell, y + (i / 3) * 22, cell - 4f, 20f);
                        // A grade tab is highlighted only once its mask has arrived or a local
                        // copy exists.
                        bool cur = c.EditRank == g.Item1 && (c.HasEditMask || _editMask >= 0);
                        if (L2Gui.Tab(rr, g.Item1 + "阶 " + g.Item2 + "人", cur))
                        { OnCmd?.Invoke("看阶级", g.Item1.ToString()); _editMask = -1; }
                    }
                    // Row count rounds up: 7 grades give (7+2)/3 = 3 rows, so y moves by 66 + 6.
                    y += ((c.Grades.Count + 2) / 3) * 22 + 6;

                    if (c.HasEditMask)
                    {
                        // Copied only once, so later toggles are not overwritten by the stored
                        // mask.
                        if (_editMask < 0) _editMask = c.EditMask;
                        // The limit leaves room at the bottom for the apply button.
                        Privs(_editMask, ref y, x, lw, b.yMax - 36f, true);
                        if (L2Gui.Button(new Rect(b.x + b.width / 2f - 40f, b.yMax - 32f, 80f, 27f), "应用"))
                            OnCmd?.Invoke("改权限", c.EditRank + "\n" + _editMask);
                    }
                    break;
                }
            }
        }

        /// <summary>权限列表：两栏排；edit 时可点选切换 _editMask 的位。</summary>
        private void Privs(int mask, ref float y, float x, float lw, float yMax, bool edit = false)
        {
            // Walks bits 1 to Access.Length-1 (bit 0 is unused) and lays them out two per row:
            // even n goes in the left column, and odd n goes in the right column and moves y down.
            // Edit mode lists every bit; view mode lists only set bits. A cell past yMax shows an
            // ellipsis and stops.
            int n = 0;
            for (int bit = 1; bit < Access.Length; bit++)
            {
                // Shift binds tighter than &, so bit 3 tests mask & 8.
                bool has = (mask & 1 << bit) != 0;
                if (!edit && !has) continue;

                Rect cell = new Rect(x + (n % 2) * (lw / 2f), y, lw / 2f, RowH);
                if (cell.yMax > yMax)
                {
                    L2Gui.Label(new Rect(x, y, lw, RowH), "……", L2Gui.TextGray);
                    break;
                }
                string mark = edit ? (has ? "■ " : "□ ") : "· ";
                L2Gui.Label(cell, mark + Access[bit], has ? L2Gui.TextWhite : L2Gui.TextGray);
                // The click flips the bit in _editMask rather than in mask. The caller passes
                // _editMask, so the change shows from the next frame.
                if (edit && L2Gui.Hit(L2Gui.Scr(cell), false)) _editMask ^= 1 << bit;
                if (n % 2 == 1) y += RowH;
                n++;
            }
            // A half-filled last row still takes its height.
            if (n % 2 == 1) y += RowH;
            if (n == 0)
            {
                L2Gui.Label(new Rect(x, y, lw, RowH), "没有权限", L2Gui.TextGray);
                y += RowH;
            }
        }

        /// <summary>
        /// Edits the shared _input field, capped at max characters. A null value becomes an empty
        /// string, and the font size is recomputed on every call.
        /// </summary>
        private void Input(Rect r, int max)
        {
            if (_inStyle == null) _inStyle = new GUIStyle(GUI.skin.textField);
            _inStyle.fontSize = Mathf.RoundToInt(13f * L2Gui.S);
            _input = GUI.TextField(L2Gui.Scr(r), _input ?? "", max, _inStyle);
        }

        /// <summary>权限旗标 → 文字（下标 1.. 对应 bit）。</summary>
        private static readonly string[] Access =
        {
            "","邀请成员","授予称号","使用血盟仓库","编辑阶级权限","宣布／撤销战争","驱逐成员",
            "更换徽章","解除学徒","成员名声","使用飞空艇",
            "据点：开门","据点：使用功能","据点：拍卖","据点：驱逐","据点：设定功能",
            "城堡：开门","城堡：领地管理","城堡：攻城战","城堡：使用功能","城堡：驱逐",
            "城堡：金库","城堡：佣兵","城堡：设定功能",
        };

        /// <summary>
        /// gt names the layout rect and drives dispatch in Draw, while x and y are fallback offsets
        /// inside the window for an 85×27 button.
        /// </summary>
        private static readonly (string gt, string txt, float x, float y)[] Btns =
        {
            ("ClanMemInfoBtn",    "血盟情报", 6f,   293),
            ("ClanMemAuthBtn",    "血盟权限", 93f,  293),
            ("ClanBoardBtn",      "布告栏",   182f, 293),
            ("ClanInfoBtn",       "血盟信息", 6f,   319),
            ("ClanPenaltyBtn",    "惩罚",     94f,  319),
            ("ClanQuitBtn",       "脱离血盟", 183f, 319),
            ("ClanWarInfoBtn",    "战争情报", 6f,   345),
            ("ClanWarDeclareBtn", "宣布战争", 94f,  345),
            ("ClanWarCancleBtn",  "撤销战争", 183f, 345),
            ("ClanAskJoinBtn",    "加入邀请", 6f,   371),
            ("ClanAuthEditBtn",   "权限编辑", 94f,  371),
            ("ClanTitleManageBtn","徽章管理", 183f, 371),
        };

        /* ------------------------------------------------------------------ */

        /// <summary>血盟成员下拉：血盟本队在最上面，学院沉最后。</summary>
        private static int Order(int t) => t == 0 ? 0 : t == -1 ? 9999 : t;

        /// <summary>
        /// Known unit types get fixed names; any other value shows as a generic squad label with
        /// its number.
        /// </summary>
        private static string UnitName(int t)
        {
            switch (t)
            {
                case 0:    return "血盟本队";
                case 100:  return "第1近卫队";
                case 200:  return "第2近卫队";
                case 1001: return "第1骑士团";
                case 1002: return "第2骑士团";
                case 2001: return "第3骑士团";
                case 2002: return "第4骑士团";
                case -1:   return "学院";
                default:   return "分队 " + t;
            }
        }

        /// <summary>
        /// Lists each nonzero holding in a fixed order: CastleId 3 and HideoutId 21 give "城堡
        /// 3、血盟根据地 21", and no holdings give "无".
        /// </summary>
        private static string Base(ClanState c)
        {
            var l = new List<string>();
            if (c.CastleId != 0) l.Add("城堡 " + c.CastleId);
            if (c.FortId != 0) l.Add("要塞 " + c.FortId);
            if (c.HideoutId != 0) l.Add("血盟根据地 " + c.HideoutId);
            return l.Count == 0 ? "无" : string.Join("、", l);
        }

        // ================================================================
        // 加入血盟邀请
        // ================================================================

        public void DrawInvite(ClanState c)
        {
            InviteRect = Rect.zero;
            // A null InviteFrom means no invitation is pending.
            if (c == null || c.InviteFrom == null) return;

            float sw = Screen.width / L2Gui.S;
            float sh = Screen.height / L2Gui.S;
            // Centered horizontally and placed at 42% of the height, in the same units as the
            // other rects.
            Rect r = new Rect((sw - 260f) / 2f, sh * 0.42f, 260f, 96f);
            L2Gui.Box(r, 20f);
            InviteRect = L2Gui.Scr(r);
            L2Gui.LabelCenter(new Rect(r.x, r.y + 14f, r.width, RowH),
                "邀请你加入血盟「" + c.InviteFrom + "」", L2Gui.TextWhite);
            // The prompt stays drawn for as long as InviteFrom remains non-null in the state
            // passed in.
            if (L2Gui.Button(new Rect(r.x + 30f, r.yMax - 40f, 85f, 27f), "同意")) OnAnswer?.Invoke(true);
            if (L2Gui.Button(new Rect(r.xMax - 115f, r.yMax - 40f, 85f, 27f), "拒绝")) OnAnswer?.Invoke(false);
        }

        /* ------------------------------------------------------------------ */
        private float _scroll;
        /// <summary>
        /// Set once a press turns into a drag and reset on the next MouseDown, so the releasing
        /// MouseUp does not select a row.
        /// </summary>
        private bool _dragged;

        /// <summary>
        /// Wheel input scrolls 12 units per delta step. A press inside the list records its y
        /// position, and a drag starts once movement passes the threshold, after which every move
        /// scrolls. Any raw MouseUp ends the press, even outside the list or after the event was
        /// used.
        /// </summary>
        private void Scroll(Rect sv, float maxScroll)
        {
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && sv.Contains(e.mousePosition))
            {
                _scroll += e.delta.y * 12f;
                e.Use();
            }
            else if (e.type == EventType.MouseDown && sv.Contains(e.mousePosition)) { _dragY = e.mousePosition.y; _dragged = false; }
            else if (e.type == EventType.MouseDrag && _dragY >= 0f && !L2Gui.DragBusy)
            {
                float d2 = e.mousePosition.y - _dragY;
                // Dragging up gives a negative d2 and raises _scroll, so the content follows the
                // pointer.
                if (Mathf.Abs(d2) > 4f * L2Gui.S || _dragged) { _dragged = true; _scroll -= d2 / L2Gui.S; _dragY = e.mousePosition.y; e.Use(); }
            }
            else if (e.rawType == EventType.MouseUp) _dragY = -1f;
            // Clamping every call also pulls the offset back when the list shrinks.
            _scroll = Mathf.Clamp(_scroll, 0f, maxScroll);
        }
        /// <summary>
        /// -1 means no press is in progress, so MouseDrag is ignored.
        /// </summary>
        private float _dragY = -1f;
    }
}
