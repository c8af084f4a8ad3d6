using System;
using L2.State.PartyMatch;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>
    /// 寻找队友：不在房间里时是房间表（刷新 / 加入 / 自动加入 / 建房间）；
    /// 在房间里时是房间成员（房主可踢人、邀请入队、改设定、看等待名单并邀请进房）。
    /// </summary>
    public sealed class PartyMatchWnd
    {
        public bool Open;
        public Rect ScreenRect;
        public Func<int, string> ClassName = _ => "";
        public Func<string> MyName = () => "";
        /// <summary>刷新房间表；true = 所有等级的房间</summary>
        public Action<bool> OnRefresh;
        /// <summary>加入 / 离开 / 解散：房间 ID；踢人：成员物件 ID</summary>
        public Action<int> OnJoin, OnLeave, OnDismiss, OnOust;
        public Action OnAuto, OnWaitList, OnClose;
        /// <summary>房间 ID（0 = 新建）、人数上限、最低等级、最高等级、标题</summary>
        public Action<int, int, int, int, string> OnSave;
        /// <summary>邀请进房间 / 邀请入队：角色名字</summary>
        public Action<string> OnInviteRoom, OnInviteParty;

        const string P = "寻找队友.";
        private int _selRoom = -1;          // 选中的房间 ID
        private int _selMember;             // 选中的成员物件 ID
        private string _selWaiter;          // 选中的等待者名字
        private bool _all = true;           // 刷新时列出所有等级
        private bool _edit, _waiting;       // 设定表单 / 等待名单页
        private string _title = "", _max = "", _lo = "", _hi = "";

        public void Draw(PartyMatchState st)
        {
            ScreenRect = Rect.zero;
            if (!Open || st == null) return;
            float sw = Screen.width / L2Gui.S;
            var w = L2Gui.Place("寻找队友", new Rect(Mathf.Max(0, sw / 2 - 180), 60, 360, 400));
            L2Gui.Fill(new Rect(w.x + 3, w.y + 3, w.width - 6, w.height - 6), new Color(0.07f, 0.07f, 0.08f, 1));
            var r = L2Gui.Window(w, st.MyRoom != null ? "队伍房间" : "寻找队友", out bool close);
            ScreenRect = L2Gui.Scr(w);
            // Closing forgets the form and the page, so the window reopens on its list.
            if (close) { Open = false; _edit = _waiting = false; TextBox.Release(P); OnClose?.Invoke(); return; }
            if (_edit) DrawForm(r, st.MyRoom);
            else if (st.MyRoom == null) DrawRooms(r, st);
            else DrawRoom(r, st);
        }

        void DrawRooms(Rect r, PartyMatchState st)
        {
            L2Gui.Section(new Rect(r.x, r.y, r.width, 18), "房间");
            var list = new Rect(r.x, r.y + 20, r.width, r.height - 84);
            L2Gui.Nine(list, "GroupBox.GroupBox_DF", 3);
            float y = list.y + 3;
            foreach (RoomInfo room in st.Rooms)
            {
                if (y + 30 > list.yMax) break;
                var row = new Rect(list.x + 3, y, list.width - 6, 30);
                if (room.Id == _selRoom) L2Gui.Fill(row, new Color(0.35f, 0.3f, 0.18f, 0.45f));
                L2Gui.Label(new Rect(row.x + 4, row.y + 1, row.width - 70, 14), room.Title, L2Gui.TextWhite);
                L2Gui.Value(new Rect(row.x, row.y + 1, row.width - 4, 14), room.Members + "/" + room.MaxMembers);
                L2Gui.Label(new Rect(row.x + 4, row.y + 15, row.width - 8, 14),
                    string.Format("{0}  Lv{1}-{2}", room.Owner, room.MinLv, room.MaxLv), L2Gui.TextGray);
                if (L2Gui.Hit(L2Gui.Scr(row))) _selRoom = room.Id;
                y += 32;
            }
            if (st.Rooms.Count == 0) L2Gui.Label(new Rect(list.x + 6, list.y + 4, list.width, 14), "没有房间", L2Gui.TextGray);
            float by = list.yMax + 6;
            // The box ticks on a click; the next refresh asks with it.
            var chk = new Rect(r.x, by, 14, 14);
            L2Gui.Fill(chk, new Color(0.02f, 0.02f, 0.02f, 0.9f));
            if (_all) L2Gui.Fill(new Rect(chk.x + 3, chk.y + 3, 8, 8), L2Gui.TextGold);
            L2Gui.Label(new Rect(r.x + 18, by, 100, 14), "所有等级");
            if (L2Gui.Hit(L2Gui.Scr(new Rect(r.x, by, 100, 14)))) _all = !_all;
            if (L2Gui.Button(new Rect(r.xMax - 80, by - 4, 80, 22), "刷新")) OnRefresh?.Invoke(_all);
            by += 26;
            if (L2Gui.Button(new Rect(r.x, by, 80, 24), "加入") && _selRoom >= 0) OnJoin?.Invoke(_selRoom);
            if (L2Gui.Button(new Rect(r.x + 86, by, 90, 24), "自动加入")) OnAuto?.Invoke();
            if (L2Gui.Button(new Rect(r.xMax - 90, by, 90, 24), "建立房间")) Edit(null);
        }

        void DrawRoom(Rect r, PartyMatchState st)
        {
            RoomInfo room = st.MyRoom;
            // Role 1 marks the room's leader in the member rows.
            bool leader = false;
            foreach (RoomMember m in st.Members) if (m.Role == 1 && m.Name == MyName()) leader = true;
            L2Gui.Label(new Rect(r.x + 2, r.y, r.width, 14), room.Title, L2Gui.TextGold);
            L2Gui.Label(new Rect(r.x + 2, r.y + 16, r.width, 14),
                string.Format("人数 {0}/{1}   等级 {2}-{3}", st.Members.Count, room.MaxMembers, room.MinLv, room.MaxLv), L2Gui.TextGray);
            if (L2Gui.Tab(new Rect(r.x, r.y + 34, 90, 22), "成员", !_waiting)) _waiting = false;
            if (leader && L2Gui.Tab(new Rect(r.x + 92, r.y + 34, 90, 22), "等待名单", _waiting) && !_waiting)
            { _waiting = true; OnWaitList?.Invoke(); }
            if (!leader) _waiting = false;
            var list = new Rect(r.x, r.y + 58, r.width, r.height - 92);
            L2Gui.Nine(list, "GroupBox.GroupBox_DF", 3);
            float y = list.y + 3;
            if (_waiting)
                foreach (Waiter wt in st.Waiting)
                {
                    if (y + 18 > list.yMax) break;
                    var row = new Rect(list.x + 3, y, list.width - 6, 18);
                    if (wt.Name == _selWaiter) L2Gui.Fill(row, new Color(0.35f, 0.3f, 0.18f, 0.45f));
                    L2Gui.Label(new Rect(row.x + 4, row.y + 2, row.width - 8, 14),
                        string.Format("{0}  Lv{1} {2}", wt.Name, wt.Level, ClassName(wt.ClassId)), L2Gui.TextWhite);
                    if (L2Gui.Hit(L2Gui.Scr(row))) _selWaiter = wt.Name;
                    y += 20;
                }
            else
                foreach (RoomMember m in st.Members)
                {
                    if (y + 18 > list.yMax) break;
                    var row = new Rect(list.x + 3, y, list.width - 6, 18);
                    if (m.ObjectId == _selMember) L2Gui.Fill(row, new Color(0.35f, 0.3f, 0.18f, 0.45f));
                    L2Gui.Label(new Rect(row.x + 4, row.y + 2, row.width - 8, 14),
                        string.Format("{0}  Lv{1} {2}", m.Name, m.Level, ClassName(m.ClassId)), m.Role == 1 ? L2Gui.TextGold : L2Gui.TextWhite);
                    if (L2Gui.Hit(L2Gui.Scr(row))) _selMember = m.ObjectId;
                    y += 20;
                }
            float by = list.yMax + 8;
            if (!leader)
            {
                if (L2Gui.Button(new Rect(r.xMax - 80, by, 80, 24), "离开")) OnLeave?.Invoke(room.Id);
                return;
            }
            if (_waiting)
            {
                if (L2Gui.Button(new Rect(r.x, by, 100, 24), "邀请进房") && _selWaiter != null) OnInviteRoom?.Invoke(_selWaiter);
            }
            else
            {
                // The selected row is looked up again, so a member who left can't be acted on.
                RoomMember sel = st.Members.Find(m => m.ObjectId == _selMember);
                if (L2Gui.Button(new Rect(r.x, by, 80, 24), "踢出") && sel != null) OnOust?.Invoke(sel.ObjectId);
                if (L2Gui.Button(new Rect(r.x + 84, by, 80, 24), "邀请入队") && sel != null) OnInviteParty?.Invoke(sel.Name);
            }
            if (L2Gui.Button(new Rect(r.xMax - 168, by, 80, 24), "设定")) Edit(room);
            if (L2Gui.Button(new Rect(r.xMax - 84, by, 84, 24), "解散")) OnDismiss?.Invoke(room.Id);
        }

        void Edit(RoomInfo room)
        {
            _edit = true;
            _title = room != null ? room.Title : MyName() + " 的队伍";
            _max = (room != null ? room.MaxMembers : 9).ToString();
            _lo = (room != null ? room.MinLv : 1).ToString();
            _hi = (room != null ? room.MaxLv : 85).ToString();
            TextBox.Focus(P + "标题");
        }

        void DrawForm(Rect r, RoomInfo room)
        {
            L2Gui.Section(new Rect(r.x, r.y, r.width, 18), room != null ? "房间设定" : "建立房间");
            float y = r.y + 26;
            L2Gui.Label(new Rect(r.x, y, 70, 18), "标题");
            _title = TextBox.Draw(new Rect(r.x + 74, y, r.width - 74, 18), P + "标题", _title, 60); y += 24;
            L2Gui.Label(new Rect(r.x, y, 70, 18), "人数上限");
            _max = TextBox.Draw(new Rect(r.x + 74, y, 60, 18), P + "人数", _max, 2, true); y += 24;
            L2Gui.Label(new Rect(r.x, y, 70, 18), "等级");
            _lo = TextBox.Draw(new Rect(r.x + 74, y, 50, 18), P + "最低", _lo, 2, true);
            L2Gui.Label(new Rect(r.x + 128, y, 14, 18), "-");
            _hi = TextBox.Draw(new Rect(r.x + 142, y, 50, 18), P + "最高", _hi, 2, true); y += 32;
            int max, lo, hi;
            // An empty or unparsable number keeps the form open.
            bool ok = int.TryParse(_max, out max) & int.TryParse(_lo, out lo) & int.TryParse(_hi, out hi) && _title.Trim() != "";
            if (L2Gui.Button(new Rect(r.x, y, 80, 24), "确定") && ok)
            {
                OnSave?.Invoke(room != null ? room.Id : 0, max, lo, hi, _title.Trim());
                _edit = false; TextBox.Release(P);
            }
            if (L2Gui.Button(new Rect(r.x + 86, y, 80, 24), "取消")) { _edit = false; TextBox.Release(P); }
        }
    }
}
